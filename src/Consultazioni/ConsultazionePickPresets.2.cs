/*
 * A static catalogue of pick presets grouped by module name, each pairing a search key with a view
 * name, a map of locked filter values held as JSON, and SQL fragments that use the parameters
 * @docAdmin, @idUtente and @refTypeId. The private helpers Value, Locked, Cdata and Riferimento
 * run while the static ByModule dictionary is being built. Riferimento also consults
 * DestinationModule and PickerScope at that point, so a failure there surfaces when the class is
 * first used. Callers then fetch a single preset with Require, by module and key.
 */
using System.Collections.Generic;
using System.Text.Json;
using Syrilio.Common;
using Syrilio.Common.Visibility;
using Syrilio.Riferimenti.Domain;

namespace Syrilio.Consultazioni;

public static class ConsultazionePickPresets
{
    private const string DocumentiPickRowScope =
        "(1 = @docAdmin OR EXISTS (SELECT 1 FROM DOC_PERMESSI DP WHERE DP.ID_CARTELLA = DD.ID_CARTELLA AND DP.ID_UTENTE = @idUtente AND (DP.L = 'Y' OR DP.M = 'Y'))) AND DD.ID_TEMPLATE IS NULL";
    /// <summary>
    /// Filter on the revision alias REV, used as the where fragment of daAltroDocumento and
    /// daModello.
    /// </summary>
    private const string HasCopyableFile =
        "REV.ESTENSIONE_FILE IS NOT NULL";
    /// <summary>
    /// Key of every preset built by Riferimento, so Require(module, RiferimentoKey) returns that
    /// module's reference picker.
    /// </summary>
    public const string RiferimentoKey = "riferimento";
    private const string RefTypeIsCommon =
        "EXISTS (SELECT 1 FROM EVA_REFERENCE_TYPES RTX WHERE RTX.ID_EVA_REFERENCE_TYPES = @refTypeId AND RTRIM(ISNULL(RTX.IS_COMMON, 'N')) = 'Y')";

    /// <summary>
    /// Clone detaches the element from its JsonDocument so it stays usable on its own. Malformed
    /// JSON throws while ByModule is being built.
    /// </summary>
    private static JsonElement Value(string json) => JsonDocument.Parse(json).RootElement.Clone();

    private static Dictionary<string, JsonElement> Locked(params (string Name, string Json)[] locked)
    {
        // Filter names are matched case-insensitively, so "SoloAttivi" and "soloAttivi" are the
        // same entry.
        var map = new Dictionary<string, JsonElement>(System.StringComparer.OrdinalIgnoreCase);
        // Assigning through the indexer means a repeated name keeps the last value instead of
        // throwing. A call with no pairs yields an empty map.
        foreach (var (name, json) in locked) map[name] = Value(json);
        return map;
    }

    /// <summary>
    /// Each Cdata overload ends in the four-string form. A tuple cannot bind to a string, so
    /// Cdata("cdataArticolo", ("soloAttivi", "true"), ...) resolves here.
    /// </summary>
    private static ConsultazionePickPreset Cdata(string key, params (string Name, string Json)[] locked)
        => Cdata(key, "", null, locked);

    /// <summary>
    /// Sets only the where fragment. For example, Cdata("cdataPersonale", "PA.STATO &lt;&gt; '3'",
    /// pair) gives where "PA.STATO &lt;&gt; '3'" with a null row scope and a null scopeWhere.
    /// </summary>
    private static ConsultazionePickPreset Cdata(
        string key, string where, params (string Name, string Json)[] locked)
        => Cdata(key, where, null, null, locked);

    /// <summary>
    /// A second string goes to scopeWhere, not to the row scope. cdataAltraAnagrafica therefore
    /// gets where "CA.ID_STATO_CESPITE &lt; 9" and scopeWhere "CA.PROF_ID = 0 AND CA.ID_TEMPLATE IS
    /// NULL".
    /// </summary>
    private static ConsultazionePickPreset Cdata(
        string key, string where, string? scopeWhere, params (string Name, string Json)[] locked)
        => Cdata(key, where, null, scopeWhere, locked);

    /// <summary>
    /// Builds the preset with view "generale", a null sixth argument, an empty eighth argument and
    /// a false flag.
    /// </summary>
    private static ConsultazionePickPreset Cdata(
        string key, string where, string? rowScope, string? scopeWhere,
        params (string Name, string Json)[] locked)
        => new(key, "generale", Locked(locked), where, rowScope, null, scopeWhere, "", false);

