/*
 * Holds a fixed, per-module catalogue of record-picking presets and hands one out by module and
 * key. The catalogue is a static dictionary built once, at type initialization, through small
 * factory helpers. Locked turns key/JSON pairs into parsed criteria, the Cdata overloads fill the
 * common "generale" shape, and Riferimento composes SQL filters for reference pickers. Require is
 * the public lookup and raises a validation error when no preset matches. Since every preset is
 * built during initialization, a malformed JSON literal or an unmapped KORD makes the whole class
 * unusable.
 */
using System.Text.Json;
using Syrilio.Common;
using Syrilio.Common.Visibility;
using Syrilio.Riferimenti.Domain;

namespace Syrilio.Consultazioni;

public static class ConsultazionePickPresets
{
    /// <summary>
    /// Module names match case-insensitively. Within a list, keys must stay unique, because Require
    /// returns only the first match. Every module except "documenti" ends with one preset keyed by
    /// RiferimentoKey.
    /// </summary>
    static readonly IReadOnlyDictionary<string, IReadOnlyList<ConsultazionePickPreset>> ByModule =
        new Dictionary<string, IReadOnlyList<ConsultazionePickPreset>>(
            StringComparer.OrdinalIgnoreCase)
        {
            ["documenti"] = new[]
            {
                new ConsultazionePickPreset("daAltroDocumento", "generale", Locked(),
                    where: HasCopyableFile, rowScope: DocumentiPickRowScope, columns: "documenti"),
                new ConsultazionePickPreset("daModello", "generale",
                    Locked(("modelli", """["si"]""")),
                    where: HasCopyableFile, rowScope: DocumentiPickRowScope, columns: "documenti"),
                Cdata("cdataDocumento", "", DocumentiPickRowScope, null,
                    ("obsoleti", """["no"]""")),
                new ConsultazionePickPreset("collegaDocumento", "generale", Locked(),
                    where: "", rowScope: DocumentiPickRowScope, columns: "documenti"),
                new ConsultazionePickPreset("collegaDocumentoAModulo", "generale",
                    Locked(("obsoleti", """["no"]""")),
                    "REV.DATA_APPROVAZIONE IS NOT NULL AND REV.DATA_CONSERVAZIONE IS NULL",
                    null, null, null, "", false, null,
                    DocumentiConsultazione.ReviewedColumns()),
                new ConsultazionePickPreset("collegaMessaggioDocumento", "generale",
                    Locked(("obsoleti", """["no"]""")),
                    where: "REV.DATA_APPROVAZIONE IS NOT NULL AND REV.DATA_CONSERVAZIONE IS NULL",
                    rowKeyColumn: "ID_REVISIONE"),
                new ConsultazionePickPreset("materialeDocumento", "generale",
                    Locked(("obsoleti", """["no"]""")),
                    where: "REV.DATA_APPROVAZIONE IS NOT NULL AND REV.DATA_CONSERVAZIONE IS NULL",
                    rowKeyColumn: "ID_REVISIONE",
                    columns: "altre-anagrafiche"),
            },
            ["progetti"] = new[]
            {
                Cdata("cdataProgetto", locked: new[] { ("includiProgettiChiusi", "false") }),
                Riferimento(38, "PP", null,
                    locked: new[] { ("includiProgettiChiusi", "true") }),
            },
            ["articoli"] = new[]
            {
                Cdata("cdataArticolo",
                    locked: new[] { ("soloAttivi", "true"), ("aziendale", "true") }),
                new ConsultazionePickPreset("pickArticolo", "generale", Locked(),
                    where: "", columns: "articoli"),
                new ConsultazionePickPreset("pickArticoloProgetti", "generale", Locked(),
                    where: "", columns: "progetti"),
                new ConsultazionePickPreset("materialeArticolo", "generale", Locked(),
                    where: "", columns: "altre-anagrafiche"),
                Riferimento(4, "AA", null,
                    locked: new[] { ("soloAttivi", "false"), ("aziendale", "false"), ("concorrenza", "false") }),
            },
            ["clienti"] = new[]
            {
                Cdata("cdataClifor", locked: new[] { ("ancheContiChiusi", "false") }),
                new ConsultazionePickPreset("interventoFornitore", "generale",
                    Locked(("ancheContiChiusi", "false"), ("soloPotenziali", "false")),
                    where: "GTC.ID_TIPO_CONTO IN (2, 3) AND GA.STATO_CONTO <> 'P'",
                    columns: "clienti"),
                new ConsultazionePickPreset("contoCespite", "generale",
                    Locked(("ancheContiChiusi", "false")),
                    where: "", columns: "clienti"),
                new ConsultazionePickPreset("pickClifor", "generale", Locked(),
                    where: "", columns: "clienti"),
                new ConsultazionePickPreset("pickCliforProgetti", "generale", Locked(),
                    where: "", columns: "progetti"),
                new ConsultazionePickPreset("cdataContatto", "contatti",
                    Locked(("soloContattiAttivi", "true")),
                    where: "",
                    rowKeyColumn: "ID_CONTATTO"),
                // Contacts with a non-blank email address.
                new ConsultazionePickPreset("destinatariContatti", "contatti", Locked(),
                    where: "ISNULL(GC.E_MAIL, '') <> ''", rowKeyColumn: "ID_CONTATTO"),
                Riferimento(5, "GA", null,
                    locked: new[] { ("ancheContiChiusi", "true") }),
            },
            ["personale"] = new[]
            {
                // Default: active employees only.
                Cdata("cdataPersonale", "PA.STATO <> '3'",
                    locked: new[] { ("ancheChiusi", "false") }),
                new ConsultazionePickPreset("destinatariPersonale", "generale",
                    Locked(("ancheChiusi", "true")),
                    where: "EXISTS (SELECT 1 FROM V_UTENTI_DIPENDENTI VUDX WHERE VUDX.ID_DIPENDENTE = PA.ID_DIPENDENTE AND VUDX.ATTIVO = 'Y')"),
                new ConsultazionePickPreset("membroFunzione", "generale",
                    Locked(("ancheChiusi", "false")),
                    where: "", columns: "personale"),
                new ConsultazionePickPreset("responsabileCespite", "generale",
                    Locked(("soloPotenziali", "false")),
                    where: "PA.STATO <> '3'",
                    columns: "altre-anagrafiche"),
                new ConsultazionePickPreset("dipendenteIntervento", "generale",
                    Locked(("soloPotenziali", "false")),
                    where: "PA.STATO <> '3'", columns: "interventi"),
                RiferimentoPersonale(),
            },
            ["privati"] = new[]
            {
                Cdata("cdataPrivato", locked: new[] { ("ancheChiusi", "false") }),
                Riferimento(46, "CA", null, locked: new[] { ("ancheChiusi", "true") }),
            },
            ["funzioni"] = new[]
            {
                Cdata("cdataFunzione"),
                Riferimento(6, "MF", null, locked: new[] { ("soloAttive", "false") }),
            },
            ["eventi"] = new[]
            {
                // Default: open events only.
                Cdata("cdataEvento", locked: new[] { ("soloAperti", "true") }),
                Riferimento(14, "ETE", null, locked: new[] { ("soloAperti", "false") }),
            },
            ["altre-anagrafiche"] = new[]
            {
                Cdata("cdataAltraAnagrafica",
                    "CA.ID_STATO_CESPITE < 9",
                    "CA.PROF_ID = 0 AND CA.ID_TEMPLATE IS NULL"),
                Riferimento(22, "CA", "1 = 1", ("soloAttivi", "false")),
                new ConsultazionePickPreset("materialeAltraAnagrafica", "generale", Locked(),
                    where: "", columns: "altre-anagrafiche"),
            },
        };

