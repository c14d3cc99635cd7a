/*
 * Reads and writes event templates and the dictionaries their editor needs, using Dapper over
 * connections from an injected factory. Each public method creates its own connection and disposes
 * it on return. Reads turn each dynamic row into a dictionary and hand it to a domain record's
 * FromRow or constructor. The template list queries share visibility predicates built from static
 * string fields, so changing one filter affects the by-class, all-templates and web-link lists
 * together. Each Save method runs in one transaction: it checks the caller's expected version,
 * rewrites the child rows, then reads the new version and returns it for the caller's next save.
 */
using Dapper;
using Syrilio.Common;
using Syrilio.Config;
using Syrilio.Evento.Domain;

namespace Syrilio.Evento;

/// <summary>Event-module database access: event dictionaries (classes, ambiti, tipologie, responsibles).</summary>
public sealed class EventoRepository
{
    /// <summary>
    /// Read only by FindClasse, which keeps the first row. Unlike SelectableClassi, this query has
    /// no activity, hidden or permission filter, so it also finds classes the user could not pick
    /// from the class list.
    /// </summary>
    private const string ClasseById = @"
        SELECT ID_CLASSE, DESCR_CLASSE
        FROM EVA_CLASSI_EVENTO
        WHERE ID_CLASSE = @idClasse";

