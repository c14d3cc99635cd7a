/*
 * Groups the target document, revision origin and file for a new revision.
 */
namespace Syrilio.Documenti.Archivio;

public sealed record DocCreateRevisioneInput(
    int IdDocumento,
    DocRevisionOrigine Origine,
    DocCreateFileSource File,
    int? IdDocumentoSorgente);
