namespace Syrilio.Menu;

using System.Collections.Generic;
using System.Linq;

/// <summary>Filter for the lightweight web client. Without a light list, every row is kept.
/// <list type="bullet">
/// <item>Menu leaves without a <c>WEBURL</c> whose <c>KORD_APP</c> is not in the light list are removed.</item>
/// </list></summary>
public static class LightMenuFilter
{
    /// <summary>
    /// A null light list keeps every row. Rows with a WebUrl always stay. Rows with no WebUrl and
    /// no KordApp are always dropped.
    /// </summary>
    public static List<MenuRow> Apply(IEnumerable<MenuRow> rows, IReadOnlyCollection<int> lightKords)
        => lightKords is null
            ? [.. rows]
            : [.. rows.Where(row => row.WebUrl != null
                || (row.KordApp is { } kord && lightKords.Contains(kord)))];
}