    /// <summary>
    /// Returns the preset whose key matches case-insensitively inside the named module. For
    /// example, ("CLIENTI", "pickclifor") finds "pickClifor".
    /// </summary>
    public static ConsultazionePickPreset Require(string module, string key)
    {
        // A null module becomes "", which is not a catalogue key, so it falls through to the
        // validation error instead of throwing on the dictionary lookup.
        if (ByModule.TryGetValue(module ?? "", out var list)
            && list.FirstOrDefault(p =>
                string.Equals(p.Key, key, StringComparison.OrdinalIgnoreCase))
                is { } preset)
            return preset;
        // Raised both for an unknown module and for an unknown key within a known module.
        throw ApiException.Validation("pick", $"Ricerca non riconosciuta: {key}");
    }

    /// <summary>
    /// Shared key of every reference preset, so Require(module, RiferimentoKey) yields that
    /// module's reference picker.
    /// </summary>
    public const string RiferimentoKey = "riferimento";

    private const string DocumentiPickRowScope = "(1 = @docAdmin OR EXISTS (SELECT 1 FROM DOC_PERMESSI DP WHERE DP.ID_CARTELLA = DD.ID_CARTELLA AND DP.ID_UTENTE = @idUtente AND (DP.L = 'Y' OR DP.M = 'Y'))) AND DD.ID_TEMPLATE IS NULL";
    /// <summary>
    /// Limits choices to revisions that have a file extension recorded.
    /// </summary>
    private const string HasCopyableFile = "REV.ESTENSIONE_FILE IS NOT NULL";

