namespace Syrilio.Evento;

/// <summary>
/// The closure result shown next to a disposizione.
/// Pure value logic, no I/O, so the rule lives in one testable place.
/// </summary>
public static class DisposizioneEsito
{
    /// <summary>
    /// Shown for a closed check-list disposizione with multiple results and no result
    /// description of its own.
    /// </summary>
    public const string Multiplo = "M";

    public static string Display(
        string? workflowType, bool multiple, bool closed,
        string? resultDescr, string? esito)
    {
        // Blank trims, so a whitespace-only description counts as missing and a padded one is
        // shown trimmed.
        var result = Blank(resultDescr);
        // Example: workflow " C ", multiple, closed, description "  " gives "M"; the same with
        // description "OK" gives "OK".
        if (closed && multiple && result is null
            && string.Equals(workflowType?.Trim(), "C", StringComparison.Ordinal))
            return Multiplo;
        // Falls back to the esito, itself blanked, so the result may be null.
        return result ?? Blank(esito);
    }

    private static string? Blank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
}
