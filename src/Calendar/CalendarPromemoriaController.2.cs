/*
 * Closes a reminder from the calendar. The reminder row is loaded by id, and its module, closed
 * state and executor are read from the database. The caller's UPDATE right on that module is
 * checked, plus the close rule when an executor is set. Only then is PromemoriaWriteService.Close
 * called, with the item id taken from the row. A failed check ends the request with 404, 400 or
 * 403 before anything is written.
 */
using System.Linq;
using System.Net;
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Syrilio.Auth;
using Syrilio.Common;
using Syrilio.Config;
using Syrilio.Evento.Domain;
using Syrilio.Promemoria;
using Syrilio.User;

namespace Syrilio.Calendar;

/// <summary>
/// Write «sottili» sui promemoria dal calendario. Ogni promemoria punta a un
/// <c>KordApp</c> del dominio sorgente: serve almeno UPDATE su quel modulo e, se il promemoria
/// ha un esecutore, il permesso di chiusura per quell'esecutore.
/// </summary>
[ApiController]
[Route("api/calendar/promemoria")]
public sealed class CalendarPromemoriaController : ControllerBase
{
    /// <summary>
    /// Maps the KORD_APP value stored on a reminder to the module configuration given to the write
    /// service; a reminder whose KORD_APP is not a key here is rejected with 400 in Close.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<int, PromemoriaModuleConfig> Modules =
        new()
        {
            [5] = PromemoriaModules.Clifor,
            [7] = PromemoriaModules.Personale,
            [6] = PromemoriaModules.Funzioni,
            [4] = PromemoriaModules.Articoli,
            [8] = PromemoriaModules.Organigrammi,
            [14] = PromemoriaModules.Eventi,
            [38] = PromemoriaModules.Progetti,
        };

    /// <summary>
    /// The executor employee becomes a user id through V_UTENTI_DIPENDENTI, and the event header is
    /// joined only when KORD_APP is 14. Both are LEFT JOINs, so a reminder with no match still
    /// returns a row with null columns. The WHERE ends with the condition that
    /// HiddenClass.RowVisible builds for the ETE alias.
    /// </summary>
    internal static readonly string CloseRowSql = """

        SELECT DP.KORD_APP, DP.ID_ITEM, DP.DATA_CHIUSURA, DP.ID_UTENTE_INS, VUD.ID_UTENTE AS ID_UTENTE_ESECUTORE
        FROM DIS_PROMEMORIA DP
        LEFT JOIN V_UTENTI_DIPENDENTI VUD ON VUD.ID_DIPENDENTE = DP.ID_ESECUTORE
        LEFT JOIN EVA_TESTATA_EVENTO ETE ON DP.KORD_APP = 14 AND ETE.ID_EVENTO = DP.ID_ITEM
        WHERE DP.ID_PROMEMORIA = @id AND
        """ + " " + HiddenClass.RowVisible("ETE");

    private readonly IDbConnectionFactory _db;
    private readonly PromemoriaWriteService _write;
    private readonly CalendarPrivilegesRepository _privileges;
    private readonly CurrentUser _current;

    public CalendarPromemoriaController(
        IDbConnectionFactory db,
        PromemoriaWriteService write,
        CalendarPrivilegesRepository privileges,
        CurrentUser current)
    {
        _db = db;
        _write = write;
        _privileges = privileges;
        _current = current;
    }

    /// <summary>
    /// Chiudi un promemoria dal calendario tramite <c>PromemoriaWriteService</c>. L'id sorgente
    /// viene risolto lato server dal promemoria: nessuna fiducia al client.
    /// </summary>
    [HttpPost("{id:int}/close")]
    public IActionResult Close(int id, [FromBody] PromemoriaCloseForm form)
    {
        var me = _current.RequireUser();
        using var db = _db.Create();
        var rows = db.Query(CloseRowSql, new { id });
        var row = rows.FirstOrDefault();
        if (row == null)
        {
            return NotFound();
        }
        // Columns are read by name from the Dapper row, so ID_ITEM passed to Close comes from the
        // database, not from the request.
        var dict = DapperExtensions.AsDict((IDictionary<string, object?>)row);

        var kord = Cols.IntOr(dict, "KORD_APP");
        if (!Modules.TryGetValue(kord, out var module))
        {
            throw new ApiException(HttpStatusCode.BadRequest, "VALIDATION", "Il modulo di questo promemoria non è ancora gestito dal web.");
        }
        // This is checked before privileges, so an already closed reminder gives a validation
        // error even to a caller who lacks UPDATE.
        if (Cols.Dt(dict, "DATA_CHIUSURA") != null)
        {
            throw ApiException.Validation("id", "Il promemoria è già chiuso");
        }
        if (!_current.PrivsForKordApp(kord).Update)
        {
            throw new ApiException(HttpStatusCode.Forbidden, "FORBIDDEN", "Permessi insufficienti sul modulo.");
        }
        // The executor is null when the reminder has none or no user is linked to that employee;
        // then only the module right applies.
        var executor = Cols.Integer(dict, "ID_UTENTE_ESECUTORE");
        // MayClose decides from the caller's privilege matrix, the executor user, HasMenuPers1 and
        // the user who inserted the reminder.
        if (executor is { } owner && !ImpegnoPermissionRules.MayClose(_privileges.For(db, me.Id), owner, _current.HasMenuPers1(), Cols.Integer(dict, "ID_UTENTE_INS")))
        {
            throw new ApiException(HttpStatusCode.Forbidden, "FORBIDDEN", "Non sei autorizzato a chiudere un promemoria di questo esecutore.");
        }

        // A missing body defaults to a PromemoriaCloseForm built with true.
        _write.Close(module, Cols.IntOr(dict, "ID_ITEM"), id, form ?? new PromemoriaCloseForm(true), me.Id, me.IsElevated);
        return NoContent();
    }
}
