/*
 * Bundles the values for creating a document with its file; the four trailing flags default to
 * false when omitted.
 */
namespace Syrilio.Documenti.Archivio;

public sealed record DocCreateInput(
    int IdCartella,
    int IdTipoDocumento,
    string? Codice,
    string? Descrizione,
    string? ContenutoSintetico,
    string? NoteRevisione,
    int NroRevisione,
    DocCreateFileSource File,
    int? IdDocumentoSorgente,
    bool Approva = false,
    bool Verifica = false,
    bool InviaMessaggio = false,
    bool RequireImportRoles = false);
