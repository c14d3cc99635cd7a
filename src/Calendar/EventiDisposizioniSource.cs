/*
 * Builds and runs the SQL that lists event dispositions for the calendar and its grids. Two query
 * shapes are composed once, at type load: Base for the calendar, and Scaduti, which adds the grid
 * columns and their joins. Both end in WHERE 1 = 1, so callers append ' AND ...' filters. Query
 * adds the planned-date window, the open/closed options and the user filter, then either expands
 * rows per member for the grid or materialises calendar items; QueryScaduti lists open overdue
 * ones. IsVisibleTo and IsVisibleToAnyUser wrap Base in an EXISTS check for one @id, and
 * IsVisibleTo answers false for an empty user list without running a query.
 */
using System.Data;
using Dapper;
using Syrilio.Common;
using Syrilio.Config;

namespace Syrilio.Calendar;

/// <summary>
/// Dispositions in the user's calendar: EVA_ATTIVITA rows that are assigned to the user (direct, or a
/// function the user carries in MSQ_PERS_FUNZIONI) or, with the "copia responsabile" option, rows of an
/// event whose responsible is the user.
/// </summary>
public sealed partial class EventiDisposizioniSource(CalendarPalette palette) : IImpegnoSource
{
    private readonly CalendarPalette _palette = palette;

    /// <summary>
    /// Same expression as ID_UTENTE_ESECUTORE: the directly assigned employee's user, or, through
    /// VUD1, the user of an employee who holds the function (with a matching PROF_ID, or any
    /// PROF_ID when the event has none). A function can be held by several employees, so one
    /// disposition can come back once per holder, which is why Materialize removes repeated keys.
    /// </summary>
    private const string ExecutorUser = "CASE WHEN EA.IS_FUNCTION = 'N' THEN VUD.ID_UTENTE ELSE VUD1.ID_UTENTE END";

    public int EventType => 5;
    public string Kind => "eventi-disp";

    /// <summary>
    /// Starts with a comma so it follows the colour projection. It reads PA1 and ETI, which only
    /// ScadutiJoins brings in, so Build always adds the two together.
    /// </summary>
    private static readonly string ScadutiColumns = $"""
        , {ScadutiSql.GridExtras("EA.DATA_EFFETTIVA", "EA.DESCR_ATTIVITA")},
               {ScadutiSql.Esecutore("EA.IS_FUNCTION")} AS DESCR_ESECUTORE,
               {ScadutiSql.UserName("ETE.ID_UTENTE_RESP")} AS DESCR_RESPONSABILE,
               PA1.COGNOME + ' ' + PA1.NOME AS PROPOSEDBY,
               {ScadutiSql.Rif("ETE.DESCR_TITOLO", "ETE.NRO_EVENTO")},
               ECE.DESCR_CLASSE + ' ' + ECE.DESCR_AMBITO + ' ' + EAE.DESCR_AMBITO AS TIPO_ITEM,
               {ScadutiSql.StatoEvento("ETE.ID_STATO_EVENTO")} AS STATO_ITEM,
               ETI.DESCR_TIPOLOGIA AS DESCR_ITEM, ETA.DESCR_TIPO_ATTIVITA AS DESCR_TIPO_PROMEMORIA
        """;
    /// <summary>
    /// Static initialisers run in textual order, so ScadutiColumns must stay declared above these
    /// two. If it were still null here, Build would interpolate it as an empty string and the grid
    /// columns would silently vanish.
    /// </summary>
    internal static readonly string Base = Build(false);
    private static readonly string Scaduti = Build(true);

    // Joins needed by the grid columns.
    private const string ScadutiJoins = """

        LEFT OUTER JOIN MSQ_FUNZIONI MF1 ON EA.IS_FUNCTION = 'Y' AND MF1.ID_FUNZIONE = EA.ID_RESP_ATTIVITA
        LEFT OUTER JOIN PER_ANAGRAFICA PA1 ON PA1.ID_DIPENDENTE = ETE.ID_DIP_AVVIO
        LEFT OUTER JOIN EVA_TIPOLOGIE_EVENTO ETI ON ETI.ID_TIPOLOGIA = ETE.ID_TIPOLOGIA
        """;

