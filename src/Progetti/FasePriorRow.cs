namespace Syrilio.Progetti;

/// <summary>
/// Riga della lista in ordine di priorità delle fasi, con i valori di priorità
/// secondo il criterio Riesame e secondo il criterio Manuale.
/// </summary>
public sealed record FasePriorRow(
    string CodFase,
    string DescrTipoFase,
    string Riesame,
    string Manuale,
    FaseEditForm Form);
