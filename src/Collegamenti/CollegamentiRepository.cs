/*
 * Builds the links view of one record: the records of other modules that point at it, grouped by
 * link type, each row carrying the owner's column values, an optional row colour and the link's
 * own custom field values. The public For* methods fix the destination module number and hand off
 * to ForRecord, which reads the links, batch-loads owner rows per owner module, then loads custom
 * field definitions and values and assembles the groups. ForRecordCustomData answers a different
 * question, which records name the target inside their cdata values, and applies the privilege
 * clause inside the owner query itself. CanOpen stands apart: a hidden-class probe, then a
 * per-module gate. Each public call that reaches the database opens one connection and disposes it
 * at the end.
 */
using Dapper;
using Syrilio.Cdata;
using Syrilio.Common;
using Syrilio.Common.Visibility;
using Syrilio.Config;
using Syrilio.Evento;
using Syrilio.Riferimenti.Domain;

namespace Syrilio.Collegamenti;

// Read-only counterpart of the `links` endpoint. APP_KORD
// values and the field sets come from ./OwnerModule.cs;
// dynamic columns come from EVA_REFERENCE_CDATA, and the
// owner join is gated by per-module privileges.
public sealed class CollegamentiRepository
{
    /// <summary>
    /// These module numbers are compared with ERT.KORD_APP, ERT.MODULE_KORD_ID and CS.KORD_APP, and
    /// three of them are interpolated as literals into the owner-row security SQL.
    /// </summary>
    private const int EventiKord = 14;       // EVENT MANAGEMENT
    private const int CliforKord = 5;        // GESTIONE CONTATTI
    private const int PersonaleKord = 7;     // SCHEDA DIPENDENTE
    private const int FunzioniKord = 6;      // SCHEDA FUNZIONI
    private const int ArticoliKord = 4;      // SCHEDA ARTICOLO
    private const int CespitiKord = 22;      // INVENTARIO
    private const int ProgettiKord = 38;     // GESTIONE PROGETTI
    private const int PrivatiKord = 46;      // SCHEDA PRIVATI
    /// <summary>
    /// Used only for CLIFOR in ForRecordCustomData, so that cdata fields of the contact type also
    /// count as references to the account.
    /// </summary>
    private const int ContattoCdataType = 10;  // contact cdata type (CLIFOR cdata value-embed match)

    private readonly IDbConnectionFactory _db;

    public CollegamentiRepository(IDbConnectionFactory db)
    {
        _db = db;
    }

    public CollegamentiView ForEvento(int eventId, int userId)
        => ForRecord(destKord: EventiKord, destId: eventId, userId);

    public CollegamentiView ForClifor(int cliforId, int userId)
        => ForRecord(destKord: CliforKord, destId: cliforId, userId);

    public CollegamentiView ForPersonale(int personaleId, int userId)
        => ForRecord(destKord: PersonaleKord, destId: personaleId, userId);

    public CollegamentiView ForFunzione(int funzioneId, int userId)
        => ForRecord(destKord: FunzioniKord, destId: funzioneId, userId);

    public CollegamentiView ForArticolo(int articoloId, int userId)
        => ForRecord(destKord: ArticoliKord, destId: articoloId, userId);

    public CollegamentiView ForProgetto(int progettoId, int userId)
        => ForRecord(destKord: ProgettiKord, destId: progettoId, userId);

    /// <summary>
    /// Both this and ForIntervento target CespitiKord; they differ only in which link column holds
    /// the destination id.
    /// </summary>
    public CollegamentiView ForAltraAnagrafica(int id, int userId)
        => ForRecord(destKord: CespitiKord, destId: id, userId);

    public CollegamentiView ForIntervento(int id, int userId)
        => ForRecord(destKord: CespitiKord, destId: id, userId, bySubItem: true);

    public CollegamentiView ForPrivato(int privatoId, int userId)
        => ForRecord(destKord: PrivatiKord, destId: privatoId, userId);

