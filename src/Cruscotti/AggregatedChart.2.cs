namespace Syrilio.Cruscotti;

/// <summary>
/// Reticolo categorie × serie con i valori del chart assegnati dal pivot: le colonne <c>row</c> compongono le categorie, le
/// <c>column</c> le serie, il campo <c>data</c> (in base al suo riepilogo) il valore di ogni cella.
/// <c>Values[i, j]</c> è il valore della categoria <c>i</c> per la serie <c>j</c>; le celle vuote restano a 0.
/// Un reticolo senza colonne <c>column</c> ha una serie sola.
/// </summary>
public sealed record AggregatedChart(
    IReadOnlyList<string> Categories,
    IReadOnlyList<string> Series,
    double[,] Values,
    string ValueLabel);
