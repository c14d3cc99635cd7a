using Syrilio.Cruscotti;

namespace Syrilio.Consultazioni;

/// <summary>Insieme di opzioni disponibili per un criterio.</summary>
public sealed record OptionSetInfo(string Criterion, IReadOnlyList<string> Options);

/// <summary>Gruppo di campi C-data esposto dai metadati.</summary>
public sealed record CdataSourceInfo(string Key, string Label, IReadOnlyList<CdataFieldMeta> Fields);

/// <summary>Descrizione di una scheda esposta dai metadati.</summary>
public sealed record TabInfo(
    string Id,
    string Label,
    IReadOnlyList<string> Criteria,
    bool SupportsCdata,
    bool SupportsRefCdata,
    IReadOnlyList<string> DefaultsOn,
    IReadOnlyList<OptionSetInfo> OptionSets,
    IReadOnlyList<CriterionInfo> CriterionDefs,
    IReadOnlyList<string> CdataSourceKeys,
    string? HeadKeyCol = null,
    bool DeferUntilPressed = false);
