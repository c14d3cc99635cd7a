/*
 * Loads the data behind the references tab for an owner record in one of several modules: the
 * reference types the owner may add, the references it already holds (grouped by type, with field
 * definitions and decoded values) and the label text for each row. ForOwner drives the main path.
 * It resolves the owner's class, then loads types, template rows, reference rows, fields and
 * values, and builds categories through local mapping functions. The private static helpers share
 * the caller's open connection and return empty collections when they have nothing to look up.
 * Templates ride on the events module: their references use kord 14 types flagged IS_MODELLO='Y',
 * and OwnerOf maps such rows back to TemplateKord.
 */
using Syrilio.Common;
using Syrilio.Config;
using Syrilio.Evento.Domain;
using Syrilio.Riferimenti.Domain;
using Dapper;

namespace Syrilio.Riferimenti;

/// <summary>
/// Read model for the references tab, parameterized by owner-kord. Integrity:
/// every editor query is scoped by the owner. Field-value reads go through a
/// raw per-value dictionary and manual coercion (decimal/date/DBNull), never
/// through typed Dapper record mapping.
/// </summary>
public sealed class RiferimentiRepository
{
    private const int EventiKord = 14;
    /// <summary>
    /// Pseudo-module for templates. OwnerOf returns it for events-module references flagged
    /// IS_MODELLO='Y', and the query methods map it back to EventiKord plus the 'Y' flag through
    /// TypeModuleKord and IsModelloFlag.
    /// </summary>
    public const int TemplateKord = 15;
    private readonly IDbConnectionFactory _db;

    /// <summary>Templates are header rows in EVA_TEMPL_TESTATA but store refs under IS_MODELLO='Y' with module kord 14, so column resolution uses the events module for them.</summary>
    internal static int TypeModuleKord(int ownerKord) => ownerKord == TemplateKord ? EventiKord : ownerKord;
    /// <summary>Templates persist references with ID_EVENTO = the template itself + IS_MODELLO='Y', so every query scopes by that flag.</summary>
    private static string IsModelloFlag(int ownerKord) => ownerKord == TemplateKord ? "Y" : "N";

    /// <summary>
    /// Each public method opens its own connection from this factory and disposes it when it
    /// returns; the private helpers only borrow the caller's connection.
    /// </summary>
    public RiferimentiRepository(IDbConnectionFactory db) { _db = db; }

    /// <summary>
    /// Lists, for an event, the reference types its template requires and how many rows each needs,
    /// ordered by type sequence then name.
    /// </summary>
    public List<RefMandatoryReq> MandatoryRequirements(int ownerKord, int ownerId)
    {
        // Only events have a template linked through EVA_TESTATA_EVENTO, so every other module,
        // templates included, gets an empty list without opening a connection.
        if (ownerKord != EventiKord) return [];
        using var conn = _db.Create();
        // The subquery picks the event's own template, and MANDATORY_ROWS > 0 drops optional
        // template entries; a type listed twice in the template would appear twice here, since
        // there is no grouping.
        return conn.Query(@"
                SELECT tr.ID_EVA_REFERENCE_TYPES, T.REF_NAME, T.KORD_APP AS DEST_KORD, tr.MANDATORY_ROWS
                FROM EVA_TEMPL_REFERENCE tr
                JOIN EVA_REFERENCE_TYPES T ON T.ID_EVA_REFERENCE_TYPES = tr.ID_EVA_REFERENCE_TYPES
                WHERE T.MODULE_KORD_ID = @ownerKord AND tr.MANDATORY_ROWS > 0
                  AND tr.ID_TEMPLATE_EVENTO = (SELECT ID_TEMPLATE_EVENTO FROM EVA_TESTATA_EVENTO WHERE ID_EVENTO = @ownerId)
                ORDER BY T.SEQUENZA, T.REF_NAME",
            new { ownerKord, ownerId })
            .Select(r => ((IDictionary<string, object?>)r).AsDict())
            .Select(d => new RefMandatoryReq(d.IntOr("ID_EVA_REFERENCE_TYPES", 0), d.Str("REF_NAME") ?? "",
                d.IntOr("DEST_KORD", 0), d.IntOr("MANDATORY_ROWS", 0))).ToList();
    }

