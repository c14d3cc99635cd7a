namespace Syrilio.Cruscotti;

// GridColumnLayout and ChartLayout, read by CruscottoLayouts.cs, as CruscottoLayout.cs (kept out of
// the build as an older copy of that class) declares them; ChartLayout also carries the chart's
// ActiveDataLevel that CruscottoLayouts.ChartFromViews reads and the chart image service applies.

/// <summary>Grid column layout extracted from the <c>TcxGridDBColumn</c> DX sections, matched by result-column index.</summary>
public sealed record GridColumnLayout(string Column, int Order, int Width, bool Visible);

/// <summary>Chart type derived from the <c>TcxGridChartView</c> <c>ActiveDiagram</c> string.</summary>
public sealed record ChartLayout(string Type, bool Rotated, string Diagram)
{
    /// <summary>Deepest row level charted; null when the layout names none.</summary>
    public int? ActiveDataLevel { get; init; }
}
