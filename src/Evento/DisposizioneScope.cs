using Microsoft.AspNetCore.Mvc.Filters;
using Dapper;
using System;
using System.Net;
using Syrilio.Common;

namespace Syrilio.Evento;

/// <summary>
/// DisposizioneScope.cs — binds a disposizione (<c>aid</c>) to its claimed event (<c>id</c>).
///
/// Pure predicate: no framework types, so the route policy is unit-testable without a DB
/// and without spinning up MVC's metadata. Returns normally when binding holds or when
/// either value is missing; otherwise throws <see cref="ApiException"/> with
/// <c>NOT_FOUND</c> (404 — we deliberately do not tell the caller the disposizione exists
/// under a different event).
/// </summary>
public static class DisposizioneScope
{
    /// <param name="id">Event id (the {id} segment), nullable.</param>
    /// <param name="aid">Disposizione id (the {aid} segment), nullable.</param>
    /// <param name="belongsTo">Given the event id and the disposizione id, whether the disposizione belongs to that event.</param>
    public static void Require(object? id, object? aid, System.Func<int, int, bool> belongsTo)
    {
        // A route lacking either segment is not this filter's concern; the action runs unchecked.
        if (id is null || aid is null) return;
        // A value that is not an integer in invariant culture is treated like a mismatch, so "abc"
        // or "12.5" yields 404, not 400, and the database is not queried.
        if (!TryInt(id, out int eventId) || !TryInt(aid, out int actId) || !belongsTo(eventId, actId))
            throw new ApiException(HttpStatusCode.NotFound, "NOT_FOUND", "Disposizione non trovata");
    }

    /// <summary>
    /// Convert.ToString covers route values that arrive as strings or as boxed numbers alike;
    /// NumberStyles.Integer allows surrounding whitespace and a leading sign.
    /// </summary>
    private static bool TryInt(object? v, out int result)
        => int.TryParse(Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture),
                        System.Globalization.NumberStyles.Integer,
                        System.Globalization.CultureInfo.InvariantCulture, out result);
}

/// <summary>
/// DisposizioneScopeFilter.cs — <c>IActionFilter</c> that applies
/// <see cref="DisposizioneScope"/> to the route values <c>id</c> and <c>aid</c> of the
/// matched action, checking the pair against EVA_ATTIVITA. When the route does not carry
/// both values, no check is made.
/// </summary>
public sealed class DisposizioneScopeFilter : IActionFilter
{
    private readonly Syrilio.Config.IDbConnectionFactory _db;
    public DisposizioneScopeFilter(Syrilio.Config.IDbConnectionFactory db) { _db = db; }

    public void OnActionExecuting(ActionExecutingContext context)
    {
        var rv = context.RouteData.Values;
        rv.TryGetValue("id", out var id);
        rv.TryGetValue("aid", out var aid);
        // Runs before model binding's action executes, so a mismatched pair never reaches the
        // action body.
        DisposizioneScope.Require(id, aid, BelongsTo);
    }

    public void OnActionExecuted(ActionExecutedContext context) { }

    private bool BelongsTo(int idEvento, int idAttivita)
    {
        using var conn = _db.Create();
        // Any count above zero counts as belonging, so duplicate rows do not matter.
        return conn.ExecuteScalar<int>(
            @"SELECT COUNT(1) FROM EVA_ATTIVITA WHERE ID_ATTIVITA = @idAttivita AND ID_EVENTO = @idEvento",
            new { idAttivita, idEvento }) > 0;
    }
}
