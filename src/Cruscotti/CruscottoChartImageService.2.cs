using System.Globalization;

namespace Syrilio.Cruscotti;

/// <summary>
/// Aggrega i dati del cruscotto secondo il layout del pivot e li rende come grafico in PNG.
/// </summary>
public sealed class CruscottoChartImageService
{
    private readonly CruscottoAccessService _access;

    /// <summary>Crea il servizio sopra il servizio di accesso ai dati del cruscotto.</summary>
    public CruscottoChartImageService(CruscottoAccessService access)
    {
        _access = access;
    }

    /// <summary>
    /// PNG del pannello per l'utente e il cruscotto, o null quando i dati non sono disponibili o non si può comporre il grafico.
    /// Le celle vuote restano a 0 (si veda <see cref="AggregatedChart"/>).
    /// </summary>
    public byte[]? Render(int userId, int cruscottoId, int scalePercent, string? skin)
    {
        // Turns a cruscotto's data rows into a category-by-series grid following the pivot layout,
        // then passes the grid to the chart renderer to get PNG bytes. Render gets the data from
        // the access service, builds the grid with Aggregate, and reads the header only to take
        // its title. It returns null when the data outcome is not Ok, the grid has no categories,
        // or any step throws. Aggregate adds categories and series in the order they first appear,
        // keying each on its formatted field values joined with " / ".
        var result = _access.Data(userId, cruscottoId);
        if (result.Outcome != DataOutcome.Ok || result.Data == null)
            return null;
        try
        {
            // Aggregation, header lookup and rendering all sit inside the try, so any exception
            // becomes a null result instead of propagating.
            var agg = Aggregate(result.Data);
            if (agg == null || agg.Categories.Count == 0)
                return null;
            var header = _access.Header(userId, cruscottoId);
            var chart = result.Data.Layout?.Chart;
            return CruscottoChartRenderer.RenderPng(agg, chart, scalePercent, skin, header?.Titolo);
        }
        catch
        {
            return null;
        }
    }

    internal static AggregatedChart? Aggregate(CruscottoDataResponse data)
    {
        var pivot = data.Layout?.Pivot;
        if (pivot == null)
            return null;
        // Ordering by AreaIndex makes the joined label follow the pivot's field order; only the
        // first data field by AreaIndex is charted.
        var rowFields = pivot.Where(p => p.Area == "row").OrderBy(p => p.AreaIndex).Select(p => p.Column).ToList();
        var serieFields = pivot.Where(p => p.Area == "column").OrderBy(p => p.AreaIndex).Select(p => p.Column).ToList();
        var data1 = pivot.Where(p => p.Area == "data").OrderBy(p => p.AreaIndex).FirstOrDefault();
        if (rowFields.Count == 0 || data1 == null)
            return null;
        var summary = data1.Summary;
        var categories = new List<string>();
        var catIndex = new Dictionary<string, int>();
        var series = new List<string>();
        var serIndex = new Dictionary<string, int>();
        // Sum holds the running total, or the current extreme for min/max; Count counts
        // contributing rows; Has tells min/max whether the cell already has a first value.
        var cells = new Dictionary<(int R, int C), (double Sum, int Count, bool Has)>();
        foreach (var row in data.Rows)
        {
            var cat = string.Join(" / ", rowFields.Select(f => Fmt(Get(row, f))));
            // With no column fields, every row maps to one series named with the empty string.
            var ser = serieFields.Count > 0 ? string.Join(" / ", serieFields.Select(f => Fmt(Get(row, f)))) : "";
            if (!catIndex.TryGetValue(cat, out var ci))
            {
                ci = categories.Count;
                catIndex[cat] = ci;
                categories.Add(cat);
            }
            if (!serIndex.TryGetValue(ser, out var si))
            {
                si = series.Count;
                serIndex[ser] = si;
                series.Add(ser);
            }
            var value = Get(row, data1.Column);
            var key = (ci, si);
            // For count, Sum counts only non-null values, and the grid uses Sum: three rows with
            // one null give 2.
            if (summary == "count")
            {
                cells.TryGetValue(key, out var c0);
                cells[key] = (c0.Sum + (value != null ? 1 : 0), c0.Count + 1, true);
                continue;
            }
            // Other summaries skip null values, so a cell that only ever saw nulls is never
            // created and stays 0.
            if (value == null)
                continue;
            var num = ToDouble(value);
            cells.TryGetValue(key, out var c);
            cells[key] = summary switch
            {
                "min" => (c.Has ? Math.Min(c.Sum, num) : num, c.Count + 1, true),
                "max" => (c.Has ? Math.Max(c.Sum, num) : num, c.Count + 1, true),
                _ => (c.Sum + num, c.Count + 1, true), // sum/avg accumulano la somma
            };
        }
        // Tetto al numero di celle del reticolo.
        if ((long)categories.Count * Math.Max(1, series.Count) > 2_000_000)
            return null;
        var values = new double[categories.Count, series.Count];
        foreach (var kv in cells)
        {
            var (ci, si) = kv.Key;
            var (sum, count, _) = kv.Value;
            // Avg divides by the number of non-null values, e.g. 4 and 6 give 5; any summary not
            // named here falls back to the plain sum.
            values[ci, si] = summary == "avg" && count > 0 ? sum / count : sum;
        }
        return new AggregatedChart(categories, series, values, data1.Column);
    }

    /// <summary>
    /// A missing column reads as null, so it is treated like an empty value.
    /// </summary>
    private static object? Get(IReadOnlyDictionary<string, object?> row, string col)
        => row.TryGetValue(col, out var v) ? v : null;

    /// <summary>
    /// Labels use invariant formatting: 3.14159 becomes "3.14" and 2.0 becomes "2", so different
    /// values can share one category.
    /// </summary>
    private static string Fmt(object? v) => v switch
    {
        null => "",
        DateTime d => d.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture),
        double d => d.ToString("0.##", CultureInfo.InvariantCulture),
        decimal d => d.ToString("0.##", CultureInfo.InvariantCulture),
        float d => d.ToString("0.##", CultureInfo.InvariantCulture),
        _ => v.ToString() ?? "",
    };

    /// <summary>
    /// Strings that fail to parse become 0 but still count for avg: "abc" and 4 average to 2.
    /// </summary>
    private static double ToDouble(object? v) => v switch
    {
        null => 0,
        double d => d,
        decimal d => (double)d,
        float d => d,
        int d => d,
        long d => d,
        short d => d,
        byte d => d,
        bool d => d ? 1 : 0,
        string s => double.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out var p) ? p : 0,
        _ => double.TryParse(v.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out var x) ? x : 0,
    };
}