    // ICONA 4 for open dispositions, 5 for the ones already carried out.
    private static string Build(bool scaduti) => $"""

        SELECT EA.ID_ATTIVITA, EA.ID_EVENTO, EA.DESCR_ATTIVITA, EA.DATA_PREVISTA, EA.DATA_EFFETTIVA,
               ETE.NRO_EVENTO, ETA.DESCR_TIPO_ATTIVITA,
               EA.ORA_PREVISTA, EA.ORARIO_FINE,
               CASE WHEN EA.IS_FUNCTION = 'N' THEN VUD.ID_UTENTE ELSE VUD1.ID_UTENTE END AS ID_UTENTE_ESECUTORE,
               CASE WHEN EA.IS_FUNCTION = 'N' THEN VUD.ID_DIPENDENTE ELSE VUD1.ID_DIPENDENTE END AS ID_DIPENDENTE_ESECUTORE,
               ETE.ID_UTENTE_RESP,
               -- Delphi IsCheckListExists (dmCalendar sqlEventoChkList): the calendar offers the checklist only when
               -- the disposition has one. Cheap: IX_EVA_DOMANDE_EVENTO_ID_EVENTO covers (ID_EVENTO, ID_ATTIVITA).
               CASE WHEN EXISTS (SELECT 1 FROM EVA_DOMANDE_EVENTO ED
                                 WHERE ED.ID_EVENTO = EA.ID_EVENTO AND ED.ID_ATTIVITA = EA.ID_ATTIVITA)
                    THEN 1 ELSE 0 END AS HAS_CHECKLIST,
               CASE WHEN EA.DATA_EFFETTIVA IS NULL THEN 4 ELSE 5 END AS ICONA,
               {EventColor.Projection}{(scaduti ? ScadutiColumns : "")}
        FROM EVA_ATTIVITA EA
        INNER JOIN EVA_TESTATA_EVENTO ETE ON ETE.ID_EVENTO = EA.ID_EVENTO
        LEFT OUTER JOIN EVA_TIPI_ATTIVITA ETA ON ETA.ID_TIPO_ATTIVITA = EA.ID_TIPO_ATTIVITA
        LEFT OUTER JOIN V_UTENTI_DIPENDENTI VUD ON VUD.ID_DIPENDENTE = EA.ID_RESP_ATTIVITA AND EA.IS_FUNCTION = 'N'
        LEFT OUTER JOIN MSQ_PERS_FUNZIONI MPF ON EA.IS_FUNCTION = 'Y' AND MPF.ID_FUNZIONE = EA.ID_RESP_ATTIVITA
                                             AND (MPF.PROF_ID = ETE.PROF_ID OR ETE.PROF_ID IS NULL)
        LEFT OUTER JOIN V_UTENTI_DIPENDENTI VUD1 ON VUD1.ID_DIPENDENTE = MPF.ID_DIPENDENTE{(scaduti ? ScadutiJoins : "")}
        {EventColor.Join}
        WHERE 1 = 1
        """;

    // Dispositions assigned to the users (directly or through a function) and, with "copia responsabile",
    // those of events the users are responsible for.
    private static string UserFilter(IReadOnlyCollection<int> u, bool copiaResp) => u.Count == 0
        ? ""
        : "\r\n        AND ( " + ExecutorUser + " IN @users" + (copiaResp ? " OR ETE.ID_UTENTE_RESP IN @users" : "") + " )";

    // Whether the disposition exists for the calendar base query, optionally restricted to the users
    // (responsible copy included).
    internal static string VisibleByIdSql(IReadOnlyCollection<int>? users) => $"""
        SELECT CASE WHEN EXISTS ({Base} AND EA.ID_ATTIVITA = @id{(users is null ? "" : UserFilter(users, true))}) THEN 1 ELSE 0 END
        """;

    // Whether one of the users sees the disposition in the calendar.
    public static bool IsVisibleTo(IDbConnection conn, long id, IReadOnlyCollection<int> users)
        => users.Count > 0
           && conn.ExecuteScalar<int>(VisibleByIdSql(users), new { id, users }) == 1;

    // Whether the disposition shows up in the calendar at all, regardless of the user.
    public static bool IsVisibleToAnyUser(IDbConnection conn, long id)
        => conn.ExecuteScalar<int>(VisibleByIdSql(null), new { id }) == 1;

    // Dispositions planned in [from, to), filtered by the open/closed options and the users.
    public IEnumerable<Impegno> Query(IDbConnection conn, DateTime from, DateTime to,
        IReadOnlyCollection<int> users, CalendarOptions options, bool grid = false)
    {
        var src = options.EventiDisp;
        // A hidden source returns an empty list without running any query.
        if (!src.Show) return [];
        // The window is half-open, so a disposition planned exactly at @to belongs to the next
        // range. With no users, UserFilter adds nothing and the dispositions of all users are
        // listed.
        var sql = (grid ? Scaduti : Base)
            + " AND EA.DATA_PREVISTA < @to AND EA.DATA_PREVISTA >= @from"
            + OptionSql.OpenClosed(src.Aperte, src.Chiuse, "EA.DATA_EFFETTIVA")
            + UserFilter(users, src.CopiaResp);
        // Dapper expands @users into one parameter per element for IN. It is passed even when the
        // user filter is empty, and the SQL then never references it.
        var rows = conn.Query(sql, new { from, to, users });
        // Grid rows are split per member by ExecutorResources. Calendar rows go through
        // Materialize, which makes one item per resolved resource and drops repeated keys.
        return grid ? ExecutorResources.PerMember(rows, Map) : Materialize(rows, users, src.CopiaResp);
    }

    // Open dispositions planned before today.
    public IEnumerable<Impegno> QueryScaduti(IDbConnection conn, DateTime today,
        IReadOnlyCollection<int> users, CalendarOptions options)
    {
        // Unlike Query, this method ignores the Show and open/closed options and uses only
        // CopiaResp.
        var src = options.EventiDisp;
        var sql = Scaduti
            + " AND EA.DATA_EFFETTIVA IS NULL AND EA.DATA_PREVISTA < @today"
            + UserFilter(users, src.CopiaResp);
        // today.Date drops the time: with today at 14:30, a disposition planned for 09:00 today is
        // not yet overdue, while one planned for yesterday is.
        return ExecutorResources.PerMember(conn.Query(sql, new { today = today.Date, users }), Map);
    }

    // One item per resource resolved from the executor and the responsible, deduplicated by key.
    private IEnumerable<Impegno> Materialize(IEnumerable<dynamic> rows, IReadOnlyCollection<int> users, bool copiaResp)
        => rows.Select(r => DapperExtensions.AsDict((IDictionary<string, object?>)r))
            .SelectMany(r => ExecutorResources.Resolve(
                Cols.Integer(r, "ID_UTENTE_ESECUTORE"), Cols.Integer(r, "ID_UTENTE_RESP"), copiaResp, users)
                .Select(resource => Map(r, resource)))
            .DistinctBy(i => i.Key);
}
