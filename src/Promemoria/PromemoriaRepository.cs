/*
 * Builds and runs the reminder queries for each module with Dapper. A base list query is extended
 * by inserting text at two anchors in its SQL, adding phase, interaction and contact columns and
 * joins as the module config asks. ForModule runs the resulting query for one item, turns each row
 * into a dictionary, builds the record, then sets its row version and reopen flag. ProgettiDaySql
 * reuses the project list query but swaps its WHERE and ORDER BY for a day-and-user filter. The
 * lookup methods each open and dispose their own connection and map rows to id/label pairs, using
 * 0 when an id is null.
 */
using System.Data;
using Dapper;
using Syrilio.Common;
using Syrilio.Config;
using Syrilio.Progetti;

namespace Syrilio.Promemoria;

public sealed class PromemoriaRepository
{
    private readonly IDbConnectionFactory _db;

    public PromemoriaRepository(IDbConnectionFactory db) { _db = db; }

    /// <summary>
    /// Both anchors must match SqlForModule's text exactly, including the newline and eight spaces
    /// of indentation; otherwise Replace finds nothing and the graft adds nothing.
    /// </summary>
    private const string FromAnchor = "\n        FROM DIS_PROMEMORIA p";
    private const string WhereAnchor = "\n        WHERE p.KORD_APP";

    // user id of a DIS_PROMEMORIA.ID_ESECUTORE row, resolved through
    // V_UTENTI_DIPENDENTI; the alias of the promemoria table is a parameter.
    public static string ExecutorUserOf(string promemoriaAlias) =>
        "(SELECT TOP 1 VUD.ID_UTENTE FROM V_UTENTI_DIPENDENTI VUD WHERE VUD.ID_DIPENDENTE = "
        + promemoriaAlias + ".ID_ESECUTORE ORDER BY VUD.ID_UTENTE)";

    // inserts `selectCols` before the `FROM DIS_PROMEMORIA p` anchor and
    // `joins` before the `WHERE p.KORD_APP` anchor; a missing anchor leaves
    // that part of the query unchanged.
    private static string Graft(string sql, string selectCols, string joins) =>
        sql.Replace(FromAnchor, selectCols + FromAnchor).Replace(WhereAnchor, joins + WhereAnchor);

    /// <summary>
    /// Left joins keep reminders that have no phase; for those rows the phase columns come back
    /// null.
    /// </summary>
    private static string WithFase(string sql) =>
        Graft(sql,
            ",\n               p.ASF_PR_ID_FASE, PFX.COD_FASE, PFX.SEQUENZA, PFX.DESCR_FASE, PTFX.DESCR_TIPO_FASE AS DESCR_TIPO_FASE_X",
            "\n        LEFT JOIN PRG_FASI PFX ON PFX.ID_FASE = p.ASF_PR_ID_FASE" +
            "\n        LEFT JOIN PRG_TIPI_FASE PTFX ON PTFX.ID_TIPO_FASE = PFX.ID_TIPO_FASE");

    // interaction label: "Funzione Dipendente Contatto Ragione" as a single
    // flat string; missing parts are left empty.
    private static string InterfacciaLabel(string funz, string dip, string cont, string ana) =>
        $"LTRIM(LTRIM(ISNULL({funz}.DESCR_FUNZIONE,'') + ' ' + ISNULL({dip}.DESCR_DIPENDENTE,''))" +
        $"\n                 + ' ' + LTRIM(ISNULL({cont}.COGNOME,'') + ' ' + ISNULL({cont}.NOME,'')) + ' '" +
        $"\n                 + ISNULL({ana}.RAGIONE_SOCIALE,''))";

