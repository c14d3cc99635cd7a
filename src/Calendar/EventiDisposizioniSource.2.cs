using System.Data;
using Dapper;
using Syrilio.Common;
using Syrilio.Config;

namespace Syrilio.Calendar;

// The event's own activities ("Eventi Disposizioni"); Delphi EVENTIDISPOSIZIONI.
public sealed partial class EventiDisposizioniSource(CalendarPalette palette) : IImpegnoSource
{
    private readonly CalendarPalette _palette = palette;

    /// <summary>
    /// Reused by the visibility check, which wraps it in EXISTS; it must stay a single SELECT
    /// ending in "WHERE 1 = 1" so callers can append " AND …" fragments.
    /// </summary>
    internal static readonly string Base = $"""

        SELECT EA.ID_ATTIVITA, EA.ID_EVENTO, EA.DESCR_ATTIVITA, EA.DATA_PREVISTA, EA.DATA_EFFETTIVA,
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
               CASE WHEN ECE.OPZIONI_COLORE = 'C' THEN ECE.COLORE WHEN ECE.OPZIONI_COLORE = 'A' THEN EAE.COLORE END AS COLORE
        FROM EVA_ATTIVITA EA
        INNER JOIN EVA_TESTATA_EVENTO ETE ON ETE.ID_EVENTO = EA.ID_EVENTO
        LEFT OUTER JOIN V_UTENTI_DIPENDENTI VUD ON VUD.ID_DIPENDENTE = EA.ID_RESP_ATTIVITA AND EA.IS_FUNCTION = 'N'
        LEFT OUTER JOIN MSQ_PERS_FUNZIONI MPF ON EA.IS_FUNCTION = 'Y' AND MPF.ID_FUNZIONE = EA.ID_RESP_ATTIVITA
                                             AND (MPF.PROF_ID = ETE.PROF_ID OR ETE.PROF_ID IS NULL)
        LEFT OUTER JOIN V_UTENTI_DIPENDENTI VUD1 ON VUD1.ID_DIPENDENTE = MPF.ID_DIPENDENTE
        {EventColor.Join}
        WHERE 1 = 1
        """;

    // Resolved executor (personal owner, or the function holder's `dipendente`). The calendar filters on the
    // resolved user (CASE … END).
    private const string ExecutorUser =
        "CASE WHEN EA.IS_FUNCTION = 'N' THEN VUD.ID_UTENTE ELSE VUD1.ID_UTENTE END";

    public int EventType => 5;
    public string Kind => "eventi-disp";

    // Per user: the executor (CASE …) or, optionally, the event's responsible (ETE.ID_UTENTE_RESP).
    private static string UserFilter(IReadOnlyCollection<int> u, bool copiaResp) =>
        u.Count == 0 ? "" :
        $" AND ( {ExecutorUser} IN @users" + (copiaResp ? " OR ETE.ID_UTENTE_RESP IN @users" : "") + " )";

    // DB check for a clicked disposition outside the view: visible to the current user(s) — same copiaResp/CASE
    // logic.
    internal static string VisibleByIdSql(IReadOnlyCollection<int>? users) =>
        "SELECT CASE WHEN EXISTS (" + Base + " AND EA.ID_ATTIVITA = @id"
        + (users == null ? "" : UserFilter(users, copiaResp: true))
        + ") THEN 1 ELSE 0 END";

    /// <summary>
    /// An empty user list returns false without querying, because UserFilter would add no filter
    /// and every disposition would count as visible.
    /// </summary>
    public static bool IsVisibleTo(IDbConnection conn, long id, IReadOnlyCollection<int> users) =>
        users.Count > 0 && conn.ExecuteScalar<int>(VisibleByIdSql(users), new { id, users }) == 1;

    // Layered authorization must not depend on the current calendar query window.
    public static bool IsVisibleToAnyUser(IDbConnection conn, long id) =>
        conn.ExecuteScalar<int>(VisibleByIdSql(null), new { id }) == 1;

    /// <summary>
    /// The window is half-open: from is included, to is excluded.
    /// </summary>
    public IEnumerable<Impegno> Query(IDbConnection conn, DateTime from, DateTime to, IReadOnlyCollection<int> users, CalendarOptions options)
    {
        var opt = options.EventiDisp;
        if (!opt.Show) return [];
        var sql = Base
            + " AND EA.DATA_PREVISTA < @to AND EA.DATA_PREVISTA >= @from"
            + OptionSql.OpenClosed(opt.Aperte, opt.Chiuse, "EA.DATA_EFFETTIVA")
            + UserFilter(users, opt.CopiaResp);
        // `users` is always bound even when UserFilter adds no clause; Dapper expands it only
        // where @users appears.
        var rows = conn.Query(sql, new { from, to, users });
        return Materialize(rows, users, opt.CopiaResp);
    }

    // Computer feed: open dispositions whose due date (DATA_PREVISTA) has passed, one item per executor holder.
    public IEnumerable<Impegno> QueryScaduti(IDbConnection conn, DateTime today, IReadOnlyCollection<int> users, CalendarOptions options)
    {
        var opt = options.EventiDisp;
        // Show is not checked here, so overdue items are listed even when the calendar hides
        // dispositions.
        var sql = Base
            + " AND EA.DATA_EFFETTIVA IS NULL AND EA.DATA_PREVISTA < @today" + UserFilter(users, opt.CopiaResp);
        // Compared with the date only, so an activity due earlier today is not overdue until
        // tomorrow.
        var rows = conn.Query(sql, new { today = today.Date, users });
        var items = rows.Select(r => (Dictionary<string, object?>)((IDictionary<string, object>)r).AsDict())
            .Select(MapScaduto);
        // A disposition whose function has several holders yields one row per holder; after the
        // dip suffix, only exact repeats of the same holder are dropped.
        return items.DistinctBy(i => i.Key);
    }

    // Resolve the executor (DipUtente, function holder) and, optionally, the event's responsible (RespUtente).
    private IEnumerable<Impegno> Materialize(IEnumerable<dynamic> rows, IReadOnlyCollection<int> users, bool copiaResp) =>
        rows.Select(r => (Dictionary<string, object?>)((IDictionary<string, object>)r).AsDict())
            .SelectMany(r => ExecutorResources.Resolve(Cols.Integer(r, "ID_UTENTE_ESECUTORE"), Cols.Integer(r, "ID_UTENTE_RESP"), copiaResp, users)
                .Select(resource => Map(r, resource)))
            .DistinctBy(i => i.Key);

    Impegno MapScaduto(Dictionary<string, object?> r)
    {
        // Keys by the executor user id alone; function dispositions from several holders would
        // collapse without the suffix added below.
        var item = Map(r, Cols.Integer(r, "ID_UTENTE_ESECUTORE")) with { };
        var dip = Cols.Integer(r, "ID_DIPENDENTE_ESECUTORE");
        // Function (DipUtente, not personal user): key by the holder so AC/ES for the same function merge on the
        // launch (Delphi DipUtente; both stamp id_utente=0).
        return item with { Key = $"{item.Key}:dip:{dip?.ToString() ?? "none"}" };
    }
}
