namespace Syrilio.Menu;

/// <summary>
/// Drops rows belonging to retired modules (kords 25–27 and 33–35).
/// Filtering the flat rows before tree construction also removes folders
/// left empty when their only leaves are retired.
/// </summary>
public static class RetiredModuleFilter
{
    /// <summary>
    /// A row whose KordApp is null never matches this set, so applications without a kord are
    /// always kept.
    /// </summary>
    private static readonly HashSet<int> RetiredKords = [25, 26, 27, 33, 34, 35];

    /// <summary>
    /// The result is a new list. The input sequence is enumerated once.
    /// </summary>
    public static List<MenuRow> Apply(IEnumerable<MenuRow> rows)
        => [.. rows.Where(row => row.KordApp is not { } kord || !RetiredKords.Contains(kord))];
}
