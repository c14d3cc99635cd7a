/*
 * Signs a user into the HTTP session, adding a forced password change when one is due. Enter
 * either completes the login at once or stores a pending change in session and returns a
 * challenge. FinishPasswordChange later consumes that entry, re-checks the user and changes the
 * password. Completing stores the user, records metrics and an access-log opening, then builds the
 * Me response the same way MeFor does.
 */
using Dapper;
using Microsoft.AspNetCore.Http;
using Syrilio.Common;
using Syrilio.Ops;
using Syrilio.PostaInArrivo;
using Syrilio.Privilegi;
using Syrilio.Common.Visibility;
using Syrilio.Personale;
using Syrilio.User;

namespace Syrilio.Auth;

public sealed class SessionLogin
{
    /// <summary>
    /// Session key shared by Enter, which writes the pending change, and FinishPasswordChange,
    /// which reads and clears it.
    /// </summary>
    private const string PwKey = "pwchange.pending";

    private readonly PrivilegiRepository _privilegi;
    private readonly WebUserPresence _presence;
    private readonly UsageMetrics _metrics;
    private readonly WebAccessLog _accessLog;
    private readonly PasswordService _passwords;
    private readonly UtenteRepository _utenti;
    private readonly LoginAccessService _access;
    /// <summary>
    /// Optional; when it is absent, MeFor reports PostaInArrivo as false.
    /// </summary>
    private readonly PostaAccess? _posta;

    public SessionLogin(PrivilegiRepository privilegi, WebUserPresence presence, UsageMetrics metrics,
                        WebAccessLog accessLog, PasswordService passwords, UtenteRepository utenti,
                        LoginAccessService access, PostaAccess? posta = null)
    {
        _posta = posta;
        _accessLog = accessLog;
        _privilegi = privilegi; _presence = presence; _metrics = metrics;
        _passwords = passwords; _utenti = utenti; _access = access;
    }

    public LoginOutcome Enter(HttpContext ctx, Utente u)
    {
        ctx.Session.Remove(PwKey);                // nessun challenge stantio da un login precedente
        var reason = _passwords.RequiredChange(u);
        if (reason is null) return new LoginOutcome(Complete(ctx, u), null);

        // The user is not stored in session as signed in until the change succeeds; only this
        // pending entry is.
        ctx.Session.SetObject(PwKey, PasswordChange.NewPending(u, reason, DateTime.UtcNow));
        var policy = _passwords.LoadPolicy();
        return new LoginOutcome(null, new PasswordChangeChallenge(
            reason, u.CodUtente, PasswordChange.MessageOf(reason), policy.Complex, policy.Minimum));
    }

    /// <summary>Completa il cambio password forzato ed entra. Il pending è in sessione dal login;
    /// l'utente viene riletto e riverificato prima del cambio.</summary>
    public Me FinishPasswordChange(HttpContext ctx, string oldPassword, string newPassword, string? confirmation)
    {
        // A missing entry and one past its expiry are handled alike: the entry is dropped and the
        // caller must sign in again.
        var pending = ctx.Session.GetObject<PasswordChangePending>(PwKey);
        if (pending is null || pending.ExpiresAtUtc <= DateTime.UtcNow)
        {
            ctx.Session.Remove(PwKey);
            throw new ApiException(System.Net.HttpStatusCode.Unauthorized, "PASSWORD_CHANGE_EXPIRED", "Sessione di accesso scaduta: ripetere l'accesso");
        }

        Utente u;
        try
        {
            // Re-reading by code catches a user deleted or replaced since Enter. A null result or
            // a different Id both fail the comparison below and end in ApiException.Forbidden.
            var fresh = _utenti.FindByCodUtente(pending.User.CodUtente ?? "");
            if (fresh?.Id != pending.User.Id) throw ApiException.Forbidden("Utente non presente in NGT_UTENTI");
            // Any ApiException from the lookup or from Resolve also discards the pending entry, so
            // a rejected user cannot retry on it.
            u = _access.Resolve(fresh);
        }
        catch (ApiException) { ctx.Session.Remove(PwKey); throw; }

        // The pending entry is removed only after Change returns, so if Change throws, the entry
        // stays and the user can retry until it expires.
        _passwords.Change(u, oldPassword, newPassword, confirmation);
        ctx.Session.Remove(PwKey);
        return Complete(ctx, u);
    }

    private Me Complete(HttpContext ctx, Utente u)
    {
        // Both callers have already removed any pending entry before this point, so only the
        // signed-in user remains in session.
        ctx.Session.SetObject("utente", u);
        _metrics.RecordLogin(u.Id, u.LightKords is not null);
        _accessLog.Record(WebAccessLog.Opened, u.CodUtente, ctx.Connection.RemoteIpAddress);
        return MeFor(ctx, u);
    }

    /// <summary>/auth/me per un utente già in sessione.</summary>
    public Me MeFor(HttpContext ctx, Utente u)
    {
        // Ogni risposta conta come segno di presenza della sessione.
        _presence.Touch(ctx.Session.Id, u.Id);
        var (progettiIsAdmin, progettiCanMove) = ProgettiAdminMove(u);
        var me = Me.Of(
            u,
            Privs(u, 5), Privs(u, 7), Privs(u, 46), Privs(u, 6), Privs(u, 14), Privs(u, 4), Privs(u, 8), Privs(u, 69),
            _privilegi.HasManageForKordApp(u.Id, 69),
            _privilegi.HasPers1ForKordApp(u.Id, 69),
            Privs(u, 38), Privs(u, 22),
            progettiIsAdmin, progettiCanMove,
            Privs(u, 40), Privs(u, 9), Privs(u, 10), Privs(u, 68), _privilegi.HasPers1OrPers2ForKordApp(u.Id, 5),
            Privs(u, 15),
            _privilegi.ForUserKordApp(u.Id, 28),
            u.TipoUtente == 2,
            _privilegi.PersFlagsForKordApp(u.Id, 28).Print);
        return me with
        {
            PostaInArrivo = _posta?.IsEnabled(u.Id) ?? false,
            PersonaleCanChangeTipo = PersonaleCanChangeTipo(u.Id),
        };
    }

    private bool PersonaleCanChangeTipo(int userId)
    {
        var personale = _privilegi.PersFlagsForKordApp(userId, 7);
        return PersonaleTipoAccess.CanChange(personale.Pers1, personale.Pers2);
    }

    private Privilegi.Privilegi Privs(Utente u, int kordApp) => _privilegi.ForUserKordApp(u.Id, kordApp);

    /// <summary>Progetti: Pers1/Pers2 danno l'amministrazione; Pers1/Pers2/Pers3 lo spostamento.</summary>
    private (bool IsAdmin, bool CanMove) ProgettiAdminMove(Utente u)
    {
        // Example: only Pers3 set gives (false, true); Pers1 or Pers2 set gives (true, true); no
        // flag set gives (false, false).
        var flags = _privilegi.PersFlagsForKordApp(u.Id, 38);
        return (flags.Pers1 || flags.Pers2,
                flags.Pers1 || flags.Pers2 || flags.Pers3);
    }
}