    /// <summary>
    /// Each join hangs off the interaction row, so a missing account, contact, employee or function
    /// empties only that part of the label. Note the argument order differs from InterfacciaLabel:
    /// the interaction alias comes first, then account, contact, employee, function.
    /// </summary>
    private static string InterfacciaJoins(string interf, string ana, string cont, string dip, string funz) =>
        $"\n        LEFT JOIN GCF_ANAGRAFICA {ana} ON {ana}.ID_CONTO = {interf}.ID_CONTO" +
        $"\n        LEFT JOIN GCF_CONTATTI {cont} ON {cont}.ID_CONTATTO = {interf}.ID_CONTATTO" +
        $"\n        LEFT JOIN V_UTENTI_DIPENDENTI {dip} ON {dip}.ID_DIPENDENTE = {interf}.ID_DIPENDENTE" +
        $"\n        LEFT JOIN MSQ_FUNZIONI {funz} ON {funz}.ID_FUNZIONE = {interf}.ID_FUNZIONE";

    // the interaction linked through DIS_PROMEMORIA.ASF_PR_ID_INTERF, joined
    // directly on PRG_INTERFACCE.
    private static string WithInterfaccia(string sql) =>
        Graft(sql,
            ",\n               p.ASF_PR_ID_INTERF,\n               " +
            InterfacciaLabel("MFX", "VUDX", "GCX", "GAX") + " AS DESCR_INTERFACCIA",
            "\n        LEFT JOIN PRG_INTERFACCE PIX ON PIX.ID_INTERF = p.ASF_PR_ID_INTERF" +
            InterfacciaJoins("PIX", "GAX", "GCX", "VUDX", "MFX"));

    // contact of DIS_PROMEMORIA.ASF_CF_ID_CONTATTO, resolved through
    // GCF_CONTATTI (titolo cognome nome + ruolo when present).
    private static string ContattoLabel(string a) =>
        $"LTRIM(RTRIM(ISNULL({a}.TITOLO,'') + ' ' + ISNULL({a}.COGNOME,'') + ' ' + ISNULL({a}.NOME,''))" +
        $" + CASE WHEN ISNULL({a}.RUOLO,'') <> '' THEN ' (' + {a}.RUOLO + ')' ELSE '' END)";

    /// <summary>
    /// Adds the contact id and the same label text that Contatti lists, so a record and its picker
    /// show identical wording.
    /// </summary>
    private static string WithContatto(string sql) =>
        Graft(sql,
            ",\n               p.ASF_CF_ID_CONTATTO,\n               " + ContattoLabel("GCC") + " AS DESCR_CONTATTO",
            "\n        LEFT JOIN GCF_CONTATTI GCC ON GCC.ID_CONTATTO = p.ASF_CF_ID_CONTATTO");

    /// <summary>
    /// Base list for one item of one module, newest start first. The executor's user id comes from
    /// the correlated subquery, the lowest ID_UTENTE mapped to that employee. Each graft inserts
    /// before the same FROM line, so added columns follow ID_UTENTE_ESECUTORE in the order the
    /// grafts run.
    /// </summary>
    private static readonly string SqlForModule = @"
        SELECT p.ID_PROMEMORIA, p.DATA_INIZIO_PROMEMORIA, p.ORARIO_INIZIO, p.DATA_FINE_PROMEMORIA, p.ORARIO_FINE,
               p.PROMEMORIA_GRUPPO, p.ID_TIPO_PROMEMORIA, t.DESCR_TIPO_PROMEMORIA,
               p.ID_STATO_PROMEMORIA, p.DESCR_PROMEMORIA, p.DATA_CHIUSURA, p.ESITO, p.NOTE_CHIUSURA, p.ID_UTENTE_CHIUSURA, p.ID_UTENTE_INS,
               p.ID_ESECUTORE, ve.DESCR_DIPENDENTE AS DESCR_ESECUTORE, p.DATA_ULTIMA_MOD,
               ui.DESCR_UTENTE AS DESCR_UTENTE_INS, um.DESCR_UTENTE AS DESCR_UTENTE_ULT_MOD, uc.DESCR_UTENTE AS DESCR_UTENTE_CHIUSURA,
               p.DATA_INS, p.ORARIO_INIZIO, p.ORARIO_FINE, p.PROMEMORIA_GRUPPO,
               p.ID_UTENTE_ULT_MOD, " + ExecutorUserOf("p") + @" AS ID_UTENTE_ESECUTORE
        FROM DIS_PROMEMORIA p
        LEFT JOIN DIS_TIPI_PROMEMORIA t ON t.ID_TIPO_PROMEMORIA = p.ID_TIPO_PROMEMORIA
        LEFT JOIN V_UTENTI_DIPENDENTI ve ON ve.ID_DIPENDENTE = p.ID_ESECUTORE
        LEFT JOIN NGT_UTENTI ui ON ui.ID_UTENTE = p.ID_UTENTE_INS
        LEFT JOIN NGT_UTENTI um ON um.ID_UTENTE = p.ID_UTENTE_ULT_MOD
        LEFT JOIN NGT_UTENTI uc ON uc.ID_UTENTE = p.ID_UTENTE_CHIUSURA
        WHERE p.KORD_APP = @kordApp AND p.ID_ITEM = @idItem
        ORDER BY p.DATA_INIZIO_PROMEMORIA DESC, p.ORARIO_INIZIO DESC";

