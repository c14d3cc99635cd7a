using System.Globalization;
using System.Text;

namespace Syrilio.Cruscotti;

/// <summary>A dashboard as offered to a user: id, code, description and department.</summary>
public sealed record CruscottoUserDto(int Id, string Cod, string Descr, string Reparto);

/// <summary>Preview request payload: the code of the query to run.</summary>
public sealed record CruscottoPreviewForm(string CodiceQuery);

/// <summary>One pivot column's configuration extracted from the <c>TcxDBPivotGridField</c> DX section family.</summary>
public sealed record PivotFieldLayout(string Column, string Area, int AreaIndex, string Summary, IReadOnlyList<string> FilterValues);

/// <summary>Grid column layout extracted from the <c>TcxGridDBColumn</c> DX sections, matched by result-column index.</summary>
public sealed record GridColumnLayout(string Column, int Order, int Width, bool Visible);

/// <summary>Chart type derived from the <c>TcxGridChartView</c> <c>ActiveDiagram</c> string.</summary>
public sealed record ChartLayout(string Type, bool Rotated, string Diagram);

/// <summary>
/// Normalizes dashboard layout blobs into what the web dashboard screen needs.
/// Only the top-level view's columns are returned.
/// </summary>
public static class CruscottoLayout
{
    /// <summary>Keeps only ASCII letters and digits — DevExpress section names drop other chars.</summary>
    public static string Sanitize(string caption)
    {
        if (string.IsNullOrEmpty(caption)) return "";
        var sb = new StringBuilder(caption.Length);
        foreach (var ch in caption)
            if ((ch >= 'A' && ch <= 'Z') || (ch >= 'a' && ch <= 'z') || (ch >= '0' && ch <= '9')) sb.Append(ch);
        return sb.ToString();
    }

    private const string PivotFieldPrefix = "pvtgrdCruscotti";

    private static readonly Dictionary<string, string> AreaMap = new(StringComparer.Ordinal)
    {
        ["faRow"] = "row", ["faColumn"] = "column", ["faData"] = "data", ["faFilter"] = "filter",
    };

    private static readonly Dictionary<string, string> SummaryMap = new(StringComparer.Ordinal)
    {
        ["stSum"] = "sum", ["stCount"] = "count", ["stMin"] = "min", ["stMax"] = "max", ["stAverage"] = "avg",
    };

    /// <summary>
    /// Maps the parsed pivot DX view (keys are paths whose last segment is <c>pvtgrdCruscotti&lt;Col&gt;</c>,
    /// values are the <c>TcxDBPivotGridField</c> sections) to per-column layout. Other sections in the
    /// same blob are skipped.
    /// Returns null when no matching pivot field section is present.
    /// </summary>
    public static IReadOnlyList<PivotFieldLayout>? FromPivotView(
        IReadOnlyDictionary<string, DxSection> store, IReadOnlyList<string> columnNames)
    {
        var bySanitized = new Dictionary<string, string>(StringComparer.Ordinal);
        // When two column names sanitize to the same key, the later one wins, so its section maps
        // to that column only.
        foreach (var name in columnNames) bySanitized[Sanitize(name)] = name;
        var result = new List<PivotFieldLayout>();
        foreach (var (path, section) in store)
        {
            if (section.Type != "TcxDBPivotGridField") continue;
            // With no '/' LastIndexOf gives -1, so the whole path is the leaf.
            var leaf = path[(path.LastIndexOf('/') + 1)..];   // last segment = the section's own name
            if (!leaf.StartsWith(PivotFieldPrefix, StringComparison.Ordinal)) continue;
            // For example "pvtgrdCruscottiTotale" leaves "Totale", compared against sanitized
            // column names.
            var sanitized = leaf[PivotFieldPrefix.Length..];
            if (!bySanitized.TryGetValue(sanitized, out var name)) continue;
            // An unknown or missing Area falls back to "filter", which keeps the field out of
            // rows, columns and data.
            var area = section.Keys.TryGetValue("Area", out var areaStr) && AreaMap.TryGetValue(areaStr, out var ma) ? ma : "filter";
            var areaIndex = section.Keys.TryGetValue("AreaIndex", out var aiStr) && int.TryParse(aiStr, out var ai) ? ai : 0;
            // An unknown or missing SummaryType falls back to "sum".
            var summary = section.Keys.TryGetValue("SummaryType", out var sumStr) && SummaryMap.TryGetValue(sumStr, out var ms) ? ms : "sum";
            var filter = section.Keys.TryGetValue("Filter", out var filterStr) ? DecodeFilterValues(filterStr) : (IReadOnlyList<string>)Array.Empty<string>();
            result.Add(new PivotFieldLayout(name, area, areaIndex, summary, filter));
        }
        // Null rather than an empty list signals that no pivot section matched any result column.
        return result.Count > 0 ? result : null;
    }

