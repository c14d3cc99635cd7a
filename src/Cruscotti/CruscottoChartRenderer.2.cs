namespace Syrilio.Cruscotti;

/// <summary>
/// Renderizza un grafico aggregato (<see cref="CruscottoExecutor.Aggregate"/>) in PNG
/// con ScottPlot: niente JavaScript, niente CDN, niente librerie da scaricare.
/// Supporta barre (verticali/orizzontali, accatastate), linee e torta.
/// </summary>
public static class CruscottoChartRenderer
{
    /// <summary>Palette qualitativa (schema Tableau 20: massimo contrasto tra categorie adiacenti).</summary>
    private static readonly string[] Palette =
    [
        "#4E79A7", "#F28E2B", "#E15759", "#76B7B2", "#59A14F", "#EDC948", "#B07AA1", "#FF9DA7",
        "#9C755F", "#BAB0AC", "#8CD17D", "#B6992D", "#499894", "#D37295", "#FABFD2", "#79706E",
        "#86BCB6", "#F1CE63", "#D7B5A6", "#A0CBE8",
    ];

    /// <summary>
    /// Mostra una legenda solo finché le voci restano leggibili: oltre questo numero di
    /// voci (fette della torta o serie) la legenda non viene disegnata.
    /// </summary>
    private const int MaxLegendItems = 20;

    /// <summary>Categorie massime mostrate; le altre, più deboli, vengono tralasciate.</summary>
    private const int MaxCategories = 14;

    /// <summary>Tetto alle categorie tenute quando ci sono pari-merito con l'ultima ammessa.</summary>
    internal const int MaxCategoriesWithTies = 40;

