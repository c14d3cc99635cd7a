using System.Net;
using Microsoft.AspNetCore.DataProtection;
using Syrilio.Common;
using Syrilio.User;

namespace Syrilio.Mfa;

/// <summary>
/// Logica del login a due fattori: decide il passaggio successivo dopo la password, gestisce
/// l'enrollment (QR → prima verifica), la verifica del codice (con antireplay e lockout) e il
/// ricordo del browser. Il segreto TOTP non è mai in chiaro in giro: in tabella e nello stato
/// pendente viaggia cifrato con Data Protection; in RAM compare solo per il tempo di una verifica.
/// </summary>
public class MfaService
{
    public const string PendingKey = "mfa.pending";

    /// <summary>Intestazione dell'app autenticatore: fissa e senza dati dell'utente.</summary>
    public const string Issuer = "Syrilio";

    /// <summary>
    /// Only collaborators are held here; every call reads the enrollment and policy afresh from the
    /// repository.
    /// </summary>
    private readonly MfaRepository _repo;
    private readonly IDataProtector _protector;

    public MfaService(MfaRepository repo, IDataProtectionProvider dataProtection)
    {
        _repo = repo;
        // The purpose string isolates these ciphertexts: changing it makes every stored SecretEnc
        // unreadable.
        _protector = dataProtection.CreateProtector("Syrilio.Mfa.TotpSecret.v1");
    }

    /// <summary>
    /// Passaggio successivo dopo che password e stato dell'utente sono risultati corretti.
    /// </summary>
    public MfaLoginStep Begin(Utente u, string? deviceToken)
    {
        // With MFA switched off globally, the password alone completes sign-in, whatever
        // enrollment exists.
        if (!_repo.IsEnabled()) return MfaLoginStep.Complete;

        var enrolled = _repo.FindEnrollment(u.Id) is not null;
        var days = TrustedDeviceDays();
        // A browser counts as trusted only for an enrolled user, with remembering enabled and a
        // token present; short-circuiting means the repository is not touched otherwise.
        var trusted = enrolled && days > 0 && !string.IsNullOrEmpty(deviceToken)
            && _repo.TouchTrustedDevice(u.Id, DeviceToken.Hash(deviceToken!), days);

        return MfaPolicy.Decide(mfaEnabled: true, enrolled, trusted);
    }

    /// <summary>Durata del "ricordo" del browser in giorni; 0 se disabilitata.</summary>
    public int TrustedDeviceDays() => MfaPolicy.TrustedDeviceDays(_repo.TrustedDeviceDays());

    /// <summary>
    /// Prepara l'enrollment: riusa il segreto già presente nello stato pendente oppure ne genera
    /// uno nuovo, e lo restituisce per la visualizzazione.
    /// </summary>
    public (MfaPending Pending, MfaEnrollmentStart Start) StartEnrollment(MfaPending pending)
    {
        RequireStep(pending, MfaLoginStep.Enroll);

        // Reusing the pending secret keeps the QR already scanned valid when the page is reloaded;
        // only the first call generates one.
        var secret = pending.SecretEnc is { } enc ? _protector.Unprotect(enc) : Totp.NewSecret();
        var pendingWithSecret = pending with { SecretEnc = _protector.Protect(secret) };

        // The user code is the account label; without it the numeric id is written with invariant
        // culture so the label does not vary by locale.
        var account = pending.User.CodUtente ?? pending.User.Id.ToString(System.Globalization.CultureInfo.InvariantCulture);
        var start = new MfaEnrollmentStart(
            Base32.Encode(secret),
            Totp.OtpAuthUri(secret, IssuerFor(_repo.CompanyName()), account),
            account);

        return (pendingWithSecret, start);
    }

    /// <summary>
    /// Seconda stretta di mano: se il codice corrisponde al segreto pendente, l'enrollment viene
    /// salvato e vengono restituiti i codici di recupero (in chiaro una volta sola). Null se il codice
    /// non corrisponde.
    /// </summary>
    public IReadOnlyList<string>? ConfirmEnrollment(MfaPending pending, string code, DateTimeOffset now, string? ip)
    {
        RequireStep(pending, MfaLoginStep.Enroll);
        if (pending.SecretEnc is null)
            throw new ApiException(HttpStatusCode.BadRequest, "MFA_STATE", "Generare prima il codice QR");

        var secret = _protector.Unprotect(pending.SecretEnc);
        // The accepted step is stored at enrollment, so the same code cannot then be replayed at
        // the first verification.
        if (Totp.Verify(secret, code, now) is not { } step) return null;

        var codes = RecoveryCodes.Generate();
        var enrolled = _repo.Enroll(
            pending.User.Id,
            pending.SecretEnc,
            step,
            ip,
            codes.Select(c => RecoveryCodes.Hash(RecoveryCodes.Normalize(c))!));

        // Enrollment in parallelo dallo stesso account: niente di applicato, si ripete l'accesso.
        if (!enrolled)
            throw new ApiException(HttpStatusCode.Conflict, "MFA_ALREADY_ENROLLED",
                "L'autenticazione a due fattori è già stata attivata per questo utente: ripetere l'accesso");

        return codes;
    }

