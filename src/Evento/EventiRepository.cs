/*
 * Runs Dapper queries against the event tables and turns each row into the domain records behind
 * the event screens: the overview lists, the single-event detail, the workflow graph,
 * disposizioni, costi, documenti, checklists, lookup lists and the inputs for signing and closing
 * an event. Connections come from the injected factory per call and are disposed on return, so
 * nothing is shared between methods. Untyped Query rows are viewed as string-keyed dictionaries
 * through Dict and passed to each record's FromRow or read field by field through Cols. SQL is
 * built from constants and small builders when the type initialises, so the three list methods
 * share one base projection and differ only in the WHERE and ORDER BY they append.
 */
using System.Data;
using Dapper;
using Syrilio.Cdata;
using Syrilio.Common;
using Syrilio.Config;
using Syrilio.Evento.Domain;
using Syrilio.Evento.Workflow;

namespace Syrilio.Evento;

/// <summary>
/// Read-side SQL for events: the overview lists, the detail, the workflow graph, disposizioni, checklist,
/// costi, documenti, lookups and the data behind signing and closing. No writes.
/// </summary>
public sealed class EventiRepository
{
    // Status labels for ID_STATO_EVENTO, shared by the list and detail projections.

    private const string StatoCase = """

                CASE E.ID_STATO_EVENTO
                  WHEN 1 THEN 'Immesso' WHEN 2 THEN 'In analisi' WHEN 3 THEN 'In attuazione'
                  WHEN 8 THEN 'Attuato' WHEN 9 THEN 'Chiuso' WHEN 10 THEN 'Attuato' ELSE '' END AS STATO
        """;

    private const string ClasseById = """

                SELECT ID_CLASSE, DESCR_CLASSE FROM EVA_CLASSI_EVENTO WHERE ID_CLASSE = @idClasse
        """;

    // ---------- Overview list ----------
    private const string EventoSelectBase = """

                SELECT
                  E.ID_EVENTO, RTRIM(E.NRO_EVENTO) AS NRO_EVENTO, E.DESCR_TITOLO,
                  RTRIM(E.WORKFLOW_TYPE) AS WORKFLOW_TYPE,
                  E.ID_STATO_EVENTO, 
                CASE E.ID_STATO_EVENTO
                  WHEN 1 THEN 'Immesso' WHEN 2 THEN 'In analisi' WHEN 3 THEN 'In attuazione'
                  WHEN 8 THEN 'Attuato' WHEN 9 THEN 'Chiuso' WHEN 10 THEN 'Attuato' ELSE '' END AS STATO,
                  E.ID_CLASSE,
                  RTRIM(ECE.DESCR_CLASSE)    AS DESCR_CLASSE,
                  RTRIM(ISNULL(EAE.DESCR_AMBITO, ''))    AS DESCR_AMBITO,
                  RTRIM(ISNULL(ETI.DESCR_TIPOLOGIA, '')) AS DESCR_TIPOLOGIA,
                  RTRIM(ISNULL(UR.DESCR_UTENTE, '')) AS RESPONSABILE,
                  RTRIM(ISNULL(UI.DESCR_UTENTE, '')) AS AVVIATO_DA,
                  RTRIM(ISNULL(DAV.DESCR_DIPENDENTE, '')) AS PROPOSTO_DA,
                  RTRIM(ISNULL(EGE.DESCR_GRAVITA, '')) AS DESCR_GRAVITA,
                  RTRIM(ISNULL(ETT.DESCR_TEMPLATE, '')) AS MODELLO,
                  RTRIM(ISNULL(UC.DESCR_UTENTE, '')) AS UTENTE_CHIUS,
                  E.DESCR_EVENTO_TXT,
                  RIF.RIFERIMENTO_PRINCIPALE,
                  E.DATA_EVENTO, E.DATA_CHIUSURA, E.COSTO_TOTALE
                FROM EVA_TESTATA_EVENTO E
                  INNER JOIN EVA_CLASSI_EVENTO     ECE ON ECE.ID_CLASSE    = E.ID_CLASSE
                  LEFT  JOIN EVA_AMBITI_EVENTO     EAE ON EAE.ID_AMBITO    = E.ID_AMBITO
                  LEFT  JOIN EVA_TIPOLOGIE_EVENTO  ETI ON ETI.ID_TIPOLOGIA = E.ID_TIPOLOGIA
                  LEFT  JOIN NGT_UTENTI            UR  ON UR.ID_UTENTE     = E.ID_UTENTE_RESP
                  LEFT  JOIN NGT_UTENTI            UI  ON UI.ID_UTENTE     = E.ID_UTENTE_INS
                  LEFT  JOIN NGT_UTENTI            UC  ON UC.ID_UTENTE     = E.ID_UTENTE_CHIUS
                  LEFT  JOIN V_UTENTI_DIPENDENTI   DAV ON DAV.ID_DIPENDENTE = E.ID_DIP_AVVIO
                  LEFT  JOIN EVA_GRAVITA_EVENTO    EGE ON EGE.ID_GRAVITA   = E.ID_GRAVITA
                  LEFT  JOIN EVA_TEMPL_TESTATA     ETT ON ETT.ID_TEMPLATE_EVENTO = E.ID_TEMPLATE_EVENTO
                  OUTER APPLY (
                    SELECT RIFERIMENTO_PRINCIPALE = STUFF((
                      SELECT DISTINCT ', ' + ISNULL(CASE ERT.KORD_APP
                        WHEN 5  THEN (SELECT RAGIONE_SOCIALE FROM GCF_ANAGRAFICA WHERE ID_CONTO = ER.ID_FOR_ALL)
                        WHEN 7  THEN (SELECT ISNULL(COGNOME,'') + ' ' + ISNULL(NOME,'') FROM PER_ANAGRAFICA WHERE ID_DIPENDENTE = ER.ID_FOR_ALL)
                        WHEN 22 THEN (SELECT ISNULL(COD_CESPITE,'') + ' ' + ISNULL(DESCR_CESPITE,'') FROM CES_ANAGRAFICA WHERE ID_CESPITE = ER.ID_FOR_ALL)
                        WHEN 4  THEN (SELECT ISNULL(COD_ARTICOLO,'') + ' ' + ISNULL(DESCR_ARTICOLO,'') FROM ART_ANAGRAFICA WHERE ID_ARTICOLO = ER.ID_FOR_ALL)
                        WHEN 46 THEN (SELECT ISNULL(COGNOME,'') + ' ' + ISNULL(NOME,'') FROM CIT_ANAGRAFICA WHERE ID_CITTADINI = ER.ID_FOR_ALL)
                        WHEN 6  THEN (SELECT DESCR_FUNZIONE FROM MSQ_FUNZIONI WHERE ID_FUNZIONE = ER.ID_FOR_ALL)
                        WHEN 38 THEN (SELECT ISNULL(COD_PROGETTO,'') + ' - ' + ISNULL(DESCR_PROGETTO,'') FROM PRG_PROGETTI WHERE ID_PROGETTO = ER.ID_FOR_ALL)
                        WHEN 14 THEN (SELECT CONVERT(VARCHAR(10), ID_EVENTO) + ' - ' + ISNULL(NRO_EVENTO,'') + ' - ' + ISNULL(DESCR_TITOLO,'') FROM EVA_TESTATA_EVENTO WHERE ID_EVENTO = ER.ID_FOR_ALL)
                      END, '')
                      FROM EVA_REFERENCES ER
                      INNER JOIN EVA_REFERENCE_TYPES ERT ON ERT.ID_EVA_REFERENCE_TYPES = ER.ID_EVA_REFERENCE_TYPES
                      INNER JOIN EVA_TEMPL_REFERENCE ETR ON ETR.ID_TEMPLATE_EVENTO = E.ID_TEMPLATE_EVENTO
                        AND ETR.ID_EVA_REFERENCE_TYPES = ER.ID_EVA_REFERENCE_TYPES
                        AND ETR.PREVIEW_ON_CALENDAR = 'Y'
                      WHERE ER.ID_EVENTO = E.ID_EVENTO AND ER.IS_MODELLO = 'N'
                      FOR XML PATH(''), TYPE).value('.', 'NVARCHAR(MAX)'), 1, 2, '')
                  ) RIF
        """;

    // ---------- Workflow ----------

    // The event's template and its label fields, the head of the workflow graph.
    private const string EventoTemplateRef = """

                SELECT ID_TEMPLATE_EVENTO, RTRIM(NRO_EVENTO) AS NRO_EVENTO, DESCR_TITOLO
                FROM EVA_TESTATA_EVENTO WHERE ID_EVENTO = @id
        """;

    // Executor name: for a single step the latest responsible assigned on the event's activities,
    // otherwise the executor configured on the step.
    private const string WorkflowNodesByTemplate = """

                SELECT s.ID_STEP,
                       ISNULL(s.X, 0) AS X, ISNULL(s.Y, 0) AS Y, ISNULL(s.WIDTH, 1.5) AS WIDTH, ISNULL(s.HEIGHT, 1.0) AS HEIGHT,
                       RTRIM(ISNULL(s.BLOCKTYPE, '')) AS BLOCKTYPE, ISNULL(s.STEP_DESCRIPTION, '') AS STEP_DESCRIPTION,
                       RTRIM(ISNULL(s.MULTIPLE, 'N')) AS MULTIPLE,
                       RTRIM(ISNULL(s.EXECUTOR_TYPE, '')) AS EXECUTOR_TYPE,
                       COALESCE(
                         CASE WHEN RTRIM(ISNULL(s.MULTIPLE, 'N')) <> 'Y'
                              THEN CASE WHEN ea.IS_FUNCTION = 'Y' THEN RTRIM(ef.COD_FUNZIONE)
                                        ELSE RTRIM(ed.DESCR_DIPENDENTE) END END,
                         CASE WHEN s.IS_FUNCTION = 'Y' THEN RTRIM(f.COD_FUNZIONE)
                              ELSE RTRIM(d.DESCR_DIPENDENTE) END
                       ) AS EXECUTOR_NAME
                FROM WKF_STEPS s
                  OUTER APPLY (
                    SELECT TOP 1 a.ID_RESP_ATTIVITA, RTRIM(ISNULL(a.IS_FUNCTION, 'N')) AS IS_FUNCTION
                    FROM EVA_ATTIVITA a
                    WHERE a.ID_EVENTO = @id AND a.ID_STEP = s.ID_STEP AND a.ID_RESP_ATTIVITA IS NOT NULL
                    ORDER BY CASE WHEN a.DATA_EFFETTIVA IS NULL AND a.ID_RESULT IS NULL THEN 0 ELSE 1 END,
                             a.NRO_RIGA DESC, a.ID_ATTIVITA DESC
                  ) ea
                  LEFT JOIN V_UTENTI_DIPENDENTI ed ON ed.ID_DIPENDENTE = ea.ID_RESP_ATTIVITA AND ea.IS_FUNCTION = 'N'
                  LEFT JOIN MSQ_FUNZIONI        ef ON ef.ID_FUNZIONE   = ea.ID_RESP_ATTIVITA AND ea.IS_FUNCTION = 'Y'
                  LEFT JOIN V_UTENTI_DIPENDENTI d ON d.ID_DIPENDENTE = s.ID_DIPENDENTE AND s.IS_FUNCTION = 'N'
                  LEFT JOIN MSQ_FUNZIONI        f ON f.ID_FUNZIONE   = s.ID_DIPENDENTE AND s.IS_FUNCTION = 'Y'
                WHERE s.ID_TEMPLATE_EVENTO = @tpl AND s.ID_EVENTO IS NULL
        """;

    // The edge's label is the RESULT's text.
    private const string WorkflowEdgesByTemplate = """

                SELECT f.ID_FLOW, f.ID_STEP, f.ID_NEXT_STEP,
                       ISNULL(rs.RESULT_DESCRIPTION, '') AS RESULT_DESCRIPTION,
                       ISNULL(f.FROM_POINT_INDEX, -1) AS FROM_POINT_INDEX,
                       ISNULL(f.TO_POINT_INDEX, -1)   AS TO_POINT_INDEX,
                       ISNULL(f.POINTS, '')           AS POINTS
                FROM WKF_FLOW f
                  LEFT JOIN WKF_RESULTS rs ON rs.ID_RESULT = f.ID_RESULT
                WHERE f.ID_TEMPLATE_EVENTO = @tpl AND f.ID_EVENTO IS NULL
        """;