    /// <summary>Every active reference type a template declares with mandatory rows (&gt; 0).</summary>
    public List<AvailableType> MandatoryTypesForTemplate(int idTemplate)
    {
        using var conn = _db.Create();
        // Groups by type and keeps MAX(MANDATORY_ROWS), so a type declared by several template
        // entries yields one item with the largest requirement, e.g. entries of 1 and 3 give 3.
        var types = conn.Query(@"
                SELECT T.ID_EVA_REFERENCE_TYPES, T.REF_NAME, T.KORD_APP, T.IS_COMMON, T.SEQUENZA,
                       T.DESCR_WIDTH, T.DETAIL_WIDTH, T.CDATA_ZOOM,
                       MAX(tr.MANDATORY_ROWS) AS MANDATORY_ROWS
                FROM EVA_REFERENCE_TYPES T
                JOIN EVA_TEMPL_REFERENCE tr ON tr.ID_EVA_REFERENCE_TYPES = T.ID_EVA_REFERENCE_TYPES
                WHERE T.ATTIVO = 'Y' AND T.MODULE_KORD_ID = @kord AND tr.ID_TEMPLATE_EVENTO = @idTemplate
                  AND tr.MANDATORY_ROWS > 0
                GROUP BY T.ID_EVA_REFERENCE_TYPES, T.REF_NAME, T.KORD_APP, T.IS_COMMON, T.SEQUENZA, T.DESCR_WIDTH, T.DETAIL_WIDTH, T.CDATA_ZOOM
                ORDER BY T.SEQUENZA, T.REF_NAME",
            new { kord = EventiKord, idTemplate })
            .Select(r => ((IDictionary<string, object?>)r).AsDict()).ToList();
        // No mandatory types means the field and intervention queries below are skipped entirely.
        if (types.Count == 0) return [];
        var typeIds = types.Select(t => t.IntOr("ID_EVA_REFERENCE_TYPES", 0)).ToList();
        var interventoTypeIds = LoadInterventoColumnTypeIds(conn, typeIds);
        // Fields come back ordered by SEQUENZA and are grouped by type id; GroupBy keeps source
        // order within each group, so each type's field list stays in sequence order.
        var fieldsByType = conn.Query(@"
                SELECT ID_EVA_REF_CDATA, ID_EVA_REFERENCE_TYPES, EVA_REF_CDATA_NAME, EVA_REF_CDATA_TYPE,
                       OBBLIGATORIO, SOLO_LETTURA, MIN_VALUE, MAX_VALUE, CMB_VALUE, WIDTH, SEQUENZA
                FROM EVA_REFERENCE_CDATA
                WHERE ID_EVA_REFERENCE_TYPES IN @typeIds AND ATTIVO = 'Y'
                ORDER BY SEQUENZA",
            new { typeIds })
            .Select(r => ((IDictionary<string, object?>)r).AsDict())
            .GroupBy(f => f.IntOr("ID_EVA_REFERENCE_TYPES", 0))
            .ToDictionary(g => g.Key, g => g.Select(MapField).ToList());
        return types.Select(t =>
        {
            var tid = t.IntOr("ID_EVA_REFERENCE_TYPES", 0);
            var kord = t.IntOr("KORD_APP", 0);
            // A type with no active fields gets an empty field list rather than being dropped.
            return new AvailableType(tid, t.Str("REF_NAME") ?? "", kord,
                DestinationModule.DisplayName(kord), t.IsY("IS_COMMON"), t.IntOr("SEQUENZA", 0),
                fieldsByType.TryGetValue(tid, out var f) ? f : [], t.IntOr("MANDATORY_ROWS", 0),
                interventoTypeIds.Contains(tid), t.IntOr("DESCR_WIDTH", 0), t.IntOr("DETAIL_WIDTH", 0), t.IntOr("CDATA_ZOOM", 100));
        }).ToList();
    }

