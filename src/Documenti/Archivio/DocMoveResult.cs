/*
 * Wraps only a DocMoveStatus, so two results with the same status compare equal.
 */
namespace Syrilio.Documenti.Archivio;

public sealed record DocMoveResult(DocMoveStatus Status);
