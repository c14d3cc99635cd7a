/*
 * Turns aggregated dashboard data into a PNG chart with ScottPlot. RenderPng first trims
 * categories with LimitCategories and drops all-zero series with RemoveEmptySeries. It then builds
 * a pie, line or bar plot, using BuildBars and CategoryTicks for bars, and sizes the image from
 * the scale percent and whether a legend is drawn. The static constructor registers a print font
 * resolver ahead of any earlier-registered resolvers before the class is first used.
 */
using ScottPlot;

namespace Syrilio.Cruscotti;

/// <summary>Renderer PNG server-side del grafico del cruscotto, su ScottPlot.</summary>
public static class CruscottoChartRenderer
{
    /// <summary>
    /// Shared by the pie, line and bar legend checks; a legend that is not drawn also keeps the
    /// base width at 900px.
    /// </summary>
    const int MaxLegendItems = 20; // oltre: legenda omessa (leggibilità)
    const int MaxCategories = 14;  // categorie asse X: oltre i migliori per valore assoluto
    /// <summary>
    /// Caps tie expansion: if many categories tie at the cutoff score, at most 40 are kept.
    /// </summary>
    internal const int MaxCategoriesWithTies = 40;  // hard limit: tie non espande oltre

    // palette categoriale a 20 colori
    static readonly string[] Palette =
    [
        "#4E79A7", "#F28E2B", "#E15759", "#76B7B2", "#59A14F", "#EDC948", "#B07AA1", "#FF9DA7",
        "#9C755F", "#BAB0AC", "#8CD17D", "#B6992D", "#499894", "#D37295", "#FABFD2", "#79706E",
        "#86BCB6", "#F1CE63", "#D7B5A6", "#A0CBE8"
    ];

