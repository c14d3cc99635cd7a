/*
 * Turns a cruscotto's rows into a chart image. Render fetches the data through the access service
 * and calls Aggregate to build the category/series matrix. It then adds the header title and
 * passes everything to the renderer, returning null on any failure. Aggregate reads the pivot
 * layout and drops rows that fail any filter. It gives categories and series indices in the order
 * they first appear, keeps one running accumulator per cell, and then fills the matrix. The static
 * helpers build filter keys, build label text and coerce values to double.
 */
using System.Globalization;

namespace Syrilio.Cruscotti;

/// <summary>
/// Produces chart images of a cruscotto — used today for the browser print preview. The rows
/// are aggregated into the chart: categories from the row fields, series from the column
/// fields, against one value.
/// </summary>
public sealed class CruscottoChartImageService
{
    private readonly CruscottoAccessService _access;

    public CruscottoChartImageService(CruscottoAccessService access) => _access = access;

    /// <summary>The chart as PNG at the given scale, or null when the cruscotto has nothing to chart.</summary>
    public byte[] Render(int userId, int cruscottoId, int scalePercent, string skin)
    {
        // A non-Ok outcome or missing data returns null before any work.
        var data = _access.Data(userId, cruscottoId);
        if (data.Outcome != DataOutcome.Ok || data.Data == null)
            return null;
        try
        {
            // Aggregate returns null when there is no pivot, no row field, no data field, or the
            // matrix would be too large.
            var ch = Aggregate(data.Data);
            if (ch == null || ch.Categories.Count == 0)
                return null;
            // The header is fetched only once there is something to draw. A missing header gives a
            // null title.
            var title = _access.Header(userId, cruscottoId)?.Titolo;
            return CruscottoChartRenderer.RenderPng(ch, data.Data.Layout?.Chart, scalePercent, skin, title);
        }
        catch
        {
            // A malformed layout or number must not break the print page: it just renders no chart.
            return null;
        }
    }