    /// <summary>
    /// Decodes a hex-encoded pivot filter value list (optionally prefixed with <c>Hex:</c>): a non-zero
    /// format byte, an Int32 count, then per value a type tag byte, an Int32 char length and the UTF-16 chars.
    /// Anything undecodable yields an empty list.
    /// </summary>
    public static IReadOnlyList<string> DecodeFilterValues(string? hexLiteral)
    {
        if (string.IsNullOrEmpty(hexLiteral)) return Array.Empty<string>();
        var hex = hexLiteral.StartsWith("Hex:", StringComparison.Ordinal) ? hexLiteral[4..] : hexLiteral;
        var bytes = FromHex(hex);
        if (bytes is null || bytes.Length < 5 || bytes[0] == 0) return Array.Empty<string>();
        var count = System.BitConverter.ToInt32(bytes, 1);
        // The 4096 cap bounds the list's initial capacity, so a corrupt count cannot force a huge
        // allocation.
        if (count <= 0 || count > 4096) return Array.Empty<string>();
        var list = new List<string>(count);
        int p = 5;   // [0]=format byte, [1..4]=count
        try
        {
            // Stopping at the end of the buffer can return fewer values than the count when the
            // data ends exactly on a value boundary.
            for (int i = 0; i < count && p < bytes.Length; i++)
            {
                p += 1;                                           // skip the type tag
                // ToInt32 throws ArgumentException when fewer than four bytes remain after the
                // tag; the catch below turns that into an empty list.
                int len = System.BitConverter.ToInt32(bytes, p); p += 4;
                int byteLen = len * 2;
                // The length check runs before any read, so a negative or overrunning length drops
                // the whole list rather than returning a partial one.
                if (len < 0 || p + byteLen > bytes.Length) return Array.Empty<string>();
                list.Add(Encoding.Unicode.GetString(bytes, p, byteLen));
                p += byteLen;
            }
        }
        catch (ArgumentException) { return Array.Empty<string>(); }   // truncated data → treat as undecodable
        return list;
    }

    private static byte[]? FromHex(string hex)
    {
        // An odd length cannot split into byte pairs, so it is treated as undecodable, as is an
        // empty string.
        if (hex.Length == 0 || (hex.Length & 1) == 1) return null;
        var b = new byte[hex.Length / 2];
        for (int i = 0; i < b.Length; i++)
        {
            if (!byte.TryParse(hex.AsSpan(i * 2, 2), NumberStyles.HexNumber, null, out b[i])) return null;
        }
        return b;
    }