    /// <summary>
    /// Steps that still have at least one activity of the event with neither an effective date nor
    /// a chosen result. MULTIPLE comes from the step row and falls back to 'N' when the LEFT JOIN
    /// finds no step. DISTINCT folds several open activities on the same step into one row, so
    /// FindWorkflow adds each step once.
    /// </summary>
    private const string OpenStepsByEvent = """

                SELECT DISTINCT EA.ID_STEP, RTRIM(ISNULL(WKF.MULTIPLE, 'N')) AS MULTIPLE
                FROM EVA_ATTIVITA EA
                  LEFT JOIN WKF_STEPS WKF ON WKF.ID_STEP = EA.ID_STEP
                WHERE EA.ID_EVENTO = @id
                  AND EA.ID_STEP IS NOT NULL
                  AND EA.DATA_EFFETTIVA IS NULL
                  AND EA.ID_RESULT IS NULL
        """;

    // ---------- Costi ----------

    private const string CostiByEvent = """

                -- Every column of the row's version (CostiWriteRepository.VersionColumns) is projected RAW under its own name:
                -- the version is hashed from this very row. EventoCostoRiga.FromRow maps NULL to the display defaults.
                SELECT c.ID_COSTO, c.DATA,
                       c.ID_TIPO_COSTO,
                       RTRIM(ISNULL(tc.DESCR_TIPO_COSTO, '')) AS TIPO_COSTO,
                       c.ID_DIPENDENTE,
                       RTRIM(ISNULL(d.DESCR_DIPENDENTE, '')) AS DIPENDENTE,
                       c.ID_ARTICOLO,
                       RTRIM(ISNULL(ar.COD_ARTICOLO, '')) AS COD_ARTICOLO,
                       ISNULL(ar.DESCR_ARTICOLO, '') AS DESCR_ARTICOLO,
                       c.COD_UM,
                       c.ORE, c.PREZZO, c.NOTE
                FROM EVA_COSTI c
                  LEFT JOIN EVA_TIPI_COSTO     tc ON tc.ID_TIPO_COSTO = c.ID_TIPO_COSTO
                  LEFT JOIN V_UTENTI_DIPENDENTI d ON d.ID_DIPENDENTE  = c.ID_DIPENDENTE
                  LEFT JOIN ART_ANAGRAFICA     ar ON ar.ID_ARTICOLO   = c.ID_ARTICOLO
                WHERE c.ID_EVENTO = @id
                ORDER BY c.ID_COSTO
        """;

    // ---------- Documenti ----------

    private const string DocumentiByEvent = """

                SELECT ed.ID_DOCUMENTO,
                       RTRIM(ISNULL(dd.COD_DOCUMENTO, '')) AS COD_DOCUMENTO,
                       ISNULL(dd.DESCR_DOCUMENTO, '') AS DESCR_DOCUMENTO,
                       ISNULL(ed.NOTE, '') AS NOTE,
                       ed.ID_REVISIONE
                FROM EVA_DOCUMENTI ed
                  LEFT JOIN DOC_DOCUMENTI dd ON dd.ID_DOCUMENTO = ed.ID_DOCUMENTO
                WHERE ed.ID_EVENTO = @id
                ORDER BY ed.ID_DOCUMENTO
        """;

    /// <summary>
    /// Source of connections; every method calls Create on it and disposes the connection itself.
    /// </summary>
    private readonly IDbConnectionFactory _db;

    // ---------- Lookups ----------

    internal const string AmbitiForClasse = """

                SELECT EAE.ID_AMBITO AS ID, RTRIM(EAE.DESCR_AMBITO) AS DESCR
                FROM EVA_CLASSI_EVENTO EC
                  INNER JOIN EVA_AMBITO_CLASSI EAC ON EAC.ID_CLASSE = EC.ID_CLASSE
                  INNER JOIN EVA_AMBITI_EVENTO EAE ON EAE.ID_AMBITO = EAC.ID_AMBITO
                WHERE EC.ID_CLASSE = @idClasse AND EAC.ASSIGNED = 'Y' AND EAE.ATTIVO = 'Y'
                  AND (@tutti = 1 OR EXISTS (SELECT 1 FROM EVA_RUOLI_AMBITO ERA
                       WHERE ERA.ID_AMBITO = EAE.ID_AMBITO AND ERA.ID_UTENTE = @idUtente AND ERA.VISUALIZZA = 'Y'))
                ORDER BY EAE.SEQUENZA, EAE.DESCR_AMBITO
        """;

    /// <summary>
    /// Active typologies of one class, ordered by SEQUENZA and then description, projected as ID
    /// and DESCR like the other lookups.
    /// </summary>
    internal const string TipologieForClasse = """

                SELECT ID_TIPOLOGIA AS ID, RTRIM(DESCR_TIPOLOGIA) AS DESCR
                FROM EVA_TIPOLOGIE_EVENTO WHERE ID_CLASSE = @idClasse AND ATTIVA = 'Y'
                ORDER BY SEQUENZA, DESCR_TIPOLOGIA
        """;

    /// <summary>
    /// Active users as ID and DESCR, the two aliases every lookup query here shares and that
    /// QueryLookup passes to LookupItem.FromRow.
    /// </summary>
    private const string UtentiAttivi = """

                SELECT ID_UTENTE AS ID, RTRIM(DESCR_UTENTE) AS DESCR
                FROM NGT_UTENTI WHERE ATTIVO = 'Y' ORDER BY DESCR_UTENTE
        """;

    /// <summary>
    /// Active employees from the users-employees view, in the ID and DESCR lookup shape; used by
    /// both FindLookups and FindDisposizioniLookups.
    /// </summary>
    private const string DipendentiAttivi = """

                SELECT ID_DIPENDENTE AS ID, RTRIM(DESCR_DIPENDENTE) AS DESCR
                FROM V_UTENTI_DIPENDENTI WHERE ATTIVO = 'Y' ORDER BY DESCR_DIPENDENTE
        """;

    /// <summary>
    /// Active cost types with their flags, unit cost and unit. A NULL GEST_ORE or ARTICOLO becomes
    /// 'N', a NULL unit cost 0 and a NULL unit an empty string, so CostoTipoItem.FromRow always
    /// receives a value.
    /// </summary>
    private const string TipiCostoAttivi = """

                SELECT ID_TIPO_COSTO AS ID, RTRIM(DESCR_TIPO_COSTO) AS DESCR,
                       RTRIM(ISNULL(GEST_ORE, 'N')) AS GEST_ORE, RTRIM(ISNULL(ARTICOLO, 'N')) AS ARTICOLO,
                       ISNULL(COSTO_UNITARIO, 0) AS COSTO_UNITARIO, RTRIM(ISNULL(COD_UM, '')) AS COD_UM
                FROM EVA_TIPI_COSTO WHERE ATTIVO = 'Y' ORDER BY SEQUENZA, DESCR_TIPO_COSTO
        """;

    private const string TipiAttivitaLista = """

                SELECT ID_TIPO_ATTIVITA AS ID, RTRIM(DESCR_TIPO_ATTIVITA) AS DESCR
                FROM EVA_TIPI_ATTIVITA
                WHERE ID_ORIGINE = 1
                  AND ID_CLASSE = (SELECT ID_CLASSE FROM EVA_TESTATA_EVENTO WHERE ID_EVENTO = @idEvento)
                ORDER BY SEQUENZA, DESCR_TIPO_ATTIVITA
        """;

    /// <summary>
    /// Active functions that have at least one person linked in MSQ_PERS_FUNZIONI, so a function
    /// with no members is not offered as a disposizione executor.
    /// </summary>
    private const string FunzioniPerDisposizioni = """

                SELECT MF.ID_FUNZIONE AS ID, RTRIM(MF.DESCR_FUNZIONE) AS DESCR
                FROM MSQ_FUNZIONI MF
                WHERE MF.ATTIVA = 'Y'
                  AND EXISTS (SELECT 1 FROM MSQ_PERS_FUNZIONI WHERE ID_FUNZIONE = MF.ID_FUNZIONE)
                ORDER BY MF.DESCR_FUNZIONE
        """;

    /// <summary>
    /// Active employees with their email from PER_ANAGRAFICA. The LEFT JOIN keeps employees with no
    /// anagrafica row; their Email is an empty string, not NULL. The aliases Id, Descr and Email
    /// are the names QueryNotificaSearch reads.
    /// </summary>
    private const string NotificaDipendentiSearch = """

                SELECT vud.ID_DIPENDENTE AS Id, RTRIM(vud.DESCR_DIPENDENTE) AS Descr, RTRIM(ISNULL(pa.E_MAIL, '')) AS Email
                FROM V_UTENTI_DIPENDENTI vud
                LEFT JOIN PER_ANAGRAFICA pa ON pa.ID_DIPENDENTE = vud.ID_DIPENDENTE
                WHERE vud.ATTIVO = 'Y'
                ORDER BY vud.DESCR_DIPENDENTE
        """;

    /// <summary>
    /// Contacts that have a non-empty email. Descr joins company name, surname and name with single
    /// spaces and the outer trim removes the spaces left at either end when the company or the name
    /// is missing; a missing surname leaves a double space inside. Contacts without a company stay
    /// in the list through the LEFT JOIN and sort on a NULL company name.
    /// </summary>
    private const string NotificaContattiSearch = """

                SELECT c.ID_CONTATTO AS Id,
                       LTRIM(RTRIM(ISNULL(RTRIM(a.RAGIONE_SOCIALE), '') + ' ' + ISNULL(RTRIM(c.COGNOME), '') + ' ' + ISNULL(RTRIM(c.NOME), ''))) AS Descr,
                       RTRIM(ISNULL(c.E_MAIL, '')) AS Email
                FROM GCF_CONTATTI c
                LEFT JOIN GCF_ANAGRAFICA a ON a.ID_CONTO = c.ID_CONTO
                WHERE ISNULL(c.E_MAIL, '') <> ''
                ORDER BY a.RAGIONE_SOCIALE, c.COGNOME, c.NOME
        """;

    /// <summary>
    /// Row-visibility predicate on alias E from EventoVisibility. The list methods append it after
    /// AND, so it has to be a complete boolean expression over that alias; their parameter objects
    /// carry idUtente, idDip and tutti next to the filter values.
    /// </summary>
    private static string VisibilityWhere() => EventoVisibility.Where("E");

    /// <summary>
    /// Employee id linked to the user, or 0 when the view has no row for that user or the column is
    /// NULL, since ExecuteScalar&lt;int?&gt; gives null in both cases and GetValueOrDefault turns
    /// it into 0. It runs on the caller's connection.
    /// </summary>
    private static int ResolveDip(IDbConnection conn, int idUtente) =>
        conn.ExecuteScalar<int?>(
            "SELECT ID_DIPENDENTE FROM V_UTENTI_DIPENDENTI WHERE ID_UTENTE = @idUtente", new { idUtente })
            .GetValueOrDefault();

    private static string IsResponsabileSql(string e) => "CASE WHEN " + e + ".ID_UTENTE_RESP = @userId THEN 1 ELSE 0 END";

    private static string RuoloChiusuraSql(string e) => $"""
        CASE WHEN EXISTS (SELECT 1 FROM EVA_RUOLI_EVENTO r
                      WHERE r.ID_CLASSE = {e}.ID_CLASSE AND r.ID_UTENTE = @userId
                        AND RTRIM(ISNULL(r.CHIUSURA, 'N')) = 'Y') THEN 1 ELSE 0 END
        """;

    /// <summary>
    /// Stores the factory only; no connection is opened until a method runs.
    /// </summary>
    public EventiRepository(IDbConnectionFactory db) => _db = db;

