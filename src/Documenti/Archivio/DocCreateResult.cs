namespace Syrilio.Documenti.Archivio;

/// <summary>Risultato della creazione controllata di un documento.</summary>
public sealed record DocCreateResult(
    DocCreateStatus Status,
    int? IdDocumento = null,
    int? IdRevisione = null,
    string? DuplicateFolder = null,
    DocDistribuzioneEmailDraft? EmailDraft = null,
    string? UnmanagedExtension = null);
