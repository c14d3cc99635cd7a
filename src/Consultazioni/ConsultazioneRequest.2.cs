using System.Text.Json;

namespace Syrilio.Consultazioni;

/// <summary>
/// Richiesta di esecuzione di una ricerca: la tab-vista (<see cref="ConsultazioneTab.Id"/>), i valori dei
/// pannelli di ricerca indicizzati per chiave stabile (<see cref="ConsultazioneCriterio.Key"/> — vedi
/// <see cref="ConsultazioneCriteriKeys"/>), eventuali <c>cdata_field.id</c> da restituire come
/// colonna extra, e il blocco "Riferimenti" della ricerca (<see cref="RiferimentiRequest"/>).
/// </summary>
public sealed record ConsultazioneRequest(
    string TabId,
    IReadOnlyDictionary<string, JsonElement>? Criteria,
    IReadOnlyList<int>? CdataFieldIds,
    RiferimentiRequest? Riferimenti,
    int? SubModuleId = null,
    int? RefTypeId = null)
{
    /// <summary>
    /// Valori di ricerca come dictionary presente (mai <c>null</c>: caso "nessun criterio" = tab-vista
    /// senza filtri).
    /// </summary>
    public IReadOnlyDictionary<string, JsonElement> CriteriaOrEmpty =>
        Criteria ?? new Dictionary<string, JsonElement>();

    /// <summary>Lista id dei campi extra come list presente (mai <c>null</c>).</summary>
    public IReadOnlyList<int> CdataFieldIdsOrEmpty =>
        CdataFieldIds ?? new List<int>();
}