    /// <summary>
    /// Dapper's untyped rows implement IDictionary&lt;string, object&gt;; the cast exposes that
    /// interface and AsDict turns it into the dictionary that FromRow and Cols take. A row of any
    /// other type throws InvalidCastException here.
    /// </summary>
    private static IDictionary<string, object?> Dict(object r) => ((IDictionary<string, object?>)r).AsDict();

    /// <summary>The event class definition.</summary>
    public ClasseEvento? FindClasse(int idClasse)
    {
        using IDbConnection conn = _db.Create();
        // Only the first row is used; with no matching class the row is null and the method
        // returns null without calling FromRow.
        object? row = conn.Query(ClasseById, new { idClasse }).FirstOrDefault();
        return row is null ? null : ClasseEvento.FromRow(Dict(row));
    }

    /// <summary>Whether the class publishes the Disposizioni tab (EVA_CLASSI_EVENTO.SHOW_DISPOSIZIONI = 'Y').</summary>
    public bool ClasseShowsDisposizioni(int idClasse)
    {
        using IDbConnection conn = _db.Create();
        // ExecuteScalar returns null both when the class does not exist and when the column is
        // NULL.
        string? v = conn.ExecuteScalar<string?>(
            "SELECT SHOW_DISPOSIZIONI FROM EVA_CLASSI_EVENTO WHERE ID_CLASSE = @idClasse", new { idClasse });
        // Null becomes empty, then trimming and a case-insensitive compare make 'Y', 'y' and 'Y '
        // all count as yes; any other value, and a missing class, gives false.
        return (v ?? "").Trim().Equals("Y", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>The class's activity types (ID_ORIGINE=1).</summary>
    public List<LookupItem> TipiAttivitaByClasse(int idClasse) => QueryLookup("""

                    SELECT ID_TIPO_ATTIVITA AS ID, RTRIM(DESCR_TIPO_ATTIVITA) AS DESCR
                    FROM EVA_TIPI_ATTIVITA
                    WHERE ID_ORIGINE = 1 AND ID_CLASSE = @idClasse
                    ORDER BY SEQUENZA, DESCR_TIPO_ATTIVITA
        """, new { idClasse });

    /// <summary>
    /// Class of an event; null when the event does not exist or its ID_CLASSE is NULL.
    /// </summary>
    public int? FindClasseId(int idEvento)
    {
        using IDbConnection conn = _db.Create();
        // The scalar comes from the first column of the first row, and no row maps to null through
        // int?.
        return conn.ExecuteScalar<int?>(
            "SELECT ID_CLASSE FROM EVA_TESTATA_EVENTO WHERE ID_EVENTO = @idEvento", new { idEvento });
    }

    /// <summary>
    /// Date of an event; null when the event does not exist or DATA_EVENTO is NULL.
    /// </summary>
    public DateTime? FindEventDate(int idEvento)
    {
        using IDbConnection conn = _db.Create();
        // DateTime? lets both the missing row and the NULL column arrive as null without an
        // exception.
        return conn.ExecuteScalar<DateTime?>(
            "SELECT DATA_EVENTO FROM EVA_TESTATA_EVENTO WHERE ID_EVENTO = @idEvento", new { idEvento });
    }

    /// <summary>
    /// Events of one class visible to the user, newest id first. State 9, labelled Chiuso in the
    /// projection, is left out unless includeClosed is true.
    /// </summary>
    public List<EventoSummary> FindEventiByClasse(int idClasse, int idUtente, bool isAdmin, bool includeClosed = false)
    {
        using IDbConnection conn = _db.Create();
        // Dapper opens and closes a closed connection around each command; opening it here keeps
        // one open connection for both ResolveDip and the list query.
        conn.Open();
        // The base projection ends right after its OUTER APPLY alias with no WHERE, so the leading
        // space before WHERE is needed for valid SQL; the visibility clause is joined with AND and
        // the ORDER BY comes last.
        string sql = EventoSelectBase
            + " WHERE E.ID_CLASSE = @idClasse AND (@includeClosed = 1 OR E.ID_STATO_EVENTO <> 9) AND "
            + VisibilityWhere() + " ORDER BY E.ID_EVENTO DESC";
        // Booleans go in as 1 or 0 because the SQL tests @includeClosed = 1 and @tutti = 1.
        // ResolveDip runs while the parameter object is built, before the list query executes.
        return conn.Query(sql, new
            {
                idClasse,
                idUtente,
                idDip = ResolveDip(conn, idUtente),
                tutti = isAdmin ? 1 : 0,
                includeClosed = includeClosed ? 1 : 0,
            })
            .Cast<object>().Select(r => EventoSummary.FromRow(Dict(r))).ToList();
    }

    /// <summary>
    /// Same as FindEventiByClasse across all classes, ordered by class description and then newest
    /// id first, so events come grouped by class.
    /// </summary>
    public List<EventoSummary> FindAllEventi(int idUtente, bool isAdmin, bool includeClosed = false)
    {
        using IDbConnection conn = _db.Create();
        // Kept open for the same reason as in FindEventiByClasse: ResolveDip and the list query
        // share the connection.
        conn.Open();
        // The only filter besides visibility is the closed state, so with includeClosed true every
        // visible event is returned.
        string sql = EventoSelectBase
            + " WHERE (@includeClosed = 1 OR E.ID_STATO_EVENTO <> 9) AND "
            + VisibilityWhere() + " ORDER BY ECE.DESCR_CLASSE, E.ID_EVENTO DESC";
        // No idClasse here; the parameter object carries only what the appended clauses reference.
        return conn.Query(sql, new
            {
                idUtente,
                idDip = ResolveDip(conn, idUtente),
                tutti = isAdmin ? 1 : 0,
                includeClosed = includeClosed ? 1 : 0,
            })
            .Cast<object>().Select(r => EventoSummary.FromRow(Dict(r))).ToList();
    }

    // ---------- Istanze Modello ----------

    public List<EventoSummary> FindIstanzeByTemplate(int idTemplate, int idUtente, bool isAdmin)
    {
        using IDbConnection conn = _db.Create();
        // Opened before ResolveDip so both commands reuse one open connection.
        conn.Open();
        // Closed events (state 9) are always excluded here, with no flag to include them, and the
        // newest event date comes first.
        string sql = EventoSelectBase
            + " WHERE E.ID_TEMPLATE_EVENTO = @idTemplate AND E.ID_STATO_EVENTO <> 9 AND "
            + VisibilityWhere() + " ORDER BY E.DATA_EVENTO DESC";
        // Visibility parameters are the same as in the other list methods, with idTemplate as the
        // filter value.
        return conn.Query(sql, new
            {
                idTemplate,
                idUtente,
                idDip = ResolveDip(conn, idUtente),
                tutti = isAdmin ? 1 : 0,
            })
            .Cast<object>().Select(r => EventoSummary.FromRow(Dict(r))).ToList();
    }

    /// <summary>
    /// Full detail of one event, or null when it does not exist. userId only feeds the closing-role
    /// test; with the default 0 that test runs for user 0.
    /// </summary>
    public EventoDetail? FindEvento(int id, int userId = 0)
    {
        using IDbConnection conn = _db.Create();
        // The detail query reads @id for the event and @userId inside its embedded closing-role
        // expression, so both must be bound.
        object? row = conn.Query(EventoDetailById, new { id, userId }).FirstOrDefault();
        // Null stops here before the row is mapped.
        if (row is null)
        {
            return null;
        }
        // The same dictionary feeds the mapping, the snapshot hash and the closing-role flag.
        IDictionary<string, object?> d = Dict(row);
        // The with-expression adds two values FromRow does not set: a hash of the editable fields
        // exactly as this row holds them, and the closing-role flag, which is true only when
        // RUOLO_CHIUSURA equals 1.
        return EventoDetail.FromRow(d) with
        {
            SnapshotHash = EventoSnapshot.Hash(EventiWriteRepository.EditableSnapshotOf(d)),
            RuoloChiusura = Cols.IntOr(d, "RUOLO_CHIUSURA", 0) == 1,
        };
    }

    /// <summary>
    /// Public info of an event with three outcomes: the event does not exist, it exists without a
    /// public-info row, or it exists with one.
    /// </summary>
    public EventoPublicInfoLookup FindPublicInfo(int idEvento)
    {
        // Starting from EVA_TESTATA_EVENTO with LEFT JOINs keeps a row for an existing event even
        // when it has no public info; HAS_INFO then tells the two cases apart.
        const string Sql = """

                    SELECT CASE WHEN PI.ID_EVENTO IS NULL THEN 0 ELSE 1 END AS HAS_INFO,
                           PI.GUID AS GUID, PI.ID_EVA_PUBLIC_STATUS AS STATUS_ID, PI.NOTES AS NOTES,
                           EPS.STATUS_DESCRIPTION AS STATUS_DESCR, E.ID_TEMPLATE_EVENTO AS MODELLO_ID,
                           E.ID_CLASSE AS ID_CLASSE, E.ID_UTENTE_RESP AS ID_UTENTE_RESP
                    FROM EVA_TESTATA_EVENTO E
                      LEFT JOIN EVA_PUBLIC_INFO PI ON PI.ID_EVENTO = E.ID_EVENTO
                      LEFT JOIN EVA_PUBLIC_STATUSES EPS ON EPS.ID_EVA_PUBLIC_STATUS = PI.ID_EVA_PUBLIC_STATUS
                    WHERE E.ID_EVENTO = @idEvento
        """;
        using IDbConnection conn = _db.Create();
        // No row means the event id itself is unknown.
        object? row = conn.Query(Sql, new { idEvento }).FirstOrDefault();
        if (row is null)
        {
            // First value false: the event was not found.
            return new EventoPublicInfoLookup(false, null);
        }
        IDictionary<string, object?> d = Dict(row);
        // The event exists but has no public-info row, so the row part stays null.
        if (Cols.IntOr(d, "HAS_INFO", 0) == 0)
        {
            return new EventoPublicInfoLookup(true, null);
        }
        // Status id is read as nullable, while modello, class and responsible fall back to 0 when
        // NULL.
        return new EventoPublicInfoLookup(true, new EventoPublicInfoRow(
            Cols.Str(d, "GUID"), Cols.Integer(d, "STATUS_ID"), Cols.Str(d, "STATUS_DESCR"), Cols.Str(d, "NOTES"),
            Cols.IntOr(d, "MODELLO_ID", 0), Cols.IntOr(d, "ID_CLASSE", 0), Cols.IntOr(d, "ID_UTENTE_RESP", 0)));
    }

    /// <summary>
    /// Public statuses assigned to one class, ordered by SEQUENZA and then description, as lookup
    /// items.
    /// </summary>
    public List<LookupItem> FindPublicStatusesForClass(int idClasse)
    {
        const string Sql = """

                    SELECT EPS.ID_EVA_PUBLIC_STATUS AS ID, EPS.STATUS_DESCRIPTION AS DESCR
                    FROM EVA_PUBLIC_STATUSES EPS
                      JOIN EVA_PUBLIC_STATUS_CLASSES EPSC ON EPSC.ID_EVA_PUBLIC_STATUS = EPS.ID_EVA_PUBLIC_STATUS
                    WHERE EPSC.ID_CLASSE = @idClasse AND EPSC.ASSIGNED = 'Y'
                    ORDER BY EPS.SEQUENZA, EPS.STATUS_DESCRIPTION
        """;
        using IDbConnection conn = _db.Create();
        // Rows are mapped through LookupItem.FromRow like the other lookups.
        return conn.Query(Sql, new { idClasse }).Cast<object>().Select(r => LookupItem.FromRow(Dict(r))).ToList();
    }

    /// <summary>The event's workflow graph: template nodes and edges plus the steps still open on the event.</summary>
    public WorkflowGraph? FindWorkflow(int id)
    {
        using IDbConnection conn = _db.Create();
        // Event number, title and template for the graph's heading; no row means the event does
        // not exist.
        object? head = conn.Query(EventoTemplateRef, new { id }).FirstOrDefault();
        if (head is null)
        {
            // An unknown event gives no graph at all, not an empty one.
            return null;
        }
        IDictionary<string, object?> h = Dict(head);
        string? nro = Cols.Str(h, "NRO_EVENTO");
        string? titolo = Cols.Str(h, "DESCR_TITOLO");
        // Label is the number alone when the title is blank, otherwise number, dash and title; for
        // number A1 and title T the label is "A1 — T". With both missing it is null.
        string? label = string.IsNullOrWhiteSpace(titolo) ? nro : $"{nro} — {titolo}";
        int? tpl = Cols.Integer(h, "ID_TEMPLATE_EVENTO");
        // An event without a template, or with a template id of 0 or below, gets an empty graph
        // that still carries its label, and the node, edge and open-step queries are skipped.
        if (tpl is null or <= 0)
        {
            return new WorkflowGraph(label, new List<WkfNode>(), new List<WkfEdge>(), new List<string>(), new List<string>());
        }
        // Nodes need both @tpl for the template's steps and @id to find the latest responsible on
        // the event's own activities.
        List<WkfNode> nodes = conn.Query(WorkflowNodesByTemplate, new { tpl, id })
            .Cast<object>().Select(r => WkfNode.FromRow(Dict(r))).ToList();
        // Edges depend only on the template, so @id is not bound here.
        List<WkfEdge> edges = conn.Query(WorkflowEdgesByTemplate, new { tpl })
            .Cast<object>().Select(r => WkfEdge.FromRow(Dict(r))).ToList();
        // Step ids are collected as strings; openMultiple is a subset of openSteps holding only
        // the steps flagged MULTIPLE.
        var openSteps = new List<string>();
        var openMultiple = new List<string>();
        foreach (object r in conn.Query(OpenStepsByEvent, new { id }))
        {
            IDictionary<string, object?> d = Dict(r);
            // ID_STEP is never NULL in these rows because the query filters it, so the 0 fallback
            // does not apply in practice; the number becomes its string form, for example 42
            // becomes "42".
            string step = Cols.IntOr(d, "ID_STEP", 0).ToString();
            openSteps.Add(step);
            // Only steps whose MULTIPLE reads as 'Y' also go into the second list.
            if (Cols.IsY(d, "MULTIPLE"))
            {
                openMultiple.Add(step);
            }
        }
        // Label, nodes, edges and both step lists are assembled into one graph from the same
        // connection.
        return new WorkflowGraph(label, nodes, edges, openSteps, openMultiple);
    }

    /// <summary>
    /// Disposizioni of an event ordered by row number, each with a version token. The token columns
    /// come from AttivitaTokenSelect in the SELECT and are read back by AttivitaTokenOfSelect, so
    /// the two must stay in step.
    /// </summary>
    public List<EventoDisposizione> FindDisposizioni(int id)
    {
        using IDbConnection conn = _db.Create();
        // FromRow maps the visible fields and the with-expression adds Version from the same
        // dictionary.
        return conn.Query(DisposizioniByEvent, new { id })
            .Cast<object>().Select(r => Dict(r))
            .Select(d => EventoDisposizione.FromRow(d) with { Version = DisposizioniVersions.AttivitaTokenOfSelect(d) })
            .ToList();
    }

    /// <summary>
    /// Cost rows of an event ordered by id, each stamped with a version computed from the raw row
    /// before mapping.
    /// </summary>
    public List<EventoCostoRiga> FindCosti(int id)
    {
        using IDbConnection conn = _db.Create();
        return conn.Query(CostiByEvent, new { id })
            .Cast<object>().Select(r =>
            {
                // The dictionary is built once and used for both the mapping and the version.
                IDictionary<string, object?> d = Dict(r);
                // Version is computed over CostiWriteRepository.VersionColumns, so a column added
                // to that list must also be selected by CostiByEvent under the same name.
                return EventoCostoRiga.FromRow(d) with { Version = RowVersion.Of(d, CostiWriteRepository.VersionColumns) };
            })
            .ToList();
    }

    /// <summary>
    /// Documents linked to an event ordered by document id; code, description and note come back as
    /// empty strings when NULL.
    /// </summary>
    public List<EventoDocumento> FindDocumenti(int id)
    {
        using IDbConnection conn = _db.Create();
        // A document id without a DOC_DOCUMENTI row still appears through the LEFT JOIN, with
        // empty code and description.
        return conn.Query(DocumentiByEvent, new { id }).Cast<object>().Select(r => EventoDocumento.FromRow(Dict(r))).ToList();
    }

    /// <summary>
    /// Runs any query that projects ID and DESCR and maps each row to a LookupItem; args may be an
    /// empty anonymous object when the SQL has no parameters.
    /// </summary>
    private List<LookupItem> QueryLookup(string sql, object args)
    {
        using IDbConnection conn = _db.Create();
        // Each call opens and disposes its own connection, so a method that composes several
        // lookups runs them one after another on separate connections.
        return conn.Query(sql, args).Cast<object>().Select(r => LookupItem.FromRow(Dict(r))).ToList();
    }

    /// <summary>
    /// Active typologies of a class with their fixed cost and default responsible user, the richer
    /// shape ModelloTipologiaItem reads instead of the plain lookup.
    /// </summary>
    private List<ModelloTipologiaItem> QueryTipologie(int idClasse)
    {
        const string Sql = """

                SELECT T.ID_TIPOLOGIA AS ID, RTRIM(T.DESCR_TIPOLOGIA) AS DESCR,
                       T.COSTO_FISSO, T.ID_RESPONSABILE, RTRIM(U.DESCR_UTENTE) AS DESCR_RESPONSABILE
                FROM EVA_TIPOLOGIE_EVENTO T
                LEFT JOIN NGT_UTENTI U ON U.ID_UTENTE = T.ID_RESPONSABILE
                WHERE T.ID_CLASSE = @idClasse AND T.ATTIVA = 'Y'
                ORDER BY T.SEQUENZA, T.DESCR_TIPOLOGIA
        """;
        using IDbConnection conn = _db.Create();
        // The responsible user's name is NULL when the typology has none or the user row is
        // missing, because of the LEFT JOIN.
        return conn.Query(Sql, new { idClasse }).Cast<object>().Select(r => ModelloTipologiaItem.FromRow(Dict(r))).ToList();
    }

    /// <summary>
    /// Runs a cost-type query with no parameters and maps each row through CostoTipoItem.FromRow.
    /// </summary>
    private List<CostoTipoItem> QueryCostoTipi(string sql)
    {
        using IDbConnection conn = _db.Create();
        // Only TipiCostoAttivi is passed here, so every row carries GEST_ORE, ARTICOLO,
        // COSTO_UNITARIO and COD_UM.
        return conn.Query(sql).Cast<object>().Select(r => CostoTipoItem.FromRow(Dict(r))).ToList();
    }

    public EventoLookups FindLookups(int idClasse, int idUtente, bool tutti) => new(
        QueryLookup(AmbitiForClasse, new { idClasse, idUtente, tutti = tutti ? 1 : 0 }),
        QueryTipologie(idClasse),
        QueryLookup(UtentiAttivi, new { }),
        QueryLookup(DipendentiAttivi, new { }),
        QueryCostoTipi(TipiCostoAttivi));

    /// <summary>
    /// Maps every cost type, active or not, to whether its ARTICOLO flag is 'Y'.
    /// </summary>
    public Dictionary<int, bool> FindTipoCostoArticoloFlags()
    {
        using IDbConnection conn = _db.Create();
        // NULL ARTICOLO is read as 'N' in SQL before the flag is tested.
        return conn.Query("SELECT ID_TIPO_COSTO, RTRIM(ISNULL(ARTICOLO,'N')) AS ARTICOLO FROM EVA_TIPI_COSTO")
            .Cast<object>().Select(r => Dict(r))
            .ToDictionary(d => Cols.Integer(d, "ID_TIPO_COSTO").GetValueOrDefault(), d => Cols.IsY(d, "ARTICOLO"));
    }

    /// <summary>
    /// Lookups of the disposizioni editor: activity types of the event's class, active employees
    /// and functions that have members, each from its own query.
    /// </summary>
    public DisposizioniLookups FindDisposizioniLookups(int idEvento) => new(
        QueryLookup(TipiAttivitaLista, new { idEvento }),
        QueryLookup(DipendentiAttivi, new { }),
        QueryLookup(FunzioniPerDisposizioni, new { }));

    /// <summary>
    /// Notification recipients among employees; see NotificaDipendentiSearch for which rows are
    /// included.
    /// </summary>
    public List<NotificaSearchItem> FindNotificaDipendenti() => QueryNotificaSearch(NotificaDipendentiSearch);

    /// <summary>
    /// Notification recipients among contacts; only contacts with an email are returned.
    /// </summary>
    public List<NotificaSearchItem> FindNotificaContatti() => QueryNotificaSearch(NotificaContattiSearch);

    /// <summary>
    /// Shared mapper for the two notification searches; both queries project Id, Descr and Email
    /// under those exact names.
    /// </summary>
    private List<NotificaSearchItem> QueryNotificaSearch(string sql)
    {
        using IDbConnection conn = _db.Create();
        // No parameters are bound because both searches return their whole filtered list.
        return conn.Query(sql)
            .Cast<object>().Select(r =>
            {
                IDictionary<string, object?> d = Dict(r);
                // A NULL id maps to 0, while description and email pass through as read.
                return new NotificaSearchItem(Cols.Integer(d, "Id").GetValueOrDefault(), Cols.Str(d, "Descr"), Cols.Str(d, "Email"));
            })
            .ToList();
    }

    // ---------- Checklist ----------

    public ChecklistView FindDomande(int idEvento, int idAttivita)
    {
        using IDbConnection conn = _db.Create();
        // Questions of the activity ordered by row number, each with a version token built from
        // the columns DomandaTokenSelect adds and read back by DomandaTokenOfSelect.
        List<ChecklistDomanda> domande = conn.Query(DomandeByAttivita, new { idAttivita })
            .Cast<object>().Select(r => Dict(r))
            .Select(d => ChecklistDomanda.FromRow(d) with { Version = DisposizioniVersions.DomandaTokenOfSelect(d) })
            .ToList();
        // Result types offered for the answers: those active for the event's class plus any type
        // already used by a question of this activity, so a type that has since been deactivated
        // for the class still appears where it is already in use.
        List<ResultTypeOption> esiti = conn.Query(ResultTypesByEvent, new { idEvento, idAttivita })
            .Cast<object>().Select(r => ResultTypeOption.FromRow(Dict(r))).ToList();
        // Questions and result types go back together as one view.
        return new ChecklistView(domande, esiti);
    }

    public List<PendingChildEvento> PendingChildEventi(int idEvento, int? idAttivita = null)
    {
        using IDbConnection conn = _db.Create();
        // The typed Query maps the aliases DomandaId, ModelloId, DomandaDescr and EsitoDescr onto
        // PendingChildEvento by name.
        return conn.Query<PendingChildEvento>(PendingChildEventiSql, new { idEvento, idAttivita }).ToList();
    }

    // ---------- Firma / chiusura ----------

    public FirmaWorkflowOptions? FindFirmaWorkflowOptions(int idEvento, int idAttivita)
    {
        // The activity must belong to the given event, sit on a workflow step, and the event must
        // have a template; otherwise there is no row.
        const string HeadSql = """

                    SELECT A.ID_STEP, E.ID_TEMPLATE_EVENTO, E.ID_CLASSE
                    FROM EVA_ATTIVITA A JOIN EVA_TESTATA_EVENTO E ON E.ID_EVENTO = A.ID_EVENTO
                    WHERE A.ID_ATTIVITA = @idAttivita AND A.ID_EVENTO = @idEvento
                      AND A.ID_STEP IS NOT NULL AND E.ID_TEMPLATE_EVENTO IS NOT NULL
        """;
        // Results leaving the activity's step in the template, with each flow's stop flag and
        // gravity and whether the step it leads to is multiple. ID_EVENTO IS NULL keeps only the
        // template's own flows.
        const string EsitiSql = """

                    SELECT WR.ID_RESULT AS Id, RTRIM(ISNULL(WR.RESULT_DESCRIPTION,'')) AS Descr,
                           RTRIM(ISNULL(WF.IS_STOP,'N')) AS IsStop, WF.ID_GRAVITA AS FlowGravita,
                           RTRIM(ISNULL(NS.MULTIPLE,'N')) AS NextMultiple
                    FROM WKF_FLOW WF
                    JOIN WKF_RESULTS WR ON WR.ID_RESULT = WF.ID_RESULT
                    LEFT JOIN WKF_STEPS NS ON NS.ID_STEP = WF.ID_NEXT_STEP AND NS.ID_TEMPLATE_EVENTO = WF.ID_TEMPLATE_EVENTO
                    WHERE WF.ID_TEMPLATE_EVENTO = @idTemplate AND WF.ID_STEP = @step AND WF.ID_EVENTO IS NULL
                    ORDER BY WR.RESULT_DESCRIPTION
        """;
        // Gravities active for the class, ordered by SEQUENZA and then description.
        const string GravitaSql = """

                    SELECT EGE.ID_GRAVITA AS Id, RTRIM(ISNULL(EGE.DESCR_GRAVITA,'')) AS Descr
                    FROM EVA_GRAVITA_EVENTO EGE
                    JOIN EVA_GRAVITA_CLASSI EGC ON EGC.ID_GRAVITA = EGE.ID_GRAVITA AND EGC.ID_CLASSE = @idClasse
                         AND RTRIM(ISNULL(EGC.ATTIVO,'N')) = 'Y'
                    ORDER BY EGE.SEQUENZA, EGE.DESCR_GRAVITA
        """;
        using IDbConnection conn = _db.Create();
        // QueryFirstOrDefault takes the first row or null.
        object? row = conn.QueryFirstOrDefault(HeadSql, new { idAttivita, idEvento });
        if (row is null)
        {
            // No step or no template means there are no workflow options to offer.
            return null;
        }
        IDictionary<string, object?> head = Dict(row);
        // Step, template and class all come from the head row and are non-null in practice because
        // of its filters.
        int step = Cols.IntOr(head, "ID_STEP", 0);
        int idTemplate = Cols.IntOr(head, "ID_TEMPLATE_EVENTO", 0);
        int idClasse = Cols.IntOr(head, "ID_CLASSE", 0);
        List<FirmaWorkflowEsito> esiti = conn.Query(EsitiSql, new { idTemplate, step })
            .Cast<object>().Select(r => Dict(r))
            .Select(d =>
            {
                // Only an exact 'Y' counts as a stop; a NULL already arrives as 'N' from the SQL.
                bool isStop = (Cols.Str(d, "IsStop") ?? "N") == "Y";
                int flowGravita = Cols.IntOr(d, "FlowGravita", 0);
                // The fourth flag is true only for a stop flow whose FlowGravita is NULL, 0 or
                // negative; IsStop 'Y' with FlowGravita 3 gives false, and a flow that does not
                // stop always gives false.
                return new FirmaWorkflowEsito(Cols.IntOr(d, "Id", 0), Cols.Str(d, "Descr"), isStop,
                    isStop && !(flowGravita > 0), (Cols.Str(d, "NextMultiple") ?? "N") == "Y");
            })
            .ToList();
        // Gravities for the class, mapped by hand into EventoGravita with id and description.
        List<EventoGravita> gravita = conn.Query(GravitaSql, new { idClasse })
            .Cast<object>().Select(r => Dict(r))
            .Select(d => new EventoGravita(Cols.IntOr(d, "Id", 0), Cols.Str(d, "Descr")))
            .ToList();
        // Results and gravities return together for the signing dialog.
        return new FirmaWorkflowOptions(esiti, gravita);
    }

    /// <summary>Realigns the event's PREVIEW_ON_CALENDAR with its template's references (<see cref="ModelloPreviewSync"/>).</summary>
    public int ResyncAnteprima(int idEvento)
    {
        using IDbConnection conn = _db.Create();
        // The connection is handed to ModelloPreviewSync unopened, and its return value is passed
        // back unchanged.
        return ModelloPreviewSync.ApplyToEvento(conn, idEvento);
    }

    /// <summary>(is responsible, has the class's closing role) for the user on the event; null when it does not exist.</summary>
    public (bool, bool)? FindCloseGrant(int idEvento, int userId)
    {
        // Interpolation inlines both SQL builders with alias e; the command binds @idEvento and
        // @userId.
        string sql = $"""

                    SELECT {IsResponsabileSql("e")} AS IsResp, {RuoloChiusuraSql("e")} AS Ruolo
                    FROM EVA_TESTATA_EVENTO e
                    WHERE e.ID_EVENTO = @idEvento
        """;
        using IDbConnection conn = _db.Create();
        // A missing event gives no row and so a null tuple.
        object? row = conn.QueryFirstOrDefault(sql, new { idEvento, userId });
        if (row is null)
        {
            // Null here means the event does not exist, which differs from a tuple of two false
            // values.
            return null;
        }
        IDictionary<string, object?> d = Dict(row);
        // Each flag is true only when its column equals 1.
        return (Cols.IntOr(d, "IsResp", 0) == 1, Cols.IntOr(d, "Ruolo", 0) == 1);
    }

    /// <summary>
    /// Whether to offer closing the event after a simple signature, with its title and date. pers1
    /// goes to EventoCloseOffer.CanClose along with the responsible and role flags.
    /// </summary>
    public EventoFirmaSempliceResult FindCloseOffer(int idEvento, int userId, bool pers1)
    {
        // Tot counts every activity of the event and Chiuse those that have a closing user, so
        // ShouldOffer can compare the two along with the state.
        string sql = $"""

                    SELECT e.ID_STATO_EVENTO AS Stato, RTRIM(ISNULL(e.DESCR_TITOLO, '')) AS Titolo, e.DATA_EVENTO AS DataEvento,
                           {IsResponsabileSql("e")} AS IsResp,
                           (SELECT COUNT(*) FROM EVA_ATTIVITA a WHERE a.ID_EVENTO = e.ID_EVENTO) AS Tot,
                           (SELECT COUNT(*) FROM EVA_ATTIVITA a
                             WHERE a.ID_EVENTO = e.ID_EVENTO AND a.ID_UTENTE_CHIUSURA IS NOT NULL) AS Chiuse,
                           {RuoloChiusuraSql("e")} AS Ruolo
                    FROM EVA_TESTATA_EVENTO e
                    WHERE e.ID_EVENTO = @idEvento
        """;
        using IDbConnection conn = _db.Create();
        // One row gives state, title, date, both permission flags and the two counts.
        object? row = conn.QueryFirstOrDefault(sql, new { idEvento, userId });
        if (row is null)
        {
            // An unknown event yields no offer and null title and date.
            return new EventoFirmaSempliceResult(false, null, null);
        }
        IDictionary<string, object?> d = Dict(row);
        // Permission is decided first from pers1 and the two SQL flags.
        bool canClose = EventoCloseOffer.CanClose(pers1, Cols.IntOr(d, "IsResp", 0) == 1, Cols.IntOr(d, "Ruolo", 0) == 1);
        // Missing counts and state fall back to 0 before they reach ShouldOffer.
        bool offer = EventoCloseOffer.ShouldOffer(Cols.IntOr(d, "Tot", 0), Cols.IntOr(d, "Chiuse", 0), Cols.IntOr(d, "Stato", 0), canClose);
        return new EventoFirmaSempliceResult(offer, Cols.Str(d, "Titolo"), Cols.Dt(d, "DataEvento"));
    }

    /// <summary>
    /// Inputs of the close-event dialog: gravities of the class, the typology's default gravity and
    /// the validation result for the event's custom data.
    /// </summary>
    public ChiudiEventoOptions? FindChiudiEventoOptions(int idEvento, int userId, bool hasDatiP)
    {
        // GDef is 0 when the event has no typology or the typology sets no default gravity.
        const string HeadSql = """

                    SELECT e.ID_CLASSE AS IdClasse, ISNULL(t.ID_GRAVITA_DEFAULT,0) AS GDef
                    FROM EVA_TESTATA_EVENTO e LEFT JOIN EVA_TIPOLOGIE_EVENTO t ON t.ID_TIPOLOGIA = e.ID_TIPOLOGIA
                    WHERE e.ID_EVENTO = @idEvento
        """;
        const string GravitaSql = """

                    SELECT EGE.ID_GRAVITA AS Id, RTRIM(ISNULL(EGE.DESCR_GRAVITA,'')) AS Descr
                    FROM EVA_GRAVITA_EVENTO EGE
                    JOIN EVA_GRAVITA_CLASSI EGC ON EGC.ID_GRAVITA = EGE.ID_GRAVITA AND EGC.ID_CLASSE = @idClasse
                         AND RTRIM(ISNULL(EGC.ATTIVO,'N')) = 'Y'
                    ORDER BY EGE.SEQUENZA, EGE.DESCR_GRAVITA
        """;
        using IDbConnection conn = _db.Create();
        // No row means the event does not exist, and the method returns null.
        object? row = conn.QueryFirstOrDefault(HeadSql, new { idEvento });
        if (row is null)
        {
            return null;
        }
        IDictionary<string, object?> head = Dict(row);
        // The class id selects which gravities are offered.
        int idClasse = Cols.IntOr(head, "IdClasse", 0);
        List<EventoGravita> gravita = conn.Query(GravitaSql, new { idClasse })
            .Cast<object>().Select(r => Dict(r))
            .Select(d => new EventoGravita(Cols.IntOr(d, "Id", 0), Cols.Str(d, "Descr")))
            .ToList();
        // Custom-data sections are loaded for this user and the hasDatiP flag through a
        // CdataRepository built on the same factory.
        IReadOnlyList<CdataSection> sections = new CdataRepository(_db, new CdataModuleLabel(_db)).ForEvento(idEvento, userId, hasDatiP);
        // The validator receives this connection, the event id and the loaded sections; the
        // default gravity is read from the head row.
        return new ChiudiEventoOptions(gravita, Cols.IntOr(head, "GDef", 0), EventoClosureValidator.Validate(conn, idEvento, null, sections));
    }

    /// <summary>
    /// Email addresses the automatic notification of a disposizione reaches: the responsabile (or
    /// the members of the function), the personal references and the C/F references (the selected
    /// contact's address first), over the references as they will be after the staged changes.
    /// </summary>
    public NotificaDestinatariResult NotificaDestinatari(int idEvento, StagedReferences? staged, int? idResp, bool isFunction)
    {
        using IDbConnection conn = _db.Create();
        // References are projected as they would be after the staged changes; a null staged
        // argument is replaced by StagedReferences.None.
        var refs = NotificationDeliverabilityValidator.ProjectedReferences(conn, idEvento, staged ?? StagedReferences.None);
        // No responsible, or an id of 0 or below, gives an empty list without a query. Otherwise
        // isFunction picks between the emails of every member of the function and the email of the
        // single employee; empty emails are filtered out in SQL.
        List<string> resp = idResp is not > 0 ? new List<string>() : conn.Query<string>(isFunction
            ? "SELECT pa.E_MAIL FROM MSQ_PERS_FUNZIONI pf JOIN PER_ANAGRAFICA pa ON pa.ID_DIPENDENTE = pf.ID_DIPENDENTE WHERE pf.ID_FUNZIONE = @id AND ISNULL(pa.E_MAIL,'') <> ''"
            : "SELECT E_MAIL FROM PER_ANAGRAFICA WHERE ID_DIPENDENTE = @id AND ISNULL(E_MAIL,'') <> ''", new { id = idResp }).ToList();
        // Kord 7 references point at PER_ANAGRAFICA employees; their destination ids are
        // deduplicated before the lookup.
        var dip = refs.Where(r => r.Kord == 7).Select(r => r.DestinationId).Distinct().ToList();
        // With no ids no query is run; otherwise Dapper expands @dip into one parameter per id
        // inside IN.
        List<string> pers = dip.Count == 0 ? new List<string>() : conn.Query<string>(
            "SELECT E_MAIL FROM PER_ANAGRAFICA WHERE ID_DIPENDENTE IN @dip AND ISNULL(E_MAIL,'') <> ''", new { dip }).ToList();
        var clifor = new List<string>();
        // Kord 5 references are resolved one at a time, taking at most one address per reference.
        foreach (var r in refs.Where(r => r.Kord == 5))
        {
            // A reference with a contact id above 0 tries that contact's email first.
            string? mail = r.ContactId is > 0
                ? conn.ExecuteScalar<string?>("SELECT E_MAIL FROM GCF_CONTATTI WHERE ID_CONTATTO = @c AND ISNULL(E_MAIL,'') <> ''", new { c = r.ContactId })
                : null;
            // With no contact, or a contact with no email, the email of the account in
            // DestinationId is used instead.
            mail ??= conn.ExecuteScalar<string?>("SELECT E_MAIL FROM GCF_ANAGRAFICA WHERE ID_CONTO = @c AND ISNULL(E_MAIL,'') <> ''", new { c = r.DestinationId });
            // A reference with neither address adds nothing.
            if (mail is not null) clifor.Add(mail);
        }
        // Each list is deduplicated on its own with exact string comparison, so the same address
        // can appear in two lists or twice with different casing.
        return new NotificaDestinatariResult(resp.Distinct().ToList(), pers.Distinct().ToList(), clifor.Distinct().ToList());
    }

    /// <summary>
    /// Collects the deliverability messages for the given disposizioni, measured against the
    /// references after the staged changes.
    /// </summary>
    public List<string> DeliverabilityErrors(int idEvento, IEnumerable<DisposizioneToValidate> rows, StagedReferences staged)
    {
        using IDbConnection conn = _db.Create();
        // Opened explicitly so the validator's commands all reuse one open connection.
        conn.Open();
        var errors = new List<string>();
        // The validator appends to the list it receives; an empty list back means no message was
        // produced.
        NotificationDeliverabilityValidator.AppendForRows(conn, idEvento, rows, errors, null, staged);
        return errors;
    }

    /// <summary>The activities seeded by a multiple next step, dated from the flow's calculation type and delays.</summary>
    public List<FirmaMultipleSeed> FindFirmaMultipleSeeds(int idEvento, int idAttivita, int resultId)
    {
        // Same head filter as the signing options, plus the current activity's planned date used
        // as a base for the dates.
        const string HeadSql = """

                    SELECT A.ID_STEP, A.DATA_PREVISTA, E.ID_TEMPLATE_EVENTO
                    FROM EVA_ATTIVITA A JOIN EVA_TESTATA_EVENTO E ON E.ID_EVENTO = A.ID_EVENTO
                    WHERE A.ID_ATTIVITA = @idAttivita AND A.ID_EVENTO = @idEvento
                      AND A.ID_STEP IS NOT NULL AND E.ID_TEMPLATE_EVENTO IS NOT NULL
        """;
        // The single flow for the chosen result from this step, with its date rule, its delay and
        // whether the next step is multiple.
        const string FlowSql = """

                    SELECT WF.ID_NEXT_STEP, ISNULL(WF.DATE_CALCULATION_TYPE,0) AS DCT, ISNULL(WF.DELAY_DAYS,0) AS FLOW_DELAY,
                           RTRIM(ISNULL(NS.MULTIPLE,'N')) AS MULT, RTRIM(ISNULL(NS.STEP_DESCRIPTION,'')) AS NDESCR
                    FROM WKF_FLOW WF
                    LEFT JOIN WKF_STEPS NS ON NS.ID_STEP = WF.ID_NEXT_STEP AND NS.ID_TEMPLATE_EVENTO = WF.ID_TEMPLATE_EVENTO
                    WHERE WF.ID_STEP = @step AND WF.ID_RESULT = @resultId AND WF.ID_TEMPLATE_EVENTO = @idTemplate AND WF.ID_EVENTO IS NULL
        """;
        // Template activities of the next step in SEQ order, each with its own delay, times,
        // description and executor.
        const string StepAttivitaSql = """

                    SELECT ISNULL(DELAY_DAYS,0) AS DELAY_DAYS, START_TIME, END_TIME,
                           RTRIM(ISNULL(DESCRIPTION,'')) AS DESCRIPTION, ID_EXECUTOR_DIPENDENTE, RTRIM(ISNULL(IS_FUNCTION,'N')) AS IS_FUNCTION
                    FROM EVA_TEMPL_STEP_ATTIVITA WHERE ID_STEP = @nextStep AND ID_TEMPLATE_EVENTO = @idTemplate ORDER BY SEQ
        """;
        using IDbConnection conn = _db.Create();
        // An activity that does not match the head filters yields an empty list, not null.
        object? row = conn.QueryFirstOrDefault(HeadSql, new { idAttivita, idEvento });
        if (row is null)
        {
            return new List<FirmaMultipleSeed>();
        }
        Dictionary<string, object?> head = ((IDictionary<string, object?>)row).AsDict();
        int step = Cols.IntOr(head, "ID_STEP", 0);
        int idTemplate = Cols.IntOr(head, "ID_TEMPLATE_EVENTO", 0);
        // A NULL planned date falls back to today.
        DateTime prevista = head.TryGetValue("DATA_PREVISTA", out object? dp) && dp is DateTime dpv ? dpv : DateTime.Today;
        object? flowRow = conn.QueryFirstOrDefault(FlowSql, new { step, resultId, idTemplate });
        // A result with no flow seeds nothing.
        if (flowRow is null)
        {
            return new List<FirmaMultipleSeed>();
        }
        IDictionary<string, object?> flow = Dict(flowRow);
        // Seeds are produced only when the next step is multiple; any other step yields an empty
        // list.
        if ((Cols.Str(flow, "MULT") ?? "N") != "Y")
        {
            return new List<FirmaMultipleSeed>();
        }
        int nextStep = Cols.IntOr(flow, "ID_NEXT_STEP", 0);
        // DCT 0 starts from today; any other value starts from the current activity's planned
        // date.
        DateTime baseDate = Cols.IntOr(flow, "DCT", 0) == 0 ? DateTime.Today : prevista;
        int flowDelay = Cols.IntOr(flow, "FLOW_DELAY", 0);
        // All template rows are read first so the loop can chain dates in order.
        List<IDictionary<string, object?>> templ = conn.Query(StepAttivitaSql, new { nextStep, idTemplate })
            .Cast<object>().Select(r => Dict(r)).ToList();
        var seeds = new List<FirmaMultipleSeed>();
        // Each due date starts from the previous one, so delays accumulate along the SEQ order.
        DateTime previous = baseDate;
        for (int i = 0; i < templ.Count; i++)
        {
            IDictionary<string, object?> t = templ[i];
            // The flow delay is added again on every activity. From base day D with flow delay 2
            // and activity delays 1 and 3, the first due date is D+3 and the second D+3+3+2, that
            // is D+8.
            DateTime due = (i == 0 ? baseDate : previous).AddDays(Cols.IntOr(t, "DELAY_DAYS", 0) + flowDelay);
            previous = due;
            int executor = Cols.IntOr(t, "ID_EXECUTOR_DIPENDENTE", 0);
            // Only a time that arrives as double is kept; NULL or a value of any other type gives
            // null.
            double? start = t.TryGetValue("START_TIME", out object? sv) && sv is double s ? s : null;
            double? end = t.TryGetValue("END_TIME", out object? ev) && ev is double e ? e : null;
            string descr = Cols.Str(t, "DESCRIPTION") ?? "";
            // An executor id of 0 or below becomes null, leaving the seed without an executor.
            int? executorId = executor <= 0 ? null : executor;
            seeds.Add(new FirmaMultipleSeed(due, start, end, descr, executorId, Cols.IsY(t, "IS_FUNCTION")));
        }
        // Seeds come back in template order, one for each template activity.
        return seeds;
    }

    /// <summary>What the chosen result leads to: closing, a multiple step, or a single step with its default date,
    /// times and executor.</summary>
    public FirmaNextInfo? FindFirmaNextInfo(int idEvento, int idAttivita, int resultId)
    {
        // Besides step, planned date and template, the head brings the event date and the
        // employees linked to the inserting and responsible users, which the executor resolution
        // needs.
        const string HeadSql = """

                    SELECT A.ID_STEP, A.DATA_PREVISTA, E.ID_TEMPLATE_EVENTO, E.DATA_EVENTO,
                           UI.ID_DIPENDENTE AS ID_DIP_INS, UR.ID_DIPENDENTE AS ID_DIP_RESP
                    FROM EVA_ATTIVITA A JOIN EVA_TESTATA_EVENTO E ON E.ID_EVENTO = A.ID_EVENTO
                    LEFT JOIN V_UTENTI_DIPENDENTI UI ON UI.ID_UTENTE = E.ID_UTENTE_INS
                    LEFT JOIN V_UTENTI_DIPENDENTI UR ON UR.ID_UTENTE = E.ID_UTENTE_RESP
                    WHERE A.ID_ATTIVITA = @idAttivita AND A.ID_EVENTO = @idEvento
                      AND A.ID_STEP IS NOT NULL AND E.ID_TEMPLATE_EVENTO IS NOT NULL
        """;
        // The chosen flow with stop flag, delay, date rule, gravity and public-status settings,
        // together with the next step's mode, executor and default times.
        const string FlowSql = """

                    SELECT WF.ID_NEXT_STEP, RTRIM(ISNULL(WF.IS_STOP,'N')) AS IS_STOP,
                           ISNULL(WF.DELAY_DAYS,0) AS DELAY_DAYS, ISNULL(WF.DATE_CALCULATION_TYPE,0) AS DCT,
                           WF.ID_GRAVITA, RTRIM(ISNULL(EGE.DESCR_GRAVITA,'')) AS DESCR_GRAVITA,
                           RTRIM(ISNULL(NS.MULTIPLE,'N')) AS MULT, RTRIM(ISNULL(NS.STEP_DESCRIPTION,'')) AS NDESCR,
                           RTRIM(ISNULL(NS.EXECUTOR_TYPE,'')) AS EXECUTOR_TYPE, NS.ID_DIPENDENTE,
                           RTRIM(ISNULL(NS.IS_FUNCTION,'N')) AS IS_FUNCTION, NS.ORARIO_INIZIO, NS.ORARIO_FINE,
                           ISNULL(WF.PUBLIC_STATUS_SELECTION_TYPE,0) AS PS_SEL, WF.ID_EVA_PUBLIC_STATUS,
                           RTRIM(ISNULL(EPS.STATUS_DESCRIPTION,'')) AS PS_DESCR
                    FROM WKF_FLOW WF
                    LEFT JOIN WKF_STEPS NS ON NS.ID_STEP = WF.ID_NEXT_STEP AND NS.ID_TEMPLATE_EVENTO = WF.ID_TEMPLATE_EVENTO
                    LEFT JOIN EVA_GRAVITA_EVENTO EGE ON EGE.ID_GRAVITA = WF.ID_GRAVITA
                    LEFT JOIN EVA_PUBLIC_STATUSES EPS ON EPS.ID_EVA_PUBLIC_STATUS = WF.ID_EVA_PUBLIC_STATUS
                    WHERE WF.ID_STEP = @step AND WF.ID_RESULT = @resultId AND WF.ID_TEMPLATE_EVENTO = @idTemplate AND WF.ID_EVENTO IS NULL
        """;
        using IDbConnection conn = _db.Create();
        // The activity must match the same filters as in the other signing queries.
        object? row = conn.QueryFirstOrDefault(HeadSql, new { idAttivita, idEvento });
        if (row is null)
        {
            // Null means the activity does not qualify, which differs from a "close" answer.
            return null;
        }
        Dictionary<string, object?> head = ((IDictionary<string, object?>)row).AsDict();
        int step = Cols.IntOr(head, "ID_STEP", 0);
        int idTemplate = Cols.IntOr(head, "ID_TEMPLATE_EVENTO", 0);
        DateTime prevista = head.TryGetValue("DATA_PREVISTA", out object? dp) && dp is DateTime dpv ? dpv : DateTime.Today;
        // Event date is null when NULL in the database; the planned date falls back to today
        // instead.
        DateTime? dataEvento = head.TryGetValue("DATA_EVENTO", out object? de) && de is DateTime dev ? dev : null;
        object? flowRow = conn.QueryFirstOrDefault(FlowSql, new { step, resultId, idTemplate });
        if (flowRow is null)
        {
            // A result with no flow leads to closing, with no message, public-status selection 0
            // and no status.
            return new FirmaNextInfo("close", null, null, null, dataEvento, 0, null, null);
        }
        Dictionary<string, object?> flow = ((IDictionary<string, object?>)flowRow).AsDict();
        int psSelection = Cols.IntOr(flow, "PS_SEL", 0);
        int psId = Cols.IntOr(flow, "ID_EVA_PUBLIC_STATUS", 0);
        // A status id of 0 or below means the flow sets no public status, and then its description
        // is not read.
        int? publicStatus = psId <= 0 ? null : psId;
        string? publicStatusDescr = publicStatus.HasValue ? Cols.Str(flow, "PS_DESCR") : null;
        bool isStop = (Cols.Str(flow, "IS_STOP") ?? "N") == "Y";
        int nextStep = Cols.IntOr(flow, "ID_NEXT_STEP", 0);
        // A stop flag or a missing next step both mean closing.
        if (isStop || nextStep <= 0)
        {
            int? idGravita = Cols.Integer(flow, "ID_GRAVITA");
            string descrGravita = Cols.Str(flow, "DESCR_GRAVITA") ?? "";
            // The message is built only when the flow carries a gravity above 0; a NULL gravity
            // compares false and leaves it null.
            string? message = idGravita > 0
                ? "Il workflow prevede ora la chiusura dell'evento con esito " + descrGravita + "."
                : null;
            return new FirmaNextInfo("close", null, message, null, dataEvento, psSelection, publicStatus, publicStatusDescr);
        }
        string nextDescr = Cols.Str(flow, "NDESCR") ?? "";
        // A multiple next step returns only its description; dates and executors are left to
        // FindFirmaMultipleSeeds.
        if ((Cols.Str(flow, "MULT") ?? "N") == "Y")
        {
            return new FirmaNextInfo("multiple", nextDescr, null, null, dataEvento, psSelection, publicStatus, publicStatusDescr);
        }
        // Single step: DCT 0 counts from today, otherwise from the planned date. With a planned
        // date P and DELAY_DAYS 5 the due date is P+5.
        DateTime baseDate = Cols.IntOr(flow, "DCT", 0) == 0 ? DateTime.Today : prevista;
        DateTime due = baseDate.AddDays(Cols.IntOr(flow, "DELAY_DAYS", 0));
        // Times are kept only when they arrive as double, as in the seeds.
        double? orarioInizio = flow.TryGetValue("ORARIO_INIZIO", out object? oi) && oi is double oiv ? oiv : null;
        double? orarioFine = flow.TryGetValue("ORARIO_FINE", out object? of) && of is double ofv ? ofv : null;
        string executorType = (Cols.Str(flow, "EXECUTOR_TYPE") ?? "").Trim();
        int idDipendente = Cols.IntOr(flow, "ID_DIPENDENTE", 0);
        int dipIns = Cols.IntOr(head, "ID_DIP_INS", 0);
        int dipResp = Cols.IntOr(head, "ID_DIP_RESP", 0);
        // Ids of 0 or below become null before resolution.
        int? stepDipendente = idDipendente <= 0 ? null : idDipendente;
        int? insDipendente = dipIns <= 0 ? null : dipIns;
        int? respDipendente = dipResp <= 0 ? null : dipResp;
        // The next step is wrapped in a WfStep carrying its executor type, its employee or
        // function id and the function flag.
        var wfStep = new WfStep(nextStep, "A", executorType, stepDipendente, Cols.IsY(flow, "IS_FUNCTION"), 0, null, false, false);
        // The resolver picks the executor from the step and the event's inserting and responsible
        // employees, and reports when a manual choice is needed.
        ResolvedExecutor executor = ExecutorResolver.Resolve(wfStep, new EventoExecCtx(insDipendente, respDipendente, false), false);
        // The single-step default carries due date, times and the resolved executor; public-status
        // values pass through for every outcome.
        return new FirmaNextInfo("single", nextDescr, null,
            new FirmaSingleDefault(due, orarioInizio, orarioFine, executor.DipId, executor.IsFunction, true, executor.NeedsManualPick),
            dataEvento, psSelection, publicStatus, publicStatusDescr);
    }

    // ---------- Detail and composed queries ----------

    private static readonly string EventoDetailById = $"""

                SELECT
                  E.ID_EVENTO, RTRIM(E.NRO_EVENTO) AS NRO_EVENTO, E.DESCR_TITOLO,
                  {RuoloChiusuraSql("E")} AS RUOLO_CHIUSURA,
                  RTRIM(E.WORKFLOW_TYPE) AS WORKFLOW_TYPE,
                  E.ID_STATO_EVENTO, {StatoCase},
                  E.ID_CLASSE, E.ID_UTENTE_RESP, E.ID_AMBITO, E.ID_TIPOLOGIA, E.ID_DIP_AVVIO,
                  ISNULL(E.ID_TEMPLATE_EVENTO, 0) AS ID_TEMPLATE_EVENTO,
                  RTRIM(ECE.DESCR_CLASSE)    AS DESCR_CLASSE,
                  RTRIM(ISNULL(EAE.DESCR_AMBITO, ''))    AS DESCR_AMBITO,
                  RTRIM(ISNULL(ETI.DESCR_TIPOLOGIA, '')) AS DESCR_TIPOLOGIA,
                  RTRIM(ISNULL(ETI.ATTIVITA_OBBLIGATORIE, 'N')) AS ATTIVITA_OBBLIGATORIE,
                  CASE WHEN EXISTS (SELECT 1 FROM EVA_ATTIVITA EA WHERE EA.ID_EVENTO = E.ID_EVENTO) THEN 'Y' ELSE 'N' END AS HAS_DISPOSIZIONI,
                  RTRIM(ISNULL(UR.DESCR_UTENTE, '')) AS RESPONSABILE,
                  RTRIM(ISNULL(DAV.DESCR_DIPENDENTE, '')) AS PROPOSTO_DA,
                  RTRIM(ISNULL(EGE.DESCR_GRAVITA, '')) AS DESCR_GRAVITA,
                  RTRIM(ISNULL(ETT.DESCR_TEMPLATE, '')) AS MODELLO,
                  RTRIM(ISNULL(UI.DESCR_UTENTE, '')) AS IMMESSO_DA,
                  RTRIM(ISNULL(UC.DESCR_UTENTE, '')) AS CHIUSO_DA,
                  E.DATA_EVENTO, E.DATA_CHIUSURA, E.DATA_CREAZIONE,
                  E.DESCR_EVENTO_HTML,
                  CASE WHEN ETT.INSTRUCTIONS_HTML IS NOT NULL AND LEN(LTRIM(RTRIM(ETT.INSTRUCTIONS_HTML))) > 0
                       THEN ETT.INSTRUCTIONS_HTML ELSE E.INSTRUCTIONS END AS INSTRUCTIONS_HTML,
                  E.COSTO_FISSO, E.COSTO_TOTALE,
                  -- Per-class tab visibility (EVA_CLASSI_EVENTO SHOW_* flags, Delphi sqlTabVisiblity). Definizione and
                  -- Workflow stay always-visible; SHOW_ANALISI/SHOW_PROMEMORIA have no rewrite tab.
                  RTRIM(ECE.SHOW_RIFERMENTI)  AS SHOW_RIFERMENTI,
                  RTRIM(ECE.SHOW_DATTIP)      AS SHOW_DATTIP,
                  RTRIM(ECE.SHOW_DISPOSIZIONI) AS SHOW_DISPOSIZIONI,
                  RTRIM(ECE.SHOW_COSTI)       AS SHOW_COSTI,
                  RTRIM(ECE.SHOW_DOCUMENTI)   AS SHOW_DOCUMENTI,
                  RTRIM(ECE.SHOW_ISTRUZIONI)  AS SHOW_ISTRUZIONI,
                  RTRIM(ECE.SHOW_PROMEMORIA)  AS SHOW_PROMEMORIA,
                  -- SHOW_DEFINIZIONE gates the Definizione tab (Delphi tbsDescrizione.TabVisible). Now that the
                  -- header lives in the testata, the tab holds only the HTML Descrizione, so the flag applies again.
                  RTRIM(ECE.SHOW_DEFINIZIONE) AS SHOW_DEFINIZIONE,
                  -- HIDE_DATA (EVA_PARAMETRI, one installation row): 'Y' hides the audit group in the testata
                  -- (Immesso da / Creato il / Chiuso da / il), as the C/S grpInsertionDetail does.
                  (SELECT TOP 1 RTRIM(HIDE_DATA) FROM EVA_PARAMETRI) AS HIDE_DATA,
                  -- IMPEDISCI_RIAPERTURA (same row): 'Y' = a closed event may not be reopened (EventoReopenRule).
                  (SELECT TOP 1 RTRIM(IMPEDISCI_RIAPERTURA) FROM EVA_PARAMETRI) AS IMPEDISCI_RIAPERTURA,
                  -- Collegamenti tab shown only when the event has reverse references (destination KORD_APP=14),
                  -- faithful to the Delphi ShowLinkTab count gate (hide the tab when empty). Unfiltered by row security,
                  -- matching Delphi: the tab can show while the security-filtered grid is empty for a restricted user.
                  CASE WHEN EXISTS (SELECT 1 FROM EVA_REFERENCES ER
                                    JOIN EVA_REFERENCE_TYPES ERT ON ERT.ID_EVA_REFERENCE_TYPES = ER.ID_EVA_REFERENCE_TYPES
                                    WHERE ER.ID_FOR_ALL = E.ID_EVENTO AND ER.IS_MODELLO = 'N' AND ERT.KORD_APP = 14)
                        OR EXISTS (SELECT 1 FROM CDATA_MODULE_VALUES CMV  -- or a custom-data link to this event (type 11)
                                   JOIN CDATA_FIELDS CF ON CF.ID_CDATA_FLD = CMV.ID_CDATA_FLD
                                   JOIN CDATA_SECTIONS CS ON CS.ID_CDATA_SEC = CF.ID_CDATA_SEC
                                   WHERE CMV.VALUE = E.ID_EVENTO AND CF.CDATA_TYPE = 11
                                     AND CS.ATTIVO = 'Y' AND CF.ATTIVO = 'Y' AND CMV.ISMODELLO = 'N')
                        -- or active Qapp data rows of this event (the QApp sub-tab)
                        OR {QappDataLinks.Exists("E.ID_EVENTO", 14)}
                       THEN 'Y' ELSE 'N' END AS HAS_COLLEGAMENTI,
                  -- Info pubbliche tab: shown when the event has a public-info row (its modello supports public info),
                  -- faithful to Delphi grpPublicInfo.Visible (SUPPORT_PUBLIC_INFO='Y' — the row is minted at creation).
                  CASE WHEN EXISTS (SELECT 1 FROM EVA_PUBLIC_INFO PI WHERE PI.ID_EVENTO = E.ID_EVENTO)
                       THEN 'Y' ELSE 'N' END AS SHOW_INFO_PUBBLICHE
                FROM EVA_TESTATA_EVENTO E
                  INNER JOIN EVA_CLASSI_EVENTO     ECE ON ECE.ID_CLASSE    = E.ID_CLASSE
                  LEFT  JOIN EVA_AMBITI_EVENTO     EAE ON EAE.ID_AMBITO    = E.ID_AMBITO
                  LEFT  JOIN EVA_TIPOLOGIE_EVENTO  ETI ON ETI.ID_TIPOLOGIA = E.ID_TIPOLOGIA
                  LEFT  JOIN NGT_UTENTI            UR  ON UR.ID_UTENTE     = E.ID_UTENTE_RESP
                  LEFT  JOIN NGT_UTENTI            UI  ON UI.ID_UTENTE     = E.ID_UTENTE_INS
                  LEFT  JOIN NGT_UTENTI            UC  ON UC.ID_UTENTE     = E.ID_UTENTE_CHIUS
                  LEFT  JOIN V_UTENTI_DIPENDENTI   DAV ON DAV.ID_DIPENDENTE = E.ID_DIP_AVVIO
                  LEFT  JOIN EVA_GRAVITA_EVENTO    EGE ON EGE.ID_GRAVITA   = E.ID_GRAVITA
                  LEFT  JOIN EVA_TEMPL_TESTATA     ETT ON ETT.ID_TEMPLATE_EVENTO = E.ID_TEMPLATE_EVENTO
                WHERE E.ID_EVENTO = @id
        """;

    /// <summary>
    /// Disposizioni of an event with executor, checklist state, esito inputs, audit text,
    /// notification flags and the version-token columns. The employee and function joins each match
    /// only for their IS_FUNCTION value, so ESECUTORE takes one of them; with IS_FUNCTION NULL
    /// neither join matches and the executor is NULL. The step is joined within the event's own
    /// template. Audit text is the user name followed by " - " and the date in style 103
    /// (dd/mm/yyyy), or the name alone when the date is NULL.
    /// </summary>
    internal static readonly string DisposizioniByEvent = $"""

                SELECT a.ID_ATTIVITA, a.NRO_RIGA,
                       RTRIM(ISNULL(t.DESCR_TIPO_ATTIVITA, '')) AS TIPO,
                       a.DESCR_ATTIVITA,
                       CASE WHEN a.IS_FUNCTION = 'Y' THEN RTRIM(f.COD_FUNZIONE)
                            ELSE RTRIM(d.DESCR_DIPENDENTE) END AS ESECUTORE,
                       RTRIM(ISNULL(a.IS_FUNCTION, 'N')) AS IS_FUNCTION,
                       RTRIM(ISNULL(t.CHKLIST_COMP_MANDATORY, 'N')) AS CHKLIST_MANDATORY,
                       RTRIM(ISNULL(a.STATO_CKL, '')) AS STATO_CKL,
                       -- The displayed esito is derived in EventoDisposizione.FromRow (DisposizioneEsito, Delphi ESITOWKF)
                       -- from the chosen workflow RESULT, the raw flag and the evento's WORKFLOW_TYPE.
                       (SELECT wr.RESULT_DESCRIPTION FROM WKF_RESULTS wr WHERE wr.ID_RESULT = a.ID_RESULT) AS ESITO_WKF,
                       a.ESITO AS ESITO_RAW, ev.WORKFLOW_TYPE,   -- trimmed by DisposizioneEsito
                       a.ID_STEP, a.DATA_PREVISTA, a.DATA_EFFETTIVA, a.NOTE_CHIUSURA,
                       RTRIM(ISNULL(ws.MULTIPLE, 'N')) AS MULTIPLE,
                       RTRIM(ISNULL(uc.DESCR_UTENTE, '')) AS CHIUSO_DA,
                       ISNULL(a.ID_TIPO_ATTIVITA, 0) AS ID_TIPO_ATTIVITA,
                       ISNULL(a.ID_RESP_ATTIVITA, 0) AS ID_RESP_ATTIVITA,
                       ISNULL(a.ORE, 0) AS ORE,
                       a.ORA_PREVISTA, a.ORARIO_FINE,
                       RTRIM(ISNULL(a.NOTIFICA, 'N')) AS NOTIFICA,
                       LTRIM(RTRIM(ISNULL(ui.DESCR_UTENTE, '')))
                         + CASE WHEN a.DATA_INS IS NOT NULL THEN ' - ' + CONVERT(varchar(10), a.DATA_INS, 103) ELSE '' END AS INSERT_UTENTE_DATE,
                       LTRIM(RTRIM(ISNULL(um.DESCR_UTENTE, '')))
                         + CASE WHEN a.DATA_ULTIMA_MOD IS NOT NULL THEN ' - ' + CONVERT(varchar(10), a.DATA_ULTIMA_MOD, 103) ELSE '' END AS MODIFICA_UTENTE_DATE,
                       RTRIM(ISNULL(a.NOTIFY_RESPONSIBLE, 'N'))      AS NOTIFY_RESPONSIBLE,
                       RTRIM(ISNULL(a.NOTIFY_EXECUTOR, 'N'))         AS NOTIFY_EXECUTOR,
                       RTRIM(ISNULL(a.NOTIFY_INS_USER, 'N'))         AS NOTIFY_INS_USER,
                       RTRIM(ISNULL(a.NOTIFY_PER_REFERENCE, 'N'))    AS NOTIFY_PER_REFERENCE,
                       RTRIM(ISNULL(a.NOTIFY_CLIFOR_REFERENCE, 'N')) AS NOTIFY_CLIFOR_REFERENCE,
                       a.NOTIFY_OTHERS,
                       RTRIM(ISNULL(a.NOTIFY_INADVANCE, 'N'))        AS NOTIFY_INADVANCE, a.NOTIFY_ADVANCE_DAYS,
                       RTRIM(ISNULL(a.NOTIFY_DELAYS, 'N'))           AS NOTIFY_DELAYS, a.NOTIFY_DELAYS_DAYS,
                       RTRIM(ISNULL(a.NOTIFY_DELAYS_CONTINUE, 'N'))  AS NOTIFY_DELAYS_CONTINUE, a.NOTIFY_DELAYS_CONTINUE_DAYS,
                       RTRIM(ISNULL(a.NOTIFY_ONCLOSE, 'N'))          AS NOTIFY_ONCLOSE,
                       RTRIM(ISNULL(a.NOTIFY_ONEXECUTION, 'N'))      AS NOTIFY_ONEXECUTION,
                       {DisposizioniVersions.AttivitaTokenSelect("a")}
                FROM EVA_ATTIVITA a
                  LEFT JOIN EVA_TESTATA_EVENTO  ev ON ev.ID_EVENTO        = a.ID_EVENTO
                  LEFT JOIN WKF_STEPS           ws ON ws.ID_STEP          = a.ID_STEP AND ws.ID_TEMPLATE_EVENTO = ev.ID_TEMPLATE_EVENTO
                  LEFT JOIN EVA_TIPI_ATTIVITA   t  ON t.ID_TIPO_ATTIVITA = a.ID_TIPO_ATTIVITA
                  LEFT JOIN V_UTENTI_DIPENDENTI d  ON d.ID_DIPENDENTE     = a.ID_RESP_ATTIVITA AND a.IS_FUNCTION = 'N'
                  LEFT JOIN MSQ_FUNZIONI        f  ON f.ID_FUNZIONE       = a.ID_RESP_ATTIVITA AND a.IS_FUNCTION = 'Y'
                  LEFT JOIN NGT_UTENTI          uc ON uc.ID_UTENTE        = a.ID_UTENTE_CHIUSURA
                  LEFT JOIN NGT_UTENTI          ui ON ui.ID_UTENTE        = a.ID_UTENTE_INS
                  LEFT JOIN NGT_UTENTI          um ON um.ID_UTENTE        = a.ID_UTENTE_ULT_MOD
                WHERE a.ID_EVENTO = @id
                ORDER BY a.NRO_RIGA
        """;

    /// <summary>
    /// Questions of one activity ordered by row number, with the child event's number passed
    /// through HiddenClass masking and the version-token columns. Missing result type and child
    /// event become 0.
    /// </summary>
    internal static readonly string DomandeByAttivita = $"""

                SELECT d.ID_DOMANDA, d.NRO_RIGA, d.RIFERIMENTI, d.DESCR_DOMANDA, ISNULL(d.ID_EVA_RESULTS_TYPE, 0) AS ID_EVA_RESULTS_TYPE,
                       d.NOTE, RTRIM(ISNULL(d.MANDATORY, 'N')) AS MANDATORY, ISNULL(d.ID_EVENTO_CHILD, 0) AS ID_EVENTO_CHILD,
                       {HiddenClass.MaskedEventoLabel("ce", "RTRIM(ce.NRO_EVENTO)")} AS CHILD_NRO,
                       {DisposizioniVersions.DomandaTokenSelect("d")}
                FROM EVA_DOMANDE_EVENTO d
                  LEFT JOIN EVA_TESTATA_EVENTO ce ON ce.ID_EVENTO = d.ID_EVENTO_CHILD
                WHERE d.ID_ATTIVITA = @idAttivita
                ORDER BY d.NRO_RIGA
        """;

    /// <summary>
    /// Result types available for one activity's answers: those active for the event's class or
    /// already used by one of its questions. DISTINCT removes a type that qualifies both ways;
    /// CREA_EVENTO is 'Y' when the type carries a template.
    /// </summary>
    internal static readonly string ResultTypesByEvent = $"""

                SELECT DISTINCT ERT.ID_EVA_RESULTS_TYPE AS ID, RTRIM(ERT.DESCR_EVA_RESULTS_TYPE) AS DESCR,
                       CASE WHEN ERT.ID_TEMPLATE_EVENTO IS NOT NULL THEN 'Y' ELSE 'N' END AS CREA_EVENTO,
                       CASE WHEN {ChecklistEsitoRule.ModelloHiddenSql("ERT")} THEN 'Y' ELSE 'N' END AS MODELLO_NON_DISPONIBILE,
                       RTRIM(ISNULL(ERT.OSSERVAZIONI, 'N')) AS OSSERVAZIONI, ERT.SEQUENZA
                FROM EVA_RESULTS_TYPE ERT
                WHERE EXISTS (SELECT 1 FROM EVA_RESULTS_TYPE_CLASSI ERTC
                              WHERE ERTC.ID_EVA_RESULTS_TYPE = ERT.ID_EVA_RESULTS_TYPE
                                AND ERTC.ID_CLASSE = (SELECT ID_CLASSE FROM EVA_TESTATA_EVENTO WHERE ID_EVENTO = @idEvento)
                                AND RTRIM(ISNULL(ERTC.ATTIVO, 'N')) = 'Y')
                   OR ERT.ID_EVA_RESULTS_TYPE IN (SELECT d.ID_EVA_RESULTS_TYPE FROM EVA_DOMANDE_EVENTO d
                                                  WHERE d.ID_ATTIVITA = @idAttivita AND d.ID_EVA_RESULTS_TYPE IS NOT NULL)
                ORDER BY ERT.SEQUENZA, RTRIM(ERT.DESCR_EVA_RESULTS_TYPE)
        """;

    /// <summary>
    /// Questions of the event that still need a child event: their result type has a template above
    /// 0, no child is linked yet and the type's modello is not hidden by ChecklistEsitoRule. The
    /// description is cast to nvarchar(400), so longer text is cut to 400 characters. Rows are
    /// ordered by activity and row number.
    /// </summary>
    internal static readonly string PendingChildEventiSql = $"""

                    SELECT d.ID_DOMANDA AS DomandaId, rt.ID_TEMPLATE_EVENTO AS ModelloId,
                           CAST(d.DESCR_DOMANDA AS nvarchar(400)) AS DomandaDescr,
                           RTRIM(rt.DESCR_EVA_RESULTS_TYPE) AS EsitoDescr
                    FROM EVA_DOMANDE_EVENTO d
                      JOIN EVA_RESULTS_TYPE rt ON rt.ID_EVA_RESULTS_TYPE = d.ID_EVA_RESULTS_TYPE
                    WHERE d.ID_EVENTO = @idEvento
                      AND (@idAttivita IS NULL OR d.ID_ATTIVITA = @idAttivita)
                      AND ISNULL(rt.ID_TEMPLATE_EVENTO,0) > 0
                      AND ISNULL(d.ID_EVENTO_CHILD,0) = 0
                      AND NOT {ChecklistEsitoRule.ModelloHiddenSql("rt")}
                    ORDER BY d.ID_ATTIVITA, d.NRO_RIGA
        """;
}
