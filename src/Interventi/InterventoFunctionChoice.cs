/*
 * Immutable record bundling a field, title and function with read-only option members.
 */
namespace Syrilio.Interventi;

public sealed record InterventoFunctionChoice(string Field, string Title, string Function, IReadOnlyList<InterventoOption> Members);
