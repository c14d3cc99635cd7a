using System.Data;
using System.Globalization;
using Dapper;
using Microsoft.Data.SqlClient;
using Syrilio.Cdata;
using Syrilio.Common;
using Syrilio.Config;
using Syrilio.Riferimenti;
using Syrilio.Riferimenti.Domain;

namespace Syrilio.Collegamenti;

/// <summary>
/// Collegamenti denormalizzato — un passaggio solo. La destinazione si trova per ER.ID_FOR_ALL
/// (o ER.ID_CONTATTO per le sotto-voci); il proprietario del riferimento è ER.ID_EVENTO e la
/// tipizzazione (MODULE_KORD_ID del type) determina modulo e colonne.
/// </summary>
public sealed class CollegamentiRepository
{
    private readonly IDbConnectionFactory _db;
    private const int EventiKord    = 14;
    private const int CliforKord    = 5;
    private const int PersonaleKord = 7;
    private const int FunzioniKord  = 6;
    private const int ArticoliKord  = 4;
    private const int CespitiKord   = 22;
    private const int ProgettiKord  = 38;
    private const int PrivatiKord   = 46;
    private const int ContattoCdataType = 10;

    public CollegamentiRepository(IDbConnectionFactory db) { _db = db; }

    public CollegamentiView ForEvento    (int eventId,   int userId) => ForRecord(EventiKord,    eventId, userId);
    public CollegamentiView ForClifor    (int cliforId,  int userId) => ForRecord(CliforKord,    cliforId, userId);
    public CollegamentiView ForPersonale (int personaleId, int userId) => ForRecord(PersonaleKord, personaleId, userId);
    public CollegamentiView ForFunzione  (int funzioneId, int userId) => ForRecord(FunzioniKord,  funzioneId, userId);
    public CollegamentiView ForArticolo  (int articoloId, int userId) => ForRecord(ArticoliKord,  articoloId, userId);
    public CollegamentiView ForProgetto  (int progettoId, int userId) => ForRecord(ProgettiKord,  progettoId, userId);
    /// <summary>Altra anagrafica (cespiti kind=1, il doppione di Cespiti): FK CESPI_ALTRE_ANAGRAFICHE.ID_EVENT.</summary>
    public CollegamentiView ForAltraAnagrafica(int id, int userId) => ForRecord(CespitiKord, id, userId);
    /// <summary>Intervento cespite (kind=2): FK EVA_CESPI_REGISTRO.ID_EVENTO. Stesso KORD Cespiti(22) — il
    /// match avviene sulla sotto-voce (ER.ID_CONTATTO) invece che sull'anagrafica.</summary>
    public CollegamentiView ForIntervento(int id, int userId) => ForRecord(CespitiKord, id, userId, bySubItem: true);
    /// <summary>Privato (anagrafica collaboratore/studente).</summary>
    public CollegamentiView ForPrivato   (int privatoId, int userId) => ForRecord(PrivatiKord, privatoId, userId);

    /// <summary>
    /// Contratto unico di sicurezza per-modulo, condiviso da collegamenti E ricerca:
    /// visibilità utente (privilegio d'esecuzione) + ownership per Eventi/Cespiti/Progetti.
    /// Append dopo il WHERE. Per Eventi/Cespiti/Progetti serve PERS1 sul modulo, oppure (solo Progetti) PERS2,
    /// oppure l'ACL per-voce (dbo.sf_CanOpenItem).
    /// </summary>
    static string OwnerRowSecuritySql(string idExpr, string kordExpr) => $@"
                  AND dbo.sf_HasExecutePrivilege(@userId, {kordExpr}) <> 0
                  AND (
                       {kordExpr} NOT IN ({EventiKord}, {CespitiKord}, {ProgettiKord})
                       OR dbo.sf_HasPERS1Privilege(@userId, {kordExpr}) > 0
                       OR ({kordExpr} = {ProgettiKord} AND dbo.sf_HasPERS2Privilege(@userId, {kordExpr}) > 0)
                       OR dbo.sf_CanOpenItem(@userId, {idExpr}, {kordExpr}) > 0
                  )";

