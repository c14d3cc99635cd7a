/*
 * Middleware step that, on every request under /api that has a session user, asks the active-user
 * check about that user. If the user is no longer active, it removes them from the session. The
 * request then always continues to the next step.
 */
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Syrilio.Auth;
using Syrilio.Common;
using Syrilio.Mfa;
using Syrilio.User;

namespace Syrilio.Auth;

/// <summary>
/// Rende effettivo il flag utente attivo per le sessioni già aperte. Il
/// login lo verifica, ma senza questo controllo su ogni request un utente
/// disattivato resterebbe operativo finché il cookie vive.
/// </summary>
public static class ActiveUserGate
{
    /// <summary>
    /// Resolves the check from the request's services each time it is called. The second overload
    /// takes the check directly.
    /// </summary>
    public static Task Invoke(HttpContext ctx, System.Func<Task> next)
        => Invoke(ctx, next, ctx.RequestServices.GetRequiredService<IUtenteAttivo>());

    public static Task Invoke(HttpContext ctx, System.Func<Task> next, IUtenteAttivo check)
    {
        // Solo le rotte API: file statici ed SPA restano accessibili.
        if (ctx.Request.Path.StartsWithSegments("/api")
            && CurrentUser.SessionUser(ctx) is { } u
            && !check.IsAttivo(u.Id))
        {
            // Solo l'utente viene tolto dalla sessione.
            ctx.Session.Remove("utente");
        }
        // Only the session user entry is removed, so endpoints that require a session user, such
        // as /api/me, answer 401 from then on.
        return next();
    }
}
