/*
 * Serves the sign-in flow under /api. Login checks the attempt limit, the credentials, the user
 * record and the access rules. It then clears any earlier sign-in state and either stores a
 * pending MFA step or opens the session directly. Other endpoints finish or cancel a pending
 * forced password change, and logout records the exit, drops presence, clears the session and
 * deletes its cookie. Me and presence need a session user and answer 401 without one.
 */
using Microsoft.AspNetCore.Mvc;
using Syrilio.Common;
using Syrilio.Auth;
using Syrilio.Config;
using Syrilio.Mfa;
using Syrilio.Ops;
using Syrilio.User;

namespace Syrilio.Auth;

[ApiController, Route("api")]
public sealed class AuthController(SqlAuthService auth, UtenteRepository utenti, WebUserPresence presence, SessionLogin login,
    MfaService mfa, LoginAccessService access, UsageMetrics metrics, WebAccessLog accessLog, LoginAttemptLimiter attempts) : ControllerBase
{
    /// <summary>`POST /api/login`.</summary>
    [HttpPost("login"), Microsoft.AspNetCore.RateLimiting.EnableRateLimiting("login")]
    public IActionResult Login([FromBody] LoginRequest req)
    {
        if (req is null || string.IsNullOrWhiteSpace(req.Username))
            throw ApiException.Validation("username", "Username obbligatorio");
        // The limiter is keyed by client address and username, and it runs before the credentials
        // are checked, so rejected attempts never reach the authenticator.
        if (!attempts.TryAcquire(HttpContext.Connection.RemoteIpAddress, req.Username))
        {
            RateLimitSetup.SetRetryAfter(Response);
            throw RateLimitSetup.Rejected();
        }
        Utente user;
        try
        {
            if (!auth.Authenticate(req.Username, req.Password))
                throw new ApiException(System.Net.HttpStatusCode.Unauthorized, "AUTH", "Credenziali non valide");
            var raw = utenti.FindByCodUtente(req.Username)
                      ?? throw ApiException.Forbidden("Utente non presente in NGT_UTENTI");
            try { user = access.Resolve(raw); }
            catch (ApiException) { accessLog.Record("O", raw.CodUtente, HttpContext.Connection.RemoteIpAddress); throw; }
        }
        catch (ApiException ex) when (ex.Status is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden)
        {
            // Only 401 and 403 errors are counted as failed logins. Other statuses pass through
            // the filter uncounted.
            metrics.RecordLoginFailure();
            throw;
        }

        // Clears whatever an earlier attempt left behind, so a stale user, MFA step or password
        // change cannot carry into this login.
        HttpContext.Session.Remove("utente");
        HttpContext.Session.Remove("mfa.pending");
        HttpContext.Session.Remove("pwchange.pending");
        // The device cookie is handed to the MFA service together with the user. Complete means that
        // no MFA step is required.
        var step = mfa.Begin(user, Request.Cookies["qb_mfa_device"]);
        if (step != MfaLoginStep.Complete)
        {
            // The pending step is stored with a UTC timestamp, and the session user is not set
            // until MFA is completed.
            HttpContext.Session.SetObject("mfa.pending", MfaService.NewPending(user, step, DateTime.UtcNow));
            return Ok(new MfaChallenge(step == MfaLoginStep.Enroll ? "enroll" : "verify", user.CodUtente, mfa.TrustedDeviceDays()));
        }
        return Ok(login.Enter(HttpContext, user).Body);
    }

    public record MfaChallenge(string Mfa, string User, int TrustedDeviceDays);

    public record LoginRequest(string Username, string Password);

    /// <summary>Completa il cambio password obbligatorio.</summary>
    [HttpPost("login/password"), Microsoft.AspNetCore.RateLimiting.EnableRateLimiting("login")]
    public Me ChangeRequiredPassword([FromBody] PasswordChangeRequest req)
        => login.FinishPasswordChange(HttpContext, req?.OldPassword, req?.NewPassword, req?.Confirmation);

    /// <summary>Annulla il cambio password in sospeso.</summary>
    [HttpPost("login/password/cancel")]
    public IActionResult CancelRequiredPassword()
    {
        // Only the pending change is dropped. Any other session data stays as it is.
        HttpContext.Session.Remove("pwchange.pending");
        return NoContent();
    }

    public record PasswordChangeRequest(string OldPassword, string NewPassword, string Confirmation);

    /// <summary>POST /api/logout.</summary>
    [HttpPost("logout")]
    public IActionResult Logout()
    {
        if (CurrentUser.SessionUser(HttpContext) is { } user)
            accessLog.Record("C", user.CodUtente, HttpContext.Connection.RemoteIpAddress);
        // Presence is keyed by session id, so it is removed before the session is cleared.
        presence.Remove(HttpContext.Session.Id);
        HttpContext.Session.Clear();
        // Non solo svuotata: il client può presentarsi ancora col cookie vecchio.
        Response.Cookies.Delete(".AspNetCore.Session");
        return NoContent();
    }

    /// <summary>GET /api/me.</summary>
    [HttpGet("me")]
    public Me MeEndpoint()
    {
        var user = CurrentUser.SessionUser(HttpContext)
                   ?? throw new ApiException(System.Net.HttpStatusCode.Unauthorized, "AUTH", "Non autenticato");
        return login.MeFor(HttpContext, user);
    }

    /// <summary>Heartbeat di applicativo.</summary>
    [HttpPost("presence")]
    public IActionResult Presence()
    {
        var user = CurrentUser.SessionUser(HttpContext)
                   ?? throw new ApiException(System.Net.HttpStatusCode.Unauthorized, "AUTH", "Non autenticato");
        // Refreshes presence for this session id and its user.
        presence.Touch(HttpContext.Session.Id, user.Id);
        return NoContent();
    }
}
