/*
 * Immutable request body with a document's type, code, description and optional note.
 */
namespace Syrilio.Documenti;

public sealed record DocCreateTestataBody(
int IdTipoDocumento,
string Codice,
string Descrizione,
string? Note
);