    /// <summary>
    /// Colours wrap around the palette, so the 21st series or category reuses the first colour.
    /// </summary>
    private static ScottPlot.Color Col(int i) => ScottPlot.Color.FromHex(Palette[i % Palette.Length]);
    /// <summary>
    /// Invariant culture keeps a dot as the decimal separator whatever the server locale; at most
    /// two decimals, for example 3.456 becomes "3.46" and 2.0 becomes "2".
    /// </summary>
    private static string Num(double v) => v.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);

    public static byte[] RenderPng(AggregatedChart agg, ChartLayout? chart, int scalePercent, string? skin, string? title)
    {
        // A zero or negative scale falls back to 80 percent.
        int scale = scalePercent <= 0 ? 80 : scalePercent;
        string type = chart?.Type ?? "bar";
        // Lines keep the source order of the categories, since that order is the x axis; bars and
        // pies take them ordered by strength.
        agg = LimitCategories(agg, MaxCategories, preserveOrder: type == "line");
        // This runs after trimming the categories, so a series that only had values in dropped
        // categories is removed too.
        agg = RemoveEmptySeries(agg);
        int nCat = agg.Categories.Count;
        // At least one series is counted, so that column 0 of Values is still read when Series is
        // empty.
        int nSer = Math.Max(1, agg.Series.Count);
        bool rotated = chart?.Rotated ?? false;
        bool singleSeries = nSer == 1;

        using ScottPlot.Plot plot = new();
        if (!string.IsNullOrWhiteSpace(title)) plot.Title(title);

        if (type == "pie")
        {
            List<ScottPlot.PieSlice> slices = [];
            for (int i = 0; i < nCat; i++)
                slices.Add(new ScottPlot.PieSlice
                {
                    Value = agg.Values[i, 0],
                    FillColor = Col(i),
                    LegendText = agg.Categories[i] + " (" + Num(agg.Values[i, 0]) + ")",
                });
            plot.Add.Pie(slices);
            plot.Axes.Frameless();
            plot.HideGrid();
            // This condition must stay in step with the legend flag used below to size the image.
            if (nCat <= MaxLegendItems) plot.ShowLegend(ScottPlot.Edge.Right);
        }
        else if (type == "line")
        {
            double[] xs = System.Linq.Enumerable.Range(0, nCat).Select(i => (double)i).ToArray();
            for (int s = 0; s < nSer; s++)
            {
                double[] ys = System.Linq.Enumerable.Range(0, nCat).Select(ci => agg.Values[ci, s]).ToArray();
                ScottPlot.Plottables.Scatter serie = plot.Add.Scatter(xs, ys);
                serie.Color = Col(s);
                serie.LegendText = s >= agg.Series.Count || string.IsNullOrEmpty(agg.Series[s]) ? agg.ValueLabel : agg.Series[s];
            }
            CategoryTicks(plot, agg.Categories, horizontal: false);
            if (nSer > 1 && nSer <= MaxLegendItems) plot.ShowLegend(ScottPlot.Edge.Right);
        }
        else
        {
            // bar (e stackedbar): barre verticali o orizzontali, multi o accatastate.
            bool stacked = type == "stackedbar" || nSer > 4;
            List<ScottPlot.Bar> bars = BuildBars(agg, stacked, rotated, singleSeries);
            ScottPlot.Plottables.BarPlot bp = plot.Add.Bars(bars);
            bp.ValueLabelStyle.FontSize = 10;
            CategoryTicks(plot, agg.Categories, rotated);
            // Margins are zero on the value axis, so the bars start right at the axis instead of
            // floating above it.
            if (rotated) plot.Axes.Margins(0, 0.05, 0.07, 0.07);
            else plot.Axes.Margins(0.05, 0.05, 0, 0.07);
            if (!singleSeries && nSer <= MaxLegendItems)
            {
                // The legend is built by hand because the individual bars carry no legend text.
                for (int s = 0; s < nSer; s++)
                    plot.Legend.ManualItems.Add(new ScottPlot.LegendItem
                    {
                        LabelText = agg.Series[s],
                        FillColor = Col(s),
                    });
                plot.ShowLegend(ScottPlot.Edge.Right);
            }
        }

        if (type is "bar" or "stackedbar")
        {
            if (rotated) plot.Axes.Bottom.Label.Text = agg.ValueLabel;
            else plot.Axes.Left.Label.Text = agg.ValueLabel;
        }
        else if (type == "line") plot.Axes.Left.Label.Text = agg.ValueLabel;

        bool shortCats = type is "bar" or "stackedbar" && rotated;
        // This repeats the three ShowLegend conditions above; if one changes, the image width no
        // longer matches the legend.
        bool legend = (type == "pie" && nCat <= MaxLegendItems)
                      || (type == "line" && nSer > 1 && nSer <= MaxLegendItems)
                      || (type is "bar" or "stackedbar" && !singleSeries && nSer <= MaxLegendItems);
        int baseW = legend ? 1200 : 900;
        // Horizontal bars grow in height with the number of categories: 14 categories give
        // 14*26+150 = 514 px before scaling, and the result stays between 320 and 1200.
        int baseH = shortCats ? Math.Clamp(nCat * 26 + 150, 320, 1200) : 380;
        // With the default 80 percent and a legend, the width is 1200*80/100 = 960 px; the final
        // size is always limited to 360–2200 by 220–1500.
        int w = Math.Clamp(baseW * scale / 100, 360, 2200);
        int h = Math.Clamp(baseH * scale / 100, 220, 1500);

        using ScottPlot.Image image = plot.GetImage(w, h);
        return image.GetImageBytes(ScottPlot.ImageFormat.Png);
    }

    /// <summary>
    /// Una barra per categoria e serie: verticali centrate sulla categoria e affiancate
    /// tra loro (niente baseline calcolato); se accatastate o con una serie sola, per
    /// barre intere, con <see cref="ScottPlot.Bar.Position"/> centrato sulla categoria.
    /// </summary>
    internal static List<ScottPlot.Bar> BuildBars(AggregatedChart agg, bool stacked, bool rotated, bool singleSeries)
    {
        int nCat = agg.Categories.Count;
        int nSer = Math.Max(1, agg.Series.Count);
        List<ScottPlot.Bar> bars = new(nCat * nSer);
        for (int ci = 0; ci < nCat; ci++)
        {
            double acc = 0;
            for (int si = 0; si < nSer; si++)
            {
                double v = agg.Values[ci, si];
                ScottPlot.Color col = singleSeries ? Col(ci) : Col(si);
                ScottPlot.Bar bar = new()
                {
                    Value = v,
                    FillColor = col,
                    Orientation = rotated ? ScottPlot.Orientation.Horizontal : ScottPlot.Orientation.Vertical,
                };
                // With a single series this branch takes care of both stacked and unstacked bars,
                // and the running sum then equals the value itself.
                if (stacked || nSer == 1)
                {
                    bar.Position = ci;
                    bar.Size = 0.72;
                    // A stacked bar starts where the previous series of the same category ended.
                    // For example, values 3 and 5 give bars from 0 to 3 and from 3 to 8.
                    bar.ValueBase = acc;
                    acc += v;
                    bar.Value = acc;
                }
                else
                {
                    // The group fills 0.82 of the category width, centred on ci. With 2 series
                    // each bar is 0.41 wide, and the bars sit at ci-0.205 and ci+0.205.
                    double w = 0.82 / nSer;
                    bar.Position = ci - 0.41 + ((si + 0.5) * w);
                    bar.Size = w;
                }
                // Value labels appear only with a single series, and never on zero values.
                if (singleSeries && v != 0) bar.Label = Num(v);
                bars.Add(bar);
            }
        }
        return bars;
    }

    /// <summary>
    /// Riduce le categorie a <paramref name="max"/> più forti (somma del valore assoluto):
    /// su grafici auto con centinaia di famiglie le etichette diventano illeggibili e
    /// il PNG schizza in altezza.
    /// </summary>
    internal static AggregatedChart LimitCategories(AggregatedChart agg, int max, bool preserveOrder)
    {
        int nCat = agg.Categories.Count;
        int nSer = Math.Max(1, agg.Series.Count);
        // Within the limit the original record comes back untouched.
        if (nCat <= max) return agg;

        (int idx, double tot)[] scored = new (int, double)[nCat];
        for (int ci = 0; ci < nCat; ci++)
        {
            double s = 0;
            for (int si = 0; si < nSer; si++) s += Math.Abs(agg.Values[ci, si]);
            scored[ci] = (ci, s);
        }
        // OrderByDescending is a stable sort, so categories with equal totals keep their original
        // relative order.
        List<(int idx, double tot)> top = [.. scored.OrderByDescending(x => x.tot)];
        // Pari-merito col 14° ammessi solo fino a 40: altrimenti un grafico dove i
        // valori sono quasi tutti uguali tiene quasi tutte le categorie e torna illimitato.
        int keep = max;
        // This is the total of the last category allowed under the max limit; categories tied with
        // it are added after it, up to MaxCategoriesWithTies.
        double cut = top[max - 1].tot;
        while (keep < nCat && keep < MaxCategoriesWithTies && top[keep].tot == cut) keep++;
        IEnumerable<(int idx, double tot)> kept = top.Take(keep);
        if (preserveOrder) kept = kept.OrderBy(x => x.idx);
        List<(int idx, double tot)> keptList = [.. kept];
        List<string> cats = [.. keptList.Select(t => agg.Categories[t.idx])];
        double[,] vals = new double[cats.Count, nSer];
        for (int ci = 0; ci < keptList.Count; ci++)
            for (int si = 0; si < nSer; si++)
                vals[ci, si] = agg.Values[keptList[ci].idx, si];

        return agg with { Categories = cats, Values = vals };
    }

    /// <summary>
    /// Toglie le serie che nelle categorie mostrate sono tutte a zero: con la versione
    /// righe (che allineano la serie anche sulle categorie senza valori) accade spesso
    /// e l'apparecchio produrrebbe legende e torte di soli "0" dal significato vuoto.
    /// </summary>
    private static AggregatedChart RemoveEmptySeries(AggregatedChart agg)
    {
        int nCat = agg.Categories.Count;
        int nSer = agg.Series.Count;
        if (nSer <= 1) return agg;
        // A series is kept only if at least one category has a non-zero absolute value;
        // double.Epsilon sets the threshold just above zero.
        int[] keep = Enumerable.Range(0, nSer)
            .Where(si => Enumerable.Range(0, nCat).Any(ci => Math.Abs(agg.Values[ci, si]) > double.Epsilon))
            .ToArray();
        // If every series is empty, everything is kept, so the chart still has at least one column
        // to draw.
        if (keep.Length == 0 || keep.Length == nSer) return agg;
        double[,] vals = new double[nCat, keep.Length];
        for (int ci = 0; ci < nCat; ci++)
            for (int i = 0; i < keep.Length; i++)
                vals[ci, i] = agg.Values[ci, keep[i]];
        return agg with { Series = keep.Select(i => agg.Series[i]).ToArray(), Values = vals };
    }

    /// <summary>
    /// Valori categorici su un asse numerico: tick posizionali sulla categoria reale.
    /// Senza di esso <see cref="ScottPlot.TickGenerators.NumericAutomatic"/> mette i valori
    /// come numeri, e troppi valori distinti fanno apparire la notazione scientifica su ciascuna barra.
    /// </summary>
    private static void CategoryTicks(ScottPlot.Plot plot, IReadOnlyList<string> cats, bool horizontal)
    {
        // Il trim-and-cut accorcia i nomi delle categorie così da non strozzare il plot.
        static string Compact(string value) { string t = value?.Trim() ?? ""; return t.Length > 24 ? t[..21] + "…" : t; }
        string[] labels = [.. cats.Select(Compact)];
        // Tick i lines up with the position ci used for bars and points.
        ScottPlot.Tick[] ticks = [.. labels.Select((c, i) => new ScottPlot.Tick(i, c))];
        ScottPlot.TickGenerators.NumericManual gen = new(ticks);
        if (horizontal) plot.Axes.Left.TickGenerator = gen;
        else
        {
            plot.Axes.Bottom.TickGenerator = gen;
            int maxLabel = labels.Length == 0 ? 0 : labels.Max(x => x.Length);
            // Short labels of up to 6 characters stay horizontal; longer ones are tilted 45° with
            // more than 8 categories and 25° with 7–8.
            plot.Axes.Bottom.TickLabelStyle.Rotation = maxLabel <= 6 ? 0 : cats.Count > 8 ? 45 : cats.Count > 6 ? 25 : 0;
            plot.Axes.Bottom.TickLabelStyle.Alignment = plot.Axes.Bottom.TickLabelStyle.Rotation == 0 ? ScottPlot.Alignment.UpperCenter : ScottPlot.Alignment.MiddleRight;
            plot.Axes.Bottom.TickLabelStyle.FontSize = cats.Count > 12 ? 9 : 11;
        }
    }
}