    public static string ListSql(PromemoriaModuleConfig m)
    {
        // Grafts run in a fixed order and are independent of each other. For example, a module
        // with only IncludeFase and IncludeContatto gets the phase columns, then the contact
        // columns, before FROM, and the PFX/PTFX joins, then the GCC join, before WHERE.
        var sql = SqlForModule;
        if (m.IncludeFase) sql = WithFase(sql);
        if (m.IncludeInterfaccia) sql = WithInterfaccia(sql);
        if (m.IncludeContatto) sql = WithContatto(sql);
        return sql;
    }

    // without an explicit administrator flag the caller is treated as not
    // an administrator.
    public List<Promemoria> ForModule(PromemoriaModuleConfig m, int idItem, int currentUserId, bool elevated) =>
        ForModule(m, idItem, currentUserId, elevated, false);

    /// <summary>
    /// Each row is first built by Promemoria.FromRow from the caller's id and role. The copy then
    /// gets its version and its reopen flag, which is derived from the record's own closed state
    /// and edit permission.
    /// </summary>
    public List<Promemoria> ForModule(PromemoriaModuleConfig m, int idItem, int currentUserId, bool elevated, bool administrator)
    {
        using var cn = _db.Create();
        // Computed once per call, outside the row loop.
        var versionColumns = PromemoriaWriteRepository.VersionColumns(m);
        return cn.Query(ListSql(m), new { kordApp = m.KordApp, idItem })
            .Select(r => ((IDictionary<string, object?>)r).AsDict())
            .Select(d =>
            {
                var p = Promemoria.FromRow(d, currentUserId, elevated);
                return p with
                {
                    Version = RowVersion.Of(d, versionColumns),
                    CanReopen = PromemoriaRules.CanReopen(m.KordApp, p.Chiuso, p.CanEdit, administrator),
                };
            })
            .ToList();
    }

