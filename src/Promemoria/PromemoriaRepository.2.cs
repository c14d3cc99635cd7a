using System.Data;
using Syrilio.Common;
using Syrilio.Config;
using Syrilio.Progetti;
using Dapper;

namespace Syrilio.Promemoria;

/// Lettura dei promemoria. Una query parametrica sulla coppia (KORD_APP, ID_ITEM): la stessa
/// per tutti i moduli, su DIS_PROMEMORIA. Le colonne opzionali del modulo (fase, interfaccia,
/// contatto) si innestano negli stessi punti d'ancoraggio del template, insieme ai loro join.
public sealed class PromemoriaRepository(IDbConnectionFactory db)
{
    private readonly IDbConnectionFactory _db = db;

    private const string SqlForModule = """

        SELECT p.ID_PROMEMORIA, p.DATA_INIZIO_PROMEMORIA, p.ORARIO_INIZIO, p.DATA_FINE_PROMEMORIA, p.ORARIO_FINE,
               p.PROMEMORIA_GRUPPO, p.ID_TIPO_PROMEMORIA, t.DESCR_TIPO_PROMEMORIA,
               p.ID_STATO_PROMEMORIA, p.DESCR_PROMEMORIA, p.DATA_CHIUSURA, p.ESITO, p.NOTE_CHIUSURA, p.ID_UTENTE_CHIUSURA, p.ID_UTENTE_INS,
               p.ID_ESECUTORE, ve.DESCR_DIPENDENTE AS DESCR_ESECUTORE, p.DATA_ULTIMA_MOD,
               ui.DESCR_UTENTE AS DESCR_UTENTE_INS, um.DESCR_UTENTE AS DESCR_UTENTE_ULT_MOD, uc.DESCR_UTENTE AS DESCR_UTENTE_CHIUSURA,
               p.DATA_INS, p.ORARIO_INIZIO, p.ORARIO_FINE, p.PROMEMORIA_GRUPPO
        FROM DIS_PROMEMORIA p
        LEFT JOIN DIS_TIPI_PROMEMORIA t ON t.ID_TIPO_PROMEMORIA = p.ID_TIPO_PROMEMORIA
        LEFT JOIN V_UTENTI_DIPENDENTI ve ON ve.ID_DIPENDENTE = p.ID_ESECUTORE
        LEFT JOIN NGT_UTENTI ui ON ui.ID_UTENTE = p.ID_UTENTE_INS
        LEFT JOIN NGT_UTENTI um ON um.ID_UTENTE = p.ID_UTENTE_ULT_MOD
        LEFT JOIN NGT_UTENTI uc ON uc.ID_UTENTE = p.ID_UTENTE_CHIUSURA
        WHERE p.KORD_APP = @kordApp AND p.ID_ITEM = @idItem
        ORDER BY p.DATA_INIZIO_PROMEMORIA DESC, p.ORARIO_INIZIO DESC
""";

    // I punti d'ancoraggio del template: ogni join del modulo si innesta prima della WHERE
    // (dopo i LEFT JOIN di tipo/esecutore), ogni colonna prima del FROM.
    private const string FromAnchor = "\n        FROM DIS_PROMEMORIA p";
    /// <summary>
    /// The anchors must match the template text exactly, newline and indentation included; if they
    /// drift, Replace finds nothing and the optional columns and joins are silently dropped with no
    /// error.
    /// </summary>
    private const string WhereAnchor = "\n        WHERE p.KORD_APP";

    /// <summary>
    /// Every occurrence of an anchor is replaced, so the template must contain each anchor exactly
    /// once. The columns go before FROM and the joins before WHERE, which keeps each join after the
    /// type and executor joins.
    /// </summary>
    private static string Graft(string sql, string selectCols, string joins)
        => sql.Replace(FromAnchor, selectCols + FromAnchor).Replace(WhereAnchor, joins + WhereAnchor);

    /// <summary>
    /// The suffix X on the PFX and PTFX aliases keeps them distinct from the PF and PTF aliases
    /// used in Fasi. The tipo-fase description comes back as DESCR_TIPO_FASE_X, the same name the
    /// Fasi lookup uses.
    /// </summary>
    private static string WithFase(string sql) => Graft(sql,
        ",\n               p.ASF_PR_ID_FASE, PFX.COD_FASE, PFX.SEQUENZA, PFX.DESCR_FASE, PTFX.DESCR_TIPO_FASE AS DESCR_TIPO_FASE_X",
        "\n        LEFT JOIN PRG_FASI PFX ON PFX.ID_FASE = p.ASF_PR_ID_FASE" +
        "\n        LEFT JOIN PRG_TIPI_FASE PTFX ON PTFX.ID_TIPO_FASE = PFX.ID_TIPO_FASE");