    /// <summary>
    /// Maps the parsed grid DX view to per-column layout keyed by result-column index (the numeric last
    /// path segment). <see cref="GridColumnLayout.Order"/> is the stored <c>Index</c>, falling back to the
    /// column's position.
    /// </summary>
    public static IReadOnlyList<GridColumnLayout>? FromGridView(
        IReadOnlyDictionary<string, DxSection> store, IReadOnlyList<string> columnNames)
    {
        var result = new List<GridColumnLayout>();
        foreach (var (path, section) in store)
        {
            if (section.Type != "TcxGridDBColumn") continue;
            var leaf = path[(path.LastIndexOf('/') + 1)..];
            // Only purely numeric leaves within the result's column range are used; others are
            // skipped, not reported.
            if (!int.TryParse(leaf, out var i) || i < 0 || i >= columnNames.Count) continue;
            // Without a parsable Index the column's position stands in, so two sections may end up
            // with the same Order.
            var order = section.Keys.TryGetValue("Index", out var idxStr) && int.TryParse(idxStr, out var o) ? o : i;
            var width = section.Keys.TryGetValue("Width", out var wStr) && int.TryParse(wStr, out var w) ? w : 0;
            // A column is hidden only when Visible is "False" in any casing; a missing key or any
            // other value keeps it visible.
            var visible = !section.Keys.TryGetValue("Visible", out var vStr) || !string.Equals(vStr, "False", StringComparison.OrdinalIgnoreCase);
            result.Add(new GridColumnLayout(columnNames[i], order, width, visible));
        }
        return result.Count > 0 ? result : null;
    }

    /// <summary>
    /// Reads the chart type from the <c>TcxGridChartView</c> section's <c>ActiveDiagram</c> string (e.g.
    /// <c>TcxBarDiagram1</c>, <c>TcxPieDiagram1</c>), with <c>Rotated</c> set for bar diagrams that are
    /// neither line nor pie charts.
    /// </summary>
    public static ChartLayout? ChartFromViews(IReadOnlyDictionary<string, DxSection> chartView)
    {
        // Only the first TcxGridChartView section found is used.
        foreach (var section in chartView.Values)
        {
            if (section.Type != "TcxGridChartView") continue;
            // A missing ActiveDiagram gives an empty string, which falls through to a plain "bar"
            // that is not rotated.
            var diagram = section.Keys.TryGetValue("ActiveDiagram", out var diag) ? diag : "";
            var stacked = diagram.Contains("Stacked", StringComparison.OrdinalIgnoreCase);
            var bar = diagram.Contains("Bar", StringComparison.OrdinalIgnoreCase);
            // Pie is checked before Stacked, so a diagram naming both counts as pie; Line is
            // tested only when neither matched.
            var type = diagram.Contains("Pie", StringComparison.OrdinalIgnoreCase)
                ? "pie"
                : stacked ? "stackedbar"
                : diagram.Contains("Line", StringComparison.OrdinalIgnoreCase) ? "line" : "bar";
            // Rotated holds only for "bar" or "stackedbar" types whose diagram string contains
            // "Bar".
            return new ChartLayout(type, Rotated: bar && type is not ("line" or "pie"), CruscottoChartDiagram.KindOf(diagram));
        }
        return null;
    }

    /// <summary>
    /// Parses the pivot, grid and chart layout blobs and produces the final per-column/chart-level layout;
    /// a missing blob just omits that layer's contribution.
    /// </summary>
    public static CruscottoRenderLayout Build(
        CruscottoLayoutBlobs blobs, int viewType, bool showChart, IReadOnlyList<ResultColumn> columns)
    {
        var columnNames = new List<string>(columns.Count);
        foreach (var c in columns) columnNames.Add(c.Name);
        // A null blobs object or missing blob leaves that layer null instead of throwing.
        var pivot = blobs?.PivotView is { } pv ? FromPivotView(DxPropertyStore.Parse(pv), columnNames) : null;
        var grid = blobs?.GridView is { } gr ? FromGridView(DxPropertyStore.Parse(gr), columnNames) : null;
        var chart = blobs?.ChartView is { } cv ? ChartFromViews(DxPropertyStore.Parse(cv)) : null;
        // Only viewType 1 selects the pivot; every other value renders as a grid.
        return new CruscottoRenderLayout(viewType == 1 ? "pivot" : "grid", showChart, pivot, grid, chart);
    }
}