    /// <summary>
    /// Wraps modulo 20, so index 20 reuses the colour of index 0.
    /// </summary>
    private static Color Col(int i) => Color.FromHex(Palette[i % Palette.Length]);
    /// <summary>
    /// Invariant culture with at most two decimals, e.g. 3.14159 gives "3.14" and 7.0 gives "7".
    /// </summary>
    private static string Num(double v) => v.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);

    static CruscottoChartRenderer()
    {
        // Position 0 lets this resolver take precedence over the resolvers already in the list.
        Fonts.FontResolvers.Insert(0, new PrintFontResolver());
    }

    private sealed class PrintFontResolver : IFontResolver
    {
        /// <summary>
        /// Ignores the family name, slant and spacing; any weight from Bold upward picks the bold
        /// print face.
        /// </summary>
        public SkiaSharp.SKTypeface CreateTypeface(string name, FontWeight weight, FontSlant slant, FontSpacing spacing)
            => Syrilio.Printing.PrintFonts.For((int)weight >= (int)FontWeight.Bold);
        public SkiaSharp.SKTypeface CreateTypeface(string name, bool bold, bool italic)
            => Syrilio.Printing.PrintFonts.For(bold);
    }

    /// <summary>PNG del grafico come da ChartLayout: bar|stackedbar|line|pie, larghezza
    /// base 900px (1200px con legenda) @100%, Scale% in ingresso.</summary>
    public static byte[] RenderPng(AggregatedChart agg, ChartLayout chart, int scalePercent, string skin, string title)
    {
        // A zero or negative scale falls back to 80%.
        int pct = scalePercent <= 0 ? 80 : scalePercent;
        // A null layout means bar; any type other than "pie" or "line" also takes the bar branch
        // below.
        string type = chart?.Type ?? "bar";

        // tronca a top-N categorie e/o scarta serie tutte-zero
        agg = LimitCategories(agg, MaxCategories, preserveOrder: type == "line");
        agg = RemoveEmptySeries(agg);

        int nCat = agg.Categories.Count;
        // Kept at 1 even with no series names, so column 0 of Values is still read.
        int nSer = Math.Max(1, agg.Series.Count);
        bool rotated = chart?.Rotated == true;
        bool singleSeries = nSer == 1;
        // serie singola: legenda dalle categorie; multi-serie: legenda dalle serie
        IReadOnlyList<string> legend = singleSeries ? agg.Categories : agg.Series;
        // legenda esplicita per bar/stackedbar multi-item (PDF-like).
        bool showLegend = (type == "bar" || type == "stackedbar") && legend.Count > 1 && legend.Count <= MaxLegendItems;

        using var plot = new Plot();
        if (!string.IsNullOrWhiteSpace(title))
            plot.Title(title);

        if (type == "pie")
        {
            var slices = new List<PieSlice>();
            for (int i = 0; i < nCat; i++)
                slices.Add(new PieSlice { Value = agg.Values[i, 0], FillColor = Col(i), LegendText = $"{agg.Categories[i]} ({Num(agg.Values[i, 0])})" });
            plot.Add.Pie(slices);
            plot.Axes.Frameless();
            plot.HideGrid();
            if (nCat <= MaxLegendItems) plot.ShowLegend(Edge.Right);
        }
        else if (type == "line")
        {
            var xs = Enumerable.Range(0, nCat).Select(i => (double)i).ToArray();
            for (int si = 0; si < nSer; si++)
            {
                var ys = Enumerable.Range(0, nCat).Select(ci => agg.Values[ci, si]).ToArray();
                var sc = plot.Add.Scatter(xs, ys);
                sc.Color = Col(si);
                // An empty series name falls back to the value label.
                sc.LegendText = si >= agg.Series.Count || string.IsNullOrEmpty(agg.Series[si]) ? agg.ValueLabel : agg.Series[si];
            }
            CategoryTicks(plot, agg.Categories, false);
            if (nSer > 1 && nSer <= MaxLegendItems) plot.ShowLegend(Edge.Right);
        }
        else // bar / stackedbar
        {
            // More than four series forces stacking even for "bar"; grouped bars would each be
            // 0.82/nSer wide.
            bool stacked = type == "stackedbar" || nSer > 4;
            var bars = BuildBars(agg, stacked, rotated, singleSeries);
            var plt = plot.Add.Bars(bars);
            plt.ValueLabelStyle.FontSize = 10f;
            CategoryTicks(plot, agg.Categories, rotated);
            // respiro sui lati del valore (positivo/negativo)
            if (rotated) plot.Axes.Margins(0.0, 0.05, 0.07, 0.07);
            else plot.Axes.Margins(0.05, 0.05, 0.0, 0.07);
            if (showLegend)
            {
                // Colour indexes match BuildBars: per category with one series, per series
                // otherwise.
                for (int i = 0; i < legend.Count; i++)
                    plot.Legend.ManualItems.Add(new LegendItem { LabelText = legend[i], FillColor = Col(i) });
                plot.ShowLegend(Edge.Right);
            }
        }

        bool isBarRot = (type == "bar" || type == "stackedbar") && rotated;
        // Mirrors each legend condition above, so the width becomes 1200 exactly when a legend is
        // shown.
        bool bigLegend = (type == "pie" && nCat <= MaxLegendItems)
            || (type == "line" && nSer > 1 && nSer <= MaxLegendItems)
            || showLegend;
        int baseW = bigLegend ? 1200 : 900;
        // Horizontal bars grow 26px per category, e.g. 14 categories give 14*26+150 = 514.
        int baseH = isBarRot ? Math.Clamp(nCat * 26 + 150, 320, 1200) : 380;
        // E.g. a 900 base at 80% gives 720, within the 360–2200 clamp.
        int w = Math.Clamp(baseW * pct / 100, 360, 2200);
        int h = Math.Clamp(baseH * pct / 100, 220, 1500);
        using var img = plot.GetImage(w, h);
        return img.GetImageBytes(ImageFormat.Png, 100);
    }

    internal static List<Bar> BuildBars(AggregatedChart agg, bool stacked, bool rotated, bool singleSeries)
    {
        int nCat = agg.Categories.Count;
        int nSer = Math.Max(1, agg.Series.Count);
        // One bar for each category/series pair.
        var bars = new List<Bar>(nCat * nSer);
        for (int ci = 0; ci < nCat; ci++)
        {
            // Reset per category so every stack starts from zero.
            double cum = 0;
            for (int si = 0; si < nSer; si++)
            {
                double v = agg.Values[ci, si];
                Color fill = singleSeries ? Col(ci) : Col(si);   // serie singola: 1 colore/categoria
                var b = new Bar
                {
                    Value = v,
                    FillColor = fill,
                    Orientation = rotated ? Orientation.Horizontal : Orientation.Vertical
                };
                if (stacked || nSer == 1)
                {
                    b.Position = ci;
                    b.Size = 0.72;
                    // Each segment spans previous total to new total, e.g. values 3 and 5 give
                    // bars 0–3 and 3–8; a negative value steps back down.
                    b.ValueBase = cum;
                    cum += v;
                    b.Value = cum;   // altezza = somma cumulata
                }
                else
                {
                    // Grouped bars split a 0.82 slot, e.g. two series give width 0.41 at ci-0.205
                    // and ci+0.205.
                    double w = 0.82 / nSer;
                    b.Position = ci - 0.41 + (si + 0.5) * w;
                    b.Size = w;
                }
                // With one series cum equals v, so the label matches the bar; zero bars get no
                // label.
                if (singleSeries && v != 0)   // valore su ogni barra
                    b.Label = Num(v);
                bars.Add(b);
            }
        }
        return bars;
    }

    /// <summary>Categorie asse X reali dalle etichette del collector (evita mostrare solo
    /// indici 0..N-1 nel grafico stampato).</summary>
    static void CategoryTicks(Plot plot, IReadOnlyList<string> cats, bool horizontal)
    {
        string Compact(string? value)
        {
            var t = (value ?? "").Trim();
            // Labels over 24 characters become 21 characters plus an ellipsis.
            return t.Length <= 24 ? t : t[..21] + "…";
        }
        var labels = cats.Select(Compact).ToArray();
        // Tick i sits at position i, matching bar Position and the line X values.
        var ticks = labels.Select((c, i) => new Tick(i, c)).ToArray();
        var gen = new ScottPlot.TickGenerators.NumericManual(ticks);
        if (horizontal)
        {
            plot.Axes.Left.TickGenerator = gen;
            return;
        }
        plot.Axes.Bottom.TickGenerator = gen;
        var maxLabel = labels.Length == 0 ? 0 : labels.Max(x => x.Length);
        // Labels of at most 6 characters never rotate; longer ones tilt 45° above 8 categories,
        // 25° at 7–8, none up to 6.
        plot.Axes.Bottom.TickLabelStyle.Rotation = maxLabel <= 6 ? 0 : (cats.Count > 8 ? 45 : cats.Count > 6 ? 25 : 0);
        plot.Axes.Bottom.TickLabelStyle.Alignment = plot.Axes.Bottom.TickLabelStyle.Rotation == 0 ? Alignment.UpperCenter : Alignment.MiddleRight;
        plot.Axes.Bottom.TickLabelStyle.FontSize = cats.Count > 12 ? 9 : 11;
    }

    /// <summary>Top-N categorie per somma assoluta dei valori. preserveOrder=true mantiene l'ordine originale.</summary>
    internal static AggregatedChart LimitCategories(AggregatedChart agg, int max, bool preserveOrder)
    {
        int nCat = agg.Categories.Count;
        int nSer = Math.Max(1, agg.Series.Count);
        // At or under the limit the same instance is returned untouched.
        if (nCat <= max) return agg;
        var scored = new (int Idx, double Abs)[nCat];
        for (int c = 0; c < nCat; c++)
        {
            double abs = 0;
            // The score sums absolute values across series, so negative values count by magnitude.
            for (int s = 0; s < nSer; s++) abs += Math.Abs(agg.Values[c, s]);
            scored[c] = (c, abs);
        }
        // Tie spanning cutoff: include items with same aggregate as the last qualifier
        // so "top N" does not hide an equally valid value.
        var sorted = scored.OrderByDescending(x => x.Abs).ToList();
        int keepCount = max;
        double cutoffAbs = sorted[max - 1].Abs;
        // Exact equality on scores; e.g. with max 14 and sorted[13..16] equal, 17 are kept.
        while (keepCount < nCat && keepCount < MaxCategoriesWithTies && sorted[keepCount].Abs == cutoffAbs)
            keepCount++;
        var keptScored = sorted.Take(keepCount);
        // OrderByDescending is stable, so without preserveOrder tied categories keep their source
        // order.
        var keptOrdered = preserveOrder
            ? keptScored.OrderBy(x => x.Idx).ToList()
            : keptScored.ToList();
        var keptCats = keptOrdered.Select(t => agg.Categories[t.Idx]).ToList();
        var vals = new double[keptCats.Count, nSer];
        for (int i = 0; i < keptOrdered.Count; i++)
            for (int s = 0; s < nSer; s++)
                vals[i, s] = agg.Values[keptOrdered[i].Idx, s];
        // The with-expression keeps Series and other members unchanged.
        return agg with { Categories = keptCats, Values = vals };
    }

    /// <summary>Rimuove serie con tutti i valori a zero (evita serie morte nel grafico).
    /// Preserva almeno una serie.</summary>
    private static AggregatedChart RemoveEmptySeries(AggregatedChart agg)
    {
        int nCat = agg.Categories.Count;
        int nSer = agg.Series.Count;
        // Zero or one series is returned as is.
        if (nSer <= 1) return agg;
        var keepSeries = Enumerable.Range(0, nSer)
            .Where(si => Enumerable.Range(0, nCat).Any(ci => Math.Abs(agg.Values[ci, si]) > double.Epsilon))
            .ToArray();
        // If every series is zero all are kept, so at least one remains.
        if (keepSeries.Length == 0 || keepSeries.Length == nSer) return agg;
        var vals = new double[nCat, keepSeries.Length];
        for (int c = 0; c < nCat; c++)
            for (int s = 0; s < keepSeries.Length; s++)
                vals[c, s] = agg.Values[c, keepSeries[s]];
        return agg with { Series = keepSeries.Select(i => agg.Series[i]).ToArray(), Values = vals };
    }
}
