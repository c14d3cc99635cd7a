/*
 * Runs before actions whose attribute route template HiddenClassScope.IsModelloIdRoute accepts. It
 * throws a Forbidden ApiException when the visibility SQL for the model named by the route's id
 * returns 0 for the session user. Requests with no session user, no id, or a non-integer id pass
 * through unchecked, and nothing happens after the action.
 */
using System.Globalization;
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Syrilio.Auth;
using Syrilio.Common;
using Syrilio.Config;

namespace Syrilio.Evento;

/// <summary>Action filter: denies model-by-id routes when the model's class is not visible to the session user</summary>
public sealed class ModelloClassVisibleFilter : IActionFilter
{
    private readonly IDbConnectionFactory _db;

    public ModelloClassVisibleFilter(IDbConnectionFactory db)
    {
        _db = db;
    }

    public void OnActionExecuting(ActionExecutingContext context)
    {
        var template = context.ActionDescriptor.AttributeRouteInfo?.Template;
        if (!HiddenClassScope.IsModelloIdRoute(template))
        {
            return;
        }

        var user = CurrentUser.SessionUser(context.HttpContext);
        if (user is null)
        {
            return;
        }

        // A route value may be a string or another type, so it is converted with the invariant
        // culture before parsing, e.g. "42" becomes 42, while "abc" returns without a check.
        var idRaw = context.RouteData.Values.TryGetValue("id", out var v)
            ? Convert.ToString(v, CultureInfo.InvariantCulture)
            : null;
        if (string.IsNullOrEmpty(idRaw))
        {
            return;
        }
        if (!int.TryParse(idRaw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var idModello))
        {
            return;
        }

        using var conn = _db.Create();
        var show =
            conn.ExecuteScalar<int>(
                Evento.Domain.EventoClassVisibility.ModelloByIdClasseVisibilitySql,
                new { id = idModello, idUtente = user.Id }
            );
        // Only exactly 0 denies, so any non-zero scalar lets the action run.
        if (show == 0)
        {
            throw ApiException.Forbidden("Non hai i permessi per i modelli di questa classe.");
        }
    }

    public void OnActionExecuted(ActionExecutedContext context)
    {
    }
}