    /// <summary>
    /// Builds the reference picker for the module that DestinationModule maps to kord, with every
    /// column reference qualified by alias.
    /// </summary>
    private static ConsultazionePickPreset Riferimento(
        int kord, string alias, string? scopeWhere, params (string Name, string Json)[] locked)
    {
        if (!DestinationModule.TryResolve(kord, out var dest))
        {
            // This runs inside the static initializer, so an unmapped KORD makes first use of the
            // class fail with a TypeInitializationException.
            throw new System.InvalidOperationException($"No reference destination mapped for KORD {kord}.");
        }
        var parts = new List<string>();
        // Only destinations with a type column are filtered by type. A row passes if the reference
        // type is common, or if its type is one of those listed in EVA_REF_MODULE_TYPE for
        // @refTypeId.
        if (dest.TipoCol is not null)
            parts.Add($"({RefTypeIsCommon} OR {alias}.{dest.TipoCol} IN " +
                "(SELECT ID_TIPO FROM EVA_REF_MODULE_TYPE WHERE ID_EVA_REFERENCE_TYPES = @refTypeId))");
        var rowScope = PickerScope.Where(kord, alias);
        // The parentheses keep any OR inside the scope from binding across the AND used when the
        // parts are joined.
        if (rowScope.Length > 0) parts.Add($"({rowScope})");
        // With a type column and a non-empty scope, for example kord 4 and alias AA, the result is
        // "(... OR AA.col IN (...)) AND (scope)". With neither part it is "". The row scope slot
        // stays null, and the flag is true, unlike in the Cdata presets.
        return new(RiferimentoKey, "generale", Locked(locked),
            string.Join(" AND ", parts), null, null, scopeWhere, "", true);
    }

    /// <summary>
    /// Resolves a preset from the pair of strings a caller sends. Module and key both compare
    /// case-insensitively.
    /// </summary>
    public static ConsultazionePickPreset Require(string module, string key)
    {
        // A null module is looked up as "", which matches no entry and so ends in the validation
        // error.
        if (ByModule.TryGetValue(module ?? "", out var presets))
        {
            foreach (var preset in presets)
            {
                // Returns the first matching preset in array order.
                if (string.Equals(preset.Key, key, System.StringComparison.OrdinalIgnoreCase)) return preset;
            }
        }
        // An unknown module and an unknown key within a known module raise the same validation
        // error, reported against "pick".
        throw ApiException.Validation("pick", "Ricerca non riconosciuta: " + key);
    }