    // Owner-row gate.
    // Checked: the EXECUTE privilege, plus for events, cespiti and projects the owner's PERS1
    // (PERS2 for projects) or `sf_CanOpenItem`.
    private static string OwnerRowSecuritySql(string idExpr, string kordExpr) =>
        $"\r\n                  AND dbo.sf_HasExecutePrivilege(@userId, {kordExpr}) <> 0\r\n                  AND (\r\n                       {kordExpr} NOT IN ({EventiKord}, {CespitiKord}, {ProgettiKord})\r\n                       OR dbo.sf_HasPERS1Privilege(@userId, {kordExpr}) > 0\r\n                       OR ({kordExpr} = {ProgettiKord} AND dbo.sf_HasPERS2Privilege(@userId, {kordExpr}) > 0)\r\n                       OR dbo.sf_CanOpenItem(@userId, {idExpr}, {kordExpr}) > 0\r\n                  )";

    private CollegamentiView ForRecord(int destKord, int destId, int userId, bool bySubItem = false)
    {
        using var conn = _db.Create();

        // For an intervento (bySubItem) the destination is matched on ER.ID_CONTATTO instead of ER.ID_FOR_ALL.
        var idCol = bySubItem ? "ER.ID_CONTATTO" : "ER.ID_FOR_ALL";
        // Reads non-template links to destId in module destKord, already filtered by the owner-row
        // gate, so owners loaded later need no extra check. GroupBy keeps first-appearance order,
        // so ordering by REF_NAME first puts groups in name order; idCol is always one of two
        // fixed strings.
        var refs = conn.Query(
            $"\r\n                SELECT ER.ID_EVA_REFERENCES, ER.ID_EVA_REFERENCE_TYPES, ER.ID_EVENTO AS OWNER_ID,\r\n                       ERT.MODULE_KORD_ID AS OWNER_KORD, ERT.REF_NAME, ERT.REF_LINKS_DESCRIPTION\r\n                FROM EVA_REFERENCES ER\r\n                JOIN EVA_REFERENCE_TYPES ERT ON ERT.ID_EVA_REFERENCE_TYPES = ER.ID_EVA_REFERENCE_TYPES\r\n                WHERE {idCol} = @destId AND ER.IS_MODELLO = 'N' AND ERT.KORD_APP = @kord\r\n                {OwnerRowSecuritySql("ER.ID_EVENTO", "ERT.MODULE_KORD_ID")}\r\n                ORDER BY ERT.REF_NAME, ERT.ID_EVA_REFERENCE_TYPES, ER.ID_EVA_REFERENCES",
            new { destId, kord = destKord, userId })
            .Select(r => ((IDictionary<string, object?>)r).AsDict()).ToList();
        // No visible links means an empty view, without running the owner or custom-field queries.
        if (refs.Count == 0)
            return new CollegamentiView(new List<CollegamentiGruppo>());

        // Batch per-owner lookup; add a case for a new OwnerSpec.
        var owners = new Dictionary<(int kord, int id), (Dictionary<string, object?> values, string? color, int order)>();
        // One owner query per distinct owner module. Modules OwnerModule cannot resolve are
        // skipped here, so their links fail the hasOwner filter below and vanish from the result.
        foreach (var g in refs.GroupBy(r => Cols.IntOr(r, "OWNER_KORD", 0)))
        {
            var ownerKord = g.Key;
            if (!OwnerModule.TryResolve(ownerKord, out var spec))
                continue;
            var ownerIds = g.Select(r => Cols.IntOr(r, "OWNER_ID", 0)).Where(i => i != 0).Distinct().ToList();
            if (ownerIds.Count == 0)
                continue;
            // An empty extra clause is passed because visibility was enforced by the link query.
            // Dapper expands the ids list for the IN clause; each returned row must expose __ID,
            // and may expose __COLOR.
            var rows = conn.Query(spec.RowsSql(""), new { ids = ownerIds })
                .Select(r => ((IDictionary<string, object?>)r).AsDict()).ToList();
            for (var ownerOrder = 0; ownerOrder < rows.Count; ownerOrder++)
            {
                var ownerRow = rows[ownerOrder];
                owners[(ownerKord, Cols.IntOr(ownerRow, "__ID", 0))] = (OwnerValues(spec, ownerRow), RowColor(ownerRow), ownerOrder);
            }
        }

        // Custom definitions are loaded per link type first, because values are only kept for
        // fields those definitions know.
        var refTypeIds = refs.Select(r => Cols.IntOr(r, "ID_EVA_REFERENCE_TYPES", 0)).Distinct().ToList();
        var refIds = refs.Select(r => Cols.IntOr(r, "ID_EVA_REFERENCES", 0)).Distinct().ToList();
        var customFieldsByType = LoadCustomFields(conn, refTypeIds);
        var customValuesByRef = LoadCustomValues(conn, refIds, customFieldsByType);

        var groups = refs
            .GroupBy(r => Cols.IntOr(r, "ID_EVA_REFERENCE_TYPES", 0))
            .Select(g =>
            {
                // Every link in a group shares a type, so the first one supplies type id, owner
                // module and label.
                var head = g.First();
                var refTypeId = Cols.IntOr(head, "ID_EVA_REFERENCE_TYPES", 0);
                var ownerKord = Cols.IntOr(head, "OWNER_KORD", 0);
                // A blank description falls back to the name: description "  " and name "Ordini"
                // give the label "Ordini", and both missing give "".
                var label = Cols.Str(head, "REF_LINKS_DESCRIPTION") is string d && !string.IsNullOrWhiteSpace(d) ? d : (Cols.Str(head, "REF_NAME") ?? "");
                // Owner columns come first with the custom flag false, then custom columns flagged
                // true, in sequence order.
                var columns = new List<CollegamentoColumn>();
                if (OwnerModule.TryResolve(ownerKord, out var spec))
                    columns.AddRange(spec.Columns.Select(c => new CollegamentoColumn(c.Field, c.Caption, c.DataType, false)));
                if (customFieldsByType.TryGetValue(refTypeId, out var custom))
                    columns.AddRange(custom.Select(f => new CollegamentoColumn(f.Field, f.Name, f.DataType, true)));

                // Custom values are merged after owner values, so on a shared key the custom value
                // wins. Links whose owner was not loaded (unresolved module, zero id, or no row
                // returned) are dropped, and rows are sorted by the owner query's order, not by
                // link id.
                var rows = g
                    .Select(r =>
                    {
                        var ownerId = Cols.IntOr(r, "OWNER_ID", 0);
                        var refId = Cols.IntOr(r, "ID_EVA_REFERENCES", 0);
                        var hasOwner = owners.TryGetValue((ownerKord, ownerId), out var owner);
                        var values = new Dictionary<string, object?>();
                        if (hasOwner)
                            foreach (var (k, v) in owner.values)
                                values[k] = v;
                        if (customValuesByRef.TryGetValue(refId, out var custValues))
                            foreach (var (k, v) in custValues)
                                values[k] = v;
                        // For a missing owner the tuple holds defaults, but such rows are removed
                        // by the next filter.
                        return (hasOwner, order: owner.order, row: new CollegamentoRow(refId, ownerId, values, owner.color));
                    })
                    .Where(x => x.hasOwner)
                    .OrderBy(x => x.order)
                    .Select(x => x.row)
                    .ToList();

                // Groups whose links all lost their owner end up with no rows and are removed by
                // the following filter.
                return new CollegamentiGruppo(refTypeId, ownerKord, OwnerModule.DisplayName(ownerKord), label, columns, rows);
            })
            .Where(gr => gr.Rows.Count > 0)
            .ToList();

        return new CollegamentiView(groups);
    }

