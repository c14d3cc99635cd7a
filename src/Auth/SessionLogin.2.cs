using Microsoft.AspNetCore.Http;
using Syrilio.Common;
using Syrilio.Ops;
using Syrilio.Privilegi;
using Syrilio.User;

namespace Syrilio.Auth;

/// <summary>Su login riuscito: salva l'utente in sessione e rende le flag di accesso (§1.5).
/// <para>If the password policy requests a change, the session becomes a password-change
/// challenge (stored separately so no protected endpoint authorises from it): no utente,
/// no privileges, no usage metric and no access-log entry until the change completes.</para></summary>
public sealed class SessionLogin
{
    private readonly PrivilegiRepository _privilegi;
    private readonly WebUserPresence _presence;
    private readonly UsageMetrics _metrics;
    private readonly WebAccessLog _accessLog;
    private readonly PasswordService _passwords;
    private readonly UtenteRepository _utenti;
    private readonly LoginAccessService _access;
    private readonly Syrilio.PostaInArrivo.PostaAccess? _posta;

    public SessionLogin(PrivilegiRepository privilegi, WebUserPresence presence, UsageMetrics metrics,
        WebAccessLog accessLog, PasswordService passwords, UtenteRepository utenti,
        LoginAccessService access, Syrilio.PostaInArrivo.PostaAccess? posta = null)
    { _posta = posta; _accessLog = accessLog; _privilegi = privilegi; _presence = presence; _metrics = metrics; _passwords = passwords; _utenti = utenti; _access = access; }

    /// <summary>Ends a successful primary authentication. This is the single place where the
    /// password-policy check reaches an authenticated path: a user who must change the password
    /// receives a challenge INSTEAD of an established session. The stale challenge is removed
    /// first, so a new login attempt supersedes any earlier one.</summary>
    public LoginOutcome Enter(HttpContext ctx, Utente u)
    {
        // Removing the old challenge first means a login that ends in a full session leaves no
        // password-change challenge behind. FinishPasswordChange could otherwise still act on an
        // earlier one.
        ctx.Session.Remove("pwchange.pending");
        var cause = _passwords.RequiredChange(u);
        // With no required change the session is established at once, and the outcome carries no
        // challenge.
        if (cause is null) return new LoginOutcome(Complete(ctx, u), null);
        // The challenge is stored under its own key and "utente" is never set here. Code that
        // reads only "utente" therefore sees no logged-in user until the change completes.
        ctx.Session.SetObject("pwchange.pending",
            PasswordChange.NewPending(u, cause, DateTime.UtcNow));
        // The policy is sent with the challenge so the client can show the complexity and
        // minimum-length rules before the user submits.
        var policy = _passwords.LoadPolicy();
        return new LoginOutcome(null, new PasswordChangeChallenge(cause, u.CodUtente,
            PasswordChange.MessageOf(cause), policy.Complex, policy.Minimum));
    }

    /// <summary>Completes a pending change: validates the challenge, re-resolves the account
    /// exactly as login does, changes the password through <see cref="PasswordService"/> (which
    /// owns verification, policy and clearing), then establishes the session. Every failure keeps
    /// the session a challenge.</summary>
    public Me FinishPasswordChange(HttpContext ctx, string oldPassword, string newPassword, string confirmation)
    {
        var pending = ctx.Session.GetObject<PasswordChangePending>("pwchange.pending");
        // A missing challenge and an expired one get the same 401. In both cases the user must log
        // in again, and the stale entry is dropped.
        if (pending is null || pending.ExpiresAtUtc <= DateTime.UtcNow)
        {
            ctx.Session.Remove("pwchange.pending");
            throw new ApiException(System.Net.HttpStatusCode.Unauthorized, "PASSWORD_CHANGE_EXPIRED",
                "Sessione di accesso scaduta: ripetere l'accesso");
        }
        Utente fresh;
        try
        {
            // The same account and the same companion resolution as login (§1.5).
            var candidate = _utenti.FindByCodUtente(pending.User.CodUtente ?? "");
            // The account is looked up again by code, and its id must still match the pending one.
            // A code now pointing at a different account is refused, not silently switched.
            if (candidate is null || candidate.Id != pending.User.Id)
                throw ApiException.Forbidden("Utente non presente in NGT_UTENTI");
            // Only ApiException is caught. Any other exception escapes and leaves the challenge in
            // place.
            fresh = _access.Resolve(candidate);
        }
        catch (ApiException)
        {
            ctx.Session.Remove("pwchange.pending");
            throw;
        }
        // If Change throws, for example on a wrong old password or a policy failure, the challenge
        // stays. The user can retry until it expires.
        _passwords.Change(fresh, oldPassword, newPassword, confirmation);
        // The challenge is cleared only after the password has changed, and just before the
        // session is established.
        ctx.Session.Remove("pwchange.pending");
        return Complete(ctx, fresh);
    }