    private const string RefTypeIsCommon =
        "EXISTS (SELECT 1 FROM EVA_REFERENCE_TYPES RTX WHERE RTX.ID_EVA_REFERENCE_TYPES = @refTypeId AND RTRIM(ISNULL(RTX.IS_COMMON, 'N')) = 'Y')";

    /// <summary>
    /// Clone detaches the element from the parsed JsonDocument. Invalid JSON throws here, during
    /// type initialization.
    /// </summary>
    private static JsonElement Value(string json) => JsonDocument.Parse(json).RootElement.Clone();
    /// <summary>
    /// Builds case-insensitive criteria. A repeated key keeps its last value, and no pairs give an
    /// empty dictionary. For example, ("obsoleti", ["no"]) maps to a one-string JSON array.
    /// </summary>
    private static Dictionary<string, JsonElement> Locked(params (string Key, string Json)[] locked)
    {
        var result = new Dictionary<string, JsonElement>(StringComparer.OrdinalIgnoreCase);
        foreach (var (key, json) in locked)
            result[key] = Value(json);
        return result;
    }

    /// <summary>
    /// Passes a null scope, so the preset has no extra filter, row scope or scope clause.
    /// </summary>
    private static ConsultazionePickPreset Cdata(string key, params (string Key, string Json)[] locked) =>
        Cdata(key, "", null, locked);

    /// <summary>
    /// Adds a where filter but no row scope or scope clause.
    /// </summary>
    private static ConsultazionePickPreset Cdata(string key, string where,
        params (string Key, string Json)[] locked) =>
        Cdata(key, where, null, null, locked);

    private static ConsultazionePickPreset Cdata(string key, string where,
        string? scopeWhere, params (string Key, string Json)[] locked) =>
        Cdata(key, where, null, scopeWhere, locked);

    /// <summary>
    /// All Cdata presets funnel into this overload, which fixes the "generale" section and leaves
    /// the sixth record argument null.
    /// </summary>
    private static ConsultazionePickPreset Cdata(string key, string where,
        string? rowScope, string? scopeWhere, params (string Key, string Json)[] locked) =>
        new(key, "generale", Locked(locked), where, rowScope, null, scopeWhere);

    /// <summary>
    /// Builds the reference picker for the destination module identified by kord, whose table is
    /// aliased in the SQL.
    /// </summary>
    private static ConsultazionePickPreset Riferimento(int kord, string alias,
        string? scopeWhere, params (string Key, string Json)[] locked)
    {
        // The type clause may be "", which is dropped below.
        var clauses = new List<string>
        {
            RefTipoClause(kord, alias)
        };

        // Wrapped in parentheses so that any OR inside the scope cannot bind across the AND join.
        var scope = PickerScope.Where(kord, alias);
        if (scope.Length > 0)
            clauses.Add("(" + scope + ")");

        // Empty clauses are removed before joining. With both parts present the result is "(type)
        // AND (scope)"; with none it is "".
        return new ConsultazionePickPreset(RiferimentoKey, "generale", Locked(locked),
            string.Join(" AND ", clauses.FindAll(c => c.Length > 0)),
            scopeWhere: scopeWhere,
            showWorkflowState: true);
    }

    /// <summary>
    /// Throws for an unmapped kord. Because this runs while ByModule is built, that breaks every
    /// lookup, not just one module.
    /// </summary>
    private static string RefTipoClause(int kord, string alias)
    {
        if (!DestinationModule.TryResolve(kord, out var spec))
            throw new InvalidOperationException($"No reference destination mapped for KORD {kord}.");

        // Riferimento filters this "" out, leaving only the scope clause, if any.
        if (spec.TipoCol is null)
            return ""; // single-type module: every candidate qualifies.

        // A shared/common type (IS_COMMON) is not enabled per record —
        // it applies to every record.
        return $"({RefTypeIsCommon} OR {alias}.{spec.TipoCol} IN " +
               "(SELECT ID_TIPO FROM EVA_REF_MODULE_TYPE WHERE ID_EVA_REFERENCE_TYPES = @refTypeId))";
    }

    /// <summary>
    /// Unlike Riferimento, adds no PickerScope clause, but it supplies an explicit criteria list
    /// for the staff filters.
    /// </summary>
    private static ConsultazionePickPreset RiferimentoPersonale() =>
        new(RiferimentoKey, "generale",
            Locked(("ancheChiusi", "true"), ("soloPotenziali", "false")),
            where: RefTipoClause(7, "PA"),
            showWorkflowState: true,
            criteria: new[]
            {
                PersonaleConsultazione.MostraPotenziali,
                PersonaleConsultazione.MostraChiusi,
                PersonaleConsultazione.MostraFunzioni
            });
}
