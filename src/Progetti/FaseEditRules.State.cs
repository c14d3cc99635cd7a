namespace Syrilio.Progetti;

public static partial class FaseEditRules
{
    /// <summary>
    /// The edit state a set of phase values stands in: default mode, responsabile and dates set,
    /// its percentage, the manual-progress flag and the review outcome.
    /// </summary>
    private static FaseEditState StateOf(FaseEditForm f, bool isDefault, string? riesame, string? manuale) =>
        new(isDefault, f.IdResponsabile is not null, f.DataInizio is not null, f.DataFine is not null,
            f.PercAvanzamento, manuale, riesame);
}