    internal static AggregatedChart Aggregate(CruscottoDataResponse data)
    {
        var pivot = data.Layout?.Pivot;
        if (pivot == null)
            return null;

        // Row fields = the x axis (one category per combination, joined "a / b"); the first "data"
        // field = the measure. Levels deeper than the chart's active data level are not charted.
        var rows = pivot.Where(p => p.Area == "row").OrderBy(p => p.AreaIndex).Select(p => p.Column).ToList();
        // Example: with row fields [A, B, C], level 0 keeps [A], level 1 keeps [A, B], and level 2
        // or higher keeps all three.
        if (data.Layout?.Chart?.ActiveDataLevel is { } lvl && lvl < rows.Count - 1)
            rows.RemoveRange(lvl + 1, rows.Count - lvl - 1);
        // Filters come from fields in any area. A row must match every filter, and a null value
        // never matches.
        var filters = pivot.Where(p => p.FilterValues.Count > 0)
            .Select(p => (p.Column, set: p.FilterValues.ToHashSet(StringComparer.Ordinal)))
            .ToArray();
        var cols = pivot.Where(p => p.Area == "column").OrderBy(p => p.AreaIndex).Select(p => p.Column).ToList();
        // Only the first data field by AreaIndex is charted.
        var dataField = pivot.Where(p => p.Area == "data").OrderBy(p => p.AreaIndex).FirstOrDefault();
        if (rows.Count == 0 || dataField == null)
            return null;

        var summary = dataField.Summary;
        var categories = new List<string>();
        var rowIndex = new Dictionary<string, int>();
        // Series from the column fields, in order of first appearance.
        var series = new List<string>();
        var seriesIndex = new Dictionary<string, int>();
        // The seen flag separates a real first value from the default tuple, so min and max start
        // from the first value rather than from 0.
        var acc = new Dictionary<(int, int), (double v, int n, bool seen)>();
        foreach (var row in data.Rows)
        {
            // The key must have the same text form as the stored FilterValues, hence FilterKey
            // rather than Fmt.
            if (filters.Any(f => FilterKey(Get(row, f.Column)) is not { } k || !f.set.Contains(k)))
                continue; // a row outside the filter stays out of the chart
            // Example: "Nord" and 3.456 give the category "Nord / 3.46". A null value becomes "",
            // giving "Nord / ".
            var key = string.Join(" / ", rows.Select(c => Fmt(Get(row, c))));
            // With no column fields every row lands in one series named "".
            var ser = cols.Count > 0 ? string.Join(" / ", cols.Select(c => Fmt(Get(row, c)))) : "";
            if (!rowIndex.TryGetValue(key, out var r))
            {
                r = categories.Count;
                rowIndex[key] = r;
                categories.Add(key);
            }
            if (!seriesIndex.TryGetValue(ser, out var c))
            {
                c = series.Count;
                seriesIndex[ser] = c;
                series.Add(ser);
            }

            var raw = Get(row, dataField.Column);
            var k = (r, c);
            // For count, v counts non-null values and n counts rows. Only v reaches the matrix.
            if (summary == "count")
            {
                acc.TryGetValue(k, out var prev);
                acc[k] = (prev.v + (raw != null ? 1 : 0), prev.n + 1, true);
                continue;
            }
            // A null value still registers its category and series above, so an all-null cell
            // stays 0.
            if (raw == null)
                continue;
            var v = ToDouble(raw);
            acc.TryGetValue(k, out var cur);
            // Any summary other than avg, min or max, including an unknown one, sums. Example for
            // avg: 2 and 4 accumulate to v=6, n=2, giving 3 below.
            acc[k] = summary switch
            {
                "avg" => (cur.v + v, cur.n + 1, true),
                "min" => (cur.seen ? Math.Min(cur.v, v) : v, cur.n + 1, true),
                "max" => (cur.seen ? Math.Max(cur.v, v) : v, cur.n + 1, true),
                _ => (cur.v + v, cur.n + 1, true),
            };
        }

        // The long cast keeps the product from overflowing int. Example: 2000 categories by 1001
        // series is 2,002,000 cells, so it returns null.
        if ((long)categories.Count * Math.Max(1, series.Count) > 2_000_000)
            return null; // refuse overflow cubes: no usable chart, and the array would throw
        // Cells with no accumulator entry stay 0.
        var values = new double[categories.Count, series.Count];
        foreach (var ((r, c), (v, n, _)) in acc)
            values[r, c] = summary == "avg" && n > 0 ? v / n : v;
        // The value label is the data field's column name.
        return new AggregatedChart(categories, series, values, dataField.Column);
    }

    private static object Get(IReadOnlyDictionary<string, object> row, string col) =>
        row.TryGetValue(col, out var v) ? v : null;

    // Culture-independent, precision-complete key for the report filter: round-trip for floats,
    // dd/MM/yyyy for dates at midnight and ISO with the time otherwise, else the invariant text.
    private static string FilterKey(object value) => value switch
    {
        null or DBNull => null,
        decimal d => d.ToString("G29", CultureInfo.InvariantCulture),
        double d => d.ToString("R", CultureInfo.InvariantCulture),
        float f => f.ToString("R", CultureInfo.InvariantCulture),
        DateTime d => d.TimeOfDay == TimeSpan.Zero ? d.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture) : d.ToString("O", CultureInfo.InvariantCulture),
        _ => Convert.ToString(value, CultureInfo.InvariantCulture),
    };

    // Dates as dd/MM/yyyy.
    private static string Fmt(object v) => v switch
    {
        null => "",
        DateTime d => d.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture),
        double d => d.ToString("0.##", CultureInfo.InvariantCulture),
        decimal d => d.ToString("0.##", CultureInfo.InvariantCulture),
        float f => f.ToString("0.##", CultureInfo.InvariantCulture),
        _ => v.ToString() ?? "",
    };

    /// <summary>
    /// An unparseable string becomes 0 instead of throwing, so it still adds to sums and can set
    /// min or max.
    /// </summary>
    private static double ToDouble(object v) => v switch
    {
        null => 0,
        double d => d,
        decimal d => (double)d,
        float f => f,
        int i => i,
        long l => l,
        short s => s,
        byte b => b,
        bool b => b ? 1 : 0,
        string s => double.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out var n) ? n : 0,
        _ => double.TryParse(v.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out var n2) ? n2 : 0,
    };
}
