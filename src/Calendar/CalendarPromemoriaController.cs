/*
 * Closes a calendar reminder. It loads the reminder's module code, item, closing date, inserting
 * user and executor. It then rejects unmapped modules, reminders already closed and callers
 * without UPDATE on that module. Finally it computes the close permission from the privilege
 * matrix and passes the write to PromemoriaWriteService. Reminders excluded by the query's
 * visibility condition produce 404, exactly like a missing id.
 */
using System.Net;
using Syrilio.Auth;
using Syrilio.Common;
using Syrilio.Config;
using Syrilio.Evento.Domain;
using Syrilio.Promemoria;
using Syrilio.User;
using Dapper;
using Microsoft.AspNetCore.Mvc;
using static Syrilio.Common.Cols;
using static Syrilio.Config.DapperExtensions;

namespace Syrilio.Calendar;

/// <summary>Chiusura promemoria dai feed del calendario.</summary>
[ApiController]
[Route("api/calendar/promemoria")]
public sealed class CalendarPromemoriaController(
    IDbConnectionFactory db,
    PromemoriaWriteService write,
    CalendarPrivilegesRepository privileges,
    CurrentUser current
    ) : ControllerBase
{
    /// <summary>
    /// Keys are the reminder's KORD_APP values. A value absent here yields 400 VALIDATION instead
    /// of 404, because the row itself was found.
    /// </summary>
    private static readonly Dictionary<int, PromemoriaModuleConfig> Modules = new()
    {
        [5] = PromemoriaModules.Clifor,
        [7] = PromemoriaModules.Personale,
        [6] = PromemoriaModules.Funzioni,
        [4] = PromemoriaModules.Articoli,
        [8] = PromemoriaModules.Organigrammi,
        [14] = PromemoriaModules.Eventi,
        [38] = PromemoriaModules.Progetti,
    };

    /// <summary>Lookup + privilegio UPDATE +
    /// <see cref="ImpegnoPermissionRules.MayClose"/> (esecutore, PERS1, ideatore) —
    /// la scrittura passa da <see cref="PromemoriaWriteService"/>.</summary>
    [HttpPost("{id:int}/close")]
    public IActionResult Close(int id, [FromBody] PromemoriaCloseForm form)
    {
        var me = current.RequireUser();
        using var conn = db.Create();
        // At most one row is used; no row means the id does not exist or fails the visibility
        // condition.
        var row = conn.Query(CloseRowSql, new { id }).FirstOrDefault();
        if (row is null) return NotFound();

        // Converts the dynamic Dapper row to a dictionary so the typed helpers can read columns by
        // name.
        var d = ((IDictionary<string, object>)row).AsDict();
        var kordApp = Cols.IntOr(d, "KORD_APP");
        if (!Modules.TryGetValue(kordApp, out var cfg))
            throw new ApiException(
                HttpStatusCode.BadRequest,
                "VALIDATION",
                "Il modulo di questo promemoria non è ancora gestito dal web.");

        // This check runs before the privilege check. A closed reminder therefore returns a
        // validation error even to callers lacking module rights.
        if (Cols.Dt(d, "DATA_CHIUSURA") is not null)
            throw ApiException.Validation("id", "Il promemoria è già chiuso");
        if (!current.PrivsForKordApp(kordApp).Update)
            throw new ApiException(
                HttpStatusCode.Forbidden,
                "FORBIDDEN",
                "Permessi insufficienti sul modulo.");

        // Without an executor, mayClose is false and the permission rules are never consulted.
        var executor = Cols.Integer(d, "ID_UTENTE_ESECUTORE");
        // The request is not refused here. The outcome goes to the write service as its last
        // argument, together with the caller's elevation flag.
        var mayClose = executor is not null && ImpegnoPermissionRules.MayClose(
            privileges.For(conn, me.Id),
            executor.Value,
            current.HasMenuPers1(),
            Cols.Integer(d, "ID_UTENTE_INS"));

        // A missing body is replaced by an empty form; the close grant counts as the elevation
        // the write service's owner check accepts.
        write.Close(cfg, Cols.IntOr(d, "ID_ITEM"), id, form ?? new PromemoriaCloseForm(true, null), me.Id,
            me.IsElevated || mayClose, null);
        return NoContent();
    }

    /// <summary>
    /// The event header is joined only for module 14. For other modules the ETE columns come back
    /// null before the visibility condition is applied.
    /// </summary>
    internal static readonly string CloseRowSql = $"""
        SELECT DP.KORD_APP, DP.ID_ITEM, DP.DATA_CHIUSURA, DP.ID_UTENTE_INS,
               {PromemoriaRepository.ExecutorUserOf("DP")} AS ID_UTENTE_ESECUTORE
        FROM DIS_PROMEMORIA DP
        LEFT JOIN EVA_TESTATA_EVENTO ETE ON DP.KORD_APP = 14 AND ETE.ID_EVENTO = DP.ID_ITEM
        WHERE DP.ID_PROMEMORIA = @id AND {HiddenClass.RowVisible("ETE")}
        """;
}