    /// <summary>
    /// Registra un errore e restituisce lo stato successivo se restano tentativi; altrimenti null:
    /// l'utente è fuori flusso e deve rifare la password.
    /// </summary>
    public static MfaPending? AfterEnrollmentFailure(MfaPending pending)
    {
        var attempts = pending.EnrollAttempts + 1;
        // The fifth failure ends the flow: counts 1 to 4 keep the state, and 4 + 1 = 5 returns
        // null.
        return attempts >= 5 ? null : pending with { EnrollAttempts = attempts };
    }

    /// <summary>
    /// Verifica il codice rispetto all'enrollment salvato: un codice a 6 cifre vale come TOTP,
    /// qualsiasi altra forma come codice di recupero (normalizzato e hashato). Rallenta i tentativi
    /// e impone l'antireplay.
    /// </summary>
    public void Verify(MfaPending pending, string code, DateTimeOffset now)
    {
        RequireStep(pending, MfaLoginStep.Verify);

        var enrollment = _repo.FindEnrollment(pending.User.Id)
            ?? throw new ApiException(HttpStatusCode.Unauthorized, "MFA_EXPIRED", "Ripetere l'accesso");

        // Lock and failure timing use the database clock, not the caller's now, so application
        // servers with different clocks agree.
        if (MfaPolicy.IsLocked(enrollment.LockedUntil, enrollment.DbNow))
            throw new ApiException(HttpStatusCode.Forbidden, "MFA_LOCKED",
                "Troppi codici errati: riprovare fra qualche minuto");

        // Exactly six digits, spaces aside, always goes down the TOTP path and is never tried as a
        // recovery code.
        if (Totp.Normalize(code) is { } digits)
        {
            var secret = _protector.Unprotect(enrollment.SecretEnc);
            // Both must hold: the code matches a step after LastStep, and the repository accepts
            // that step, which blocks two parallel requests using the same code.
            if (Totp.Verify(secret, digits, now, enrollment.LastStep) is { } step
                && _repo.AcceptStep(enrollment.IdUtente, step))
            {
                return;
            }
        }
        else if (RecoveryCodes.Normalize(code) is { } recovery
            && _repo.ConsumeRecoveryCode(enrollment.IdUtente, RecoveryCodes.Hash(recovery)!))
        {
            return;
        }

        // Reached by any wrong TOTP, unknown or spent recovery code, or rejected step; every
        // failure counts toward the lock.
        var (attempts, lockedUntil) = MfaPolicy.AfterFailure(enrollment.FailedAttempts, enrollment.DbNow);
        _repo.RecordFailure(enrollment.IdUtente, attempts, lockedUntil);

        // The failure that triggers the lock answers with the same error as an existing lock.
        throw lockedUntil is null
            ? new ApiException(HttpStatusCode.Unauthorized, "MFA_INVALID", "Codice non valido")
            : new ApiException(HttpStatusCode.Forbidden, "MFA_LOCKED", "Troppi codici errati: riprovare fra qualche minuto");
    }

    /// <summary>
    /// Ricordo del browser dopo un accesso a due fattori riuscito: se la policy lo abilita,
    /// restituisce il token da mettere nel cookie.
    /// </summary>
    public (string Token, int Days)? IssueTrustedDevice(int idUtente, string? userAgent, string? ip)
    {
        var days = TrustedDeviceDays();
        if (days <= 0) return null;

        var token = DeviceToken.New();
        _repo.AddTrustedDevice(idUtente, DeviceToken.Hash(token), TimeSpan.FromDays(days), userAgent, ip);
        return (token, days);
    }

    /// <summary>
    /// Nome dell'organizzazione ripulito per stare nel prefisso dell'emittente, che ha un tetto
    /// di caratteri negli autenticatori: se non resta nulla, l'emittente fisso.
    /// </summary>
    public static string IssuerFor(string? companyName)
    {
        // A colon would split the otpauth label into issuer and account, so it becomes a space;
        // repeated spaces then collapse to one.
        var name = (companyName ?? "").Replace(":", " ", StringComparison.Ordinal).Trim();
        while (name.Contains("  ", StringComparison.Ordinal)) name = name.Replace("  ", " ", StringComparison.Ordinal);
        if (name.Length == 0) return Issuer;
        // 40 characters at most, trimmed again so a cut does not leave a trailing space.
        if (name.Length > 40) name = name[..40].TrimEnd();
        return $"{Issuer} - {name}";
    }

    /// <summary>Stato pendente nuovo, con la scadenza dell'intera stretta di mano.</summary>
    public static MfaPending NewPending(Utente u, MfaLoginStep step, DateTime utcNow)
        => new(u, step, utcNow + MfaPolicy.PendingLifetime, SecretEnc: null, EnrollAttempts: 0);

    private static void RequireStep(MfaPending pending, MfaLoginStep step)
    {
        // Each operation belongs to a single phase; a state from another phase is refused before
        // any secret is decrypted.
        if (pending.Step != step)
            throw new ApiException(HttpStatusCode.BadRequest, "MFA_STATE", "Operazione non valida in questa fase");
    }
}
