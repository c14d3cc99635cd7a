/*
 * Converts a dashboard's stored layout blobs into a CruscottoRenderLayout. Build collects the
 * result column names and has DxPropertyStore parse each blob that is present into a
 * path-to-section map. It passes those maps to FromPivotView, FromGridView and ChartFromViews,
 * which pick sections by their Type and read named keys, using defaults when a key is missing or
 * unparsable. Pivot fields are matched to columns through Sanitize, grid columns by numeric
 * position, and pivot filter values are decoded from a hex byte string. Each reader returns null
 * when it finds nothing, so the caller keeps the automatic layout.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Syrilio.Cruscotti
{
    // Grafia dei descrittori dxPivotGrid: SANITIZE (caratteri fuori da
    // A-Za-z0-9 rimossi); area faRow/faColumn/faData/faFilter; somma
    // stSum/stCount/stMin/stMax/stAverage; valori del filtro codificati
    // in esadecimale (conteggio int LE, poi per ogni valore un byte
    // separatore, la lunghezza in caratteri e la stringa UTF-16).

    /// <summary>
    /// Layout nativo di un campo pivot ricavato dal blob legacy di un cruscotto.
    /// </summary>
    public sealed record PivotFieldLayout(
        string Column,
        string Area,
        int AreaIndex,
        string Summary,
        IReadOnlyList<string> FilterValues);

    /// <summary>Descrittori dxPivotGrid/cxGrid legacy → layout nativo del cruscotto.</summary>
    public static class CruscottoLayout
    {
        /// <summary>
        /// Pivot field sections are named by this prefix followed by the sanitized column name, and
        /// FromPivotView uses the rest of the name as its lookup key.
        /// </summary>
        private const string PivotFieldPrefix = "pvtgrdCruscotti";

        /// <summary>
        /// SANITIZE: caratteri fuori da A-Za-z0-9 rimossi.
        /// </summary>
        public static string Sanitize(string caption)
        {
            if (string.IsNullOrEmpty(caption))
            {
                return "";
            }

            var sb = new StringBuilder(caption.Length);
            foreach (var c in caption)
            {
                // Only ASCII letters and digits are kept, so accented letters, spaces and
                // punctuation are dropped: "Qtà (kg)" becomes "Qtkg".
                if (c is ((>= 'A' and <= 'Z') or (>= 'a' and <= 'z') or (>= '0' and <= '9')))
                {
                    sb.Append(c);
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Maps legacy area names to native ones; a missing or unknown Area falls back to "filter"
        /// in FromPivotView.
        /// </summary>
        private static readonly Dictionary<string, string> AreaMap =
            new(StringComparer.Ordinal)
            {
                ["faRow"] = "row",
                ["faColumn"] = "column",
                ["faData"] = "data",
                ["faFilter"] = "filter",
            };

        /// <summary>
        /// Maps legacy summary names to native ones; a missing or unknown SummaryType falls back to
        /// "sum" in FromPivotView.
        /// </summary>
        private static readonly Dictionary<string, string> SummaryMap =
            new(StringComparer.Ordinal)
            {
                ["stSum"] = "sum",
                ["stCount"] = "count",
                ["stMin"] = "min",
                ["stMax"] = "max",
                ["stAverage"] = "avg",
            };

        /// <summary>
        /// Blob pivot legacy → stesso modello (colonne dichiarate nella query
        /// NOME = SANITIZE(Caption) = SANITIZE(MappingField)). Null se non si
        /// ricava nulla (resta il layout automatico).
        /// </summary>
        public static IReadOnlyList<PivotFieldLayout>? FromPivotView(
            IReadOnlyDictionary<string, DxSection> store,
            IReadOnlyList<string> columnNames)
        {
            // Keys are sanitized names and values are real column names; when two columns sanitize
            // to the same key, the later one in columnNames wins.
            var byName = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var c in columnNames)
            {
                byName[Sanitize(c)] = c;
            }

            foreach (var c in columnNames)
            {
                // Fallback per query che producono colonne già sanitizzate
                // (Caption pulito → SANITIZE idempotente): il nome reale vince.
                byName[c] = c;
            }

            var layout = new List<PivotFieldLayout>();
            // Each TcxDBPivotGridField section gives at most one entry; sections of other types,
            // or whose name matches no column, are skipped.
            foreach (var (path, section) in store)
            {
                if (section.Type != "TcxDBPivotGridField")
                {
                    continue;
                }

                // The leaf is the text after the last slash, or the whole path when there is no
                // slash, because LastIndexOf returns -1 and the slice then starts at 0.
                var leaf = path[(path.LastIndexOf('/') + 1)..];
                // Example: the leaf "pvtgrdCruscottiImporto" leaves "Importo", which matches a
                // column named "Importo" or one such as "Importo €" that sanitizes to it.
                if (!leaf.StartsWith(PivotFieldPrefix, StringComparison.Ordinal)
                    || !byName.TryGetValue(leaf[PivotFieldPrefix.Length..], out var column))
                {
                    continue;
                }

                var area = section.Keys.TryGetValue("Area", out var rawArea)
                    && AreaMap.TryGetValue(rawArea, out var mappedArea) ? mappedArea : "filter";
                // AreaIndex defaults to 0 when it is missing or is not an invariant-culture
                // integer, so several fields can share index 0.
                var areaIndex = section.Keys.TryGetValue("AreaIndex", out var rawIdx)
                    && TryInt(rawIdx, out var idx) ? idx : 0;
                var summary = section.Keys.TryGetValue("SummaryType", out var rawSum)
                    && SummaryMap.TryGetValue(rawSum, out var sum) ? sum : "sum";
                // A Filter key is decoded only when present; a malformed value gives an empty
                // list, not an exception.
                var filter = section.Keys.TryGetValue("Filter", out var rawFilter)
                    ? DecodeFilterValues(rawFilter) : Array.Empty<string>();

                layout.Add(new PivotFieldLayout(column, area, areaIndex, summary, filter));
            }

            // An empty list becomes null, so Build passes on null and the automatic layout stays
            // in place.
            return layout.Count > 0 ? layout : null;
        }

        /// <summary>
        /// Valori del filtro: "Hex:" opzionale, poi un primo byte diverso da 0,
        /// int little-endian del numero di valori e, per ogni valore: byte
        /// separatore, int little-endian della lunghezza in caratteri, stringa
        /// UTF-16 little-endian.
        /// </summary>
        public static IReadOnlyList<string> DecodeFilterValues(string? hexLiteral)
        {
            if (string.IsNullOrEmpty(hexLiteral))
            {
                return Array.Empty<string>();
            }

            // The "Hex:" prefix is optional and case-sensitive; what follows must be an even
            // number of hex digits, or FromHex returns null.
            var hex = hexLiteral.StartsWith("Hex:", StringComparison.Ordinal)
                ? hexLiteral[4..] : hexLiteral;
            var bytes = FromHex(hex);
            // Five bytes is the smallest valid header: a leading byte that must be non-zero, then
            // the little-endian value count at offset 1.
            if (bytes is null || bytes.Length < 5 || bytes[0] == 0)
            {
                return Array.Empty<string>();
            }

            var count = BitConverter.ToInt32(bytes, 1);
            // A count outside 1..4096 is treated as unreadable and yields no values.
            if (count <= 0 || count > 4096)
            {
                return Array.Empty<string>();
            }

            var values = new List<string>(count);
            var pos = 5;
            // Example: a header with count 1, a separator byte, a length of 2 and four bytes of
            // UTF-16 make 14 bytes (28 hex digits) and one two-character value. A read past the
            // end makes BitConverter throw, and the catch turns that into an empty list. If the
            // data ends before count values are read, the values read so far are returned.
            try
            {
                for (var i = 0; i < count && pos < bytes.Length; i++)
                {
                    pos++;                                   // separatore 00
                    var charCount = BitConverter.ToInt32(bytes, pos);
                    pos += 4;
                    var byteCount = charCount * 2;
                    // A negative length, or one that runs past the buffer, rejects the whole
                    // filter and not just this value.
                    if (charCount < 0 || pos + byteCount > bytes.Length)
                    {
                        return Array.Empty<string>();
                    }

                    values.Add(Encoding.Unicode.GetString(bytes, pos, byteCount));
                    pos += byteCount;
                }
            }
            catch (ArgumentException)
            {
                return Array.Empty<string>();
            }

            return values;
        }

        private static byte[]? FromHex(string hex)
        {
            // Empty or odd-length input cannot form whole bytes and returns null.
            if (hex.Length == 0 || (hex.Length & 1) == 1)
            {
                return null;
            }

            var bytes = new byte[hex.Length / 2];
            for (var i = 0; i < bytes.Length; i++)
            {
                // Each byte comes from two hex digits in either case; any other character fails
                // the whole conversion.
                if (!byte.TryParse(
                        hex.AsSpan(i * 2, 2),
                        System.Globalization.NumberStyles.HexNumber,
                        null,
                        out bytes[i]))
                {
                    return null;
                }
            }

            return bytes;
        }

        /// <summary>
        /// The invariant culture keeps parsing independent of the server locale;
        /// NumberStyles.Integer allows surrounding whitespace and a leading sign.
        /// </summary>
        private static bool TryInt(string s, out int value) =>
            int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out value);

        /// <summary>
        /// Blob grid legacy → colonne nell'ordine visuale e visibilità. Null se
        /// non si ricava nulla (resta il layout automatico).
        /// </summary>
        public static IReadOnlyList<GridColumnLayout>? FromGridView(
            IReadOnlyDictionary<string, DxSection> store,
            IReadOnlyList<string> columnNames)
        {
            var layout = new List<GridColumnLayout>();
            foreach (var (path, section) in store)
            {
                if (section.Type != "TcxGridDBColumn")
                {
                    continue;
                }

                var leaf = path[(path.LastIndexOf('/') + 1)..];
                // A grid column section is named by the zero-based position of its column in
                // columnNames; a name that is not an integer in range is skipped.
                if (!TryInt(leaf, out var dataIndex) || dataIndex < 0 || dataIndex >= columnNames.Count)
                {
                    continue;
                }

                // Index is the visual position and defaults to the data position; Width defaults
                // to 0.
                var index = section.Keys.TryGetValue("Index", out var rawIdx)
                    && TryInt(rawIdx, out var idx) ? idx : dataIndex;
                var width = section.Keys.TryGetValue("Width", out var rawW)
                    && TryInt(rawW, out var w) ? w : 0;
                // A column is visible unless Visible is "False". It is also kept visible when it
                // was visible before grouping or has a GroupIndex of 0 or more.
                var visible = !section.Keys.TryGetValue("Visible", out var rawVis)
                    || !string.Equals(rawVis, "False", StringComparison.OrdinalIgnoreCase);
                var beforeGrouping = section.Keys.TryGetValue("WasVisibleBeforeGrouping", out var rawWvg)
                    && string.Equals(rawWvg, "True", StringComparison.OrdinalIgnoreCase);
                var groupedOut = section.Keys.TryGetValue("GroupIndex", out var rawGrp)
                    && TryInt(rawGrp, out var grp) && grp >= 0;

                layout.Add(new GridColumnLayout(
                    columnNames[dataIndex], index, width, visible || beforeGrouping || groupedOut));
            }

            return layout.Count > 0 ? layout : null;
        }

        /// <summary>
        /// Chart view legacy → vista nativa e tipo del grafico.
        /// </summary>
        public static ChartLayout? ChartFromViews(
            IReadOnlyDictionary<string, DxSection> chartView)
        {
            // Only the first TcxGridChartView section in the map's enumeration order is used; any
            // later ones are ignored.
            foreach (var section in chartView.Values)
            {
                if (section.Type != "TcxGridChartView")
                {
                    continue;
                }

                var activeDiagram = section.Keys.TryGetValue("ActiveDiagram", out var rawAd) ? rawAd : "";
                var stacked = activeDiagram.Contains("Stacked", StringComparison.OrdinalIgnoreCase);
                var horizontal = activeDiagram.Contains("Bar", StringComparison.OrdinalIgnoreCase);
                // The checks run in the order Pie, Stacked, Line, then bar. A diagram name
                // containing both "Stacked" and "Bar" gives "stackedbar" with horizontal true; one
                // containing "Line" gives "line" with horizontal false.
                var kind = activeDiagram.Contains("Pie", StringComparison.OrdinalIgnoreCase) ? "pie"
                    : stacked ? "stackedbar"
                    : activeDiagram.Contains("Line", StringComparison.OrdinalIgnoreCase) ? "line"
                    : "bar";
                // ActiveDataLevel is null when it is missing, unparsable or negative.
                return new ChartLayout(
                    kind,
                    horizontal && kind != "line" && kind != "pie",
                    CruscottoChartDiagram.KindOf(activeDiagram))
                {
                    ActiveDataLevel = section.Keys.TryGetValue("ActiveDataLevel", out var rawAdl)
                        && TryInt(rawAdl, out var adl) && adl >= 0 ? adl : null,
                };
            }

            return null;
        }

        /// <summary>
        /// Unico punto di uso: mappa i blob nella descrizione nativa del layout.
        /// </summary>
        public static CruscottoRenderLayout Build(
            CruscottoLayoutBlobs? blobs, int viewType, bool showChart, IReadOnlyList<ResultColumn> columns)
        {
            // Only the names are passed on, in result order, so grid data positions and pivot
            // names refer to the same columns.
            var names = new List<string>(columns.Count);
            foreach (var c in columns)
            {
                names.Add(c.Name);
            }

            // Each blob is parsed only when it is present; a null blobs object leaves all three
            // parts null.
            var pivot = blobs?.PivotView is { } pv ? FromPivotView(DxPropertyStore.Parse(pv), names) : null;
            var grid = blobs?.GridView is { } gv ? FromGridView(DxPropertyStore.Parse(gv), names) : null;
            var chart = blobs?.ChartView is { } cv ? ChartFromViews(DxPropertyStore.Parse(cv)) : null;

            // viewType 1 selects the pivot view, and any other value selects the grid.
            return new CruscottoRenderLayout(
                viewType == 1 ? "pivot" : "grid", showChart, pivot, grid, chart);
        }
    }
}
