namespace Syrilio.Evento;

/// <summary>
/// Rappresenta una voce di tipo riferimento (es. Visualizzato).
/// </summary>
/// <param name="Id">Identificativo univoco.</param>
/// <param name="RefName">Nome del tipo riferimento.</param>
/// <param name="RefDescription">Descrizione del tipo riferimento.</param>
/// <param name="KordApp">Ordinamento visualizzazione.</param>
public sealed record ReferenceTypeItem(int Id, string RefName, string RefDescription, int KordApp);

/// <summary>
/// Rappresenta la configurazione riferimento form dell'evento (collegamento al token).
/// </summary>
/// <param name="IdRefType">Identificativo ReferenceType.</param>
/// <param name="MandatoryRows">1 = Obbligatorio, 0 = Non obbligatorio.</param>
/// <param name="PreviewOnCalendar">1 = Visibile in anteprima, 0 = Non visibile.</param>
public sealed record RiferimentoForm(int IdRefType,
                                     int MandatoryRows,
                                     bool PreviewOnCalendar)
{

}
