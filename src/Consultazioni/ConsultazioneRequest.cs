using System.Text.Json;

namespace Syrilio.Consultazioni;

/// <summary>Neutral representation of a consultazione search request.</summary>
public sealed record ConsultazioneRequest(
    string TabId,
    IReadOnlyDictionary<string, JsonElement>? Criteria,
    IReadOnlyList<int>? CdataFieldIds,
    RiferimentiRequest? Riferimenti,
    int? SubModuleId = null,
    int? RefTypeId = null)
{
    /// <summary>The criteria that were selected; empty when none are.</summary>
    public IReadOnlyDictionary<string, JsonElement> CriteriaOrEmpty => Criteria ?? new Dictionary<string, JsonElement>();

    /// <summary>The selected additional-information columns; empty when none are.</summary>
    public IReadOnlyList<int> CdataFieldIdsOrEmpty => CdataFieldIds ?? new List<int>();
}