    /// <summary>
    /// Builds one group per reference type, whose owner is of a module that may reference destKord;
    /// only references the caller passes OwnerRowSecuritySql for are read, so every later step
    /// works on already-filtered rows.
    /// </summary>
    private CollegamentiView ForRecord(int destKord, int destId, int userId, bool bySubItem = false)
    {
        using var conn = _db.Create();
        // by record the dest is ER.ID_FOR_ALL; by subitem (Cespiti registry, ER.ID_CONTATTO) the match is on the sub-item.
        string match = bySubItem ? "ER.ID_CONTATTO" : "ER.ID_FOR_ALL";
        var header = conn.Query($@"
                SELECT ER.ID_EVA_REFERENCES, ER.ID_EVA_REFERENCE_TYPES, ER.ID_EVENTO AS OWNER_ID,
                       ERT.MODULE_KORD_ID AS OWNER_KORD, ERT.REF_NAME, ERT.REF_LINKS_DESCRIPTION, ERT.SEQUENZA
                FROM EVA_REFERENCES ER
                JOIN EVA_REFERENCE_TYPES ERT ON ERT.ID_EVA_REFERENCE_TYPES = ER.ID_EVA_REFERENCE_TYPES
                WHERE {match} = @destId AND ER.IS_MODELLO = 'N' AND ERT.KORD_APP = @kord
                {OwnerRowSecuritySql("ER.ID_EVENTO", "ERT.MODULE_KORD_ID")}
                ORDER BY ERT.MODULE_KORD_ID, ERT.SEQUENZA, ERT.REF_NAME, ER.ID_EVA_REFERENCES",
            new { destId, kord = destKord, userId }).Select(r => (Dictionary<string, object?>)((IDictionary<string, object>)r).AsDict()).ToList();

        // No visible references means no owner, custom-field or value queries are issued at all.
        if (header.Count == 0) return new CollegamentiView(new List<CollegamentiGruppo>());

        // Materialise every owner's full legible row ONCE (keyed by kord and id),
        // then attach those attributes to every incoming reference (plus the reference's own CDATA).
        var ownerValues = new Dictionary<(int kord, int id), Dictionary<string, object?>>();
        // Owners are loaded per module with one query per distinct OWNER_KORD, so a view with
        // references from three modules costs three owner queries, not one per reference.
        foreach (var byOwner in header.GroupBy(r => Cols.IntOr(r, "OWNER_KORD", 0)))
        {
            // An owner module OwnerModule cannot resolve leaves no entry in ownerValues, so its
            // references are later dropped as not visible.
            if (!OwnerModule.TryResolve(byOwner.Key, out var spec)) continue; // unknown code → attributes omitted
            // Zero ids are excluded; a reference whose owner id reads as 0 never gets attributes
            // and therefore never shows.
            var ownerIds = byOwner.Select(r => Cols.IntOr(r, "OWNER_ID", 0)).Where(i => i != 0).Distinct().ToList();
            if (ownerIds.Count == 0) continue;
            // RowsSql gets no security fragment here because the header query already applied the
            // ownership contract to ER.ID_EVENTO.
            foreach (var o in conn.Query(spec.RowsSql(""), new { ids = ownerIds }).Select(r => (Dictionary<string, object?>)((IDictionary<string, object>)r).AsDict()))
            {
                var attrs = new Dictionary<string, object?>();
                // Every declared column gets a key, null when the row lacks it, so each row of a
                // group has the same shape.
                foreach (var c in spec.Columns) attrs[c.Field] = o.TryGetValue(c.Field, out var v) ? v : null;
                // Keyed by (kord, id) because the same numeric id can belong to different modules;
                // "__ID" is the owner id column RowsSql is expected to return.
                ownerValues[(byOwner.Key, Cols.IntOr(o, "__ID", 0))] = attrs;
            }
        }

        // Distinct because a reference appears once per header row but is only queried once in the
        // custom value tables.
        var refIds   = header.Select(r => Cols.IntOr(r, "ID_EVA_REFERENCES", 0)).Distinct().ToList();
        var typeIds  = header.Select(r => Cols.IntOr(r, "ID_EVA_REFERENCE_TYPES", 0)).Distinct().ToList();
        var fieldsByType = LoadCustomFields(conn, typeIds);
        var customValuesByRef = LoadCustomValues(conn, refIds, fieldsByType);

        // Family = one type; rows whose owner is not visible are dropped, empty families too.
        var groups = header.GroupBy(r => Cols.IntOr(r, "ID_EVA_REFERENCE_TYPES", 0))
            .Select(g =>
            {
                // All rows of a group share one type, so the first row holds the type's module,
                // name and link description.
                var first      = g.First();
                var typeId     = Cols.IntOr(first, "ID_EVA_REFERENCE_TYPES", 0);
                var ownerKord  = Cols.IntOr(first, "OWNER_KORD", 0);
                var label      = Cols.Str(first, "REF_LINKS_DESCRIPTION") ?? "";
                // REF_LINKS_DESCRIPTION wins; a blank or whitespace-only one falls back to
                // REF_NAME, and a missing one of both gives an empty label.
                if (string.IsNullOrWhiteSpace(label)) label = Cols.Str(first, "REF_NAME") ?? "";

                // Owner columns come first and custom fields after, flagged true, matching the
                // order values are merged below.
                var columns = new List<CollegamentoColumn>();
                if (OwnerModule.TryResolve(ownerKord, out var ownerSpec))
                    columns.AddRange(ownerSpec.Columns.Select(c => new CollegamentoColumn(c.Field, c.Caption, c.DataType, false)));
                if (fieldsByType.TryGetValue(typeId, out var fieldsOfType))
                    foreach (var f in fieldsOfType) columns.Add(new CollegamentoColumn(f.Field, f.Name, f.DataType, true));

                var rows = g.Select(r =>
                    {
                        int ownerId = Cols.IntOr(r, "OWNER_ID", 0);
                        int refId   = Cols.IntOr(r, "ID_EVA_REFERENCES", 0);
                        // A missing owner entry means the owner row was not returned, so the
                        // reference is treated as not visible.
                        bool hasOwner = ownerValues.TryGetValue((ownerKord, ownerId), out var owner);
                        var vals = new Dictionary<string, object?>();
                        if (hasOwner) foreach (var kv in owner!) vals[kv.Key] = kv.Value;
                        // Custom values are written after owner attributes, so on a shared key the
                        // reference's own value wins; custom keys are "c" plus the field id.
                        if (customValuesByRef.TryGetValue(refId, out var customs))
                            foreach (var kv in customs) vals[kv.Key] = kv.Value;
                        return (visible: hasOwner,
                                row: new CollegamentoRow(refId, ownerId, vals));
                    })
                    .Where(x => x.visible)
                    .Select(x => x.row)
                    .ToList();

                // Groups whose every row was dropped are removed below, so the view never holds an
                // empty family.
                return new CollegamentiGruppo(typeId, ownerKord, OwnerModule.DisplayName(ownerKord), label, columns, rows);
            })
            .Where(gr => gr.Rows.Count > 0)
            .ToList();

        return new CollegamentiView(groups);
    }