    // Etichetta dell'interfaccia: funzione, dipendente, contatto e ragione sociale, ognuno
    // opzionale (i valori mancanti diventano stringhe vuote).
    private static string InterfacciaLabel(string funz, string dip, string cont, string ana) =>
        $"LTRIM(LTRIM(ISNULL({funz}.DESCR_FUNZIONE,'') + ' ' + ISNULL({dip}.DESCR_DIPENDENTE,''))" +
        $"\n                 + ' ' + LTRIM(ISNULL({cont}.COGNOME,'') + ' ' + ISNULL({cont}.NOME,'')) + ' '" +
        $"\n                 + ISNULL({ana}.RAGIONE_SOCIALE,''))";

    /// <summary>
    /// The aliases are passed in so that the same joins serve both the list query (PIX, GAX and so
    /// on) and the Interfacce lookup (PIN, GA and so on). Every join is LEFT, so an interface with
    /// no account, contact, employee or function still returns its row.
    /// </summary>
    private static string InterfacciaJoins(string interf, string ana, string cont, string dip, string funz) =>
        $"\n        LEFT JOIN GCF_ANAGRAFICA {ana} ON {ana}.ID_CONTO = {interf}.ID_CONTO" +
        $"\n        LEFT JOIN GCF_CONTATTI {cont} ON {cont}.ID_CONTATTO = {interf}.ID_CONTATTO" +
        $"\n        LEFT JOIN V_UTENTI_DIPENDENTI {dip} ON {dip}.ID_DIPENDENTE = {interf}.ID_DIPENDENTE" +
        $"\n        LEFT JOIN MSQ_FUNZIONI {funz} ON {funz}.ID_FUNZIONE = {interf}.ID_FUNZIONE";

    /// <summary>
    /// The interface is joined through PRG_INTERFACCE, and the label's joins hang off PIX, not off
    /// the reminder row.
    /// </summary>
    private static string WithInterfaccia(string sql) => Graft(sql,
        ",\n               p.ASF_PR_ID_INTERF,\n               " + InterfacciaLabel("MFX", "VUDX", "GCX", "GAX") + " AS DESCR_INTERFACCIA",
        "\n        LEFT JOIN PRG_INTERFACCE PIX ON PIX.ID_INTERF = p.ASF_PR_ID_INTERF" +
        InterfacciaJoins("PIX", "GAX", "GCX", "VUDX", "MFX"));

    // Etichetta del contatto: titolo, cognome e nome, più il ruolo tra parentesi se presente.
    private static string ContattoLabel(string a) =>
        $"LTRIM(RTRIM(ISNULL({a}.TITOLO,'') + ' ' + ISNULL({a}.COGNOME,'') + ' ' + ISNULL({a}.NOME,''))" +
        $" + CASE WHEN ISNULL({a}.RUOLO,'') <> '' THEN ' (' + {a}.RUOLO + ')' ELSE '' END)";

    /// <summary>
    /// This uses the alias GCC so it does not collide with GCX from the interface joins when both
    /// options are active.
    /// </summary>
    private static string WithContatto(string sql) => Graft(sql,
        ",\n               p.ASF_CF_ID_CONTATTO,\n               " + ContattoLabel("GCC") + " AS DESCR_CONTATTO",
        "\n        LEFT JOIN GCF_CONTATTI GCC ON GCC.ID_CONTATTO = p.ASF_CF_ID_CONTATTO");

    /// La query effettivamente eseguita per un modulo: ogni colonna opzionale si innesta
    /// insieme al suo join, mai l'una senza l'altro.
    public static string ListSql(PromemoriaModuleConfig m)
    {
        // The order of the grafts decides the order of the extra columns, and each graft places
        // its columns after those already added.
        var sql = SqlForModule;
        if (m.IncludeFase) sql = WithFase(sql);
        if (m.IncludeInterfaccia) sql = WithInterfaccia(sql);
        if (m.IncludeContatto) sql = WithContatto(sql);
        return sql;
    }

    public List<Promemoria> ForModule(PromemoriaModuleConfig m, int idItem, int currentUserId, bool elevated) =>
        ForModule(m, idItem, currentUserId, elevated, false);

