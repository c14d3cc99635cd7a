using System.Collections.Generic;
using System.Linq;

namespace Syrilio.Opzioni;

/// <summary>
/// Reference constraints as answerable questions: which columns point at another table (and the
/// columns they point at), which unique keys a write reaches, and whether a staged change in the
/// same batch frees a value held by a stored row.
/// </summary>
internal static class OpzioniReferenceRule
{
    /// <summary>
    /// The keys of one child table that point at a parent. A key of more than one column is
    /// left out.
    /// </summary>
    public static List<ForeignKey> ForeignKeysOf(string table, IEnumerable<OpzioniDeleteUsage.ForeignKeyColumn> all) =>
        [.. all.Where(fk => string.Equals(fk.ChildTable, table, System.StringComparison.OrdinalIgnoreCase))
            .GroupBy(fk => fk.ForeignKey)
            .Where(group => group.Count() == 1)
            .Select(group => group.Single())
            .Select(fk => new ForeignKey(fk.ChildColumn, fk.ParentTable, fk.ParentColumn))];

    /// <summary>
    /// A value that must exist in another table: the keys written with a value to look for
    /// (a key without a value is not checked), and the cells that are blank as text, ready to be
    /// requiredness messages rather than lookups.
    /// </summary>
    public static (List<(ForeignKey Key, object Value)> Checks, List<(string Column, string Message)> Blanks) ForeignKeyValues(
        IEnumerable<ForeignKey> keys, IReadOnlyDictionary<string, object?> values, System.Func<string, string> caption)
    {
        var checks = new List<(ForeignKey Key, object Value)>();
        var blanks = new List<(string Column, string Message)>();
        foreach (var key in keys)
        {
            // A missing or null value is not a reference; requiredness is left to other rules.
            if (!values.TryGetValue(key.Column, out var value) || value is null) continue;
            // Whitespace-only text would fail every lookup, so it is reported as missing instead
            // of unknown.
            if (value is string text && string.IsNullOrWhiteSpace(text)) blanks.Add((key.Column, OpzioniRequiredRule.MissingMessage(caption(key.Column))));
            else checks.Add((key, value));
        }
        return (checks, blanks);
    }

    /// <summary>
    /// The unique keys to check: one per key a write reached, unless one of its columns is
    /// skipped. A key is checked only when every one of its columns holds a non-blank value.
    /// </summary>
    public static List<(UniqueKey Key, object?[] Values)> UniqueKeysToCheck(
        IEnumerable<UniqueKey> keys, IReadOnlyDictionary<string, object?> row, IEnumerable<string> written, System.Func<string, bool> skip)
    {
        // Written column names are matched regardless of case, like the key columns.
        var reached = new HashSet<string>(written, System.StringComparer.OrdinalIgnoreCase);
        var checks = new List<(UniqueKey Key, object?[] Values)>();
        foreach (var key in keys)
        {
            // A key the write never touched cannot have changed, and a key with a skipped column
            // is not checked at all.
            if (!key.Columns.Any(reached.Contains) || key.Columns.Any(skip)) continue;
            var values = new object?[key.Columns.Count];
            var whole = true;
            // A cell counts only when present, not null and not whitespace-only text; the loop
            // stops at the first gap, so a partly filled key is never checked.
            for (var i = 0; i < values.Length && whole; i++) { whole = row.TryGetValue(key.Columns[i], out values[i]) && values[i] is not null && (values[i] is not string text || !string.IsNullOrWhiteSpace(text)); }
            if (whole) checks.Add((key, values));
        }
        return checks;
    }

    /// <summary>
    /// Whether this tuple of a key is the first seen in the batch.
    /// Normalized like the checks themselves, case and trailing padding insignificant.
    /// </summary>
    public static bool FirstInBatch(ISet<string> seen, UniqueKey key, object?[] values)
    {
        // Column names are joined and upper-cased so the same key named in different case shares
        // one entry. The unit separator keeps values apart, so "A,B" and "A","B" give different
        // signatures.
        var signature = string.Join(",", key.Columns).ToUpperInvariant() + '\u001F' + string.Join('\u001F', values.Select(Normalized));
        return seen.Add(signature);
    }

    /// <summary>
    /// Whether the stored row holding a key's value has been deleted or had one of the key's
    /// columns rewritten by a staged row at or before the given position.
    /// </summary>
    public static bool Frees(IReadOnlyDictionary<string, object?> stored, UniqueKey key, IEnumerable<StagedRow> staged, int order) =>
        staged.Any(row => row.Order <= order && SameKey(row.Key, stored)
            && (row.Deleted || key.Columns.Any(column => row.Written.Contains(column, System.StringComparer.OrdinalIgnoreCase))));

    /// <summary>Whether the stored row carries the key row's values.</summary>
    private static bool SameKey(IReadOnlyDictionary<string, object?> key, IReadOnlyDictionary<string, object?> stored) =>
        key.All(pair =>
        {
            // Column names match regardless of case; a column absent from the stored row leaves
            // the default pair with a null key, which counts as no match.
            var cell = stored.FirstOrDefault(s => string.Equals(s.Key, pair.Key, System.StringComparison.OrdinalIgnoreCase));
            return cell.Key is not null && Normalized(cell.Value) == Normalized(pair.Value);
        });

    /// <summary>
    /// Text loses trailing padding and case, matching how stored values compare; any other value
    /// becomes invariant-culture text, so a number and its string form compare equal. Null stays
    /// null and equals only null.
    /// </summary>
    private static string? Normalized(object? value) => value is string text ? text.TrimEnd().ToUpperInvariant() : System.Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>The message a value missing from its table is reported with.</summary>
    public static string UnknownMessage(string caption, object value) => $"{caption}: valore inesistente ({System.Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture)})";

    /// <summary>The message a tuple already present is reported with, naming the set - not the key one column at a time.</summary>
    public static string DuplicateMessage(IEnumerable<string> captions) => string.Join(", ", captions) + ": valore già presente";

    /// <summary>A foreign key of one column and the parent column it points at.</summary>
    public sealed record ForeignKey(string Column, string ParentTable, string ParentColumn);

    /// <summary>A unique index's columns in key order.</summary>
    public sealed record UniqueKey(IReadOnlyList<string> Columns);

    /// <summary>
    /// A row of a batch as the rules see it: where it sits, the key of the row it changes,
    /// whether it deletes, and the columns it writes.
    /// </summary>
    public sealed record StagedRow(int Order, IReadOnlyDictionary<string, object?> Key, bool Deleted, IReadOnlyCollection<string> Written);

}