    /// <summary>
    /// Arrays are scanned in order by Require. In most modules the Riferimento entry locks filters
    /// such as closed or inactive records to the opposite setting from the cdata preset, for
    /// example includiProgettiChiusi false for the cdata preset against true for the reference
    /// picker.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, IReadOnlyList<ConsultazionePickPreset>> ByModule =
        new Dictionary<string, IReadOnlyList<ConsultazionePickPreset>>(System.StringComparer.OrdinalIgnoreCase)
        {
            // Documenti.
            ["documenti"] = new ConsultazionePickPreset[]
            {
              new("daAltroDocumento", "generale", Locked(),
                HasCopyableFile, DocumentiPickRowScope, null,
                null, "documenti", false),
              new("daModello", "generale", Locked(("modelli", "[\"si\"]")),
                HasCopyableFile, DocumentiPickRowScope, null,
                null, "documenti", false),
              Cdata("cdataDocumento", "", DocumentiPickRowScope, null,
                  ("obsoleti", "[\"no\"]")),
              new("collegaDocumento", "generale", Locked(), "",
                "(1 = @docAdmin OR EXISTS (SELECT 1 FROM DOC_PERMESSI DP WHERE DP.ID_CARTELLA = DD.ID_CARTELLA AND DP.ID_UTENTE = @idUtente AND (DP.L = 'Y' OR DP.M = 'Y'))) AND DD.ID_TEMPLATE IS NULL",
                null, null, "documenti", false),
              new("collegaDocumentoAModulo", "generale", Locked(("obsoleti", "[\"no\"]")),
                "REV.DATA_APPROVAZIONE IS NOT NULL AND REV.DATA_CONSERVAZIONE IS NULL", null, null,
                null, "", false),
              new("collegaMessaggioDocumento", "generale", Locked(("obsoleti", "[\"no\"]")),
                "REV.DATA_APPROVAZIONE IS NOT NULL AND REV.DATA_CONSERVAZIONE IS NULL",
                null, "ID_REVISIONE", null, "", false),
              new("materialeDocumento", "generale", Locked(("obsoleti", "[\"no\"]")),
                "REV.DATA_APPROVAZIONE IS NOT NULL AND REV.DATA_CONSERVAZIONE IS NULL",
                null, "ID_REVISIONE", null, "altre-anagrafiche", false),
            },
            // Progetti.
            ["progetti"] = new ConsultazionePickPreset[]
            {
                new("cdataProgetto", "generale", Locked(("includiProgettiChiusi", "false")),
                    "", null, null, null, "", false),
                Riferimento(38, "PP", null, ("includiProgettiChiusi", "true")),
            },
            // Articoli.
            ["articoli"] = new ConsultazionePickPreset[]
            {
                Cdata("cdataArticolo",
                      ("soloAttivi", "true"), ("aziendale", "true")),
                new("pickArticolo", "generale", Locked(),
                    "", null, null, null, "articoli", false),
                new("pickArticoloProgetti", "generale", Locked(),
                    "", null, null, null, "progetti", false),
                new("materialeArticolo", "generale", Locked(),
                    "", null, null, null, "altre-anagrafiche", false),
                Riferimento(4, "AA", null,
                    ("soloAttivi", "false"), ("aziendale", "false"), ("concorrenza", "false")),
            },
            // Clienti / fornitori.
            ["clienti"] = new ConsultazionePickPreset[]
            {
                Cdata("cdataClifor", ("ancheContiChiusi", "false")),
                new("interventoFornitore", "generale", Locked(
                        ("ancheContiChiusi", "false"), ("soloPotenziali", "false")),
                    "GTC.ID_TIPO_CONTO IN (2, 3) AND GA.STATO_CONTO <> 'P'", null, null, null, "clienti", false),
                new("contoCespite", "generale", Locked(("ancheContiChiusi", "false")),
                    "", null, null, null, "clienti", false),
                new("pickClifor", "generale", Locked(),
                    "", null, null, null, "clienti", false),
                new("pickCliforProgetti", "generale", Locked(),
                    "", null, null, null, "progetti", false),
                new("cdataContatto", "contatti",
                    Locked(("soloContattiAttivi", "true")), "", null, "ID_CONTATTO", null, "", false),
                new("destinatariContatti", "contatti", Locked(),
                    "ISNULL(GC.E_MAIL, '') <> ''", null, "ID_CONTATTO", null, "", false),
                Riferimento(5, "GA", null, ("ancheContiChiusi", "true")),
            },
            // Personale.
            ["personale"] = new ConsultazionePickPreset[]
            {
                Cdata("cdataPersonale", "PA.STATO <> '3'", ("ancheChiusi", "false")),
                new("destinatariPersonale", "generale",
                    Locked(("ancheChiusi", "true")),
                    "EXISTS (SELECT 1 FROM V_UTENTI_DIPENDENTI VUDX WHERE VUDX.ID_DIPENDENTE = PA.ID_DIPENDENTE AND VUDX.ATTIVO = 'Y')",
                    null, null, null, "", false),
                new("membroFunzione", "generale",
                    Locked(("ancheChiusi", "false")), "", null, null, null, "personale", false),
                new("responsabileCespite", "generale",
                    Locked(("soloPotenziali", "false")), "PA.STATO <> '3'", null, null, null, "altre-anagrafiche", false),
                new("dipendenteIntervento", "generale",
                    Locked(("soloPotenziali", "false")), "PA.STATO <> '3'", null, null, null, "interventi", false),
                Riferimento(7, "PA", null,
                    ("ancheChiusi", "true"), ("soloPotenziali", "false")),
            },
            // Privati.
            ["privati"] = new ConsultazionePickPreset[]
            {
                Cdata("cdataPrivato", ("ancheChiusi", "false")),
                Riferimento(46, "CA", null, ("ancheChiusi", "true")),
            },
            // Funzioni.
            ["funzioni"] = new ConsultazionePickPreset[]
            {
                Cdata("cdataFunzione"),
                Riferimento(6, "MF", null, ("soloAttive", "false")),
            },
            // Eventi.
            ["eventi"] = new ConsultazionePickPreset[]
            {
                Cdata("cdataEvento", ("soloAperti", "true")),
                Riferimento(14, "ETE", null, ("soloAperti", "false")),
            },
            // Altre anagrafiche.
            ["altre-anagrafiche"] = new ConsultazionePickPreset[]
            {
                Cdata("cdataAltraAnagrafica", "CA.ID_STATO_CESPITE < 9", "CA.PROF_ID = 0 AND CA.ID_TEMPLATE IS NULL"),
                Riferimento(22, "CA", "1 = 1", ("soloAttivi", "false")),
                new("materialeAltraAnagrafica", "generale", Locked(),
                    "", null, null, null, "altre-anagrafiche", false),
            },
        };
}
