/*
 * Runs the second login factor after a good password, carrying an MfaPending record between calls.
 * Begin asks the repository whether MFA is on, whether the user is enrolled and whether a
 * presented device token matches a trusted device, and MfaPolicy.Decide turns those answers into
 * the next step. Every later step method first checks the pending step through RequireStep.
 * Enrollment keeps the protected secret in the pending record, so StartEnrollment must run before
 * ConfirmEnrollment. Verify accepts either a TOTP code or a recovery code, and stores each failure
 * toward a lockout that is measured on the database clock.
 */
using System.Data;
using System.Globalization;
using System.Net;
using Dapper;
using Microsoft.AspNetCore.DataProtection;
using Syrilio.Common;
using Syrilio.Config;
using Syrilio.User;

namespace Syrilio.Mfa;

/// <summary>
/// Two-factor authentication: TOTP (RFC 6238) with backup recovery codes, plus "remember
/// this device" tokens.
///
/// After a good password the login either completes, or asks the user to enroll (the secret
/// is shown for manual entry and as an otpauth:// URI for a QR code, confirmed with a code,
/// after which the recovery codes are shown once), or asks for a code (6-digit code or
/// recovery code). A valid trusted-device token skips the prompt.
/// </summary>
public class MfaService
{
    /// <summary>Session key of the pending (half-authenticated) state.</summary>
    public const string PendingKey = "mfa.pending";

    /// <summary>The authenticator-app account issuer.</summary>
    public const string Issuer = "Syrilio";

    private readonly MfaRepository _repo;
    private readonly IDataProtector _protector;

    public MfaService(MfaRepository repo, IDataProtectionProvider dataProtection)
    {
        _repo = repo;
        // The purpose string isolates this protector: data protected under any other purpose
        // cannot be unprotected here, and changing it makes stored secrets unreadable.
        _protector = dataProtection.CreateProtector("Syrilio.Mfa.TotpSecret.v1");
    }

    /// <summary>After a good password: what should this login do next?</summary>
    public MfaLoginStep Begin(Syrilio.User.Utente u, string? deviceToken)
    {
        // Returning here skips the enrollment lookup and leaves trusted-device rows untouched.
        if (!_repo.IsEnabled()) return MfaLoginStep.Complete;                    // switched off for this environment
        var enrolled = _repo.FindEnrollment(u.Id) is not null;
        var days = TrustedDeviceDays();
        // Short-circuiting means TouchTrustedDevice runs only for an enrolled user with positive
        // trust days and a non-empty token, and the repository sees only the token's hash.
        var trusted = enrolled && days > 0
                      && !string.IsNullOrEmpty(deviceToken)
                      && _repo.TouchTrustedDevice(u.Id, DeviceToken.Hash(deviceToken!), days);
        // mfaOn is fixed to true because the disabled case has already returned.
        return MfaPolicy.Decide(mfaEnabled: true, enrolled, trusted);
    }

    /// <summary>
    /// The stored setting passes through MfaPolicy; a result of 0 or less turns trusted devices off
    /// both in Begin and in IssueTrustedDevice.
    /// </summary>
    public int TrustedDeviceDays() => MfaPolicy.TrustedDeviceDays(_repo.TrustedDeviceDays());

    /// <summary>
    /// Starts enrollment: the secret is kept across a wrong confirmation code, so re-scanning
    /// the same QR always works. Returns the updated pending state and what to show
    /// (manual-entry secret + otpauth:// URI for the QR code).
    /// </summary>
    public (MfaPending pending, MfaEnrollmentStart start) StartEnrollment(MfaPending pending)
    {
        RequireStep(pending, MfaLoginStep.Enroll);
        // Reuses the secret of an earlier call when the pending state holds one; otherwise it
        // draws 20 fresh random bytes.
        var secret = pending.SecretEnc is { } enc ? _protector.Unprotect(enc) : Totp.NewSecret();
        // Without a user code, the label falls back to the numeric id, formatted with the
        // invariant culture.
        var account = pending.User.CodUtente ?? pending.User.Id.ToString(CultureInfo.InvariantCulture);
        var start = new MfaEnrollmentStart(
            Base32.Encode(secret),
            Totp.OtpAuthUri(secret, IssuerFor(_repo.CompanyName()), account),
            account);
        // The secret goes back only inside the returned copy of pending, so the caller must store
        // that copy, or ConfirmEnrollment throws MFA_STATE.
        return (pending with { SecretEnc = _protector.Protect(secret) }, start);
    }

    /// <summary>
    /// Confirms the first code and turns MFA on: stores the secret, seeds the replay guard at
    /// the accepted step and issues fresh recovery codes (returned in clear <b>once</b>).
    /// A wrong code returns null – the caller keeps the pending state (attempts capped at
    /// 5, after which it is dropped and login starts over).
    /// </summary>
    public IReadOnlyList<string>? ConfirmEnrollment(MfaPending pending, string code, DateTimeOffset now, string? ip)
    {
        RequireStep(pending, MfaLoginStep.Enroll);
        if (pending.SecretEnc is null)
            throw new ApiException(HttpStatusCode.BadRequest, "MFA_STATE", "Generare prima il codice QR");
        var secret = _protector.Unprotect(pending.SecretEnc);
        // No replay floor is passed, because nothing has been accepted yet for this user.
        var step = Totp.Verify(secret, code, now, null);
        if (step is null) return null;

        var codes = RecoveryCodes.Generate();
        // Each code is normalized before hashing so that the stored hash matches what Verify
        // computes from typed input. A false result means an enrollment already exists, and this
        // becomes a 409.
        if (!_repo.Enroll(pending.User.Id, pending.SecretEnc, step.Value, ip,
                codes.Select(c => RecoveryCodes.Hash(RecoveryCodes.Normalize(c)!))))
            throw new ApiException(HttpStatusCode.Conflict, "MFA_ALREADY_ENROLLED",
                "L'autenticazione a due fattori è già stata attivata per questo utente: ripetere l'accesso");
        return codes;
    }

