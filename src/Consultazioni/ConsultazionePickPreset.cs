using System.Text.Json;

namespace Syrilio.Consultazioni;

/// <summary>
/// Valori "bloccati" (non modificabili dall'utente) applicati a una consultazione scelta da una
/// maschera di dettaglio, per lavorare sulla scheda/soggetto/indirizzo corrente:
/// <see cref="Where"/> è un predicato SQL server-side, scritto con parametri nominati (vedi
/// <see cref="BuiltQuery.Parameters"/>); <see cref="RowScope"/> è un predicato lato-client riconosciuto
/// dal display generico.
/// </summary>
public sealed record ConsultazionePickPreset(
    string Key,
    string TabId,
    IReadOnlyDictionary<string, JsonElement> Locked,
    string Where,
    string? RowScope = null,
    string? RecordIdColumn = null,
    string? ScopeWhere = null,
    string GateModule = "",
    bool ReferenceContext = false)
{
    /// <summary>
    /// Applica questo preset al <see cref="ConsultazioneRequest"/> di partenza: il preset dichiara ciò
    /// che BLOCCA — quindi un criterio del preset si passa in modo SEMPRE AUTORITATIVO (sovrascrive un
    /// valore eventualmente presente dal chiamante) e la tab-vista è quella del preset.
    /// </summary>
    public ConsultazioneRequest Apply(ConsultazioneRequest request)
    {
        // Copying into a new case-insensitive dictionary leaves the caller's criteria untouched
        // and lets a locked key match a caller key that differs only in case. Caller keys that
        // differ only in case make this constructor throw.
        var merged = new Dictionary<string, JsonElement>(request.CriteriaOrEmpty, StringComparer.OrdinalIgnoreCase);
        foreach (var (key, value) in Locked)
        {
            // The indexer overwrites an existing key instead of throwing, so the locked value
            // always wins. Caller "stato" plus locked "STATO" leaves one entry with the locked
            // value.
            merged[key] = value;
        }
        // Every other field, extra columns and Riferimenti included, stays as the caller sent it.
        return request with { TabId = TabId, Criteria = merged };
    }
}
