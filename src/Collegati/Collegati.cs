/*
 * Defines the read models for linked documents: a row for a document already linked, a candidate
 * document that can be linked, and a document revision. Only DocCollegatoRow builds itself,
 * mapping a column-name dictionary through the Cols helpers and IsoDateTime.
 */
using System.Collections.Generic;
using Syrilio.Common;

namespace Syrilio.Collegati;

/// <summary>Riga di un documento collegato.</summary>
public sealed record DocCollegatoRow(
    int IdDocumento,
    int IdCartella,
    string? Cod,
    string? Descr,
    string? TipoDocumento,
    string? Stato,
    int NroRevisione,
    int? IdRevisione,
    string? DataApprovazione,
    string? Ext,
    string? Ubicazione,
    string? Note,
    string? NoteRev,
    bool RevLocked,
    int? FileSize)
{
    /// <summary>
    /// Missing ID_DOCUMENTO, ID_CARTELLA and NRO_REVISIONE become 0, while ID_REVISIONE and
    /// FILE_SIZE stay null. The code and status are trimmed, and leading dots are stripped from the
    /// extension, so ".pdf" becomes "pdf". TryGetValue passes null to FromDbValue when
    /// DATA_APPROVAZIONE is absent, instead of letting the dictionary indexer throw.
    /// </summary>
    public static DocCollegatoRow FromRow(IDictionary<string, object> r) =>
        new(
            Cols.IntOr(r, "ID_DOCUMENTO", 0),
            Cols.IntOr(r, "ID_CARTELLA", 0),
            Cols.Str(r, "COD_DOCUMENTO")?.Trim(),
            Cols.Str(r, "DESCR_DOCUMENTO"),
            Cols.Str(r, "DESCR_TIPO_DOCUMENTO"),
            Cols.Str(r, "STATO_DOC")?.Trim(),
            Cols.IntOr(r, "NRO_REVISIONE", 0),
            Cols.Integer(r, "ID_REVISIONE"),
            IsoDateTime.FromDbValue(r.TryGetValue("DATA_APPROVAZIONE", out var data) ? data : null),
            Cols.Str(r, "ESTENSIONE_FILE")?.TrimStart('.'),
            Cols.Str(r, "DESCR_UBICAZIONE"),
            Cols.Str(r, "NOTE"),
            Cols.Str(r, "NOTE_REV"),
            Cols.IsY(r, "REV_LOCKED"),
            Cols.Integer(r, "FILE_SIZE"));
}

/// <summary>Documento candidato al collegamento.</summary>
public sealed record DocCandidate(
    int IdDocumento,
    string? Cod,
    string? Descr,
    string? TipoDocumento,
    string? Cartella);

/// <summary>Revisione di un documento.</summary>
public sealed record DocRevisioneItem(
    int IdRevisione,
    int NroRevisione,
    string? DataApprovazione);