    // the progetti list query with the project's code and description,
    // filtered by day and user instead of by item.
    public static string ProgettiDaySql()
    {
        // Grafts onto the already extended project query. The INNER JOIN drops any reminder whose
        // ID_ITEM has no project row.
        var sql = Graft(ListSql(PromemoriaModules.Progetti),
            ",\n               p.ID_ITEM AS ID_PROGETTO, PP_REG.COD_PROGETTO, PP_REG.DESCR_PROGETTO",
            "\n        INNER JOIN PRG_PROGETTI PP_REG ON PP_REG.ID_PROGETTO = p.ID_ITEM");
        // The project list query must contain the WHERE anchor; if it didn't, IndexOf would return
        // -1 and the range slice would throw.
        var whereIdx = sql.IndexOf(WhereAnchor, StringComparison.Ordinal);
        // Keeps the SELECT and every join, and replaces the original filter and ordering. The day
        // window includes @data and excludes the following midnight, so a start exactly at
        // midnight after @data belongs to the next day. The user filter passes rows where the current user is the executor's user or
        // the author, or every row when @tutte is 1.
        return sql[..whereIdx]
            + "\n        WHERE p.KORD_APP = @kordApp"
            + "\n          AND (p.DATA_INIZIO_PROMEMORIA >= @data AND p.DATA_INIZIO_PROMEMORIA < DATEADD(day, 1, @data))"
            + "\n          AND (ve.ID_UTENTE = @idUtente OR p.ID_UTENTE_INS = @idUtente OR 1 = @tutte)"
            + "\n        ORDER BY p.DATA_INIZIO_PROMEMORIA DESC, p.ORARIO_INIZIO DESC";
    }

    /// <summary>
    /// Goes through the overload that passes administrator as false. The account id is used as the
    /// item id.
    /// </summary>
    public List<Promemoria> ForClifor(int idConto, int currentUserId, bool elevated) =>
        ForModule(PromemoriaModules.Clifor, idConto, currentUserId, elevated);

    public List<PromemoriaLookup> Tipi(PromemoriaModuleConfig m)
    {
        // The filter column name comes from the module config and is concatenated, because SQL
        // parameters carry only values. Only types flagged 'Y' in that column are listed. The
        // third lookup field holds the type's default description.
        var sql = "SELECT ID_TIPO_PROMEMORIA, DESCR_TIPO_PROMEMORIA, DESCR_PROM_DEFAULT" +
            "\r\n                        FROM DIS_TIPI_PROMEMORIA WHERE " + m.FilterColumn + " = 'Y' ORDER BY SEQUENZA, DESCR_TIPO_PROMEMORIA";
        using var cn = _db.Create();
        return cn.Query(sql).Select(r => ((IDictionary<string, object?>)r).AsDict()).Select(d => new PromemoriaLookup(
            Cols.IntOr(d, "ID_TIPO_PROMEMORIA", 0),
            Cols.Str(d, "DESCR_TIPO_PROMEMORIA"),
            Cols.Str(d, "DESCR_PROM_DEFAULT"))).ToList();
    }

    public List<PromemoriaLookup> Esecutori()
    {
        using var cn = _db.Create();
        // Lists only active employees, by name; the id is employee-based, matching
        // DIS_PROMEMORIA.ID_ESECUTORE.
        return cn.Query("SELECT ID_DIPENDENTE, DESCR_DIPENDENTE FROM V_UTENTI_DIPENDENTI WHERE ATTIVO = 'Y' ORDER BY DESCR_DIPENDENTE")
            .Select(r => ((IDictionary<string, object?>)r).AsDict()).Select(d => new PromemoriaLookup(
            Cols.IntOr(d, "ID_DIPENDENTE", 0), Cols.Str(d, "DESCR_DIPENDENTE"), null)).ToList();
    }

    public List<PromemoriaLookup> Contatti(int idConto)
    {
        // ISNULL(ATTIVO, 'Y') counts contacts with no flag as active.
        var sql = "SELECT ID_CONTATTO, " + ContattoLabel("GC") + " AS DESCR_CONTATTO" +
            "\r\n                        FROM GCF_CONTATTI GC WHERE GC.ID_CONTO = @idConto AND ISNULL(GC.ATTIVO, 'Y') = 'Y'" +
            "\r\n                        ORDER BY GC.COGNOME, GC.NOME";
        using var cn = _db.Create();
        return cn.Query(sql, new { idConto }).Select(r => ((IDictionary<string, object?>)r).AsDict()).Select(d => new PromemoriaLookup(
            Cols.IntOr(d, "ID_CONTATTO", 0), Cols.Str(d, "DESCR_CONTATTO"), null)).ToList();
    }