    /// <summary>Collegamenti tra voci anagrafiche: vista per Clifor — record i cui campi personalizzati
    /// puntano al Clifor o ai suoi Contatti. Una tabella per modulo collegato.</summary>
    public CollegamentiView ForCliforCustomData(int cliforId, int userId) => ForRecordCustomData(CliforKord, cliforId, userId);

    /// <summary>Riusabile per ogni target (Evento / Clifor / CDATA di scheda NON ancora CRF — cfr. AzCDATAUTIL3).</summary>
    public CollegamentiView ForRecordCustomData(int destKord, int destId, int userId)
    {
        // A target kind without a CDATA type code has nothing that can point to it, so an empty
        // view is returned without opening a connection.
        var typeCode = CdataModuleLabel.TypeCodeForTargetKord(destKord);
        if (typeCode == null) return new CollegamentiView(new List<CollegamentiGruppo>());
        using var conn = _db.Create();
        // Clifor (5): un record può stare come proprio valore (CODICE=cliforId) OPPURE come sotto-Contatto del Clifor.
        string valueMatch = destKord == CliforKord
            ? "( ( CF.CDATA_TYPE = @ctype AND CMV.VALUE = @destId )\n                   OR ( CF.CDATA_TYPE = @contattoType AND CMV.VALUE IN (SELECT ID_CONTATTO FROM GCF_CONTATTI WHERE ID_CONTO = @destId) ) )"
            : "CMV.VALUE = @destId AND CF.CDATA_TYPE = @ctype";
        // DISTINCT collapses several fields of one record pointing at the same target into a
        // single owner.
        var cat = conn.Query($@"
                SELECT DISTINCT CS.KORD_APP AS OWNER_KORD, CMV.ID_MODULE_REC_ID AS OWNER_ID
                FROM CDATA_MODULE_VALUES CMV
                JOIN CDATA_FIELDS   CF ON CF.ID_CDATA_FLD = CMV.ID_CDATA_FLD
                JOIN CDATA_SECTIONS CS ON CS.ID_CDATA_SEC = CF.ID_CDATA_SEC
                WHERE {valueMatch}
                  AND CS.ATTIVO = 'Y' AND CF.ATTIVO = 'Y' AND CMV.ISMODELLO = 'N'
                ORDER BY CS.KORD_APP, CMV.ID_MODULE_REC_ID",
            new { destId, ctype = typeCode, contattoType = ContattoCdataType }).Select(r => (Dictionary<string, object?>)((IDictionary<string, object>)r).AsDict()).ToList();

        // Un record è collegabile solo sul modulo in cui ha il CDATA agganciato — per-KORD, tramite OwnerModule,
        // con il contratto di sicurezza server-side (visibilità per-modulo + ownership Eventi/Cespiti/Progetti).
        var groups = new List<CollegamentiGruppo>();
        // Unlike ForRecord, security is applied per module here, on the owner row itself, because
        // the CDATA query did no filtering by user.
        foreach (var byOwner in cat.GroupBy(r => Cols.IntOr(r, "OWNER_KORD", 0)))
        {
            if (!OwnerModule.TryResolve(byOwner.Key, out var spec)) continue; // modulo non supportato → saltato
            var ownerIds = byOwner.Select(r => Cols.IntOr(r, "OWNER_ID", 0)).Where(i => i != 0).Distinct().ToList();
            if (ownerIds.Count == 0) continue;
            // The kord is inlined as an invariant-culture literal so the SQL text never depends on
            // the server culture.
            string securitySql = OwnerRowSecuritySql(spec.IdCol, byOwner.Key.ToString(CultureInfo.InvariantCulture));
            var rows = conn.Query(spec.RowsSql(securitySql), new { ids = ownerIds, userId }).Select(r => (Dictionary<string, object?>)((IDictionary<string, object>)r).AsDict()).ToList();
            var columns = spec.Columns.Select(c => new CollegamentoColumn(c.Field, c.Caption, c.DataType, false)).ToList();
            var dataRows = rows.Select(d =>
                {
                    int id = Cols.IntOr(d, "__ID", 0);
                    var vals = new Dictionary<string, object?>();
                    foreach (var c in spec.Columns) vals[c.Field] = d.TryGetValue(c.Field, out var v) ? v : null;
                    // The owner id serves as both row id and owner id, since these links have no
                    // reference row of their own.
                    return new CollegamentoRow(id, id, vals);
                }).ToList();
            // Ids found in CDATA but not returned after security produce no group rather than an
            // empty one.
            if (dataRows.Count == 0) continue; // CDATA pointing elsewhere, or record not accessible: nothing to list
            string label = OwnerModule.DisplayName(byOwner.Key);
            // The kord doubles as group id and type id, and the display name as both module name
            // and label.
            groups.Add(new CollegamentiGruppo(byOwner.Key, byOwner.Key, label, label, columns, dataRows));
        }
        return new CollegamentiView(groups);
    }

