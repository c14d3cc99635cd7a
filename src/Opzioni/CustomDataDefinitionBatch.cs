using System.Globalization;
using Syrilio.Common;

namespace Syrilio.Opzioni;

/// <summary>One change of a definition row: Values is every posted cell (a deletion brings only
/// the key), Key the key cells; a change with no key is a row being created.</summary>
public sealed record CustomDataChange(IReadOnlyDictionary<string, object?> Values, IReadOnlyDictionary<string, object?>? Key, bool Deleting);

/// <summary>
/// «Gestione anagrafiche»'s batch: the change rows applied to the current set of rows, a change
/// whose id no longer exists being «Record eliminato da un altro utente».
/// </summary>
public static class CustomDataDefinitionBatch
{
    /// <summary>Applies one batch, in change order, to the current rows of a table - a new row appended
    /// whole, an existing one updated cell by cell, a deleted one removed, all matched on the id
    /// column by value. A change whose id is missing is
    /// ApiException.Conflict("Record eliminato da un altro utente").</summary>
    public static void Apply(List<Dictionary<string, object?>> rows, string idColumn, IEnumerable<CustomDataChange> changes)
    {
        // Changes apply in order, so a later change can update or delete a row added earlier in
        // the same batch, matched by the id it was created with.
        foreach (var change in changes)
        {
            if (change.Key is null) // a row being created
            {
                // The copy uses a case-insensitive comparer, so Pick on idColumn finds the id
                // whatever case was posted.
                rows.Add(new Dictionary<string, object?>(change.Values, StringComparer.OrdinalIgnoreCase));
                continue;
            }
            // Convert.ToInt32 turns a missing or null id into 0, which matches a row whose id is 0
            // or null. A non-numeric id throws.
            var identity = ToInt(Pick(change.Key, idColumn));
            var index = rows.FindIndex(row => ToInt(Pick(row, idColumn)) == identity);
            // The list is changed in place, so changes before the conflicting one stay applied.
            if (index < 0) throw ApiException.Conflict("Record eliminato da un altro utente");
            // An update writes only the posted cells; every other cell keeps its value.
            if (change.Deleting) rows.RemoveAt(index);
            else foreach (var (column, value) in change.Values) rows[index][column] = value;
        }
    }

    /// <summary>The messages of the issues the batch newly raises - those already pending counted
    /// off, so an issue left unfixed is not repeated.</summary>
    public static IReadOnlyList<string> NewIssues(IEnumerable<CustomDataIssue> before, IEnumerable<CustomDataIssue> after)
    {
        // Issues are counted as a multiset using their own equality. If X was pending twice and
        // now occurs three times, X is reported once.
        var remaining = before.GroupBy(issue => issue).ToDictionary(group => group.Key, group => group.Count());
        var news = new List<string>();
        foreach (var issue in after)
        {
            if (remaining.TryGetValue(issue, out var count) && count > 0) remaining[issue] = count - 1; // an already-pending issue
            else news.Add(issue.Message);
        }
        return news;
    }

    /// <summary>A batch's cell by column name, or null when absent.</summary>
    internal static object? Pick(IReadOnlyDictionary<string, object?> values, string name)
        => values.TryGetValue(name, out var value) ? value : null;

    internal static int ToInt(object? value) => Convert.ToInt32(value, CultureInfo.InvariantCulture);
}