    // Embedded CLIFOR data values.
    // Owner kords are derived from the CDATA_MODULE_VALUES / CDATA_FIELDS / CDATA_SECTIONS data.
    public CollegamentiView ForCliforCustomData(int cliforId, int userId)
        => ForRecordCustomData(CliforKord, cliforId, userId);

    // Cdata owners for any target kord with a cdata type; for CLIFOR also its contacts
    // (GCF_CONTATTI) and the contact cdata type.
    public CollegamentiView ForRecordCustomData(int destKord, int destId, int userId)
    {
        // A target module without a cdata type yields an empty view before any connection is
        // opened.
        var ctype = CdataModuleLabel.TypeCodeForTargetKord(destKord);
        if (ctype is null)
            return new CollegamentiView(new List<CollegamentiGruppo>());

        using var conn = _db.Create();
        // For CLIFOR a value matches the account id in a field of the account type, or any of its
        // contact ids in GCF_CONTATTI in a field of the contact type; for example, with contact 40
        // under account 12, a value 40 in a contact field counts for account 12.
        var modSql = destKord == CliforKord
            ? "( ( CF.CDATA_TYPE = @ctype AND CMV.VALUE = @destId )\r\n                   OR ( CF.CDATA_TYPE = @contattoType AND CMV.VALUE IN (SELECT ID_CONTATTO FROM GCF_CONTATTI WHERE ID_CONTO = @destId) ) )"
            : "CMV.VALUE = @destId AND CF.CDATA_TYPE = @ctype";
        // DISTINCT collapses several matching fields on one owner record into a single hit; only
        // active sections and fields and non-template values count, and ordering by KORD_APP sets
        // group order.
        var hits = conn.Query($@"
                SELECT DISTINCT CS.KORD_APP AS OWNER_KORD, CMV.ID_MODULE_REC_ID AS OWNER_ID
                FROM CDATA_MODULE_VALUES CMV
                JOIN CDATA_FIELDS CF ON CF.ID_CDATA_FLD = CMV.ID_CDATA_FLD
                JOIN CDATA_SECTIONS CS ON CS.ID_CDATA_SEC = CF.ID_CDATA_SEC
                WHERE {modSql}
                  AND CS.ATTIVO = 'Y' AND CF.ATTIVO = 'Y' AND CMV.ISMODELLO = 'N'
                ORDER BY CS.KORD_APP, CMV.ID_MODULE_REC_ID",
            new { destId, ctype, contattoType = ContattoCdataType })
            .Select(r => ((IDictionary<string, object?>)r).AsDict()).ToList();

        var groups = new List<CollegamentiGruppo>();
        foreach (var g in hits.GroupBy(r => Cols.IntOr(r, "OWNER_KORD", 0)))
        {
            var ownerKord = g.Key;
            if (!OwnerModule.TryResolve(ownerKord, out var spec))
                continue;
            var ownerIds = g.Select(r => Cols.IntOr(r, "OWNER_ID", 0)).Where(i => i != 0).Distinct().ToList();
            if (ownerIds.Count == 0)
                continue;
            // Here the security clause goes into the owner query, with the spec's id column and
            // the owner module as an invariant-culture literal, so owners the user may not see
            // never come back.
            var sql = spec.RowsSql(OwnerRowSecuritySql(spec.IdCol, ownerKord.ToString(System.Globalization.CultureInfo.InvariantCulture)));
            var rows = conn.Query(sql, new { ids = ownerIds, userId })
                .Select(r => ((IDictionary<string, object?>)r).AsDict()).ToList();
            var columns = spec.Columns.Select(c => new CollegamentoColumn(c.Field, c.Caption, c.DataType, false)).ToList();
            var datas = rows.Select(d =>
            {
                // There is no link record behind these rows, so the owner id fills both the row id
                // and the owner id.
                var id = Cols.IntOr(d, "__ID", 0);
                return new CollegamentoRow(id, id, OwnerValues(spec, d), RowColor(d));
            }).ToList();
            if (datas.Count == 0)
                continue;
            var label = OwnerModule.DisplayName(ownerKord);
            // With no link type, the owner module number serves as group id and owner kord, and
            // its display name as both name and label.
            groups.Add(new CollegamentiGruppo(ownerKord, ownerKord, label, label, columns, datas));
        }

        return new CollegamentiView(groups);
    }