    /// <summary>Bounds-check a failed enrollment confirmation; null = drop the pending state.</summary>
    public static MfaPending? AfterEnrollmentFailure(MfaPending pending)
    {
        // Example: 3 earlier failures become 4 and the state is kept, while a fifth failure (4
        // becoming 5) returns null.
        var n = pending.EnrollAttempts + 1;
        return n < 5 ? pending with { EnrollAttempts = n } : null;
    }

    /// <summary>
    /// Verifies a login code. Throws <see cref="ApiException"/> on a wrong code, or once the
    /// lockout threshold is hit.
    /// </summary>
    public void Verify(MfaPending pending, string code, DateTimeOffset now)
    {
        RequireStep(pending, MfaLoginStep.Verify);
        // A missing enrollment is reported as an expired login rather than as an invalid code.
        var r = _repo.FindEnrollment(pending.User.Id)
                ?? throw new ApiException(HttpStatusCode.Unauthorized, "MFA_EXPIRED", "Ripetere l'accesso");
        // LockedUntil is compared with the database's own clock, so the app server's clock plays
        // no part in lockout.
        if (MfaPolicy.IsLocked(r.LockedUntil, r.DbNow))
            throw new ApiException(HttpStatusCode.Forbidden, "MFA_LOCKED", "Troppi codici errati: riprovare fra qualche minuto");

        var ok = false;
        // Input that normalizes to six digits is checked only as a TOTP code, and anything else
        // only as a recovery code.
        if (Totp.Normalize(code) is not null)
        {
            var step = Totp.Verify(_protector.Unprotect(r.SecretEnc), code, now, r.LastStep);
            // A matching step still counts as a failure unless the repository accepts it.
            if (step is long s) ok = _repo.AcceptStep(r.IdUtente, s);
        }
        else
        {
            var short_ = RecoveryCodes.Normalize(code);
            // A recovery code that is unknown or already used makes the consume call return false,
            // which counts as a failure.
            if (short_ is not null) ok = _repo.ConsumeRecoveryCode(r.IdUtente, RecoveryCodes.Hash(short_));
        }
        if (ok) return;

        // The new count and any lock time are written before either exception is thrown, so both
        // kinds of failure are persisted.
        var (attempts, until) = MfaPolicy.AfterFailure(r.FailedAttempts, r.DbNow);
        _repo.RecordFailure(r.IdUtente, attempts, until);
        // The failure that trips the lock reports MFA_LOCKED at once instead of MFA_INVALID.
        if (until is not null)
            throw new ApiException(HttpStatusCode.Forbidden, "MFA_LOCKED", "Troppi codici errati: riprovare fra qualche minuto");
        throw new ApiException(HttpStatusCode.Unauthorized, "MFA_INVALID", "Codice non valido");
    }

    /// <summary>
    /// After a good login: issue the remember-this-device token (null when disabled) and
    /// store its hash.
    /// </summary>
    public (string token, int days)? IssueTrustedDevice(int idUtente, string? userAgent, string? ip)
    {
        var days = TrustedDeviceDays();
        if (days <= 0) return null;
        // The clear token is returned to the caller only here; the database receives just its hash
        // and a lifetime of the given number of days.
        var token = DeviceToken.New();
        _repo.AddTrustedDevice(idUtente, DeviceToken.Hash(token), TimeSpan.FromDays(days), userAgent, ip);
        return (token, days);
    }

    /// <summary>
    /// The authenticator-app account label: "Syrilio - Acme Srl".
    /// Google Authenticator splits on the first ':' of the URI value, so that character is
    /// removed from the company name rather than escaped.
    /// </summary>
    public static string IssuerFor(string? companyName)
    {
        // Example: "Acme: Srl" becomes "Acme  Srl", then "Acme Srl" after collapsing spaces,
        // giving "Syrilio - Acme Srl". Null or blank input gives "Syrilio".
        var name = (companyName ?? "").Replace(":", " ", StringComparison.Ordinal).Trim();
        while (name.Contains("  ", StringComparison.Ordinal)) name = name.Replace("  ", " ", StringComparison.Ordinal);
        if (name.Length == 0) return Issuer;
        // Names are cut to 40 characters, and any space left at the cut is trimmed.
        if (name.Length > 40) name = name[..40].TrimEnd();
        return $"{Issuer} - {name}";
    }

    /// <summary>
    /// The pending state expires MfaPolicy.PendingLifetime after the given UTC time.
    /// </summary>
    public static MfaPending NewPending(Syrilio.User.Utente u, MfaLoginStep step, DateTime utcNow)
        => new(u, step, utcNow + MfaPolicy.PendingLifetime);

    private static void RequireStep(MfaPending pending, MfaLoginStep step)
    {
        if (pending.Step != step)
            throw new ApiException(HttpStatusCode.BadRequest, "MFA_STATE", "Operazione non valida in questa fase");
    }
}
