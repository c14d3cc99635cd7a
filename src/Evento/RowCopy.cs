namespace Syrilio.Evento;

/// <summary>
/// RowCopy — T25/T28 row templating for a copied step: build an insert
/// row over the insertable columns, set the new PK, overlay the given
/// values and finally remap foreign keys through the supplied maps.
/// </summary>
public static class RowCopy
{
    /// <summary>
    /// <paramref name="src"/>: full source row. <paramref name="insertableCols"/>:
    /// writable columns — the template's insert list, filled from the source
    /// row (null when missing). <paramref name="newPk"/>: fresh PK, or null to
    /// leave the primary key as copied. <paramref name="overrides"/>: values
    /// overlaid on the template. <paramref name="fkRemaps"/>: FK column →
    /// (source value → new value) maps, applied after
    /// <paramref name="overrides"/>; values without a mapping are left as-is.
    /// Column names are compared case-insensitively.
    /// </summary>
    public static Dictionary<string, object?> BuildInsert(
        IDictionary<string, object?> src,
        IReadOnlyList<string> insertableCols,
        string pkCol,
        int? newPk,
        IReadOnlyDictionary<string, object?> overrides,
        IReadOnlyDictionary<string, IReadOnlyDictionary<int, int>> fkRemaps)
    {
        static Dictionary<string, object?> CI()
            => new(StringComparer.OrdinalIgnoreCase);

        var row = CI();
        // Insert columns missing from src become null, and source columns outside the insert list
        // are dropped.
        foreach (var c in insertableCols)
            row[c] = src.TryGetValue(c, out var v) ? v : null;
        // The PK is set before the overrides, so an override naming the PK column wins.
        if (newPk is not null) row[pkCol] = newPk.Value;
        // An override may add a column that is not in the insert list.
        foreach (var (k, v) in overrides) row[k] = v;
        // Remaps run last, so overridden FK values are remapped too. Null and unmapped values
        // stay; a non-numeric value makes Convert.ToInt32 throw. Example: map {5→12} turns 5 into
        // 12.
        foreach (var (col, map) in fkRemaps)
            if (row.TryGetValue(col, out var cur) && cur is not null
                && map.TryGetValue(Convert.ToInt32(cur), out var nv))
                row[col] = nv;
        return row;
    }
}
