/*
 * Immutable records carrying the input and the result for deleting or annotating a linked
 * document.
 */
namespace Syrilio.Documenti.Archivio;

public sealed record DocCollegatoDeleteInput(int IdDocumento, string Verso);

public sealed record DocCollegatoNoteInput(int IdDocumento, string Verso, string? Note);

public sealed record DocCollegatoResult(DocCollegatoStatus Status, int Added = 0);
