/*
 * Outcome of importing one file: the created document's data or an error.
 */
namespace Syrilio.Documenti.Import;

public sealed record DocImportItemResult(
    string FileName,
    bool Created,
    int? IdDocumento,
    string? Codice,
    string? Descrizione,
    int? NroRevisione,
    string? Error
);
