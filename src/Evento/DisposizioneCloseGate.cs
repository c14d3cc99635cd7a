using System.Linq;
using System.Net;
using Dapper;
using Syrilio.Auth;
using Syrilio.Calendar;
using Syrilio.Common;
using Syrilio.Config;

namespace Syrilio.Evento;

/// <summary>
/// Server-side authorisation for closing one disposizione, and for filling in its check list.
///
/// The decision itself belongs to <see cref="DisposizioneClosePolicy"/> and
/// <see cref="DisposizioneChecklistPolicy"/>. This gate gathers what they need: the users
/// who execute the disposizione, the user responsible for its event, the current user's
/// flags and, only when asked, the visibility matrix from
/// <see cref="CalendarPrivilegesRepository"/>. A refusal is a 403.
/// </summary>
public sealed class DisposizioneCloseGate
{
    private readonly Syrilio.Config.IDbConnectionFactory _db;
    private readonly CalendarPrivilegesRepository _privileges;
    private readonly CurrentUser _current;

    public DisposizioneCloseGate(Syrilio.Config.IDbConnectionFactory db, CalendarPrivilegesRepository privileges, CurrentUser current)
    { _db = db; _privileges = privileges; _current = current; }

    /// <summary>
    /// The message returned when filling in the check list from the calendar is refused.
    /// </summary>
    public const string ChecklistNotAllowed =
        "Non sei autorizzato a compilare la check list di questa disposizione.";

    /// <summary>
    /// Filling in the check list from the calendar: allowed or not as
    /// <see cref="DisposizioneChecklistPolicy.CanFillFromCalendar"/> decides.
    /// </summary>
    public void RequireChecklistFromCalendar(int idAttivita)
    {
        // The current user must be resolved before any query; RequireUser presumably refuses an
        // anonymous call before the database is touched.
        int me = _current.RequireUser().Id;
        var ev = _current.EventiPers();
        bool menuPers2 = _current.MenuPers().Pers2;

        using var conn = _db.Create();
        const string sql = ExecutorUsers + ";" + EventRespUser;
        // Both queries go in one round trip; the grid must be read in the order the statements
        // appear, executors first, then the event's responsible user.
        using var grid = conn.QueryMultiple(sql, new { idAttivita });
        var executors = grid.Read<int>().ToList();
        // No row for the disposizione, or no responsible user, gives null, which never equals me,
        // so that ground for permission simply falls away.
        int? eventoResp = grid.ReadFirstOrDefault<int?>();

        // The executor test matches any user id returned by either half of the union, so a
        // funzione holder counts the same as the named dipendente.
        bool allowed = DisposizioneChecklistPolicy.CanFillFromCalendar(
                            ev.Pers1, eventoResp == me, executors.Contains(me), ev.Pers2, menuPers2);
        if (!allowed)
            throw new ApiException(HttpStatusCode.Forbidden, "FORBIDDEN", ChecklistNotAllowed);
    }

    // ID_RESP_ATTIVITA is either a dipendente id or a funzione id, told apart by IS_FUNCTION;
    // for a funzione every user of the people holding it counts as an executor.
    private const string ExecutorUsers = @"
        SELECT VUD.ID_UTENTE
        FROM EVA_ATTIVITA EA
        JOIN V_UTENTI_DIPENDENTI VUD ON VUD.ID_DIPENDENTE = EA.ID_RESP_ATTIVITA
        WHERE EA.ID_ATTIVITA = @idAttivita AND EA.IS_FUNCTION = 'N' AND VUD.ID_UTENTE IS NOT NULL
        UNION
        SELECT VUD1.ID_UTENTE
        FROM EVA_ATTIVITA EA
        JOIN MSQ_PERS_FUNZIONI MPF ON MPF.ID_FUNZIONE = EA.ID_RESP_ATTIVITA
        JOIN V_UTENTI_DIPENDENTI VUD1 ON VUD1.ID_DIPENDENTE = MPF.ID_DIPENDENTE
        WHERE EA.ID_ATTIVITA = @idAttivita AND EA.IS_FUNCTION = 'Y' AND VUD1.ID_UTENTE IS NOT NULL";

    private const string EventRespUser = @"
        SELECT ETE.ID_UTENTE_RESP
        FROM EVA_ATTIVITA EA
        JOIN EVA_TESTATA_EVENTO ETE ON ETE.ID_EVENTO = EA.ID_EVENTO
        WHERE EA.ID_ATTIVITA = @idAttivita";

    /// <summary>
    /// @fromCalendar: the call arose on the calendar; only then does the menu's own
    /// PERS_1 asset (<see cref="CurrentUser.HasMenuPers1"/>) count towards closing.
    /// {@see DisposizioneClosePolicy}.
    /// </summary>
    public void Require(int idAttivita, bool fromCalendar = false)
    {
        int me = _current.RequireUser().Id;
        using var conn = _db.Create();

        // Same two queries as the check-list path, run here as separate calls on one connection.
        var executors = conn.Query<int>(ExecutorUsers, new { idAttivita }).ToList();
        int? eventoResp = conn.QueryFirstOrDefault<int?>(EventRespUser, new { idAttivita });

        // The visibility matrix is loaded lazily, once, and only if the policy asks
        // about an executor.
        CalendarPrivileges? matrix = null;

        // The lambda captures conn, so the matrix query runs on this open connection; it must be
        // evaluated before the using scope ends, which it is since CanClose returns synchronously.
        if (DisposizioneClosePolicy.CanClose(
                me, _current.HasEventiPers1(), eventoResp, executors,
                executor => (matrix ??= _privileges.For(conn, me)).CanClose(executor),
                fromCalendar && _current.HasMenuPers1()))
            return;

        // Reached whenever CanClose is false, including when the disposizione has no executors and
        // no responsible user.
        throw new ApiException(HttpStatusCode.Forbidden, "FORBIDDEN",
            "Non sei autorizzato a chiudere una disposizione di questo esecutore.");
    }
}
