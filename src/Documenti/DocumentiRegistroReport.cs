/*
 * Immutable record carrying the report's inputs; Logo may be null.
 */

namespace Syrilio.Documenti;

/// <summary>
/// Record equality compares Logo by array reference, not by byte contents.
/// </summary>
public sealed record DocumentiRegistroReport(
    string CompanyName,
    byte[]? Logo,
    IReadOnlyList<DocumentiRegistroGroup> Groups);