    private Me Complete(HttpContext ctx, Utente u)
    {
        // The user is put in the session before metrics and the access log run. The session is set
        // even if those later steps throw.
        ctx.Session.SetObject("utente", u);
        _metrics.RecordLogin(u.Id, u.LightKords != null, null);
        _accessLog.Record(WebAccessLog.Opened, u.CodUtente, ctx.Connection.RemoteIpAddress);
        return MeFor(ctx, u);
    }

    public Me MeFor(HttpContext ctx, Utente u)
    {
        // Building the profile also marks this session online, so presence starts at login.
        _presence.Touch(ctx.Session.Id, u.Id);
        var progettiArea = ProgettiAdminMove(u);

        // The privilege flags are passed by position. Their order must match Me.Of's parameter
        // list exactly.
        var me = Me.Of(u,
                Privs(u, 5), Privs(u, 7), Privs(u, 46),
                Privs(u, 6), Privs(u, 14), Privs(u, 4),
                Privs(u, 8), Privs(u, 69),
                _privilegi.HasManageForKordApp(u.Id, 69),
                _privilegi.HasPers1ForKordApp(u.Id, 69),
                Privs(u, 38), Privs(u, 22),
                progettiArea.Enabled, progettiArea.Manage,
                Privs(u, 40), Privs(u, 9), Privs(u, 10), Privs(u, 68),
                _privilegi.HasPers1OrPers2ForKordApp(u.Id, 5),
                Privs(u, 15),
                _privilegi.ForUserKordApp(u.Id, 28),
                u.TipoUtente == TipoUtente.Fornitore,
                _privilegi.PersFlagsForKordApp(u.Id, 28).Print == true) with
        {
            PostaInArrivo = _posta?.IsEnabled(u.Id) == true,
            PersonaleCanChangeTipo = PersonaleCanChangeTipo(u.Id),
        };
        return me;
    }

    // RF6 server-side guard parity with the browser (personale-tipo-access.js): flags 1/2 of
    // KORD_APP=7 as InsPers/SchPers; the change is allowed only for InsPers and/or SchPers.
    private bool PersonaleCanChangeTipo(int userId)
    {
        var pf = _privilegi.PersFlagsForKordApp(userId, 7);
        return Personale.PersonaleTipoAccess.CanChange(pf.Pers1, pf.Pers2);
    }

    private Syrilio.Privilegi.Privilegi Privs(Utente u, int kordApp) => _privilegi.ForUserKordApp(u.Id, kordApp);

    // "Progetti d'area": enabled by flags 1/2 of KORD_APP=38, managed with flags 1, 2 or 3.
    private (bool Enabled, bool Manage) ProgettiAdminMove(Utente u)
    {
        var pf = _privilegi.PersFlagsForKordApp(u.Id, 38);
        // Flags 1 or 2 give both enabled and manage. Flag 3 alone gives manage without enabled.
        var admin = pf.Pers1 == true || pf.Pers2 == true;
        return (admin, admin || pf.Pers3 == true);
    }
}