    /// <summary>
    /// Finds which owner a single reference belongs to, or null when the reference id does not
    /// exist.
    /// </summary>
    public RefOwner? OwnerOf(int refId)
    {
        using var conn = _db.Create();
        // ISNULL and RTRIM make a null or padded IS_MODELLO read as 'N' or 'Y' before IsY checks
        // it.
        var row = conn.QueryFirstOrDefault(@"
            SELECT r.ID_EVENTO AS OWNER_ID, t.MODULE_KORD_ID AS MODULE_KORD,
                   RTRIM(ISNULL(r.IS_MODELLO, 'N')) AS IS_MODELLO
            FROM EVA_REFERENCES r
            JOIN EVA_REFERENCE_TYPES t ON t.ID_EVA_REFERENCE_TYPES = r.ID_EVA_REFERENCE_TYPES
            WHERE r.ID_EVA_REFERENCES = @refId", new { refId });
        if (row == null) return null;
        var d = ((IDictionary<string, object?>)row).AsDict(); var kord = d.IntOr("MODULE_KORD", 0);
        // An events-module reference flagged as a model belongs to a template: MODULE_KORD 14 with
        // IS_MODELLO 'Y' gives (owner, 15). Any other module keeps its own kord whatever the flag,
        // e.g. 7 stays 7.
        return new RefOwner(d.IntOr("OWNER_ID", 0), kord == EventiKord && d.IsY("IS_MODELLO") ? TemplateKord : kord);
    }

    // Owner module → (table, PK column, tipo column) for ID_TIPO_OGGETTO resolution.
    private static readonly Dictionary<int, (string Table, string Pk, string TipoCol)> _tipoResolvers = new()
    {
        [5] = ("GCF_ANAGRAFICA", "ID_CONTO", "ID_TIPO_CONTO"),
        [7] = ("PER_ANAGRAFICA", "ID_DIPENDENTE", "ID_TIPO_ANAGR"),
        [4] = ("ART_ANAGRAFICA", "ID_ARTICOLO", "ID_TIPO_ARTICOLO"),
        [6] = ("MSQ_FUNZIONI", "ID_FUNZIONE", "ID_FUNZIONE"),
        [EventiKord] = ("EVA_TESTATA_EVENTO", "ID_EVENTO", "ID_CLASSE"),
        [TemplateKord] = ("EVA_TEMPL_TESTATA", "ID_TEMPLATE_EVENTO", "ID_CLASSE"),
        [22] = ("CES_ANAGRAFICA", "ID_CESPITE", "ID_TIPO_CESPITE"),
        [38] = ("PRG_PROGETTI", "ID_PROGETTO", "ID_TIPO_PROGETTO"),
    };

    /// <param name="ownerTipoOverride">Already-loaded owner class (ID_TIPO_OGGETTO). Pass it when the owner header is
    /// open so a still-unsaved class change (e.g. Evento planned → executed) reprints the type filter against the live
    /// value instead of the stale DB row; omit it and the repository reads the owner from the database.</param>
    public RiferimentiView ForOwner(int ownerKord, int ownerId, int? ownerTipoOverride = null)
    {
        // Builds the full tab view for one owner; every query below runs on this single
        // connection.
        using var conn = _db.Create();
        // Column metadata resolves in the owner's module (templates use the events module).
        var typeKord = TypeModuleKord(ownerKord);
        var isModello = IsModelloFlag(ownerKord);
        // Available types are the owner module's spec, filtered to those its class admits
        // in EVA_REF_CLASS_TYPE, plus any type flagged is_common_class.
        var ownerTipo = ownerTipoOverride
            ?? (_tipoResolvers.TryGetValue(ownerKord, out var ro) ? conn.QueryFirstOrDefault<int?>($"SELECT {ro.TipoCol} FROM {ro.Table} WHERE {ro.Pk} = @ownerId", new { ownerId }) : null);
        // With a null ownerTipo, the comparison x.ID_CLASSE = NULL is never true in SQL, so only
        // types flagged IS_COMMON_CLASS='Y' are offered. This query selects no MANDATORY_ROWS, so
        // these available types report 0 mandatory rows.
        var types = conn.Query(@"
                SELECT T.ID_EVA_REFERENCE_TYPES, T.REF_NAME, T.KORD_APP, T.IS_COMMON, T.SEQUENZA, T.DESCR_WIDTH, T.DETAIL_WIDTH, T.CDATA_ZOOM
                FROM EVA_REFERENCE_TYPES T
                WHERE T.ATTIVO='Y' AND T.MODULE_KORD_ID = @typeKord
                  AND ( T.IS_COMMON_CLASS='Y'
                        OR EXISTS (SELECT 1 FROM EVA_REF_CLASS_TYPE x
                                   WHERE x.ID_EVA_REFERENCE_TYPES = T.ID_EVA_REFERENCE_TYPES
                                     AND x.ID_CLASSE = @ownerTipo) )
                ORDER BY T.SEQUENZA, T.REF_NAME", new { typeKord, ownerTipo })
            .Select(r => ((IDictionary<string, object?>)r).AsDict()).ToList();
        // Available template rows exist only for Eventi.
        var rowNodes = ownerKord == EventiKord ? conn.Query(@"
                SELECT T.ID_EVA_REFERENCE_TYPES, T.REF_NAME, T.KORD_APP, T.IS_COMMON, T.SEQUENZA,
                       T.DESCR_WIDTH, T.DETAIL_WIDTH, T.CDATA_ZOOM,
                       MAX(tr.MANDATORY_ROWS) AS MANDATORY_ROWS
                FROM EVA_REFERENCE_TYPES T
                JOIN EVA_TEMPL_REFERENCE tr ON tr.ID_EVA_REFERENCE_TYPES = T.ID_EVA_REFERENCE_TYPES
                WHERE T.ATTIVO='Y' AND T.MODULE_KORD_ID = @ownerKord
                  AND tr.ID_TEMPLATE_EVENTO = (SELECT ID_TEMPLATE_EVENTO FROM EVA_TESTATA_EVENTO WHERE ID_EVENTO = @ownerId)
                GROUP BY T.ID_EVA_REFERENCE_TYPES, T.REF_NAME, T.KORD_APP, T.IS_COMMON, T.SEQUENZA, T.DESCR_WIDTH, T.DETAIL_WIDTH, T.CDATA_ZOOM
                ORDER BY T.SEQUENZA, T.REF_NAME", new { ownerKord, ownerId })
            .Select(r => ((IDictionary<string, object?>)r).AsDict()).ToList()
            : [];
        // Unlike MandatoryRequirements, this template-row query keeps entries with zero mandatory
        // rows too, so optional template types also appear among the available rows.
        var rows = conn.Query(@"
            SELECT r.ID_EVA_REFERENCES, r.ID_EVA_REFERENCE_TYPES, r.ID_FOR_ALL, r.ID_CONTATTO,
                   LTRIM(RTRIM(ISNULL(c.COGNOME,'') + ' ' + ISNULL(c.NOME,''))) AS CONTACT_DESCR,
                   t.REF_NAME, t.KORD_APP, t.IS_COMMON, t.SEQUENZA, t.DESCR_WIDTH, t.DETAIL_WIDTH, t.CDATA_ZOOM
            FROM EVA_REFERENCES r
            JOIN EVA_REFERENCE_TYPES t ON t.ID_EVA_REFERENCE_TYPES = r.ID_EVA_REFERENCE_TYPES
            LEFT JOIN GCF_CONTATTI c ON c.ID_CONTATTO = r.ID_CONTATTO
            WHERE r.ID_EVENTO = @ownerId AND r.IS_MODELLO = @isModello
              AND t.MODULE_KORD_ID = @typeKord -- ID_EVENTO is a SHARED owner-id across modules; scope to
              -- THIS owner's module types (else a Cespite/Evento #ownerId ref of another module leaks in)
            ORDER BY t.SEQUENZA, t.REF_NAME, r.ID_EVA_REFERENCES",
            new { ownerId, isModello, typeKord })
            .Select(r => ((IDictionary<string, object?>)r).AsDict()).ToList();
        // REF_NAME, KORD_APP and the other type columns come from the joined type, so any row of a
        // type describes it; the first one is kept. Only types with at least one existing
        // reference become categories.
        var ana = rows.GroupBy(r => r.IntOr("ID_EVA_REFERENCE_TYPES", 0)).ToDictionary(g => g.Key, g => g.First()); // one entry per type
        var typeIds = types.Select(t => t.IntOr("ID_EVA_REFERENCE_TYPES", 0)).ToList();
        var nodeTypeIds = rowNodes.Select(t => t.IntOr("ID_EVA_REFERENCE_TYPES", 0)).ToList();
        // Field definitions and intervention flags are needed for existing categories, addable
        // types and template rows alike, so all three id sets are merged into one lookup.
        var allTypeIds = ana.Keys.Union(typeIds).Union(nodeTypeIds).Distinct().ToList();
        var interventoTypeIds = LoadInterventoColumnTypeIds(conn, allTypeIds);
        // Skips the field query when there are no type ids at all, leaving the field map empty.
        var fieldRows = allTypeIds.Count == 0 ? [] : conn.Query(@"
                SELECT ID_EVA_REF_CDATA, ID_EVA_REFERENCE_TYPES, EVA_REF_CDATA_NAME, EVA_REF_CDATA_TYPE,
                       OBBLIGATORIO, SOLO_LETTURA, MIN_VALUE, MAX_VALUE, CMB_VALUE, WIDTH, SEQUENZA
                FROM EVA_REFERENCE_CDATA
                WHERE ID_EVA_REFERENCE_TYPES IN @allTypeIds AND ATTIVO = 'Y'
                ORDER BY SEQUENZA",
            new { allTypeIds })
            .Select(r => ((IDictionary<string, object?>)r).AsDict()).ToList();
        var fieldsByType = fieldRows.GroupBy(f => f.IntOr("ID_EVA_REFERENCE_TYPES", 0))
            .ToDictionary(g => g.Key, g => g.Select(MapField).ToList());
        var refRowIds = rows.Select(r => r.IntOr("ID_EVA_REFERENCES", 0)).ToList();
        // Raw value rows are read once and reused twice: decoded into display values here and
        // passed to RiferimentoVersion.Of for each row's version.
        var rawValues = RiferimentoVersion.ReadValueRows(conn, null, refRowIds, false);
        var valuesByRef = LoadValues(rawValues, fieldRows);
        var destDescr = LoadDestinationDescriptors(conn, ana.Values, rows);
        var interventoDescr = LoadInterventoDescriptors(conn, rows, interventoTypeIds);
        // Builds one grid row. It captures the lookups built above, so it is only valid after they
        // are filled.
        RefRow MapRow(Dictionary<string, object?> r)
        {
            var refId = r.IntOr("ID_EVA_REFERENCES", 0);
            var forAll = r.Integer("ID_FOR_ALL");
            var contatto = r.Integer("ID_CONTATTO");
            var idType = r.IntOr("ID_EVA_REFERENCE_TYPES", 0);
            // The FOR ALL label falls back to the raw id as text when no descriptor was found
            // (e.g. 42 becomes "42"), and stays null when ID_FOR_ALL is null.
            var destLabel = forAll.HasValue && destDescr.TryGetValue((idType, forAll.Value), out var lbl) ? lbl : forAll?.ToString();
            // For intervention types, ID_CONTATTO is looked up as an operation header id in the
            // intervention descriptors, giving null when absent; other types show the contact's
            // surname and name from the query.
            return new RefRow(refId, forAll, destLabel, contatto,
                interventoTypeIds.Contains(idType) && contatto.HasValue ? interventoDescr.GetValueOrDefault(contatto.Value) : r.Str("CONTACT_DESCR"),
                valuesByRef.TryGetValue(refId, out var vals) ? vals : new Dictionary<int, string?>())
            { Version = RiferimentoVersion.Of(r, refId, rawValues) };
        }
        var rowsByType = rows.GroupBy(r => r.IntOr("ID_EVA_REFERENCE_TYPES", 0))
            .ToDictionary(g => g.Key, g => g.Select(MapRow).ToList());
        // Categories are re-sorted by sequence then name because dictionary order does not
        // preserve the SQL ORDER BY.
        var categories = ana.OrderBy(kv => kv.Value.IntOr("SEQUENZA", 0)).ThenBy(kv => kv.Value.Str("REF_NAME") ?? "")
            .Select(kv =>
            {
                var tid = kv.Key; var t = kv.Value;
                return new RefCategory(tid, t.Str("REF_NAME") ?? "", t.IntOr("KORD_APP", 0), t.IsY("IS_COMMON"),
                    t.IntOr("SEQUENZA", 0),
                    fieldsByType.TryGetValue(tid, out var f) ? f : [],
                    rowsByType.TryGetValue(tid, out var rw) ? rw : [],
                    interventoTypeIds.Contains(tid),
                    t.IntOr("DESCR_WIDTH", 0), t.IntOr("DETAIL_WIDTH", 0), t.IntOr("CDATA_ZOOM", 100));
            })
            .ToList();
        var availableTypes = types.Select(MapType).ToList();
        var availableRows = rowNodes.Select(MapType).ToList();
        return new RiferimentiView(categories, availableTypes, availableRows);

        // Local function declared after the return; it is still callable above and shares
        // fieldsByType and interventoTypeIds with MapRow. MANDATORY_ROWS is 0 unless the source
        // row selected it, which only the template-row query does.
        AvailableType MapType(Dictionary<string, object?> t)
        {
            var tid = t.IntOr("ID_EVA_REFERENCE_TYPES", 0);
            var kord = t.IntOr("KORD_APP", 0);
            return new AvailableType(tid, t.Str("REF_NAME") ?? "", kord,
                DestinationModule.DisplayName(kord), t.IsY("IS_COMMON"), t.IntOr("SEQUENZA", 0),
                fieldsByType.TryGetValue(tid, out var f) ? f : [], t.IntOr("MANDATORY_ROWS", 0),
                interventoTypeIds.Contains(tid), t.IntOr("DESCR_WIDTH", 0), t.IntOr("DETAIL_WIDTH", 0), t.IntOr("CDATA_ZOOM", 100));
        }
    }

    /// <summary>
    /// Converts one EVA_REFERENCE_CDATA row into a field definition. Unknown field types fall back
    /// to a "text" editor. A field is read-only when flagged SOLO_LETTURA or when its type is
    /// read-only by definition. Missing MIN/MAX values stay null, and present ones are read as
    /// double then converted to decimal.
    /// </summary>
    private static RefField MapField(Dictionary<string, object?> f)
    {
        var fType = f.IntOr("EVA_REF_CDATA_TYPE", 0);
        var fId = f.IntOr("ID_EVA_REF_CDATA", 0);
        var fName = f.Str("EVA_REF_CDATA_NAME") ?? "";
        return new RefField(fId, fName, fType,
            RefFieldType.IsKnown(fType) ? RefFieldType.EditorKind(fType) : "text",
            f.IsY("OBBLIGATORIO"), f.IsY("SOLO_LETTURA") || RefFieldType.IsReadOnly(fType),
            f.Dbl("MIN_VALUE") is { } dn ? (decimal)dn : null, f.Dbl("MAX_VALUE") is { } dx ? (decimal)dx : null,
            f.Str("CMB_VALUE"), f.IntOr("WIDTH", 0), f.IntOr("SEQUENZA", 0));
    }

    /// <summary>Type ids (among <paramref name="typeIds"/>) shown with an intervention column —
    /// only when TAB_PARAMETRI_1.SHOW_DETAIL_IS_ONLY='Y'. Restricted to KORD_APP=22 types (the
    /// <see cref="LoadInterventoDescriptors"/> query depends on it) that have no EVA_REF_MODULE_TYPE
    /// entry mapped to a CES_TIPI_CESPITE row with ID_TIPO_CESPITE &gt; 2.</summary>
    private static HashSet<int> LoadInterventoColumnTypeIds(System.Data.IDbConnection conn, IReadOnlyCollection<int> typeIds)
    {
        // Empty input skips both the parameter read and the type query.
        if (typeIds.Count == 0) return [];
        // A missing parameter row or a null value yields null here, which fails the check below,
        // so the intervention column stays off; 'y' and padded values still count because of Trim
        // and case-insensitive comparison.
        var showDetail = conn.ExecuteScalar<string?>("SELECT TOP 1 SHOW_DETAIL_IS_ONLY FROM TAB_PARAMETRI_1")?.Trim();
        if (!string.Equals(showDetail, "Y", StringComparison.OrdinalIgnoreCase)) return [];
        return conn.Query<int>(@"
                SELECT T.ID_EVA_REFERENCE_TYPES
                FROM EVA_REFERENCE_TYPES T
                WHERE T.ID_EVA_REFERENCE_TYPES IN @typeIds
                  AND T.KORD_APP = 22
                  AND NOT EXISTS (
                      SELECT 1
                      FROM EVA_REF_MODULE_TYPE ERMT
                      JOIN CES_TIPI_CESPITE CTC ON CTC.ID_TIPI_INFRSTR = ERMT.ID_TIPO
                      WHERE ERMT.ID_EVA_REFERENCE_TYPES = T.ID_EVA_REFERENCE_TYPES
                        AND CTC.ID_TIPO_CESPITE > 2)", new { typeIds })
            .ToHashSet();
    }

    /// <summary>
    /// Maps operation header ids to a display text: the operation's own title or, failing that, its
    /// program's title, plus the outcome name in parentheses when an outcome type is set.
    /// </summary>
    private static Dictionary<int, string> LoadInterventoDescriptors(System.Data.IDbConnection conn,
        IEnumerable<Dictionary<string, object?>> refRows, IReadOnlySet<int> interventoTypeIds)
    {
        if (interventoTypeIds.Count == 0) return [];
        // Only rows of intervention types contribute ids, and zero or missing ids are dropped
        // before querying.
        var ids = refRows.Where(r => interventoTypeIds.Contains(r.IntOr("ID_EVA_REFERENCE_TYPES", 0)))
            .Select(r => r.IntOr("ID_CONTATTO", 0)).Where(id => id > 0).Distinct().ToList();
        if (ids.Count == 0) return [];
        return conn.Query(@"
                SELECT MTO.ID_TESTATA_OP AS ID,
                       ISNULL(MTO.DESCR_TITOLO_OPERAZIONE, MPO.DESCR_TITOLO_OPERAZIONE)
                       + CASE WHEN MTO.ID_TIPO_ESITO IS NOT NULL
                              THEN ' (' + ISNULL(MTEO.DESCR_TIPO_ESITO, '') + ')'
                              ELSE '' END AS DESCR
                FROM MAN_TESTATA_OPERAZIONI MTO
                LEFT JOIN MAN_PRG_OPERAZIONI MPO ON MPO.ID_PROG_OPERAZIONE = MTO.ID_PROG_OPERAZIONE
                LEFT JOIN MAN_TIPI_ESITO_OP MTEO ON MTEO.ID_TIPO_ESITO = MTO.ID_TIPO_ESITO
                WHERE MTO.ID_TESTATA_OP IN @ids", new { ids })
            .Select(r => ((IDictionary<string, object?>)r).AsDict())
            .ToDictionary(r => r.IntOr("ID", 0), r => r.Str("DESCR"));
    }

    /// <summary>Current native values per reference, keyed by field id, decoded via the shared canon.</summary>
    private static Dictionary<int, Dictionary<int, string?>> LoadValues(
        Dictionary<int, List<(string Table, IDictionary<string, object?> Row)>> rawValues,
        IEnumerable<Dictionary<string, object?>> fieldRows)
    {
        // Returns an empty map when there are no raw values; refs without decoded values later get
        // an empty dictionary in MapRow.
        var values = new Dictionary<int, Dictionary<int, string?>>();
        if (rawValues.Count == 0) return values;
        // Maps each value table to one field type id for decoding. If several known types in view
        // store in the same table, the last type in the group decodes all of that table's values.
        var fieldTypeToTable = fieldRows
            .Select(f => f.IntOr("EVA_REF_CDATA_TYPE", 0)).Distinct().Where(RefFieldType.IsKnown)
            .GroupBy(RefFieldType.ValueTable).ToDictionary(g => g.Key, g => g.Last());
        // Value rows from tables with no matching field type in view are ignored, and a later row
        // for the same field id overwrites an earlier one.
        foreach (var (refId, rows) in rawValues)
            foreach (var (table, vr) in rows)
                if (fieldTypeToTable.TryGetValue(table, out var typeId))
                {
                    var fieldId = vr.IntOr("ID_EVA_REF_CDATA", 0);
                    if (!values.TryGetValue(refId, out var m)) values[refId] = m = [];
                    vr.TryGetValue("VALUE", out var raw);
                    m[fieldId] = RefValueCanon.FromDb(typeId, raw);
                }
        return values;
    }

    /// <summary>Per-row descriptor shown in the grid's FOR ALL column: the destination
    /// module's own description for the id, loaded with one batched query per type among
    /// the rows in view (module-scoped via the type's KORD_APP → <see cref="DestSpec"/>
    /// registry — descriptors must never resolve across modules).</summary>
    private static Dictionary<(int, int), string?> LoadDestinationDescriptors(System.Data.IDbConnection conn,
        IEnumerable<Dictionary<string, object?>> typeRows, IEnumerable<Dictionary<string, object?>> refRows)
    {
        // Keys are (type id, destination id), so the same id under two types resolves through each
        // type's own module.
        var destDescr = new Dictionary<(int TypeId, int Id), string?>();
        var kordByType = typeRows.ToDictionary(t => t.IntOr("ID_EVA_REFERENCE_TYPES", 0), t => t.IntOr("KORD_APP", 0));
        foreach (var g in refRows.GroupBy(r => r.IntOr("ID_EVA_REFERENCE_TYPES", 0)))
        {
            // Types whose KORD_APP has no destination spec are skipped, leaving their rows to show
            // the raw id.
            if (!kordByType.TryGetValue(g.Key, out var destKord) || !DestinationModule.TryResolve(destKord, out var spec)) continue;
            // Unset (0) destinations are skipped.
            var destIds = g.Select(r => r.IntOr("ID_FOR_ALL", 0)).Where(i => i != 0).Distinct().ToList();
            // Types whose rows all have an unset destination issue no query.
            if (destIds.Count == 0) continue;
            // One batched query per type, passing the distinct ids as a Dapper list parameter for
            // IN.
            foreach (var r in conn.Query(DestinationDescriptorSql(destKord, spec), new { ids = destIds })
                         .Select(r => ((IDictionary<string, object?>)r).AsDict()))
                destDescr[(g.Key, r.IntOr("ID", 0))] = r.Str("DESCR");
        }
        return destDescr;
    }

    /// <summary>The grid-descriptor query for a destination: the raw descriptor for every
    /// module except Events, whose label carries the hidden-class mask.</summary>
    internal static string DestinationDescriptorSql(int destKord, DestSpec spec)
    {
        // Only the events destination wraps its description in the hidden-class mask; table and
        // column names come from the spec, and only the ids are a parameter.
        var descr = destKord == EventiKord ? HiddenClass.MaskedEventoLabel(spec.Table, spec.DescrExpr) : spec.DescrExpr;
        return $"SELECT {spec.IdCol} AS ID, {descr} AS DESCR FROM {spec.Table} WHERE {spec.IdCol} IN @ids";
    }
}