    // Hidden-class check first, then the module's open gate. `true` = allowed, `false` = denied.
    public bool CanOpen(int ownerKord, int ownerId, int userId)
    {
        // When the module needs neither a hidden-class probe nor a gate, the answer is given
        // without opening a connection.
        var gate = CollegamentiOpenPolicy.GateFor(ownerKord);
        var hidden = CollegamentiOpenPolicy.HiddenCheckFor(ownerKord);
        if (gate == OpenGate.AlwaysAllow && hidden == HiddenClassCheck.None)
            return true;

        using var conn = _db.Create();
        // A record whose event class, or template class, is marked HIDDEN is denied whatever the
        // gate says.
        string? hiddenSql = hidden switch
        {
            HiddenClassCheck.Evento => @"
        SELECT CASE WHEN EXISTS (SELECT 1 FROM EVA_TESTATA_EVENTO E
                                   JOIN EVA_CLASSI_EVENTO C ON C.ID_CLASSE = E.ID_CLASSE
                                 WHERE E.ID_EVENTO = @id AND C.HIDDEN = 'Y') THEN 1 ELSE 0 END",
            HiddenClassCheck.Modello => @"
        SELECT CASE WHEN EXISTS (SELECT 1 FROM EVA_TEMPL_TESTATA T
                                   JOIN EVA_CLASSI_EVENTO C ON C.ID_CLASSE = T.ID_CLASSE
                                 WHERE T.ID_TEMPLATE_EVENTO = @id AND C.HIDDEN = 'Y') THEN 1 ELSE 0 END",
            _ => null,
        };
        if (hiddenSql is not null && conn.ExecuteScalar<int>(hiddenSql, new { id = ownerId }) != 0)
            return false;

        // CliforRole allows the user when they hold PERS1 on module 5, or a role with VISUALIZZA
        // on the account's type. CanOpenItem uses the event probe for events and the generic rule
        // otherwise; the anonymous parameter names must match each SQL text. Other gates allow.
        return gate switch
        {
            OpenGate.CliforRole => conn.ExecuteScalar<int>(@"
                SELECT CASE WHEN
                     EXISTS (SELECT 1 FROM NGT_PRIVILEGI P
                             JOIN NGT_APPLICAZIONI A ON A.ID_APPLICAZIONE = P.ID_APPLICAZIONE
                             WHERE A.KORD_APP = 5 AND P.ID_UTENTE = @userId AND P.PRIV_PERS1 = 'Y')
                  OR EXISTS (SELECT 1 FROM GCF_ANAGRAFICA GA
                             JOIN GCF_TIPI_CONTO GTC ON GTC.ID_TIPI_CLIFOR = GA.ID_TIPO_CONTO
                             WHERE GA.ID_CONTO = @id
                               AND EXISTS (SELECT 1 FROM GCF_TIPI_RUOLI GTR
                                           WHERE GTR.ID_TIPI_CLIFOR = GTC.ID_TIPI_CLIFOR
                                             AND GTR.ID_UTENTE = @userId AND GTR.VISUALIZZA = 'Y'))
                  THEN 1 ELSE 0 END", new { id = ownerId, userId }) != 0,
            OpenGate.CanOpenItem => ownerKord == EventiKord
                ? conn.ExecuteScalar<int>(EventoOpenProbe.CanOpenSql, new { id = ownerId, userId, kord = EventiKord }) != 0
                : conn.ExecuteScalar<int>(RecordOpenRule.CanOpenItemSql, new { userId, id = ownerId, kord = ownerKord }) != 0,
            _ => true,
        };
    }

    /// <summary>
    /// Copies exactly the spec's columns, null where the row lacks one, so every row of a group has
    /// the same keys and helper columns such as __ID and __COLOR stay out.
    /// </summary>
    private static Dictionary<string, object?> OwnerValues(OwnerSpec spec, IDictionary<string, object?> ownerRow)
    {
        var values = new Dictionary<string, object?>();
        foreach (var c in spec.Columns)
            values[c.Field] = ownerRow.TryGetValue(c.Field, out var v) ? v : null;
        return values;
    }

    /// <summary>
    /// A colour that ColorUtil treats as default white becomes null, so the row shows no colour;
    /// any other value goes through PlainRgbToHexOrNull.
    /// </summary>
    private static string? RowColor(IDictionary<string, object?> ownerRow)
    {
        var color = Cols.Integer(ownerRow, "__COLOR");
        return color is int number && ColorUtil.IsDefaultWhite(number) ? null : ColorUtil.PlainRgbToHexOrNull(color);
    }

    // Active custom fields of known types per reference type, in sequence order.
    private static Dictionary<int, List<CustomField>> LoadCustomFields(System.Data.IDbConnection conn, List<int> typeIds)
    {
        // Rows come back ordered by SEQUENZA and grouping preserves that order, so each type's
        // list is in sequence order. Unknown type codes are skipped, and types left with no fields
        // are absent from the map.
        var result = new Dictionary<int, List<CustomField>>();
        if (typeIds.Count == 0)
            return result;
        var rows = conn.Query(@"
                SELECT ID_EVA_REF_CDATA, ID_EVA_REFERENCE_TYPES, EVA_REF_CDATA_NAME, EVA_REF_CDATA_TYPE, SEQUENZA
                FROM EVA_REFERENCE_CDATA
                WHERE ID_EVA_REFERENCE_TYPES IN @typeIds AND ATTIVO = 'Y'
                ORDER BY SEQUENZA", new { typeIds })
            .Select(r => ((IDictionary<string, object?>)r).AsDict()).ToList();
        foreach (var g in rows.GroupBy(r => Cols.IntOr(r, "ID_EVA_REFERENCE_TYPES", 0)))
        {
            var fields = new List<CustomField>();
            foreach (var row in g)
            {
                var code = Cols.IntOr(row, "EVA_REF_CDATA_TYPE", 0);
                if (!RefFieldType.IsKnown(code))
                    continue; // unknown type
                var id = Cols.IntOr(row, "ID_EVA_REF_CDATA", 0);
                // The value-map key is built from the field id, so field 17 becomes "c17"; the
                // same key is used in LoadCustomValues.
                fields.Add(new CustomField(id, $"c{id}", Cols.Str(row, "EVA_REF_CDATA_NAME") ?? "", code, DataTypeOf(code)));
            }
            if (fields.Count > 0)
                result[g.Key] = fields;
        }

        return result;
    }

    // Custom field values per reference, one query per value table.
    private static Dictionary<int, Dictionary<string, object?>> LoadCustomValues(
        System.Data.IDbConnection conn,
        List<int> refIds,
        Dictionary<int, List<CustomField>> fieldsByType)
    {
        // One query per distinct type code across all link types, not per link type; with no
        // custom fields there are no codes and no queries.
        var valuesByRef = new Dictionary<int, Dictionary<string, object?>>();
        if (refIds.Count == 0)
            return valuesByRef;

        // Maps field id to value-map key, and also serves as the filter: values of inactive or
        // unknown fields have no entry and are skipped.
        var fieldById = fieldsByType.Values.SelectMany(l => l).ToDictionary(f => f.Id, f => f.Field);
        var typeCodes = fieldsByType.Values.SelectMany(l => l).Select(f => f.Code).Distinct();
        foreach (var code in typeCodes)
        {
            // The table name is concatenated into the SQL, so it must come from
            // RefFieldType.ValueTable and not from input.
            var table = RefFieldType.ValueTable(code);
            var rows = conn.Query(
                    "SELECT ID_EVA_REFERENCES, ID_EVA_REF_CDATA, VALUE FROM " + table + "\r\n                       WHERE ID_EVA_REFERENCES IN @refIds",
                    new { refIds })
                .Select(r => ((IDictionary<string, object?>)r).AsDict()).ToList();
            foreach (var r in rows)
            {
                var refId = Cols.IntOr(r, "ID_EVA_REFERENCES", 0);
                var fieldId = Cols.IntOr(r, "ID_EVA_REF_CDATA", 0);
                if (!fieldById.TryGetValue(fieldId, out var fieldName))
                    continue;
                if (!valuesByRef.TryGetValue(refId, out var values))
                    valuesByRef[refId] = values = new Dictionary<string, object?>();
                // Values are converted with the type code of the table they came from; a later row
                // for the same field and link overwrites an earlier one.
                values[fieldName] = RefValueCanon.FromDb(code, r.TryGetValue("VALUE", out var v) ? v : null);
            }
        }

        return valuesByRef;
    }

    /// <summary>
    /// Gives the column data type sent to the client; every code not listed, including other known
    /// ones, falls to "string".
    /// </summary>
    private static string DataTypeOf(int code) => code switch
    {
        7 => "date",
        1 or 2 or 16 => "number",
        3 => "boolean",
        _ => "string",
    };

    /// <summary>
    /// Id is the EVA_REFERENCE_CDATA key, Field the value-map key built from it, and Code picks
    /// both the value table and the value conversion.
    /// </summary>
    private sealed record CustomField(int Id, string Field, string Name, int Code, string DataType);
}
