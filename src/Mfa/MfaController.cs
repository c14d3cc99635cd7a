/*
 * Runs the second step of a login that has already proved the password, keeping the in-progress
 * login in the session under "mfa.pending". Each action except Cancel first reads that record
 * through RequirePending, which discards it and rejects the request once it is missing or expired.
 * Enrollment start stores a replacement record. Confirm and verify check the code through
 * MfaService, then call Finish, which clears the record, optionally sets the trusted-device cookie
 * and hands the user to SessionLogin.
 */
using System.Net;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;
using Syrilio.Auth;
using Syrilio.Common;

namespace Syrilio.Mfa;

[ApiController]
[Route("api/mfa")]
public sealed class MfaController(MfaService mfa, SessionLogin login) : ControllerBase
{
    public const string DeviceCookie = "qb_mfa_device";

    /// <summary>Starts enrollment for the user whose login awaits the second factor. Always that
    /// user's own account — the session, not the request, names who.</summary>
    [HttpPost("enroll/start")]
    public MfaEnrollmentStart StartEnrollment()
    {
        var (pending, start) = mfa.StartEnrollment(RequirePending());
        HttpContext.Session.SetObject("mfa.pending", pending); // the fresh secret replaces the first, which no longer authenticates any confirm
        return start;
    }

    [HttpPost("enroll/confirm")]
    [EnableRateLimiting("mfa")]
    public EnrollmentResult ConfirmEnrollment([FromBody] CodeRequest req)
    {
        var pending = RequirePending();
        var codes = mfa.ConfirmEnrollment(pending, req?.Code, DateTimeOffset.UtcNow, ClientIp());
        if (codes is null)
        {
            // A null from AfterEnrollmentFailure ends the attempt, so the pending record is
            // dropped and the user must log in again. Otherwise the returned record replaces the
            // stored one before the invalid-code error.
            var bounced = MfaService.AfterEnrollmentFailure(pending);
            if (bounced is null)
            {
                HttpContext.Session.Remove("mfa.pending");
                throw new ApiException(HttpStatusCode.Unauthorized, "MFA_EXPIRED",
                    "Troppi codici errati: ripetere l'accesso");
            }
            HttpContext.Session.SetObject("mfa.pending", bounced);
            throw new ApiException(HttpStatusCode.Unauthorized, "MFA_INVALID", "Codice non valido");
        }

        var outcome = Finish(pending, req.RememberDevice);
        return new EnrollmentResult(codes, outcome.User, outcome.PasswordChange);
    }

    [HttpPost("verify")]
    [EnableRateLimiting("mfa")]
    public IActionResult Verify([FromBody] CodeRequest req)
    {
        var pending = RequirePending();
        // No result is checked here, so Finish runs whenever Verify returns normally.
        mfa.Verify(pending, req?.Code, DateTimeOffset.UtcNow);
        return Ok(Finish(pending, req?.RememberDevice ?? false).Body);
    }

    [HttpPost("cancel")]
    public IActionResult Cancel()
    {
        HttpContext.Session.Remove("mfa.pending");
        return NoContent();
    }

    private LoginOutcome Finish(MfaPending pending, bool rememberDevice)
    {
        // Clearing the record before entering means the same pending login cannot be finished a
        // second time.
        HttpContext.Session.Remove("mfa.pending");
        if (rememberDevice)
        {
            var issued = mfa.IssueTrustedDevice(pending.User.Id, Request.Headers.UserAgent.ToString(), ClientIp());
            // When IssueTrustedDevice returns null, no cookie is set. Otherwise the raw token is
            // stored in the cookie for the returned number of days.
            if (issued is var (raw, days))
                Response.Cookies.Append(DeviceCookie, raw, DeviceCookieOptions(Request, days));
        }
        return login.Enter(HttpContext, pending.User);
    }

    private MfaPending RequirePending()
    {
        var pending = HttpContext.Session.GetObject<MfaPending>("mfa.pending");
        // The <= comparison treats a record at exactly its expiry instant as already expired.
        if (pending is null || pending.ExpiresAtUtc <= DateTime.UtcNow)
        {
            HttpContext.Session.Remove("mfa.pending");
            throw new ApiException(HttpStatusCode.Unauthorized, "MFA_EXPIRED",
                "Sessione di accesso scaduta: ripetere l'accesso");
        }
        return pending;
    }

    /// <summary>
    /// This is null when the connection has no remote address.
    /// </summary>
    private string? ClientIp() => HttpContext.Connection.RemoteIpAddress?.ToString();

    /// <summary>Shared with the login path: both set the same trusted-device cookie.</summary>
    public static CookieOptions DeviceCookieOptions(HttpRequest request, int days) => new()
    {
        HttpOnly = true,
        Secure = request.IsHttps,
        SameSite = SameSiteMode.Strict,
        IsEssential = true,
        Path = "/",
        Expires = DateTimeOffset.UtcNow.AddDays(days),
    };

    public record CodeRequest(string? Code, bool RememberDevice);

    public record EnrollmentResult(
        IReadOnlyList<string>? RecoveryCodes,
        Me User,
        PasswordChangeChallenge? PasswordChange);
}