    /// Promemoria di un singolo item (conto: ID_ITEM è l'ID del conto). `administrator`
    /// (livello dell'utente corrente) decide la riapertura dei promemoria chiusi dove il modulo
    /// lo richiede; elevated resta l'abilitazione a modificare/chiudere quelli di altri.
    public List<Promemoria> ForModule(PromemoriaModuleConfig m, int idItem, int currentUserId, bool elevated, bool administrator)
    {
        using var conn = _db.Create();
        var versionColumns = PromemoriaWriteRepository.VersionColumns(m);
        // Rows are read by column name into dictionaries, so the columns the template lists twice
        // (ORARIO_INIZIO, ORARIO_FINE, PROMEMORIA_GRUPPO) do not change the result mapping.
        var rows = conn.Query(ListSql(m), new { kordApp = m.KordApp, idItem });
        return rows.Select(r => DapperExtensions.AsDict((IDictionary<string, object?>)r)).Select(d =>
        {
            var pr = Promemoria.FromRow(d, currentUserId, elevated);
            // CanReopen is computed from pr.CanEdit, which already combines the author check and
            // the elevated flag from FromRow. In Eventi only administrator counts.
            return pr with
            {
                Version = RowVersion.Of(d, versionColumns),
                CanReopen = PromemoriaRules.CanReopen(m.KordApp, pr.Chiuso, pr.CanEdit, administrator),
            };
        }).ToList();
    }

    /// La query del giorno sui promemoria dei progetti: la stessa del modulo, con l'aggancio al
    /// progetto (ID_PROGETTO, COD_PROGETTO, DESCR_PROGETTO) per mostrarlo ed editarlo nel
    /// contesto di provenienza. Il giorno è la DATA_INIZIO.
    public static string ProgettiDaySql()
    {
        // The project join is INNER, so in the day query a reminder whose ID_ITEM has no matching
        // project is excluded.
        var baseSql = Graft(ListSql(PromemoriaModules.Progetti),
            ",\n               p.ID_ITEM AS ID_PROGETTO, PP_REG.COD_PROGETTO, PP_REG.DESCR_PROGETTO",
            "\n        INNER JOIN PRG_PROGETTI PP_REG ON PP_REG.ID_PROGETTO = p.ID_ITEM");
        // La WHERE del modulo è sostituita da quella del giorno (data e utente).
        var cut = baseSql.IndexOf(WhereAnchor, StringComparison.Ordinal);
        // Everything from the WHERE anchor onward, including the ORDER BY, is dropped and
        // rewritten. The date range excludes midnight of the following day because it uses <.
        // Passing @tutte = 1 disables the user filter.
        return baseSql[..cut] + """

        WHERE p.KORD_APP = @kordApp
          AND (p.DATA_INIZIO_PROMEMORIA >= @data AND p.DATA_INIZIO_PROMEMORIA < DATEADD(day, 1, @data))
          AND (ve.ID_UTENTE = @idUtente OR p.ID_UTENTE_INS = @idUtente OR 1 = @tutte)
        ORDER BY p.DATA_INIZIO_PROMEMORIA DESC, p.ORARIO_INIZIO DESC
""";
    }

    /// <summary>
    /// Here ID_ITEM is the customer/supplier account ID, and reopening is never granted through the
    /// administrator path.
    /// </summary>
    public List<Promemoria> ForClifor(int idConto, int currentUserId, bool elevated) =>
        ForModule(PromemoriaModules.Clifor, idConto, currentUserId, elevated);

    public List<PromemoriaLookup> Tipi(PromemoriaModuleConfig m)
    {
        // FilterColumn is interpolated into the SQL text rather than passed as a parameter, so it
        // has to be a column name from the module configuration.
        var sql = $"""
            SELECT ID_TIPO_PROMEMORIA, DESCR_TIPO_PROMEMORIA, DESCR_PROM_DEFAULT
                        FROM DIS_TIPI_PROMEMORIA WHERE {m.FilterColumn} = 'Y' ORDER BY SEQUENZA, DESCR_TIPO_PROMEMORIA
            """;
        using var conn = _db.Create();
        return conn.Query(sql).Select(r => DapperExtensions.AsDict((IDictionary<string, object?>)r))
            .Select(d => new PromemoriaLookup(d.IntOr("ID_TIPO_PROMEMORIA"), d.Str("DESCR_TIPO_PROMEMORIA"), d.Str("DESCR_PROM_DEFAULT"))).ToList();
    }

    public List<PromemoriaLookup> Esecutori()
    {
        using var conn = _db.Create();
        return conn.Query("SELECT ID_DIPENDENTE, DESCR_DIPENDENTE FROM V_UTENTI_DIPENDENTI WHERE ATTIVO = 'Y' ORDER BY DESCR_DIPENDENTE")
            .Select(r => DapperExtensions.AsDict((IDictionary<string, object?>)r))
            .Select(d => new PromemoriaLookup(d.IntOr("ID_DIPENDENTE"), d.Str("DESCR_DIPENDENTE"))).ToList();
    }

