namespace Syrilio.Cruscotti;

/// <summary>
/// Layout di un cruscotto per il rendering: vista predefinita, visibilità del grafico
/// e configurazione di pivot, griglia e grafico.
/// </summary>
public sealed record CruscottoRenderLayout(
    string DefaultView,
    bool ShowChart,
    IReadOnlyList<PivotFieldLayout> Pivot,
    IReadOnlyList<GridColumnLayout> Grid,
    ChartLayout Chart);

/// <summary>
/// Blob JSON del layout per il salvataggio: vista pivot, vista griglia, vista grafico
/// e proprietà del pivot, passati come stringhe.
/// </summary>
public sealed record CruscottoLayoutBlobs(
    string PivotView,
    string GridView,
    string ChartView,
    string PivotProperty);
