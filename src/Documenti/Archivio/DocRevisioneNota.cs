/*
 * Records carry revision note text; the result pairs a status with an init-only Version, null
 * unless set.
 */
namespace Syrilio.Documenti.Archivio;

public sealed record DocRevisioneNota(string? Note);

public sealed record DocRevisioneNotaInput(string? Note);

public sealed record DocRevisioneNotaResult(DocRevisioneNotaStatus Status)
{
    public string? Version { get; init; }
}