    public List<PromemoriaLookup> Contatti(int idConto)
    {
        // A contact whose ATTIVO is NULL is treated as active.
        var sql = $"""
            SELECT ID_CONTATTO, {ContattoLabel("GC")} AS DESCR_CONTATTO
                        FROM GCF_CONTATTI GC WHERE GC.ID_CONTO = @idConto AND ISNULL(GC.ATTIVO, 'Y') = 'Y'
                        ORDER BY GC.COGNOME, GC.NOME
            """;
        using var conn = _db.Create();
        return conn.Query(sql, new { idConto }).Select(r => DapperExtensions.AsDict((IDictionary<string, object?>)r))
            .Select(d => new PromemoriaLookup(d.IntOr("ID_CONTATTO"), d.Str("DESCR_CONTATTO"))).ToList();
    }

    /// Le fasi del progetto del promemoria: label comune a Progetti.Fasi (etichetta unificata).
    public List<PromemoriaLookup> Fasi(int idProgetto)
    {
        using var conn = _db.Create();
        return conn.Query("""
            SELECT PF.ID_FASE, PF.COD_FASE, PF.SEQUENZA, PF.DESCR_FASE, PTF.DESCR_TIPO_FASE AS DESCR_TIPO_FASE_X
            FROM PRG_FASI PF
            LEFT JOIN PRG_TIPI_FASE PTF ON PTF.ID_TIPO_FASE = PF.ID_TIPO_FASE
            WHERE PF.ID_PROGETTO = @idProgetto
            ORDER BY PF.SEQUENZA, PF.ID_FASE
            """, new { idProgetto }).Select(r => DapperExtensions.AsDict((IDictionary<string, object?>)r)).Select(d =>
        {
            var tipo = d.Str("DESCR_TIPO_FASE_X");
            // The last argument tells Compose whether the phase has no type, judged by whether
            // DESCR_TIPO_FASE_X is null after the LEFT JOIN.
            var label = FaseLabel.Compose(d.Str("COD_FASE"), d.Integer("SEQUENZA"), tipo, d.Str("DESCR_FASE"), tipo is null);
            return new PromemoriaLookup(d.IntOr("ID_FASE"), label);
        }).ToList();
    }

    public List<PromemoriaLookup> Interfacce(int idProgetto)
    {
        var sql = $"""
            SELECT PIN.ID_INTERF, {InterfacciaLabel("MF", "VUD", "GC", "GA")} AS DESCR_INTERFACCIA
                        FROM PRG_INTERFACCE PIN{InterfacciaJoins("PIN", "GA", "GC", "VUD", "MF")}
                        WHERE PIN.ID_PROGETTO = @idProgetto
                        ORDER BY DESCR_INTERFACCIA
            """;
        using var conn = _db.Create();
        return conn.Query(sql, new { idProgetto }).Select(r => DapperExtensions.AsDict((IDictionary<string, object?>)r))
            .Select(d => new PromemoriaLookup(d.IntOr("ID_INTERF"), d.Str("DESCR_INTERFACCIA"))).ToList();
    }

    /// Fase predefinita del progetto (la "fase zero" senza tipo), se presente.
    public int? DefaultFaseId(int idProgetto)
    {
        using var conn = _db.Create();
        // Among the untyped phases, the one with the lowest ID_FASE wins. The method returns null
        // if the project has none.
        return conn.ExecuteScalar<int?>(
            "SELECT TOP 1 ID_FASE FROM PRG_FASI WHERE ID_PROGETTO = @idProgetto AND ID_TIPO_FASE IS NULL ORDER BY ID_FASE", new { idProgetto });
    }

    public List<PromemoriaLookup> Stati(PromemoriaModuleConfig m)
    {
        var sql = $"""
            SELECT ID_STATO_PROMEMORIA, DESCR_STATO_PROMEMORIA
                        FROM DIS_STATI_PROMEMORIA WHERE {m.FilterColumn} = 'Y' ORDER BY SEQUENZA, DESCR_STATO_PROMEMORIA
            """;
        using var conn = _db.Create();
        return conn.Query(sql).Select(r => DapperExtensions.AsDict((IDictionary<string, object?>)r))
            .Select(d => new PromemoriaLookup(d.IntOr("ID_STATO_PROMEMORIA"), d.Str("DESCR_STATO_PROMEMORIA"))).ToList();
    }
}
