namespace Syrilio.Progetti;

/// <summary>
/// A phase's stored state as committed in the database: whether it is in default mode, whether
/// it has a responsabile and both dates, its percentage, its manual value and its review outcome.
/// </summary>
public sealed record FaseEditState(bool IsDefault, bool HasResponsabile,
    bool HasDataInizio, bool HasDataFine, int Perc, string? Manuale, string? Riesame);
