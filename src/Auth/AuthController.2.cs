/*
 * Handles session sign-in for the /api routes. A middleware drops the session user once they are
 * no longer active, and the controller covers login, the required password change, logout, the
 * current user and presence pings. Login checks the attempt limit, authenticates and resolves the
 * stored user. It then either opens the session at once or leaves a pending MFA step in the
 * session. The session keys "utente", "mfa.pending" and "pwchange.pending" carry the state these
 * endpoints share with the login and MFA services.
 */
using Syrilio.Common;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Syrilio.Config;
using Syrilio.Mfa;
using Syrilio.Ops;
using Syrilio.User;
using Microsoft.AspNetCore.RateLimiting;
using System.Net;

namespace Syrilio.Auth;

public static class ActiveUserGate
{
    /// <summary>
    /// The activity check is resolved from the request services on each call. The second overload
    /// takes it directly.
    /// </summary>
    public static Task Invoke(HttpContext ctx, Func<Task> next)
        => Invoke(ctx, next,
            ctx.RequestServices.GetRequiredService<IUtenteAttivo>());

    public static Task Invoke(HttpContext ctx, Func<Task> next,
        IUtenteAttivo check)
    {
        // Only API paths are checked. For an inactive user the "utente" entry is removed, but the
        // request still goes on to next.
        if (ctx.Request.Path.StartsWithSegments("/api"))
        {
            Utente? who = CurrentUser.SessionUser(ctx);
            if (who is not null && !check.IsAttivo(who.Id))
                ctx.Session.Remove("utente");
        }
        return next();
    }
}

/// <summary>Login, MFA, cambio password obbligatorio, logout e presenza dell'utente di sessione.</summary>
[ApiController]
[Route("api")]
public sealed class AuthController : ControllerBase
{
    private readonly SqlAuthService _auth;
    private readonly UtenteRepository _utenti;
    private readonly WebUserPresence _presence;
    private readonly SessionLogin _login;
    private readonly MfaService _mfa;
    private readonly LoginAccessService _access;
    private readonly UsageMetrics _metrics;
    private readonly WebAccessLog _accessLog;
    private readonly LoginAttemptLimiter _attempts;

    public AuthController(
        SqlAuthService auth,
        UtenteRepository utenti,
        WebUserPresence presence,
        SessionLogin login,
        MfaService mfa,
        LoginAccessService access,
        UsageMetrics metrics,
        WebAccessLog accessLog,
        LoginAttemptLimiter attempts)
    {
        _attempts = attempts;
        _accessLog = accessLog;
        _access = access;
        _metrics = metrics;
        _auth = auth;
        _utenti = utenti;
        _presence = presence;
        _login = login;
        _mfa = mfa;
    }

    [HttpPost("login")]
    [EnableRateLimiting("login")]
    public IActionResult Login([FromBody] LoginRequest req)
    {
        // This check runs before the limiter and outside the try, so it uses no attempt and is not
        // counted as a login failure.
        if (req == null || string.IsNullOrWhiteSpace(req.Username)) throw ApiException.Validation("username", "Username obbligatorio");
        // Attempts are keyed on both the client address and the username. When an attempt is
        // refused, a Retry-After header is set before the rejection is thrown.
        if (!_attempts.TryAcquire(HttpContext.Connection.RemoteIpAddress,
                req.Username))
        {
            Response.SetRetryAfter();
            throw RateLimitSetup.Rejected();
        }
        Utente u;
        try
        {
            if (!_auth.Authenticate(req.Username, req.Password))
                throw new ApiException(HttpStatusCode.Unauthorized, "AUTH", "Credenziali non valide");

            Utente c = _utenti.FindByCodUtente(req.Username) ?? throw ApiException.Forbidden("Utente non presente in NGT_UTENTI");
            try
            {
                // A rejection here is written to the access log with code "O" and rethrown, so the
                // outer filter can still count it.
                u = _access.Resolve(c);
            }
            catch (ApiException)
            {
                _accessLog.Record("O", c.CodUtente, HttpContext.Connection.RemoteIpAddress);

                throw;
            }
        }
        catch (ApiException ex) when (ex.Status is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
        {
            // Only 401 and 403 outcomes are counted as login failures. Other statuses pass through
            // uncounted.
            _metrics.RecordLoginFailure();
            throw;
        }
        // An earlier signed-in user, pending MFA or pending password change is dropped, so no
        // stale step carries over into the new login.
        HttpContext.Session.Remove("utente");
        HttpContext.Session.Remove("mfa.pending");
        HttpContext.Session.Remove("pwchange.pending");

        // The device cookie goes to MFA. When no step is needed, the session is entered
        // immediately.
        var step = _mfa.Begin(u, Request.Cookies["qb_mfa_device"]);
        if (step == MfaLoginStep.None)
            return Ok(_login.Enter(HttpContext, u).Body);

        // Otherwise the pending state, stamped in UTC, waits in the session. The client gets
        // "enroll" or "verify", the user code and the trusted-device period.
        HttpContext.Session.SetObject("mfa.pending", MfaService.NewPending(u, step, DateTime.UtcNow));
        return Ok(new MfaChallenge(step == MfaLoginStep.Enroll ? "enroll" : "verify", u.CodUtente, _mfa.TrustedDeviceDays()));
    }

    /// <summary>
    /// With no body, FinishPasswordChange receives null values and decides the outcome.
    /// </summary>
    [HttpPost("login/password")]
    [EnableRateLimiting("login")]
    public Me ChangeRequiredPassword([FromBody] PasswordChangeRequest req)
        => _login.FinishPasswordChange(HttpContext, req?.OldPassword, req?.NewPassword, req?.Confirmation);

    [HttpPost("login/password/cancel")]
    public IActionResult CancelRequiredPassword()
    {
        HttpContext.Session.Remove("pwchange.pending");
        return NoContent();
    }

    [HttpPost("logout")]
    public IActionResult Logout()
    {
        // The close is logged with code "C" only when a session user exists. Presence, session and
        // cookie are cleared in every case.
        if (CurrentUser.SessionUser(HttpContext) is { } u)
            _accessLog.Record("C", u.CodUtente,
                HttpContext.Connection.RemoteIpAddress);
        _presence.Remove(HttpContext.Session.Id);
        HttpContext.Session.Clear();
        // cancella il cookie di sessione al client
        Response.Cookies.Delete(".AspNetCore.Session");
        return NoContent();
    }

    [HttpGet("me")]
    public Me MeEndpoint()
    {
        // Without a session user this and the presence endpoint answer 401 with code AUTH.
        var u = CurrentUser.SessionUser(HttpContext) ?? throw new ApiException(HttpStatusCode.Unauthorized, "AUTH", "Non autenticato");

        return _login.MeFor(HttpContext, u);
    }

    [HttpPost("presence")]
    public IActionResult Presence()
    {
        var u = CurrentUser.SessionUser(HttpContext) ?? throw new ApiException(HttpStatusCode.Unauthorized, "AUTH", "Non autenticato");
        _presence.Touch(HttpContext.Session.Id, u.Id);
        return NoContent();
    }

    public record LoginRequest(string Username, string Password);

    public record MfaChallenge(string Mfa, string User, int TrustedDeviceDays);

    public record PasswordChangeRequest(string OldPassword, string NewPassword, string Confirmation);
}
