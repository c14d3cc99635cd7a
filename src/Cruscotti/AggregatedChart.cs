namespace Syrilio.Cruscotti;

/// <summary>Aggregated cube data shaped for charting: axis labels and the value matrix.</summary>
/// <param name="Values">[category, series] magnitudes (one matrix, no separate value stream).</param>
public sealed record AggregatedChart(
    IReadOnlyList<string> Categories,
    IReadOnlyList<string> Series,
    double[,] Values,
    string ValueLabel);