    /// <summary>
    /// Single open-target gate for the collegamenti grid (mirrors JS AzCollegamentiUtil::onclickCheck).
    /// Hidden events/templates are never opened; Clifor targets need a role or the module privilege; per-item-ACL
    /// entities go through the open rule. Driven by CollegamentiOpenPolicy (unit tested).
    /// </summary>
    public bool CanOpen(int ownerKord, int ownerId, int userId)
    {
        var gate   = CollegamentiOpenPolicy.GateFor(ownerKord);
        var hidden = CollegamentiOpenPolicy.HiddenCheckFor(ownerKord);
        // A module with no open gate and no hidden-class check opens without touching the
        // database.
        if (gate == OpenGate.NotEnterable && hidden == HiddenClassCheck.None) return true;
        using var conn = _db.Create();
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
        // A hidden event or template class blocks opening before any privilege is considered.
        if (hiddenSql != null && conn.ExecuteScalar<int>(hiddenSql, new { id = ownerId }) != 0) return false;
        switch (gate)
        {
            // Either condition suffices: the module-wide PERS1 privilege, or a VISUALIZZA role on
            // this account's type.
            case OpenGate.CliforRole:   // Clifor (KORD_APP 5): module PERS1 privilege, or a role on the account type that grants viewing
                return conn.ExecuteScalar<int>(@"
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
                  THEN 1 ELSE 0 END", new { id = ownerId, userId }) != 0;
            case OpenGate.CanOpenItem:   // per-item-ACL entities (Eventi/Cespiti/Progetti)
                // This rule takes parameters named uid, id and kord, unlike the userId used
                // elsewhere in this class.
                return conn.ExecuteScalar<int>(Syrilio.Common.Visibility.RecordOpenRule.CanOpenItemSql,
                    new { uid = userId, id = ownerId, kord = ownerKord }) != 0;
            default:    // no privilege attribute to probe
                return true;
        }
    }

    /// <summary>
    /// Columns for the reference's own custom CDATA. Read from EVA_REFERENCE_CDATA (per-type attribute), not
    /// from EVA_REFERENCES.
    /// </summary>
    private static Dictionary<int, List<CustomField>> LoadCustomFields(IDbConnection conn, List<int> typeIds)
    {
        // Types with no active, known field are absent from the result, so callers must use
        // TryGetValue.
        var byType = new Dictionary<int, List<CustomField>>();
        if (typeIds.Count == 0) return byType;
        var rows = conn.Query(@"
                SELECT ID_EVA_REF_CDATA, ID_EVA_REFERENCE_TYPES, EVA_REF_CDATA_NAME, EVA_REF_CDATA_TYPE, SEQUENZA
                FROM EVA_REFERENCE_CDATA
                WHERE ID_EVA_REFERENCE_TYPES IN @typeIds AND ATTIVO = 'Y'
                ORDER BY SEQUENZA", new { typeIds }).Select(r => (Dictionary<string, object?>)((IDictionary<string, object>)r).AsDict()).ToList();
        foreach (var grp in rows.GroupBy(r => Cols.IntOr(r, "ID_EVA_REFERENCE_TYPES", 0)))
        {
            var fields = new List<CustomField>();
            foreach (var r in grp)
            {
                int code = Cols.IntOr(r, "EVA_REF_CDATA_TYPE", 0);
                // Unknown field type codes are skipped, so their values are never loaded or shown.
                if (!RefFieldType.IsKnown(code)) continue;
                int id = Cols.IntOr(r, "ID_EVA_REF_CDATA", 0);
                fields.Add(new CustomField(id, $"c{id}", Cols.Str(r, "EVA_REF_CDATA_NAME") ?? "", code, DataTypeOf(code)));
            }
            // Rows arrive ordered by SEQUENZA, so each type's field list keeps that order.
            if (fields.Count > 0) byType[grp.Key] = fields;
        }
        return byType;
    }

    private static Dictionary<int, Dictionary<string, object?>> LoadCustomValues(
        IDbConnection conn, List<int> refIds, Dictionary<int, List<CustomField>> fieldsByType)
    {
        var result = new Dictionary<int, Dictionary<string, object?>>();
        if (refIds.Count == 0) return result;
        // Field ids come from the CDATA table's own key, so they are unique across types and safe
        // as dictionary keys.
        var byId = fieldsByType.Values.SelectMany(l => l).ToDictionary(f => f.Id, f => f.Field);
        var codes = fieldsByType.Values.SelectMany(l => l).Select(f => f.Code).Distinct();
        // Values live in one table per field type, so there is one query per distinct code, each
        // over all references.
        foreach (var code in codes)
        {
            string table = RefFieldType.ValueTable(code);
            var rows = conn.Query($@"SELECT ID_EVA_REFERENCES, ID_EVA_REF_CDATA, VALUE FROM {table}
                       WHERE ID_EVA_REFERENCES IN @refIds", new { refIds })
                       .Select(r => (Dictionary<string, object?>)((IDictionary<string, object>)r).AsDict()).ToList();
            foreach (var r in rows)
            {
                int refId   = Cols.IntOr(r, "ID_EVA_REFERENCES", 0);
                int cdataId = Cols.IntOr(r, "ID_EVA_REF_CDATA", 0);
                // Values for inactive or unknown fields are ignored.
                if (!byId.TryGetValue(cdataId, out var fieldName)) continue;
                if (!result.TryGetValue(refId, out var dict)) result[refId] = dict = new Dictionary<string, object?>();
                r.TryGetValue("VALUE", out var dbValue);
                // Values are converted by their field type code, so the same column is read
                // differently per table.
                dict[fieldName] = RefValueCanon.FromDb(code, dbValue);
            }
        }
        return result;
    }

    /// <summary>
    /// Codes not listed, such as 0, show as strings.
    /// </summary>
    private static string DataTypeOf(int code) => code switch
    {
        7                  => "date",
        1 or 2 or 16       => "number",
        3                  => "boolean",
        _                  => "string"
    };

    private sealed record CustomField(int Id, string Field, string Name, int Code, string DataType);
}