    // Ordered by SEQUENZA for the display string; the default-fase lookup
    // (DefaultFaseId) orders by ID_FASE instead.
    public List<PromemoriaLookup> Fasi(int idProgetto)
    {
        // Ties on SEQUENZA are broken by ID_FASE, so the order is stable.
        const string sql = @"
            SELECT PF.ID_FASE, PF.COD_FASE, PF.SEQUENZA, PF.DESCR_FASE, PTF.DESCR_TIPO_FASE AS DESCR_TIPO_FASE_X
            FROM PRG_FASI PF
            LEFT JOIN PRG_TIPI_FASE PTF ON PTF.ID_TIPO_FASE = PF.ID_TIPO_FASE
            WHERE PF.ID_PROGETTO = @idProgetto
            ORDER BY PF.SEQUENZA, PF.ID_FASE";
        using var cn = _db.Create();
        return cn.Query(sql, new { idProgetto }).Select(r => ((IDictionary<string, object?>)r).AsDict()).Select(d =>
        {
            var tipoDescr = Cols.Str(d, "DESCR_TIPO_FASE_X");
            // The last argument is true exactly when the phase has no type row or its type has a
            // null description.
            var label = FaseLabel.Compose(
                Cols.Str(d, "COD_FASE"),
                Cols.Integer(d, "SEQUENZA"),
                tipoDescr,
                Cols.Str(d, "DESCR_FASE"),
                tipoDescr is null);
            return new PromemoriaLookup(Cols.IntOr(d, "ID_FASE", 0), label, null);
        }).ToList();
    }

    public List<PromemoriaLookup> Interfacce(int idProgetto)
    {
        // ORDER BY uses the select alias, which SQL Server accepts. The label is built the same
        // way as the grafted DESCR_INTERFACCIA, under different aliases.
        var sql = $@"SELECT PIN.ID_INTERF, {InterfacciaLabel("MF", "VUD", "GC", "GA")} AS DESCR_INTERFACCIA
                        FROM PRG_INTERFACCE PIN{InterfacciaJoins("PIN", "GA", "GC", "VUD", "MF")}
                        WHERE PIN.ID_PROGETTO = @idProgetto
                        ORDER BY DESCR_INTERFACCIA";
        using var cn = _db.Create();
        return cn.Query(sql, new { idProgetto }).Select(r => ((IDictionary<string, object?>)r).AsDict()).Select(d => new PromemoriaLookup(
            Cols.IntOr(d, "ID_INTERF", 0), Cols.Str(d, "DESCR_INTERFACCIA"), null)).ToList();
    }

    // default "fase senza discriminante": ID_TIPO_FASE IS NULL, lowest ID.
    public int? DefaultFaseId(int idProgetto)
    {
        using var cn = _db.Create();
        // ExecuteScalar<int?> yields null when the project has no untyped phase.
        return cn.ExecuteScalar<int?>(
            "SELECT TOP 1 ID_FASE FROM PRG_FASI WHERE ID_PROGETTO = @idProgetto AND ID_TIPO_FASE IS NULL ORDER BY ID_FASE",
            new { idProgetto });
    }

    public List<PromemoriaLookup> Stati(PromemoriaModuleConfig m)
    {
        // Same module-flag filter and ordering pattern as Tipi.
        var sql = "SELECT ID_STATO_PROMEMORIA, DESCR_STATO_PROMEMORIA" +
            "\r\n                        FROM DIS_STATI_PROMEMORIA WHERE " + m.FilterColumn + " = 'Y' ORDER BY SEQUENZA, DESCR_STATO_PROMEMORIA";
        using var cn = _db.Create();
        return cn.Query(sql).Select(r => ((IDictionary<string, object?>)r).AsDict()).Select(d => new PromemoriaLookup(
            Cols.IntOr(d, "ID_STATO_PROMEMORIA", 0), Cols.Str(d, "DESCR_STATO_PROMEMORIA"), null)).ToList();
    }
}
