/*
 * Immutable value records for document checkout listings, checkout and workflow results, automatic
 * and deferred PDF sources, and folder properties.
 */
using System;

namespace Syrilio.Documenti.Archivio;

public sealed record DocCheckoutItem(
    int IdRevisione,
    int IdDocumento,
    string Codice,
    string Descrizione,
    string Estensione,
    DateTime? DataEstrazione,
    bool CheckedOutOnlyOffice);

/// <summary>
/// File defaults to null, so a result can be built from a status alone.
/// </summary>
public sealed record DocCheckoutResult(
    DocCheckoutStatus Status,
    DocFileBlob? File = null);

public sealed record DocWorkflowWriteResult(
    DocWorkflowStatus Status,
    DocDistribuzioneEmailDraft? EmailDraft = null);

public sealed record DocAutoPdfSource(
    bool CreazionePdf,
    bool AutoSubstitute,
    bool VerificaEApprova,
    bool CanApprova,
    int MainFileId,
    string MainExt,
    int MainSize,
    string? Title);

/// <summary>
/// Unlike DocAutoPdfSource, the extension may be null here.
/// </summary>
public sealed record DocDeferredPdfSource(
    int FileId,
    string? Ext,
    int Size,
    string? Title);

public sealed record DocCartellaProprieta(
    DateTime? CreataIl,
    string? Creatore,
    DateTime? ModificataIl,
    string? Modificatore);