    // Visibility shared by the By-class and All-templates list queries.
    private const string ModelloAmbitoVisibility =
        @"(ETT.ID_AMBITO IS NULL OR @allAmbiti = 1 OR EXISTS (SELECT 1 FROM EVA_RUOLI_AMBITO ERA WHERE ERA.ID_AMBITO = ETT.ID_AMBITO AND ERA.ID_UTENTE = @userId AND ERA.VISUALIZZA = 'Y'))";
    /// <summary>
    /// ETE comes from a LEFT JOIN. A template with no tipologia has a null ETE.ID_RESPONSABILE and
    /// passes this check. A template whose tipologia names a responsible id with no NGT_UTENTI row
    /// fails it, and drops out of every list that uses ModelloVisibility.
    /// </summary>
    private const string ModelloTipologiaIntegrity =
        @"(ETE.ID_RESPONSABILE IS NULL OR EXISTS (SELECT 1 FROM NGT_UTENTI NU1 WHERE NU1.ID_UTENTE = ETE.ID_RESPONSABILE))";
    // LINK_CONFIGURATO is 'Y' when the reporting link of the template is already configured
    // (QBW_URL_TOKENS row with TOKEN_TYPE 'M' and MAIN_ID = ID_TEMPLATE_EVENTO).
    private const string LinkConfiguratoColumn =
     @"CASE WHEN EXISTS (SELECT 1 FROM QBW_URL_TOKENS UT
                                 WHERE UT.TOKEN_TYPE = 'M' AND UT.MAIN_ID = ETT.ID_TEMPLATE_EVENTO)
                    THEN 'Y' ELSE 'N' END AS LINK_CONFIGURATO";

    /// <summary>
    /// The COALESCE always yields a value when the header row exists. For example, a DESCR_TITOLO
    /// of '   ' trims to '', NULLIF turns that into NULL, and DESCR_TEMPLATE is used instead; if
    /// that is NULL too, the literal placeholder is used. FindWorkflow therefore gets null from
    /// ExecuteScalar only when no header row exists.
    /// </summary>
    private const string WorkflowTitleById = @"
        SELECT COALESCE(NULLIF(LTRIM(RTRIM(DESCR_TITOLO)), ''), DESCR_TEMPLATE, '(senza titolo)')
        FROM EVA_TEMPL_TESTATA WHERE ID_TEMPLATE_EVENTO = @id";

    /// <summary>
    /// Only steps with no ID_EVENTO are read. Missing geometry is replaced here (0,0 position, 1.5
    /// by 1.0 size), so WkfNode.FromRow always receives numbers. BLOCKTYPE and MULTIPLE are
    /// right-trimmed so that padded values still compare equal.
    /// </summary>
    private const string WorkflowNodesById = @"
        SELECT ID_STEP,
               ISNULL(X, 0)        AS X,
               ISNULL(Y, 0)        AS Y,
               ISNULL(WIDTH, 1.5)  AS WIDTH,
               ISNULL(HEIGHT, 1.0) AS HEIGHT,
               RTRIM(ISNULL(BLOCKTYPE, ''))        AS BLOCKTYPE,
               ISNULL(STEP_DESCRIPTION, '')        AS STEP_DESCRIPTION,
               RTRIM(ISNULL(MULTIPLE, 'N')) AS MULTIPLE
        FROM WKF_STEPS
        WHERE ID_TEMPLATE_EVENTO = @id AND ID_EVENTO IS NULL";

    /// <summary>
    /// The LEFT JOIN keeps flows that have no result, giving them an empty RESULT_DESCRIPTION.
    /// Point indices default to -1 and POINTS to '' when unset. Like the node query, it is
    /// restricted to rows with no ID_EVENTO.
    /// </summary>
    private const string WorkflowEdgesById = @"
        SELECT f.ID_FLOW, f.ID_STEP, f.ID_NEXT_STEP,
               ISNULL(rs.RESULT_DESCRIPTION, '') AS RESULT_DESCRIPTION,
               ISNULL(f.FROM_POINT_INDEX, -1)    AS FROM_POINT_INDEX,
               ISNULL(f.TO_POINT_INDEX, -1)      AS TO_POINT_INDEX,
               ISNULL(f.POINTS, '')              AS POINTS
        FROM WKF_FLOW f
          LEFT JOIN WKF_RESULTS rs ON rs.ID_RESULT = f.ID_RESULT
        WHERE f.ID_TEMPLATE_EVENTO = @id AND f.ID_EVENTO IS NULL";

    /// <summary>
    /// The LEFT JOIN keeps a template row whose reference type no longer exists, showing it with an
    /// empty name. KORD_APP is read from the template row, where SaveRiferimenti stores a copy
    /// taken from EVA_REFERENCE_TYPES at save time.
    /// </summary>
    private const string RiferimentiById = @"
        SELECT r.ID_EVA_TEMPL_REFERENCE, r.ID_EVA_REFERENCE_TYPES,
               RTRIM(ISNULL(rt.REF_NAME, ''))        AS REF_NAME,
               ISNULL(rt.REF_DESCRIPTION, '')        AS REF_DESCRIPTION,
               ISNULL(r.MANDATORY_ROWS, 0)           AS MANDATORY_ROWS,
               RTRIM(ISNULL(r.PREVIEW_ON_CALENDAR, '')) AS PREVIEW_ON_CALENDAR,
               ISNULL(r.KORD_APP, 0)                 AS KORD_APP
        FROM EVA_TEMPL_REFERENCE r
          LEFT JOIN EVA_REFERENCE_TYPES rt ON rt.ID_EVA_REFERENCE_TYPES = r.ID_EVA_REFERENCE_TYPES
        WHERE r.ID_TEMPLATE_EVENTO = @id
        ORDER BY r.ID_EVA_TEMPL_REFERENCE";

    // A section without a template row is visible only while the template has no rows at all.
    private const string CdataSezioniById = @"
        SELECT CS.ID_CDATA_SEC, CS.CDATA_SECTION_NAME,
               ISNULL((SELECT VISIBLE FROM EVA_TEMPL_CDATA_SECTIONS
                       WHERE ID_CDATA_SEC = CS.ID_CDATA_SEC AND ID_TEMPLATE_EVENTO = @id),
                      CASE WHEN EXISTS (SELECT 1 FROM EVA_TEMPL_CDATA_SECTIONS WHERE ID_TEMPLATE_EVENTO = @id)
                           THEN 'N' ELSE 'Y' END) AS VISIBLE
        FROM CDATA_SECTIONS CS
          INNER JOIN CDATA_MODULE_TYPE CMT ON CS.ID_CDATA_SEC = CMT.ID_CDATA_SEC
        WHERE CS.KORD_APP = 14
          AND CMT.ID_TIPO = COALESCE(@idClasse, (SELECT ID_CLASSE FROM EVA_TEMPL_TESTATA WHERE ID_TEMPLATE_EVENTO = @id))
          AND CS.ATTIVO = 'Y'
        ORDER BY CS.SEQUENZA, CS.CDATA_SECTION_NAME";

    /// <summary>
    /// OUTER APPLY with TOP 1 ordered by NRO_REVISIONE DESC picks the highest valid revision of
    /// each document. A document with no valid revision is still listed: its code and description
    /// fall back to DOC_DOCUMENTI, and its revision fields stay null or empty. Style 103 formats
    /// the approval date as dd/mm/yyyy text.
    /// </summary>
    private const string DocumentiById = @"
        SELECT d.ID_EVA_TEMPL_DOCUMENTI, d.ID_DOCUMENTO,
               RTRIM(ISNULL(vdrv.COD_DOCUMENTO, ISNULL(dd.COD_DOCUMENTO, ''))) AS COD_DOCUMENTO,
               ISNULL(vdrv.DESCR_DOCUMENTO, ISNULL(dd.DESCR_DOCUMENTO, ''))    AS DESCR_DOCUMENTO,
               ISNULL(d.NOTE, '')                             AS NOTE,
               RTRIM(ISNULL(vdrv.DESCR_TIPO_DOCUMENTO, ''))   AS DESCR_TIPO_DOCUMENTO,
               vdrv.NRO_REVISIONE                             AS NRO_REVISIONE,
               RTRIM(ISNULL(vdrv.STATO_DOC, ''))              AS STATO_DOC,
               CONVERT(varchar(10), vdrv.DATA_APPROVAZIONE, 103) AS DATA_APPROVAZIONE,
               RTRIM(ISNULL(vdrv.ESTENSIONE_FILE, ''))        AS ESTENSIONE_FILE,
               RTRIM(ISNULL(vdrv.DESCR_UBICAZIONE, ''))       AS DESCR_UBICAZIONE
        FROM EVA_TEMPL_DOCUMENTI d
          LEFT JOIN DOC_DOCUMENTI dd ON dd.ID_DOCUMENTO = d.ID_DOCUMENTO
          OUTER APPLY (SELECT TOP 1 v.* FROM V_DOC_REVISIONI_VALIDE v
                       WHERE v.ID_DOCUMENTO = d.ID_DOCUMENTO ORDER BY v.NRO_REVISIONE DESC) vdrv
        WHERE d.ID_TEMPLATE_EVENTO = @id
        ORDER BY d.ID_EVA_TEMPL_DOCUMENTI";

    /// <summary>
    /// Both responsible joins also test IS_FUNCTION, so at most one of them matches each row.
    /// ESECUTORE is then either the function code or the employee name. Rows follow NRO_RIGA, which
    /// SaveDisposizioni renumbers from 1 in the posted order.
    /// </summary>
    private const string DisposizioniById = @"
        SELECT ta.ID_TEMPL_ATTIVITA, ta.NRO_RIGA,
               RTRIM(ISNULL(tp.DESCR_TIPO_ATTIVITA, '')) AS TIPO,
               RTRIM(ISNULL(ta.STATO_CKL, ''))           AS STATO_CKL,
               ISNULL(ta.GG_DA_INS_EVENTO, 0)            AS GG_DA_INS_EVENTO,
               CASE WHEN ta.IS_FUNCTION = 'Y' THEN RTRIM(f.COD_FUNZIONE)
                    ELSE RTRIM(d.DESCR_DIPENDENTE) END   AS ESECUTORE,
               ISNULL(ta.DESCR_ATTIVITA, '')             AS DESCR_ATTIVITA
        FROM EVA_TEMPL_ATTIVITA ta
          LEFT JOIN EVA_TIPI_ATTIVITA    tp ON tp.ID_TIPO_ATTIVITA = ta.ID_TIPO_ATTIVITA
          LEFT JOIN V_UTENTI_DIPENDENTI  d  ON d.ID_DIPENDENTE      = ta.ID_RESP_ATTIVITA AND ta.IS_FUNCTION = 'N'
          LEFT JOIN MSQ_FUNZIONI         f  ON f.ID_FUNZIONE        = ta.ID_RESP_ATTIVITA AND ta.IS_FUNCTION = 'Y'
        WHERE ta.ID_TEMPLATE_EVENTO = @id
        ORDER BY ta.NRO_RIGA";

    /// <summary>
    /// Connection factory shared by all methods. Each call to Create gives a connection that the
    /// calling method owns and disposes.
    /// </summary>
    private readonly IDbConnectionFactory _db;

    // Active, non-hidden classes with at least one ambito and one tipologia, where the user holds immission
    // on the class or the module privilege.
    private const string SelectableClassi = @"
        SELECT EC.ID_CLASSE, EC.DESCR_CLASSE
        FROM EVA_CLASSI_EVENTO EC
        WHERE EC.ATTIVA = 'Y' AND EC.HIDDEN = 'N' AND EC.ID_TEMPLATE IS NULL
          AND EXISTS (SELECT 1 FROM EVA_AMBITO_CLASSI a
                        INNER JOIN EVA_AMBITI_EVENTO ae ON ae.ID_AMBITO = a.ID_AMBITO
                      WHERE a.ID_CLASSE = EC.ID_CLASSE AND a.ASSIGNED = 'Y' AND ae.ATTIVO = 'Y')
          AND EXISTS (SELECT 1 FROM EVA_TIPOLOGIE_EVENTO t WHERE t.ID_CLASSE = EC.ID_CLASSE AND t.ATTIVA = 'Y')
          AND ( EXISTS (SELECT 1 FROM EVA_RUOLI_EVENTO ERE
                        WHERE ERE.ID_CLASSE = EC.ID_CLASSE AND ERE.ID_UTENTE = @userId AND ERE.IMMISSIONE = 'Y')
             OR EXISTS (SELECT 1 FROM NGT_PRIVILEGI NP
                          INNER JOIN NGT_APPLICAZIONI NA ON NA.ID_APPLICAZIONE = NP.ID_APPLICAZIONE
                        WHERE NP.ID_UTENTE = @userId AND NA.KORD_APP = 14 AND NP.PRIV_PERS1 = 'Y') )
        ORDER BY EC.SEQUENZA, EC.DESCR_CLASSE";

    /// <summary>
    /// Requires both the link's ASSIGNED flag and the ambito's ATTIVO flag. SelectableClassi tests
    /// the same two flags, so any class it offers returns at least one row here.
    /// </summary>
    private const string AmbitiByClasse = @"
        SELECT a.ID_AMBITO AS ID, RTRIM(a.DESCR_AMBITO) AS DESCR
        FROM EVA_AMBITI_EVENTO a
          INNER JOIN EVA_AMBITO_CLASSI ac ON ac.ID_AMBITO = a.ID_AMBITO
        WHERE ac.ID_CLASSE = @idClasse AND ac.ASSIGNED = 'Y' AND a.ATTIVO = 'Y'
        ORDER BY a.SEQUENZA, a.DESCR_AMBITO";

    /// <summary>
    /// The LEFT JOIN keeps a tipologia whose responsible is unset or unknown, with a null
    /// DESCR_RESPONSABILE. The ATTIVA filter matches the tipologia test in SelectableClassi.
    /// </summary>
    internal const string TipologieByClasse = @"
        SELECT T.ID_TIPOLOGIA AS ID, RTRIM(T.DESCR_TIPOLOGIA) AS DESCR,
               T.COSTO_FISSO, T.ID_RESPONSABILE, RTRIM(U.DESCR_UTENTE) AS DESCR_RESPONSABILE
        FROM EVA_TIPOLOGIE_EVENTO T
        LEFT JOIN NGT_UTENTI U ON U.ID_UTENTE = T.ID_RESPONSABILE
        WHERE T.ID_CLASSE = @idClasse AND T.ATTIVA = 'Y'
        ORDER BY T.SEQUENZA, T.DESCR_TIPOLOGIA";

    /// <summary>
    /// Users and functions come from two tables whose ids can overlap, so IS_FUNCTION is needed to
    /// tell which table an ID refers to. Sorting by IS_FUNCTION lists every user ('N') before every
    /// function ('Y'), and each group is sorted by description.
    /// </summary>
    private const string Responsabili = @"
        SELECT ID_UTENTE AS ID, RTRIM(DESCR_UTENTE) AS DESCR, 'N' AS IS_FUNCTION
        FROM NGT_UTENTI WHERE ATTIVO = 'Y'
        UNION ALL
        SELECT ID_FUNZIONE AS ID, RTRIM(COD_FUNZIONE) + ' - ' + RTRIM(ISNULL(DESCR_FUNZIONE, '')) AS DESCR, 'Y' AS IS_FUNCTION
        FROM MSQ_FUNZIONI WHERE ATTIVA = 'Y'
        ORDER BY IS_FUNCTION, DESCR";

    /// <summary>
    /// Same shape as Responsabili, but people come from V_UTENTI_DIPENDENTI keyed by ID_DIPENDENTE.
    /// These are the ids that DisposizioniById and WorkflowEditNodesById join against when
    /// IS_FUNCTION is 'N'.
    /// </summary>
    private const string Esecutori = @"
        SELECT ID_DIPENDENTE AS ID, RTRIM(DESCR_DIPENDENTE) AS DESCR, 'N' AS IS_FUNCTION
        FROM V_UTENTI_DIPENDENTI WHERE ATTIVO = 'Y'
        UNION ALL
        SELECT ID_FUNZIONE AS ID, RTRIM(COD_FUNZIONE) + ' - ' + RTRIM(ISNULL(DESCR_FUNZIONE, '')) AS DESCR, 'Y' AS IS_FUNCTION
        FROM MSQ_FUNZIONI WHERE ATTIVA = 'Y'
        ORDER BY IS_FUNCTION, DESCR";

    private const string TipiAttivitaForTemplate = @"
        SELECT t.ID_TIPO_ATTIVITA AS ID, RTRIM(t.DESCR_TIPO_ATTIVITA) AS DESCR,
               CASE WHEN t.ATTIVO = 'Y' THEN 0 ELSE 1 END AS DISABLED
        FROM EVA_TIPI_ATTIVITA t
        WHERE t.ID_ORIGINE = 1
          AND t.ID_CLASSE = COALESCE(@idClasse, (SELECT ID_CLASSE FROM EVA_TEMPL_TESTATA WHERE ID_TEMPLATE_EVENTO = @id))
        ORDER BY DISABLED, t.SEQUENZA, DESCR";

    /// <summary>
    /// A section counts as visible under the same rule as CdataSezioniById: either an explicit
    /// VISIBLE = 'Y' row, or a template with no section rows at all. Sections flagged HIDDEN and
    /// fields with ATTIVO set to anything other than 'Y' are left out. A field with a null ATTIVO
    /// is treated as active.
    /// </summary>
    private const string CdataFieldsForTemplate = @"
        SELECT f.ID_CDATA_FLD AS ID, RTRIM(ISNULL(f.CDATA_NAME,'')) AS NAME,
               RTRIM(ISNULL(s.CDATA_SECTION_NAME,'')) AS SECTION, s.ID_CDATA_SEC AS SECTION_ID, ISNULL(f.CDATA_TYPE,0) AS TYPE
        FROM CDATA_FIELDS f
          JOIN CDATA_SECTIONS s ON s.ID_CDATA_SEC = f.ID_CDATA_SEC
               AND s.KORD_APP = 14 AND s.ATTIVO = 'Y' AND ISNULL(s.HIDDEN,'N') <> 'Y'
        WHERE RTRIM(ISNULL(f.ATTIVO,'Y')) = 'Y'
          AND EXISTS (SELECT 1 FROM CDATA_MODULE_TYPE cmt
                      WHERE cmt.ID_CDATA_SEC = s.ID_CDATA_SEC
                        AND cmt.ID_TIPO = COALESCE(@idClasse, (SELECT ID_CLASSE FROM EVA_TEMPL_TESTATA WHERE ID_TEMPLATE_EVENTO = @id)))
          AND ( EXISTS (SELECT 1 FROM EVA_TEMPL_CDATA_SECTIONS ts
                        WHERE ts.ID_CDATA_SEC = s.ID_CDATA_SEC AND ts.ID_TEMPLATE_EVENTO = @id AND ts.VISIBLE = 'Y')
             OR NOT EXISTS (SELECT 1 FROM EVA_TEMPL_CDATA_SECTIONS ts WHERE ts.ID_TEMPLATE_EVENTO = @id) )
          -- per-user CDATA section permission: DatiP bypasses it, else an explicit CDATA_SECTIONS_PERMESSI grant
          AND ( @hasDatiP = 1
             OR EXISTS (SELECT 1 FROM CDATA_SECTIONS_PERMESSI csp
                        WHERE csp.ID_CDATA_SEC = s.ID_CDATA_SEC AND csp.ID_UTENTE = @userId) )
        ORDER BY s.SEQUENZA, f.SEQUENZA, NAME";

    /// <summary>
    /// ID_DIPENDENTE holds either an employee id or a function id, depending on IS_FUNCTION. The
    /// CASE looks up the matching table, and TOP 1 keeps the subquery to a single value. Nullable
    /// numbers such as ID_TIPO_ATTIVITA, the times and the notification day counts are left null
    /// when unset.
    /// </summary>
    private const string WorkflowEditNodesById = @"
        SELECT ID_STEP, RTRIM(ISNULL(BLOCKTYPE,'A')) AS BLOCKTYPE, ISNULL(STEP_DESCRIPTION,'') AS DESCR,
               RTRIM(ISNULL(MULTIPLE,'N')) AS MULTIPLE, RTRIM(ISNULL(EXECUTOR_TYPE,'M')) AS EXECUTOR_TYPE,
               ID_DIPENDENTE, RTRIM(ISNULL(IS_FUNCTION,'N')) AS IS_FUNCTION,
               CASE WHEN RTRIM(ISNULL(IS_FUNCTION,'N')) = 'N'
                    THEN (SELECT TOP 1 RTRIM(VUD.DESCR_DIPENDENTE) FROM V_UTENTI_DIPENDENTI VUD WHERE VUD.ID_DIPENDENTE = WKF_STEPS.ID_DIPENDENTE)
                    ELSE (SELECT TOP 1 RTRIM(MF.COD_FUNZIONE) + ' - ' + RTRIM(ISNULL(MF.DESCR_FUNZIONE,'')) FROM MSQ_FUNZIONI MF WHERE MF.ID_FUNZIONE = WKF_STEPS.ID_DIPENDENTE)
               END AS EXECUTOR_DESCRIPTION,
               ID_TIPO_ATTIVITA, ORARIO_INIZIO, ORARIO_FINE,
               ISNULL(X,0) AS X, ISNULL(Y,0) AS Y, ISNULL(WIDTH,1.5) AS WIDTH, ISNULL(HEIGHT,1.0) AS HEIGHT,
               RTRIM(ISNULL(NOTIFICA,'N')) AS NOTIFICA,
               RTRIM(ISNULL(NOTIFY_RESPONSIBLE,'N')) AS N_RESP, RTRIM(ISNULL(NOTIFY_EXECUTOR,'N')) AS N_EXEC,
               RTRIM(ISNULL(NOTIFY_INS_USER,'N')) AS N_INS, RTRIM(ISNULL(NOTIFY_PER_REFERENCE,'N')) AS N_PREF,
               RTRIM(ISNULL(NOTIFY_CLIFOR_REFERENCE,'N')) AS N_CREF, NOTIFY_OTHERS AS N_OTHERS,
               RTRIM(ISNULL(NOTIFY_ONEXECUTION,'N')) AS N_ONEX, RTRIM(ISNULL(NOTIFY_ONCLOSE,'N')) AS N_ONCL,
               RTRIM(ISNULL(NOTIFY_INADVANCE,'N')) AS N_ADV, NOTIFY_ADVANCE_DAYS AS N_ADVD,
               RTRIM(ISNULL(NOTIFY_DELAYS,'N')) AS N_DLY, NOTIFY_DELAYS_DAYS AS N_DLYD,
               RTRIM(ISNULL(NOTIFY_DELAYS_CONTINUE,'N')) AS N_DLYC, NOTIFY_DELAYS_CONTINUE_DAYS AS N_DLYCD
        FROM WKF_STEPS WHERE ID_TEMPLATE_EVENTO = @id AND ID_EVENTO IS NULL";
    /// <summary>
    /// The type selectors (date calculation, closure result, public status selection) default to 0.
    /// The referenced ids and DELAY_DAYS stay null when unset, so the edit model can tell "not set"
    /// apart from a value.
    /// </summary>
    private const string WorkflowEditEdgesById = @"
        SELECT f.ID_FLOW, f.ID_STEP, f.ID_NEXT_STEP, f.ID_RESULT,
               ISNULL(rs.RESULT_DESCRIPTION, '') AS RESULT_DESCRIPTION,
               ISNULL(f.DATE_CALCULATION_TYPE, 0) AS DATE_CALCULATION_TYPE,
               ISNULL(f.CLOSURE_RESULT_TYPE, 0)   AS CLOSURE_RESULT_TYPE, f.ID_GRAVITA,
               ISNULL(f.PUBLIC_STATUS_SELECTION_TYPE, 0) AS PUBLIC_STATUS_SELECTION_TYPE, f.ID_EVA_PUBLIC_STATUS,
               f.DELAY_DAYS, RTRIM(ISNULL(f.IS_DATE_EDITABLE, 'N')) AS IS_DATE_EDITABLE,
               ISNULL(f.FROM_POINT_INDEX, -1) AS FROM_POINT_INDEX,
               ISNULL(f.TO_POINT_INDEX, -1)   AS TO_POINT_INDEX,
               ISNULL(f.POINTS, '')           AS POINTS
        FROM WKF_FLOW f
          LEFT JOIN WKF_RESULTS rs ON rs.ID_RESULT = f.ID_RESULT
        WHERE f.ID_TEMPLATE_EVENTO = @id AND f.ID_EVENTO IS NULL";

    // Events generated from this template, excluding those in state 9.
    private const string CountInCorsoSql = @"SELECT COUNT(*) FROM EVA_TESTATA_EVENTO WHERE ID_TEMPLATE_EVENTO = @id AND ID_STATO_EVENTO <> 9";

    // Steps whose results use fields of the given section.
    private const string SectionStepsInUse = @"
        SELECT DISTINCT WS.STEP_DESCRIPTION
        FROM CDATA_FIELDS CF
          JOIN CDATA_WKF_RESULT CWR ON CWR.ID_CDATA_FLD = CF.ID_CDATA_FLD
          JOIN WKF_RESULTS WR ON WR.ID_RESULT = CWR.ID_RESULT
          JOIN WKF_STEPS   WS ON WS.ID_STEP   = WR.ID_STEP
        WHERE WR.ID_TEMPLATE_EVENTO = @t AND CF.ID_CDATA_SEC = @s";

    /// <summary>
    /// Returns three result sets: a header probe row, every template-level activity with the
    /// columns SaveDisposizioni writes, and the checklist rows with no step. The {LOCK} marker is
    /// left in the text here; only the DataVersion calls receive this string.
    /// </summary>
    private const string DisposizioniVersionSql = @"
        SELECT 1 AS P FROM EVA_TEMPL_TESTATA{LOCK} WHERE ID_TEMPLATE_EVENTO = @t;
        SELECT ID_TEMPL_ATTIVITA, NRO_RIGA, ID_TIPO_ATTIVITA, DESCR_ATTIVITA, GG_DA_INS_EVENTO, ID_RESP_ATTIVITA,
               IS_FUNCTION, ORARIO_PREVISTA, ORARIO_FINE, ORE, NOTIFY_RESPONSIBLE, NOTIFY_EXECUTOR, NOTIFY_INS_USER,
               NOTIFY_PER_REFERENCE, NOTIFY_CLIFOR_REFERENCE, NOTIFY_INADVANCE, NOTIFY_ADVANCE_DAYS, NOTIFY_DELAYS,
               NOTIFY_DELAYS_DAYS, NOTIFY_DELAYS_CONTINUE, NOTIFY_DELAYS_CONTINUE_DAYS, NOTIFY_ONCLOSE, NOTIFY_ONEXECUTION
        FROM EVA_TEMPL_ATTIVITA WHERE ID_TEMPLATE_EVENTO = @t;
        SELECT ID_TEMPL_ATTIVITA, NRO_RIGA, DESCR_DOMANDA, RIFERIMENTI, MANDATORY, NOTE
        FROM EVA_TEMPL_DOMANDE_EVENTO WHERE ID_TEMPLATE_EVENTO = @t AND ID_STEP IS NULL";

    private const int EventiRefModuleKord = 14;

    public EventoRepository(IDbConnectionFactory db)
    {
        _db = db;
    }

    /// <summary>The single event class by id.</summary>
    public ClasseEvento? FindClasse(int idClasse)
    {
        // Dapper opens a closed connection for a single query and closes it afterwards, so read
        // methods never call Open. The Save methods open explicitly because BeginTransaction needs
        // an open connection.
        using var conn = _db.Create();
        var rows = conn.Query(ClasseById, new { idClasse });
        // Dapper's dynamic rows implement IDictionary<string, object>. The cast lets AsDict
        // produce the dictionary that every FromRow here consumes. An empty result gives null
        // instead of throwing.
        return rows.FirstOrDefault() is { } row ? ClasseEvento.FromRow(((IDictionary<string, object>)row).AsDict()) : null;
    }

    public List<ClasseEvento> FindAllClassi(int userId)
    {
        using var conn = _db.Create();
        // userId feeds both permission branches of SelectableClassi: an immission role on the
        // class, or the module privilege.
        return conn.Query(SelectableClassi, new { userId })
            .Select(r => ClasseEvento.FromRow(((IDictionary<string, object>)r).AsDict())).ToList();
    }

    public List<LookupItem> FindAmbitiByClasse(int idClasse)
    {
        using var conn = _db.Create();
        return conn.Query(AmbitiByClasse, new { idClasse }).Select(r => LookupItem.FromRow(((IDictionary<string, object>)r).AsDict())).ToList();
    }

    /// <summary>Tipologie (typologies) available for a class, each carrying its default fixed charge and responsible,
    /// ordered by sequence then description.</summary>
    public List<ModelloTipologiaItem> FindTipologieByClasse(int idClasse)
    {
        using var conn = _db.Create();
        return conn.Query(TipologieByClasse, new { idClasse })
            .Select(r => ModelloTipologiaItem.FromRow(((IDictionary<string, object>)r).AsDict())).ToList();
    }

    public List<ResponsabileItem> FindEsecutori()
    {
        using var conn = _db.Create();
        return conn.Query(Esecutori).Select(r => ResponsabileItem.FromRow(((IDictionary<string, object>)r).AsDict())).ToList();
    }

    public List<LookupItem> FindTipiAttivita(int templateId, int? idClasse = null)
    {
        using var conn = _db.Create();
        // The template id is bound as @id because the COALESCE fallback reads the class from the
        // header. Passing idClasse overrides that class.
        return conn.Query(TipiAttivitaForTemplate, new { id = templateId, idClasse })
            .Select(r => LookupItem.FromRow(((IDictionary<string, object>)r).AsDict())).ToList();
    }

    public List<CdataFieldItem> FindCdataFields(int templateId, int userId, bool hasDatiP, int? idClasse = null)
    {
        using var conn = _db.Create();
        // The SQL compares @hasDatiP with 1, so the bool is sent as 1 or 0. When it is 0, only
        // sections with an explicit CDATA_SECTIONS_PERMESSI row for userId contribute fields.
        return conn.Query(CdataFieldsForTemplate, new { id = templateId, userId, hasDatiP = hasDatiP ? 1 : 0, idClasse })
            .Select(r => CdataFieldItem.FromRow(((IDictionary<string, object>)r).AsDict())).ToList();
    }

    public List<ResponsabileItem> FindResponsabili()
    {
        using var conn = _db.Create();
        return conn.Query(Responsabili).Select(r => ResponsabileItem.FromRow(((IDictionary<string, object>)r).AsDict())).ToList();
    }

    public List<ModelloSummary> FindModelliByClasse(int idClasse, int idUtente, bool adminEventi = false, bool includeNonAttivi = false, bool allAmbiti = false)
    {
        using var conn = _db.Create();
        // Each bool becomes 1 or 0 to match the "= 1" tests inside ModelloVisibility. adminEventi
        // and allAmbiti relax only the class check, and allAmbiti also relaxes the ambito check.
        // For example, a template in an ambito where the user has no VISUALIZZA role stays hidden
        // with adminEventi = true but allAmbiti = false.
        return conn.Query(ModelliByClasse, new { idClasse, userId = idUtente, adminEventi = adminEventi ? 1 : 0, includeNonAttivi = includeNonAttivi ? 1 : 0, allAmbiti = allAmbiti ? 1 : 0 })
            .Select(r => ModelloSummary.FromRow(((IDictionary<string, object>)r).AsDict())).ToList();
    }

    public List<ModelloSummary> FindAllModelli(int idUtente, bool adminEventi = false, bool includeNonAttivi = false, bool allAmbiti = false)
    {
        using var conn = _db.Create();
        // Same visibility and parameters as FindModelliByClasse, without the class restriction.
        return conn.Query(AllModelli, new { userId = idUtente, adminEventi = adminEventi ? 1 : 0, includeNonAttivi = includeNonAttivi ? 1 : 0, allAmbiti = allAmbiti ? 1 : 0 })
            .Select(r => ModelloSummary.FromRow(((IDictionary<string, object>)r).AsDict())).ToList();
    }

    /// <summary>The templates that pass the visibility filters and whose configured reporting link
    /// (QBW_URL_TOKENS TOKEN_TYPE 'M') contains a CUSTOM_SLUG query; all classes when <paramref name="idClasse"/> is null.</summary>
    public List<ModelloWebLinkRow> FindModelliWithWebLink(int idUtente, bool adminEventi, int? idClasse)
    {
        using var conn = _db.Create();
        // Inactive templates are always included (includeNonAttivi = 1) and the ambito check is
        // always applied (allAmbiti = 0), whatever the caller's rights. A null idClasse makes the
        // "@idClasse IS NULL" branch true, so every class is searched.
        var rows = conn.Query(ModelliWithWebLink, new { userId = idUtente, adminEventi = adminEventi ? 1 : 0, includeNonAttivi = 1, allAmbiti = 0, idClasse });
        // Builds the rows directly instead of through a FromRow. INFO_CONTENT is the content of
        // the newest token, the one that passed the CUSTOM_SLUG filter.
        return rows.Select(r => { var d = ((IDictionary<string, object>)r).AsDict(); return new ModelloWebLinkRow(d.IntOr("ID_TEMPLATE_EVENTO"), d.Str("DESCR_TEMPLATE"), d.IntOr("ID_CLASSE"), d.Str("DESCR_CLASSE"), d.Str("INFO_CONTENT")); }).ToList();
    }

    public ModelloDetail? FindModelloDetail(int id)
    {
        using var conn = _db.Create();
        // ModelloDetailById has an inner join to the class and the hidden-class filter, so a
        // template whose class is hidden also yields null here, not only a missing id.
        var row = conn.Query(ModelloDetailById, new { id }).FirstOrDefault();
        if (row == null) return null;
        var summary = ModelloDetail.FromRow(((IDictionary<string, object>)row).AsDict());
        // SnapshotHash is computed over the editable columns of the template header.
        var editable = conn.Query($"SELECT {string.Join(", ", ModelloEditable.Columns)} FROM EVA_TEMPL_TESTATA WHERE ID_TEMPLATE_EVENTO = @id", new { id }).First();
        var hash = ModelloSnapshot.Hash(ModelloEditable.SnapshotOf(((IDictionary<string, object>)editable).AsDict()));
        // The hash is attached with a non-destructive copy; all other detail fields come from the
        // first query.
        return summary with { SnapshotHash = hash };
    }

    /// <summary>Visual payload of the workflow (steps + links).</summary>
    public WorkflowGraph? FindWorkflow(int id)
    {
        using var conn = _db.Create();
        var title = conn.ExecuteScalar<string>(WorkflowTitleById, new { id });
        // A null title means no header row exists, because WorkflowTitleById's COALESCE never
        // yields null for an existing row.
        if (title == null) return null;
        var nodes = conn.Query(WorkflowNodesById, new { id }).Select(r => WkfNode.FromRow(((IDictionary<string, object>)r).AsDict())).ToList();
        var edges = conn.Query(WorkflowEdgesById, new { id }).Select(r => WkfEdge.FromRow(((IDictionary<string, object>)r).AsDict())).ToList();
        // The version is computed on the same connection after nodes and edges are read. The
        // caller gets it along with the graph.
        var version = WorkflowVersion.Compute(conn, null, id, false);
        return new WorkflowGraph(title, nodes, edges, new List<string>(), new List<string>(), version);
    }

    /// <summary>Edit model of a template's workflow: steps with their results (and the custom fields of each result),
    /// step checklist, step activities and notifications; flows; the steps and results already used by activities.</summary>
    public WorkflowEditGraph? FindWorkflowEdit(int id)
    {
        using var conn = _db.Create();
        // The existence check has no class or visibility filter, unlike FindModelloDetail, so a
        // template in a hidden class still returns a graph.
        var exists = conn.ExecuteScalar<int>("SELECT COUNT(*) FROM EVA_TEMPL_TESTATA WHERE ID_TEMPLATE_EVENTO = @id", new { id });
        if (exists == 0) return null;

        // The lookup dictionaries are filled first, and the nodes pick from them by id. This one
        // must exist before the results loop, which attaches each result's field list. Rows are
        // ordered by result, then field sequence, so each list is already sorted when it is
        // appended.
        var cdataByResult = new Dictionary<int, List<WorkflowEditResultCdata>>();
        foreach (var row in conn.Query(@"
            SELECT c.ID_RESULT, c.ID_CDATA_FLD, RTRIM(ISNULL(f.CDATA_NAME,'')) AS NAME,
                   RTRIM(ISNULL(c.OBBLIGATORIO,'N')) AS OBBL, RTRIM(ISNULL(c.ISREADONLY,'N')) AS RO
            FROM CDATA_WKF_RESULT c
              JOIN WKF_RESULTS r ON r.ID_RESULT = c.ID_RESULT
              LEFT JOIN CDATA_FIELDS f ON f.ID_CDATA_FLD = c.ID_CDATA_FLD
            WHERE r.ID_TEMPLATE_EVENTO = @id
            ORDER BY c.ID_RESULT, f.SEQUENZA, c.ID_CDATA_FLD", new { id }))
        {
            var d = ((IDictionary<string, object>)row).AsDict();
            var resultId = d.IntOr("ID_RESULT");
            // TryGetValue creates a key's list on its first row and reuses it afterwards, so one
            // query pass groups all rows.
            if (!cdataByResult.TryGetValue(resultId, out var list)) list = cdataByResult[resultId] = new List<WorkflowEditResultCdata>();
            list.Add(new WorkflowEditResultCdata(d.IntOr("ID_CDATA_FLD"), d.Str("NAME"), d.IsY("OBBL"), d.IsY("RO")));
        }

        var resultsByStep = new Dictionary<int, List<WorkflowEditResult>>();
        // Results are read by template only, not by step type. A result whose step is not among
        // the nodes read below stays in the dictionary but is attached to no node.
        foreach (var row in conn.Query("SELECT ID_RESULT, ID_STEP, ISNULL(RESULT_DESCRIPTION,'') AS DESCR FROM WKF_RESULTS WHERE ID_TEMPLATE_EVENTO = @id", new { id }))
        {
            var d = ((IDictionary<string, object>)row).AsDict();
            var stepId = d.IntOr("ID_STEP");
            var resultId = d.IntOr("ID_RESULT");
            if (!resultsByStep.TryGetValue(stepId, out var list)) list = resultsByStep[stepId] = new List<WorkflowEditResult>();
            // A result with no custom fields gets a fresh empty list, so consumers never see null.
            list.Add(new WorkflowEditResult(resultId, d.Str("DESCR"), cdataByResult.TryGetValue(resultId, out var cdata) ? cdata : new List<WorkflowEditResultCdata>()));
        }

        var checklistByStep = new Dictionary<int, List<WfDomanda>>();
        // Only step-level questions are read (ID_STEP NOT NULL). The template-level questions with
        // a null step belong to FindDisposizioniEdit and SaveDisposizioni.
        foreach (var row in conn.Query(@"
            SELECT ID_DOMANDA, ID_STEP, DESCR_DOMANDA, RIFERIMENTI, RTRIM(ISNULL(MANDATORY,'N')) AS MAND, NOTE
            FROM EVA_TEMPL_DOMANDE_EVENTO
            WHERE ID_TEMPLATE_EVENTO = @id AND ID_STEP IS NOT NULL
            ORDER BY ID_STEP, NRO_RIGA, ID_DOMANDA", new { id }))
        {
            var d = ((IDictionary<string, object>)row).AsDict();
            var stepId = d.IntOr("ID_STEP");
            if (!checklistByStep.TryGetValue(stepId, out var list)) list = checklistByStep[stepId] = new List<WfDomanda>();
            list.Add(new WfDomanda(d.IntOr("ID_DOMANDA"), d.Str("DESCR_DOMANDA"), d.Str("RIFERIMENTI"), d.IsY("MAND"), d.Str("NOTE")));
        }

        var dispByStep = new Dictionary<int, List<WfDisposizione>>();
        foreach (var row in conn.Query(@"
            SELECT ID_EVA_TEMPL_STEP_ATTIVITA, ID_STEP, DESCRIPTION, ID_EXECUTOR_DIPENDENTE,
                   RTRIM(ISNULL(IS_FUNCTION,'N')) AS ISF, START_TIME, END_TIME, ISNULL(DELAY_DAYS,0) AS DELAY
            FROM EVA_TEMPL_STEP_ATTIVITA
            WHERE ID_TEMPLATE_EVENTO = @id
            ORDER BY ID_STEP, SEQ, ID_EVA_TEMPL_STEP_ATTIVITA", new { id }))
        {
            var d = ((IDictionary<string, object>)row).AsDict();
            var stepId = d.IntOr("ID_STEP");
            if (!dispByStep.TryGetValue(stepId, out var list)) list = dispByStep[stepId] = new List<WfDisposizione>();
            // ID_EXECUTOR_DIPENDENTE is read as a nullable integer, and the times as nullable
            // doubles. DELAY is already defaulted to 0 in SQL.
            list.Add(new WfDisposizione(d.IntOr("ID_EVA_TEMPL_STEP_ATTIVITA"), d.Str("DESCRIPTION"), d.Integer("ID_EXECUTOR_DIPENDENTE"),
                d.IsY("ISF"), d.Dbl("START_TIME"), d.Dbl("END_TIME"), d.IntOr("DELAY")));
        }

        var nodes = conn.Query(WorkflowEditNodesById, new { id }).Select(r =>
        {
            var d = ((IDictionary<string, object>)r).AsDict();
            var stepId = d.IntOr("ID_STEP");
            // Each node gathers its results, checklist and activities from the dictionaries by
            // step id, and gets an empty list where nothing was found. The ?? fallbacks repeat the
            // SQL defaults for block type and geometry.
            return new WorkflowEditNode(stepId, d.Str("BLOCKTYPE") ?? "A", d.Str("DESCR"), d.IsY("MULTIPLE"), d.Str("EXECUTOR_TYPE"),
                d.Integer("ID_DIPENDENTE"), d.IsY("IS_FUNCTION"), d.Str("EXECUTOR_DESCRIPTION"), d.Integer("ID_TIPO_ATTIVITA"),
                d.Dbl("ORARIO_INIZIO"), d.Dbl("ORARIO_FINE"),
                d.Dbl("X") ?? 0, d.Dbl("Y") ?? 0, d.Dbl("WIDTH") ?? 1.5, d.Dbl("HEIGHT") ?? 1.0,
                resultsByStep.TryGetValue(stepId, out var results) ? results : new List<WorkflowEditResult>(),
                new WfNotify(d.IsY("NOTIFICA"), d.IsY("N_RESP"), d.IsY("N_EXEC"), d.IsY("N_INS"), d.IsY("N_PREF"), d.IsY("N_CREF"),
                    d.Str("N_OTHERS"), d.IsY("N_ONEX"), d.IsY("N_ONCL"), d.IsY("N_ADV"), d.Integer("N_ADVD"),
                    d.IsY("N_DLY"), d.Integer("N_DLYD"), d.IsY("N_DLYC"), d.Integer("N_DLYCD")),
                checklistByStep.TryGetValue(stepId, out var checklist) ? checklist : new List<WfDomanda>(),
                dispByStep.TryGetValue(stepId, out var disp) ? disp : new List<WfDisposizione>());
        }).ToList();

        var edges = conn.Query(WorkflowEditEdgesById, new { id }).Select(r =>
        {
            var d = ((IDictionary<string, object>)r).AsDict();
            // Nullable references (next step, result, gravità, public status, delay) go through
            // Integer. The two point indices use IntOr with -1, matching the SQL default.
            return new WorkflowEditEdge(d.IntOr("ID_FLOW"), d.IntOr("ID_STEP"), d.Integer("ID_NEXT_STEP"), d.Integer("ID_RESULT"),
                d.Str("RESULT_DESCRIPTION"), d.IntOr("DATE_CALCULATION_TYPE"), d.IntOr("CLOSURE_RESULT_TYPE"), d.Integer("ID_GRAVITA"),
                d.IntOr("PUBLIC_STATUS_SELECTION_TYPE"), d.Integer("ID_EVA_PUBLIC_STATUS"), d.Integer("DELAY_DAYS"),
                d.IsY("IS_DATE_EDITABLE"), d.IntOr("FROM_POINT_INDEX", -1), d.IntOr("TO_POINT_INDEX", -1), d.Str("POINTS"));
        }).ToList();

        var version = WorkflowVersion.Compute(conn, null, id, false);
        // inCorso uses the same SQL as CountInCorsoByTemplate, so both report the same count.
        var inCorso = conn.ExecuteScalar<int>(CountInCorsoSql, new { id });
        // The steps and results of this template that are already referenced by EVA_ATTIVITA rows.
        // DISTINCT makes each id appear once, however many activities use it.
        var usedSteps = conn.Query<int>(@"
            SELECT DISTINCT a.ID_STEP FROM EVA_ATTIVITA a
              JOIN WKF_STEPS s ON s.ID_STEP = a.ID_STEP
            WHERE s.ID_TEMPLATE_EVENTO = @id AND s.ID_EVENTO IS NULL AND a.ID_STEP IS NOT NULL", new { id }).ToList();
        var usedResults = conn.Query<int>(@"
            SELECT DISTINCT a.ID_RESULT FROM EVA_ATTIVITA a
              JOIN WKF_RESULTS r ON r.ID_RESULT = a.ID_RESULT
            WHERE r.ID_TEMPLATE_EVENTO = @id AND a.ID_RESULT IS NOT NULL", new { id }).ToList();
        return new WorkflowEditGraph(version, nodes, edges, inCorso, usedSteps, usedResults);
    }

    public int CountInCorsoByTemplate(int idTemplate)
    {
        using var conn = _db.Create();
        // The same query as in FindWorkflowEdit, available without loading the whole edit graph.
        return conn.ExecuteScalar<int>(CountInCorsoSql, new { id = idTemplate });
    }

    public List<Disposizione> FindDisposizioni(int id)
    {
        using var conn = _db.Create();
        return conn.Query(DisposizioniById, new { id }).Select(r => Disposizione.FromRow(((IDictionary<string, object>)r).AsDict())).ToList();
    }

    public List<Riferimento> FindRiferimenti(int id)
    {
        using var conn = _db.Create();
        return conn.Query(RiferimentiById, new { id }).Select(r => Riferimento.FromRow(((IDictionary<string, object>)r).AsDict())).ToList();
    }

    /// <summary>Template linked documents with their latest valid revision.</summary>
    public List<DocCollegato> FindDocumenti(int id)
    {
        using var conn = _db.Create();
        return conn.Query(DocumentiById, new { id }).Select(r => DocCollegato.FromRow(((IDictionary<string, object>)r).AsDict())).ToList();
    }

    /// <summary>Data sections of the template's class with the template's visibility.</summary>
    public List<CdataSezione> FindCdataSezioni(int id, int? idClasse = null)
    {
        using var conn = _db.Create();
        return conn.Query(CdataSezioniById, new { id, idClasse })
            .Select(r => CdataSezione.FromRow(((IDictionary<string, object>)r).AsDict())).ToList();
    }

    private static string TemplateChildVersionSql(string childColumns, string childTable)
        => ChildListVersion.Sql("EVA_TEMPL_TESTATA", "ID_TEMPLATE_EVENTO", childColumns, childTable);

    public string? CostiVersion(int templateId)
        => DataVersion.Read(_db, CostiVersionSql, new { id = templateId });

    public string? DocumentiVersion(int templateId)
        => DataVersion.Read(_db, DocumentiVersionSql, new { id = templateId });

    public string? RiferimentiVersion(int templateId)
        => DataVersion.Read(_db, RiferimentiVersionSql, new { id = templateId });

    public string? CdataSezioniVersion(int templateId)
        => DataVersion.Read(_db, CdataSezioniVersionSql, new { id = templateId });

    /// <summary>Persists the per-template visibility of the data sections. A section whose fields are used by the
    /// results of a step cannot be hidden.</summary>
    public string? SaveCdataSezioni(int templateId, IReadOnlyList<CdataSezioneVisible> sezioni, string? expectedVersion = null)
    {
        using var conn = _db.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();
        // Only sections being hidden are checked. Sections posted as visible pass without a query.
        // The first blocked section throws, before any write.
        foreach (var s in sezioni.Where(x => !x.Visible))
        {
            var steps = conn.Query<string>(SectionStepsInUse, new { t = templateId, s = s.IdCdataSec }, tx)
                .Select(x => (x ?? "").Trim()).Where(x => x.Length > 0).ToList();
            if (steps.Count > 0)
            {
                var name = (conn.ExecuteScalar<string>("SELECT CDATA_SECTION_NAME FROM CDATA_SECTIONS WHERE ID_CDATA_SEC = @s", new { s = s.IdCdataSec }, tx) ?? "").Trim();
                // Throwing inside the using scope disposes the uncommitted transaction, which
                // ADO.NET rolls back. Nothing has been written yet at this point anyway.
                throw ApiException.Validation("cdataSezioni",
                    $"Alcuni dati personalizzati della sezione \"{name}\" sono usati negli esiti di questi step: {string.Join("; ", steps)}. " +
                    "Per nascondere questa sezione, rimuovi prima quei dati personalizzati dagli esiti di quegli step.");
            }
        }
        // Version check happens after validation and before any write, with the version the caller
        // last read and the message to report on conflict.
        DataVersion.Check(conn, tx, CdataSezioniVersionSql, new { id = templateId }, expectedVersion, "La visibilità delle sezioni del modello è stata modificata da un altro utente: ricarica la scheda.");
        foreach (var s in sezioni)
        {
            var visible = s.Visible ? "Y" : "N";
            // Upsert per section: UPDATE reports affected rows, and 0 means no row existed yet, so
            // one is inserted. After any save, every posted section has an explicit row. From then
            // on, sections not posted default to hidden under the CdataSezioniById rule.
            var upd = conn.Execute("UPDATE EVA_TEMPL_CDATA_SECTIONS SET VISIBLE = @v WHERE ID_TEMPLATE_EVENTO = @t AND ID_CDATA_SEC = @s", new { v = visible, t = templateId, s = s.IdCdataSec }, tx);
            if (upd == 0) conn.Execute("INSERT INTO EVA_TEMPL_CDATA_SECTIONS (ID_TEMPLATE_EVENTO, ID_CDATA_SEC, VISIBLE) VALUES (@t, @s, @v)", new { v = visible, t = templateId, s = s.IdCdataSec }, tx);
        }
        // Read inside the transaction, so the returned version reflects these writes. The caller
        // passes it back as expectedVersion on the next save.
        var version = DataVersion.Read(conn, tx, CdataSezioniVersionSql, new { id = templateId });
        tx.Commit();
        return version;
    }

    public List<CostoRiga> FindCosti(int id)
    {
        using var conn = _db.Create();
        // Costs are ordered by ID_COSTO. SaveCosti regenerates those ids on every save.
        return conn.Query(@"SELECT c.ID_COSTO, c.ID_TIPO_COSTO, t.DESCR_TIPO_COSTO, c.ORE, c.PREZZO, c.NOTE
FROM EVA_COSTI c LEFT JOIN EVA_TIPI_COSTO t ON t.ID_TIPO_COSTO = c.ID_TIPO_COSTO
WHERE c.ID_TEMPLATE_EVENTO = @id
ORDER BY c.ID_COSTO", new { id }).Select(r => CostoRiga.FromRow(((IDictionary<string, object>)r).AsDict())).ToList();
    }

    /// <summary>Cost types for the declaration dropdown: active ones only.</summary>
    public List<TipoCostoItem> FindTipiCosto()
    {
        using var conn = _db.Create();
        // COSTO_UNITARIO is defaulted to 0 in SQL and read as a double, then converted to decimal
        // for the item.
        return conn.Query(@"SELECT ID_TIPO_COSTO, DESCR_TIPO_COSTO, ISNULL(COSTO_UNITARIO, 0) AS COSTO_UNITARIO
FROM EVA_TIPI_COSTO WHERE ATTIVO = 'Y'
ORDER BY SEQUENZA, DESCR_TIPO_COSTO").Select(r => { var d = ((IDictionary<string, object>)r).AsDict(); return new TipoCostoItem(d.IntOr("ID_TIPO_COSTO"), d.Str("DESCR_TIPO_COSTO"), (decimal)(d.Dbl("COSTO_UNITARIO") ?? 0)); }).ToList();
    }

    /// <summary>Replace-all save of the template costs.</summary>
    public string? SaveCosti(int templateId, IReadOnlyList<CostoRigaForm> righe, string? expectedVersion = null)
    {
        using var conn = _db.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();
        DataVersion.Check(conn, tx, CostiVersionSql, new { id = templateId }, expectedVersion,
            "I costi del modello sono stati modificati da un altro utente: ricarica la scheda.");
        // Replace-all: every cost row of the template is deleted and the posted rows are inserted.
        // An empty list leaves the template with no costs.
        conn.Execute("DELETE FROM EVA_COSTI WHERE ID_TEMPLATE_EVENTO = @templateId", new { templateId }, tx);
        foreach (var r in righe)
        {
            // Each inserted row takes a new id from the EVAN_ID_COSTO sequence within the same
            // transaction, so ids change on every save.
            var nextId = Sequences.NextId(conn, tx, "EVAN_ID_COSTO");
            conn.Execute(
                @"INSERT INTO EVA_COSTI (ID_COSTO, ID_TEMPLATE_EVENTO, ID_TIPO_COSTO, ORE, PREZZO, NOTE)
VALUES (@cid, @templateId, @tipo, @ore, @prezzo, @note)",
                new { cid = nextId, templateId, tipo = r.IdTipoCosto, ore = r.Ore, prezzo = r.Prezzo, note = string.IsNullOrWhiteSpace(r.Note) ? null : r.Note }, tx);
        }
        var version = DataVersion.Read(conn, tx, CostiVersionSql, new { id = templateId });
        tx.Commit();
        return version;
    }

    /// <summary>Document search list with the latest valid revision of each document.</summary>
    public List<DocumentoItem> FindDocumentiLookup()
    {
        using var conn = _db.Create();
        // Every document is listed, with or without a valid revision. The revision columns come
        // from the same top-revision OUTER APPLY as DocumentiById.
        return conn.Query(@"SELECT dd.ID_DOCUMENTO, RTRIM(ISNULL(dd.COD_DOCUMENTO, '')) AS COD_DOCUMENTO, ISNULL(dd.DESCR_DOCUMENTO, '') AS DESCR_DOCUMENTO,
       RTRIM(ISNULL(vdrv.DESCR_TIPO_DOCUMENTO, '')) AS DESCR_TIPO_DOCUMENTO,
       vdrv.NRO_REVISIONE AS NRO_REVISIONE,
       RTRIM(ISNULL(vdrv.STATO_DOC, '')) AS STATO_DOC,
       CONVERT(varchar(10), vdrv.DATA_APPROVAZIONE, 103) AS DATA_APPROVAZIONE,
       RTRIM(ISNULL(vdrv.ESTENSIONE_FILE, '')) AS ESTENSIONE_FILE,
       RTRIM(ISNULL(vdrv.DESCR_UBICAZIONE, '')) AS DESCR_UBICAZIONE
FROM DOC_DOCUMENTI dd
  OUTER APPLY (SELECT TOP 1 v.* FROM V_DOC_REVISIONI_VALIDE v
               WHERE v.ID_DOCUMENTO = dd.ID_DOCUMENTO ORDER BY v.NRO_REVISIONE DESC) vdrv
ORDER BY dd.COD_DOCUMENTO, dd.DESCR_DOCUMENTO").Select(r =>
        {
            var d = ((IDictionary<string, object>)r).AsDict();
            return new DocumentoItem(d.IntOr("ID_DOCUMENTO"), d.Str("COD_DOCUMENTO"), d.Str("DESCR_DOCUMENTO"), d.Str("DESCR_TIPO_DOCUMENTO"),
                d.Integer("NRO_REVISIONE"), d.Str("STATO_DOC"), d.Str("DATA_APPROVAZIONE"), d.Str("ESTENSIONE_FILE"), d.Str("DESCR_UBICAZIONE"));
        }).ToList();
    }

    /// <summary>Replace-all save of the template's linked documents.</summary>
    public string? SaveDocumenti(int templateId, IReadOnlyList<DocCollegatoForm> docs, string? expectedVersion = null)
    {
        using var conn = _db.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();
        DataVersion.Check(conn, tx, DocumentiVersionSql, new { id = templateId }, expectedVersion,
            "I documenti del modello sono stati modificati da un altro utente: ricarica la scheda.");
        // Same replace-all pattern as SaveCosti. Rows are inserted in the posted order, and blank
        // notes become NULL.
        conn.Execute("DELETE FROM EVA_TEMPL_DOCUMENTI WHERE ID_TEMPLATE_EVENTO = @templateId", new { templateId }, tx);
        foreach (var doc in docs)
        {
            conn.Execute(
                @"INSERT INTO EVA_TEMPL_DOCUMENTI (ID_TEMPLATE_EVENTO, ID_DOCUMENTO, NOTE)
VALUES (@templateId, @idDoc, @note)",
                new { templateId, idDoc = doc.IdDocumento, note = string.IsNullOrWhiteSpace(doc.Note) ? null : doc.Note }, tx);
        }
        var version = DataVersion.Read(conn, tx, DocumentiVersionSql, new { id = templateId });
        tx.Commit();
        return version;
    }

    /// <summary>Template-level activities with their notifications and checklist (domande without a step).</summary>
    public List<DisposizioneEditRow> FindDisposizioniEdit(int id)
    {
        using var conn = _db.Create();
        // Activities are returned in NRO_RIGA order with their raw flag columns, which
        // DisposizioneEditRow.FromRow reads.
        var rows = conn.Query(@"SELECT ta.ID_TEMPL_ATTIVITA, ta.ID_TIPO_ATTIVITA,
       RTRIM(ISNULL(tp.DESCR_TIPO_ATTIVITA, '')) AS DESCR_TIPO_ATTIVITA,
       ISNULL(ta.DESCR_ATTIVITA, '')             AS DESCR_ATTIVITA,
       ISNULL(ta.GG_DA_INS_EVENTO, 0)            AS GG_DA_INS_EVENTO,
       ta.ID_RESP_ATTIVITA, ta.IS_FUNCTION,
       CASE WHEN ta.IS_FUNCTION = 'Y' THEN RTRIM(f.COD_FUNZIONE)
            ELSE RTRIM(d.DESCR_DIPENDENTE) END   AS ESECUTORE,
       ta.ORARIO_PREVISTA, ta.ORARIO_FINE, ta.ORE,
       ta.NOTIFY_RESPONSIBLE, ta.NOTIFY_EXECUTOR, ta.NOTIFY_INS_USER,
       ta.NOTIFY_PER_REFERENCE, ta.NOTIFY_CLIFOR_REFERENCE, ta.NOTIFY_OTHERS,
       ta.NOTIFY_INADVANCE, ta.NOTIFY_ADVANCE_DAYS, ta.NOTIFY_DELAYS, ta.NOTIFY_DELAYS_DAYS,
       ta.NOTIFY_DELAYS_CONTINUE, ta.NOTIFY_DELAYS_CONTINUE_DAYS, ta.NOTIFY_ONCLOSE, ta.NOTIFY_ONEXECUTION
FROM EVA_TEMPL_ATTIVITA ta
  LEFT JOIN EVA_TIPI_ATTIVITA   tp ON tp.ID_TIPO_ATTIVITA = ta.ID_TIPO_ATTIVITA
  LEFT JOIN V_UTENTI_DIPENDENTI d  ON d.ID_DIPENDENTE      = ta.ID_RESP_ATTIVITA AND ta.IS_FUNCTION = 'N'
  LEFT JOIN MSQ_FUNZIONI        f  ON f.ID_FUNZIONE        = ta.ID_RESP_ATTIVITA AND ta.IS_FUNCTION = 'Y'
WHERE ta.ID_TEMPLATE_EVENTO = @id
ORDER BY ta.NRO_RIGA", new { id }).Select(r => DisposizioneEditRow.FromRow(((IDictionary<string, object>)r).AsDict())).ToList();

        // Only questions tied to an activity and to no step are loaded. Grouping by activity id
        // builds each activity's checklist in NRO_RIGA order.
        var domandeByAtt = conn.Query(@"SELECT ID_TEMPL_ATTIVITA, DESCR_DOMANDA, RIFERIMENTI, MANDATORY, NOTE
FROM EVA_TEMPL_DOMANDE_EVENTO
WHERE ID_TEMPLATE_EVENTO = @id AND ID_STEP IS NULL AND ID_TEMPL_ATTIVITA IS NOT NULL
ORDER BY ID_TEMPL_ATTIVITA, NRO_RIGA", new { id })
            .Select(r => ((IDictionary<string, object>)r).AsDict())
            .GroupBy(d => d.IntOr("ID_TEMPL_ATTIVITA"))
            .ToDictionary(g => g.Key, g => (IReadOnlyList<DisposizioneDomanda>)g.Select(DisposizioneDomanda.FromRow).ToList());

        // The checklist is attached with a non-destructive copy. An activity with no questions is
        // returned as FromRow built it.
        return rows.Select(row => domandeByAtt.TryGetValue(row.Id, out var checklist) ? row with { Checklist = checklist } : row).ToList();
    }

    /// <summary>Save of the template-level activities: rows not posted are deleted, the others updated or inserted
    /// in the posted order; their checklist is rewritten.</summary>
    public string? SaveDisposizioni(int templateId, IReadOnlyList<DisposizioneForm> forms, string? expectedVersion = null)
    {
        using var conn = _db.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();
        DataVersion.Check(conn, tx, DisposizioniVersionSql, new { t = templateId }, expectedVersion,
            "Le disposizioni del modello sono state modificate da un altro utente: ricarica la scheda.");
        // Posted rows with Id > 0 are existing activities to keep. Rows with Id 0 or less are new
        // ones. With no existing ids posted, every activity of the template is deleted. Otherwise,
        // only the ones not posted are deleted.
        var keep = forms.Where(f => f.Id > 0).Select(f => f.Id).ToList();
        if (keep.Count == 0)
            conn.Execute("DELETE FROM EVA_TEMPL_ATTIVITA WHERE ID_TEMPLATE_EVENTO = @t", new { t = templateId }, tx);
        else
            conn.Execute("DELETE FROM EVA_TEMPL_ATTIVITA WHERE ID_TEMPLATE_EVENTO = @t AND ID_TEMPL_ATTIVITA NOT IN @keep", new { t = templateId, keep }, tx);
        // All template-level questions are deleted up front and rewritten from the posted
        // checklists below, including those of activities kept unchanged.
        conn.Execute("DELETE FROM EVA_TEMPL_DOMANDE_EVENTO WHERE ID_TEMPLATE_EVENTO = @t AND ID_STEP IS NULL", new { t = templateId }, tx);

        var nro = 0;
        foreach (var f in forms)
        {
            // Rows are renumbered from 1 in the posted order. For example, posting activities
            // whose old rows were 4, 1 and 7 stores them as 1, 2 and 3.
            nro++;
            var notify = f.Notify;
            var p = new
            {
                id = f.Id,
                t = templateId,
                tipo = f.IdTipoAttivita,
                nro,
                descr = string.IsNullOrWhiteSpace(f.Descr) ? null : f.Descr,
                gg = f.GgDaInsEvento,
                resp = f.IdResp,
                isf = f.IsFunction ? "Y" : "N",
                op = f.OrarioPrevista ?? 0,
                of = f.OrarioFine ?? 0,
                ore = f.Ore,
                nResp = YN(notify?.NotifyResponsible ?? false),
                nExec = YN(notify?.NotifyExecutor ?? false),
                nIns = YN(notify?.NotifyInsUser ?? false),
                nPer = YN(notify?.NotifyPerReference ?? false),
                nClf = YN(notify?.NotifyCliforReference ?? false),
                nInAdv = YN(notify?.NotifyInAdvance ?? false),
                nAdvD = notify?.NotifyAdvanceDays ?? 0,
                nDel = YN(notify?.NotifyDelays ?? false),
                nDelD = notify?.NotifyDelaysDays ?? 0,
                nDelC = YN(notify?.NotifyDelaysContinue ?? false),
                nDelCD = notify?.NotifyDelaysContinueDays ?? 0,
                nOnCl = YN(notify?.NotifyOnClose ?? false),
                nOnEx = YN(notify?.NotifyOnExecution ?? false),
            };
            int idAttivita;
            if (f.Id > 0)
            {
                // The UPDATE also matches the template id, so an id belonging to another template
                // changes no row. STATO_CKL and NOTIFY_OTHERS are not touched on update.
                conn.Execute(@"UPDATE EVA_TEMPL_ATTIVITA
SET ID_TIPO_ATTIVITA = @tipo, NRO_RIGA = @nro, DESCR_ATTIVITA = @descr, GG_DA_INS_EVENTO = @gg,
    ID_RESP_ATTIVITA = @resp, IS_FUNCTION = @isf, ORARIO_PREVISTA = @op, ORARIO_FINE = @of, ORE = @ore,
    NOTIFY_RESPONSIBLE = @nResp, NOTIFY_EXECUTOR = @nExec, NOTIFY_INS_USER = @nIns,
    NOTIFY_PER_REFERENCE = @nPer, NOTIFY_CLIFOR_REFERENCE = @nClf,
    NOTIFY_INADVANCE = @nInAdv, NOTIFY_ADVANCE_DAYS = @nAdvD, NOTIFY_DELAYS = @nDel, NOTIFY_DELAYS_DAYS = @nDelD,
    NOTIFY_DELAYS_CONTINUE = @nDelC, NOTIFY_DELAYS_CONTINUE_DAYS = @nDelCD,
    NOTIFY_ONCLOSE = @nOnCl, NOTIFY_ONEXECUTION = @nOnEx
WHERE ID_TEMPL_ATTIVITA = @id AND ID_TEMPLATE_EVENTO = @t", p, tx);
                idAttivita = f.Id;
            }
            else
            {
                // New activities take an id from the EVAN_ID_ATTIVITA sequence. They start with
                // STATO_CKL and NOTIFY_OTHERS set to 'N', and their checklist questions link to
                // this id.
                var nid = Sequences.NextId(conn, tx, "EVAN_ID_ATTIVITA");
                conn.Execute(@"INSERT INTO EVA_TEMPL_ATTIVITA
  (ID_TEMPL_ATTIVITA, ID_TEMPLATE_EVENTO, ID_TIPO_ATTIVITA, NRO_RIGA, DESCR_ATTIVITA, GG_DA_INS_EVENTO,
   ID_RESP_ATTIVITA, IS_FUNCTION, ORARIO_PREVISTA, ORARIO_FINE, ORE, STATO_CKL, NOTIFY_OTHERS,
   NOTIFY_RESPONSIBLE, NOTIFY_EXECUTOR, NOTIFY_INS_USER, NOTIFY_PER_REFERENCE, NOTIFY_CLIFOR_REFERENCE,
   NOTIFY_INADVANCE, NOTIFY_ADVANCE_DAYS, NOTIFY_ONEXECUTION, NOTIFY_ONCLOSE,
   NOTIFY_DELAYS, NOTIFY_DELAYS_DAYS, NOTIFY_DELAYS_CONTINUE, NOTIFY_DELAYS_CONTINUE_DAYS)
VALUES
  (@nid, @t, @tipo, @nro, @descr, @gg, @resp, @isf, @op, @of, @ore, 'N', 'N',
   @nResp, @nExec, @nIns, @nPer, @nClf,
   @nInAdv, @nAdvD, @nOnEx, @nOnCl,
   @nDel, @nDelD, @nDelC, @nDelCD)",
                    new { nid, p.t, p.tipo, p.nro, p.descr, p.gg, p.resp, p.isf, p.op, p.of, p.ore, p.nResp, p.nExec, p.nIns, p.nPer, p.nClf, p.nInAdv, p.nAdvD, p.nDel, p.nDelD, p.nDelC, p.nDelCD, p.nOnCl, p.nOnEx }, tx);
                idAttivita = nid;
            }
            var riga = 0;
            foreach (var domanda in f.Checklist ?? new List<DisposizioneDomanda>())
            {
                // Blank questions are skipped before the row counter moves. For example, posting
                // "A", "  " and "B" stores two rows numbered 1 and 2. Text is trimmed, and blank
                // references or notes become NULL.
                if (string.IsNullOrWhiteSpace(domanda.Descr)) continue;
                var did = Sequences.NextId(conn, tx, "EVAN_ID_DOMANDA_EVENTO_TEMP");
                conn.Execute(@"INSERT INTO EVA_TEMPL_DOMANDE_EVENTO
  (ID_DOMANDA, ID_TEMPLATE_EVENTO, ID_TEMPL_ATTIVITA, ID_STEP, NRO_RIGA, DESCR_DOMANDA, RIFERIMENTI, MANDATORY, NOTE)
VALUES (@did, @t, @aid, NULL, @riga, @descr, @rif, @mand, @note)",
                    new
                    {
                        did,
                        t = templateId,
                        aid = idAttivita,
                        riga = ++riga,
                        descr = domanda.Descr.Trim(),
                        rif = string.IsNullOrWhiteSpace(domanda.Riferimenti) ? null : domanda.Riferimenti.Trim(),
                        mand = domanda.Mandatory ? "Y" : "N",
                        note = string.IsNullOrWhiteSpace(domanda.Note) ? null : domanda.Note.Trim(),
                    }, tx);
            }
        }
        // The version covers the header probe, the activities and the step-less questions, so it
        // changes when any of them change.
        var version = DataVersion.Read(conn, tx, DisposizioniVersionSql, new { t = templateId });
        tx.Commit();
        return version;

        // Local helper that turns a bool into the 'Y'/'N' flags stored in the notification
        // columns.
        static string YN(bool value) => value ? "Y" : "N";
    }

    public string? DisposizioniVersion(int templateId)
        => DataVersion.Read(_db, DisposizioniVersionSql, new { t = templateId });

    /// <summary>Public statuses assigned to the given class, or to the template's class.</summary>
    public List<LookupItem> FindPublicStatuses(int id, int? idClasse = null)
    {
        using var conn = _db.Create();
        // Only statuses whose link to the class is ASSIGNED are returned. A given idClasse
        // overrides the class read from the template header.
        return conn.Query(@"SELECT EPS.ID_EVA_PUBLIC_STATUS AS ID, EPS.STATUS_DESCRIPTION AS DESCR
FROM EVA_PUBLIC_STATUSES EPS
  JOIN EVA_PUBLIC_STATUS_CLASSES EPSC ON EPSC.ID_EVA_PUBLIC_STATUS = EPS.ID_EVA_PUBLIC_STATUS
WHERE EPSC.ID_CLASSE = COALESCE(@idClasse, (SELECT ID_CLASSE FROM EVA_TEMPL_TESTATA WHERE ID_TEMPLATE_EVENTO = @id))
      AND EPSC.ASSIGNED = 'Y'
ORDER BY EPS.SEQUENZA, EPS.STATUS_DESCRIPTION", new { id, idClasse })
            .Select(r => LookupItem.FromRow(((IDictionary<string, object>)r).AsDict())).ToList();
    }

    /// <summary>Gravities enabled for the given class, or for the template's class.</summary>
    public List<LookupItem> FindGravita(int id, int? idClasse = null)
    {
        using var conn = _db.Create();
        // Same class fallback as FindPublicStatuses, but the link table's flag here is ATTIVO.
        return conn.Query(@"SELECT G.ID_GRAVITA AS ID, G.DESCR_GRAVITA AS DESCR
FROM EVA_GRAVITA_EVENTO G
  JOIN EVA_GRAVITA_CLASSI GC ON GC.ID_GRAVITA = G.ID_GRAVITA
WHERE GC.ID_CLASSE = COALESCE(@idClasse, (SELECT ID_CLASSE FROM EVA_TEMPL_TESTATA WHERE ID_TEMPLATE_EVENTO = @id))
      AND GC.ATTIVO = 'Y'
ORDER BY G.SEQUENZA, G.DESCR_GRAVITA", new { id, idClasse })
            .Select(r => LookupItem.FromRow(((IDictionary<string, object>)r).AsDict())).ToList();
    }

    /// <summary>Active reference types of the events module: common types and those assigned to the class.</summary>
    public List<ReferenceTypeItem> FindReferenceTypes(int templateId, int? idClasse = null)
    {
        using var conn = _db.Create();
        // A type is offered if it is common to all classes, or linked to the resolved class
        // through EVA_REF_CLASS_TYPE. Inactive types and types of other modules are excluded.
        return conn.Query(@"SELECT T.ID_EVA_REFERENCE_TYPES, RTRIM(ISNULL(T.REF_NAME, '')) AS REF_NAME,
       ISNULL(T.REF_DESCRIPTION, '') AS REF_DESCRIPTION, ISNULL(T.KORD_APP, 0) AS KORD_APP
FROM EVA_REFERENCE_TYPES T
WHERE T.ATTIVO = 'Y' AND T.MODULE_KORD_ID = @modKord
  AND ( T.IS_COMMON_CLASS = 'Y'
        OR EXISTS (SELECT 1 FROM EVA_REF_CLASS_TYPE x
                   WHERE x.ID_EVA_REFERENCE_TYPES = T.ID_EVA_REFERENCE_TYPES
                     AND x.ID_CLASSE = COALESCE(@idClasse,
                           (SELECT ID_CLASSE FROM EVA_TEMPL_TESTATA WHERE ID_TEMPLATE_EVENTO = @id))) )
ORDER BY T.SEQUENZA, T.REF_NAME", new { id = templateId, idClasse, modKord = EventiRefModuleKord })
            .Select(r => { var d = ((IDictionary<string, object>)r).AsDict(); return new ReferenceTypeItem(d.IntOr("ID_EVA_REFERENCE_TYPES"), d.Str("REF_NAME"), d.Str("REF_DESCRIPTION"), d.IntOr("KORD_APP")); }).ToList();
    }

    /// <summary>Replace-all save of the template's reference types: one row per type, at most one row flagged for
    /// the calendar preview.</summary>
    public string? SaveRiferimenti(int templateId, IReadOnlyList<RiferimentoForm> righe, string? expectedVersion = null)
    {
        using var conn = _db.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();
        DataVersion.Check(conn, tx, RiferimentiVersionSql, new { id = templateId }, expectedVersion,
            "I riferimenti del modello sono stati modificati da un altro utente: ricarica la scheda.");
        // KORD_APP of every reference type is loaded before the delete, then copied into each
        // inserted row. A type id not found here is stored with 0.
        var kord = conn.Query("SELECT ID_EVA_REFERENCE_TYPES, ISNULL(KORD_APP,0) AS KORD_APP FROM EVA_REFERENCE_TYPES", null, tx)
            .Select(r => ((IDictionary<string, object>)r).AsDict()).ToDictionary(d => d.IntOr("ID_EVA_REFERENCE_TYPES"), d => d.IntOr("KORD_APP"));
        conn.Execute("DELETE FROM EVA_TEMPL_REFERENCE WHERE ID_TEMPLATE_EVENTO = @templateId", new { templateId }, tx);
        var seen = new HashSet<int>();
        bool previewUsed = false;
        foreach (var r in righe)
        {
            // The first posted row of each type wins. For example, rows (type 3, preview), (type
            // 3, preview) and (type 7, preview) store type 3 with 'Y' and type 7 with 'N'. The
            // duplicate is skipped before the preview flag is considered.
            if (!seen.Add(r.IdRefType)) continue; // one row per type
            var preview = r.PreviewOnCalendar && !previewUsed;
            if (preview) previewUsed = true;
            var nextId = Sequences.NextId(conn, tx, "EVAN_ID_EVA_TEMPL_REFERENCE");
            var kordApp = kord.TryGetValue(r.IdRefType, out var k) ? k : 0;
            conn.Execute(
                @"INSERT INTO EVA_TEMPL_REFERENCE (ID_EVA_TEMPL_REFERENCE, ID_TEMPLATE_EVENTO, ID_EVA_REFERENCE_TYPES, KORD_APP, MANDATORY_ROWS, PREVIEW_ON_CALENDAR)
VALUES (@rid, @templateId, @type, @kord, @mand, @prev)",
                new { rid = nextId, templateId, type = r.IdRefType, kord = kordApp, mand = r.MandatoryRows, prev = preview ? "Y" : "N" }, tx);
        }
        var version = DataVersion.Read(conn, tx, RiferimentiVersionSql, new { id = templateId });
        tx.Commit();
        return version;
    }

    /// <summary>
    /// Interpolated with the hidden-class predicate, so it is a static readonly string rather than
    /// a const. The inner join to EVA_CLASSI_EVENTO plus that predicate mean no row is returned for
    /// a missing class or a hidden one. RESPONSABILE is the function code or the user name,
    /// depending on IS_FUNCTION.
    /// </summary>
    internal static readonly string ModelloDetailById = $@"
        SELECT
          T.ID_TEMPLATE_EVENTO, T.DESCR_TEMPLATE, T.DESCR_TITOLO,
          RTRIM(T.WORKFLOW_TYPE) AS WORKFLOW_TYPE,
          RTRIM(T.ATTIVO)        AS ATTIVO,
          RTRIM(C.DESCR_CLASSE)     AS DESCR_CLASSE,
          RTRIM(A.DESCR_AMBITO)     AS DESCR_AMBITO,
          RTRIM(TP.DESCR_TIPOLOGIA) AS DESCR_TIPOLOGIA,
          CASE WHEN T.IS_FUNCTION = 'Y' THEN RTRIM(F.COD_FUNZIONE)
               ELSE RTRIM(U.DESCR_UTENTE) END AS RESPONSABILE,
          T.ID_CLASSE, T.ID_AMBITO, T.ID_TIPOLOGIA, T.ID_UTENTE_RESP, RTRIM(T.IS_FUNCTION) AS IS_FUNCTION,
          T.DESCR_EVENTO_HTML, T.INSTRUCTIONS_HTML,
          RTRIM(T.ENABLE_AI) AS ENABLE_AI, T.AI_PROMPT,
               T.COSTO_FISSO,
               RTRIM(ISNULL(T.START_FROM_QMOBILE, ''))  AS START_FROM_QMOBILE,
               RTRIM(ISNULL(T.ALLOW_QUICK_START, ''))   AS ALLOW_QUICK_START,
               RTRIM(ISNULL(T.SUPPORT_PUBLIC_INFO, '')) AS SUPPORT_PUBLIC_INFO,
               RTRIM(ISNULL(T.LINK_REVISION, ''))       AS LINK_REVISION,
               -- Events already generated from this template. The rewrite let a user change such a template
               -- with no warning at all, while the Delphi C/S refuses parts of it outright; the page now
               -- shows a persistent, non-blocking band so the change is at least deliberate.
               (SELECT COUNT(*) FROM EVA_TESTATA_EVENTO E WHERE E.ID_TEMPLATE_EVENTO = T.ID_TEMPLATE_EVENTO) AS N_EVENTI
        FROM EVA_TEMPL_TESTATA T
          INNER JOIN EVA_CLASSI_EVENTO     C  ON C.ID_CLASSE     = T.ID_CLASSE
          LEFT  JOIN EVA_AMBITI_EVENTO     A  ON A.ID_AMBITO     = T.ID_AMBITO
          LEFT  JOIN EVA_TIPOLOGIE_EVENTO  TP ON TP.ID_TIPOLOGIA = T.ID_TIPOLOGIA
          LEFT  JOIN NGT_UTENTI            U  ON U.ID_UTENTE     = T.ID_UTENTE_RESP AND T.IS_FUNCTION = 'N'
          LEFT  JOIN MSQ_FUNZIONI          F  ON F.ID_FUNZIONE   = T.ID_UTENTE_RESP AND T.IS_FUNCTION = 'Y'
        WHERE T.ID_TEMPLATE_EVENTO = @id
          AND {Domain.HiddenClass.Visible("C")}";

    // Shared visibility of the list queries: the count and the returned rows describe the same restricted set.
    private static readonly string ModelloClasseVisibility =
        $@"
        ETT.ID_TEMPLATE IS NULL
        AND EXISTS (SELECT 1 FROM EVA_CLASSI_EVENTO EC
                    WHERE EC.ID_CLASSE = ETT.ID_CLASSE
                      AND EC.ATTIVA = 'Y' AND EC.HIDDEN = 'N'
                      AND (@adminEventi = 1 OR @allAmbiti = 1
                           OR {Domain.EventoClassVisibility.ImmissioneOnClass("EC.ID_CLASSE", "@userId")}))";
    /// <summary>
    /// The composed filter used by ModelliByClasse, AllModelli and ModelliWithWebLink. Static
    /// readonly fields initialize in textual order, so ModelloClasseVisibility must stay above this
    /// field, and these three queries below it. Otherwise the interpolation would read an unset
    /// (null) string.
    /// </summary>
    private static readonly string ModelloVisibility =
        $@"{ModelloAmbitoVisibility} AND {ModelloClasseVisibility} AND {ModelloTipologiaIntegrity} AND (@includeNonAttivi = 1 OR RTRIM(ETT.ATTIVO) = 'Y')";

    // Models of one event class, restricted to what the user can open. Each row also carries LINK_CONFIGURATO.
    private static readonly string ModelliByClasse = $@"
        SELECT ETT.ID_TEMPLATE_EVENTO,
               ETT.DESCR_TEMPLATE,
               ETT.DESCR_TITOLO,
               RTRIM(ETT.WORKFLOW_TYPE) AS WORKFLOW_TYPE,
               RTRIM(ETT.ATTIVO)        AS ATTIVO,
               RTRIM(ECE.DESCR_CLASSE)     AS DESCR_CLASSE,
               RTRIM(EAE.DESCR_AMBITO)     AS DESCR_AMBITO,
               RTRIM(ETE.DESCR_TIPOLOGIA)  AS DESCR_TIPOLOGIA,
               {LinkConfiguratoColumn}
        FROM EVA_TEMPL_TESTATA ETT
          INNER JOIN EVA_CLASSI_EVENTO     ECE ON ECE.ID_CLASSE     = ETT.ID_CLASSE
          LEFT  JOIN EVA_AMBITI_EVENTO     EAE ON EAE.ID_AMBITO     = ETT.ID_AMBITO
          LEFT  JOIN EVA_TIPOLOGIE_EVENTO  ETE ON ETE.ID_TIPOLOGIA  = ETT.ID_TIPOLOGIA
        WHERE ETT.ID_CLASSE = @idClasse AND {ModelloVisibility}
        ORDER BY ETT.DESCR_TEMPLATE";

    // Every model the user can see, across event classes. Same visibility as the
    // by-class query; ordered by class then model.
    private static readonly string AllModelli = $@"
        SELECT ETT.ID_TEMPLATE_EVENTO,
               ETT.DESCR_TEMPLATE,
               ETT.DESCR_TITOLO,
               RTRIM(ETT.WORKFLOW_TYPE) AS WORKFLOW_TYPE,
               RTRIM(ETT.ATTIVO)        AS ATTIVO,
               RTRIM(ECE.DESCR_CLASSE)     AS DESCR_CLASSE,
               RTRIM(EAE.DESCR_AMBITO)     AS DESCR_AMBITO,
               RTRIM(ETE.DESCR_TIPOLOGIA)  AS DESCR_TIPOLOGIA,
               {LinkConfiguratoColumn}
        FROM EVA_TEMPL_TESTATA ETT
          INNER JOIN EVA_CLASSI_EVENTO     ECE ON ECE.ID_CLASSE     = ETT.ID_CLASSE
          LEFT  JOIN EVA_AMBITI_EVENTO     EAE ON EAE.ID_AMBITO     = ETT.ID_AMBITO
          LEFT  JOIN EVA_TIPOLOGIE_EVENTO  ETE ON ETE.ID_TIPOLOGIA  = ETT.ID_TIPOLOGIA
        WHERE {ModelloVisibility}
        ORDER BY ECE.DESCR_CLASSE, ETT.DESCR_TEMPLATE";

    // Visible templates whose latest reporting link (QBW_URL_TOKENS TOKEN_TYPE 'M') contains a CUSTOM_SLUG query.
    private static readonly string ModelliWithWebLink = $@"
        SELECT ETT.ID_TEMPLATE_EVENTO,
               ETT.DESCR_TEMPLATE,
               ETT.ID_CLASSE,
               RTRIM(ECE.DESCR_CLASSE) AS DESCR_CLASSE,
               TK.INFO_CONTENT
        FROM EVA_TEMPL_TESTATA ETT
          INNER JOIN EVA_CLASSI_EVENTO     ECE ON ECE.ID_CLASSE    = ETT.ID_CLASSE
          LEFT  JOIN EVA_TIPOLOGIE_EVENTO  ETE ON ETE.ID_TIPOLOGIA = ETT.ID_TIPOLOGIA
          CROSS APPLY (SELECT TOP 1 UT.INFO_CONTENT
                       FROM QBW_URL_TOKENS UT
                       WHERE UT.TOKEN_TYPE = 'M' AND UT.MAIN_ID = ETT.ID_TEMPLATE_EVENTO
                       ORDER BY UT.ID_QBW_URL_TOKEN DESC) TK
        WHERE (@idClasse IS NULL OR ETT.ID_CLASSE = @idClasse)
          AND TK.INFO_CONTENT LIKE '%CUSTOM[_]SLUG%'
          AND {ModelloVisibility}
        ORDER BY ECE.DESCR_CLASSE, ETT.DESCR_TEMPLATE";

    /// <summary>
    /// Each version query covers the columns its Save method writes, except the generated row ids:
    /// ID_COSTO for costs and ID_EVA_TEMPL_REFERENCE for references.
    /// </summary>
    private static readonly string CostiVersionSql = TemplateChildVersionSql("ID_TIPO_COSTO, ORE, PREZZO, NOTE", "EVA_COSTI");
    private static readonly string DocumentiVersionSql = TemplateChildVersionSql("ID_DOCUMENTO, NOTE", "EVA_TEMPL_DOCUMENTI");
    private static readonly string RiferimentiVersionSql = TemplateChildVersionSql("ID_EVA_REFERENCE_TYPES, KORD_APP, MANDATORY_ROWS, PREVIEW_ON_CALENDAR", "EVA_TEMPL_REFERENCE");
    private static readonly string CdataSezioniVersionSql = TemplateChildVersionSql("ID_CDATA_SEC, VISIBLE", "EVA_TEMPL_CDATA_SECTIONS");
}
