/*
 * Groups the descriptive data of a module as one immutable value: title, record id column, tabs,
 * field and source lists, reference types and named lookup lists.
 */
using System.Collections.Generic;

namespace Syrilio.Consultazioni
{
    /// <summary>
    /// Record equality compares each collection through its own Equals, which for ordinary lists
    /// and dictionaries means by reference, not by contents.
    /// </summary>
    public sealed record ConsultazioneMetadata(string Module, int Kord, string Title, string RecordIdColumn, bool SupportsReferences, IReadOnlyList<TabInfo> Tabs, IReadOnlyList<CdataFieldMeta> CdataFields, IReadOnlyList<CdataSourceInfo> CdataSources, IReadOnlyList<TipoRiferimento> TipiRiferimento, IReadOnlyDictionary<string, IReadOnlyList<ConsultazioneLookup>> Lookups);
}
