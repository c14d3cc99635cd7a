using Syrilio.Common;

namespace Syrilio.Evento;

/// <summary>
/// A failed column parked at its position in the payload. An empty
/// <see cref="Field"/> is a whole-payload requirement.
/// </summary>
public sealed record RowFieldProblem(int Index, string Field);

/// <summary>
/// Everything one save found wrong with a row set: the messages in
/// input order plus the positioned problems.
/// </summary>
public sealed record RowSetValidation(
    List<string> Errors, List<RowFieldProblem> Fields);
