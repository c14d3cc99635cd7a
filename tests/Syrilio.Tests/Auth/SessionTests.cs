/*
 * Drives SessionLogin and ActiveUserGate against in-memory HTTP contexts, with the password and
 * user lookups replaced by subclasses that return fixed answers. Login builds a login service
 * whose password check yields the given reason and whose user lookup yields the given user. It
 * returns that service with its own UsageMetrics, so each test counts only its own logins. The
 * tests cover a plain sign-in, a due password change that keeps the user out of the session, the
 * checks on finishing that change, and the gate that drops deactivated users on API paths.
 */
using System.Net;
using Microsoft.Extensions.Logging.Abstractions;
using Syrilio.Auth;
using Syrilio.Common;
using Syrilio.Ops;
using Syrilio.Tests.Support;
using Syrilio.User;
using Xunit;

namespace Syrilio.Tests.Auth;

public class SessionTests
{
    /// <summary>
    /// A non-null reason makes Enter stop at a password change, and the policy here (complex,
    /// minimum 8) is what that change outcome reports back.
    /// </summary>
    private sealed class Passwords(string? reason) : PasswordService(null!, null!)
    {
        public override string? RequiredChange(Utente user) => reason;
        public override PasswordPolicy LoadPolicy() => new(true, 8);
    }

    /// <summary>
    /// Answers every code lookup with the same user, so FinishPasswordChange can be shown a
    /// different account under the same code.
    /// </summary>
    private sealed class Users(Utente? found) : UtenteRepository(null!)
    {
        public override Utente? FindByCodUtente(string codUtente) => found;
    }

    /// <summary>
    /// Shared by every test and never reset, so presence is checked with Contains rather than
    /// against an exact list.
    /// </summary>
    private static readonly WebUserPresence Presence = new();

    private static (SessionLogin Login, UsageMetrics Metrics) Login(string? reason, Utente? found = null)
    {
        var metrics = new UsageMetrics(Presence);
        var privs = new Privs().Grant(14, "EXECUTE").Grant(38, "PERS3");
        return (new SessionLogin(privs, Presence, metrics, new WebAccessLog(new FakeDb(), NullLogger<WebAccessLog>.Instance),
            new Passwords(reason), new Users(found), null!), metrics);
    }

    [Fact]
    public void Enter_signs_the_user_in_and_answers_his_privileges()
    {
        var (login, metrics) = Login(null);
        var ctx = Http.Context();
        var me = login.Enter(ctx, Http.Rossi).User!;
        Assert.Equal(Http.Rossi, CurrentUser.SessionUser(ctx));
        // The grants set up in Login must show as Execute on Eventi, while Clifor stays without
        // it.
        Assert.True(me.Eventi.Execute && !me.Clifor.Execute);
        // The metrics are new for each Login, so this one sign-in is the whole 24-hour count.
        Assert.Equal(1, metrics.Snapshot().Logins24h);
        Assert.Contains(Http.Rossi.Id, Presence.OnlineUserIds());
    }

    [Fact]
    public void A_due_password_change_is_asked_before_the_user_enters_the_session()
    {
        var ctx = Http.Context();
        var outcome = Login(PasswordChange.Expired).Login.Enter(ctx, Http.Rossi);
        Assert.Null(outcome.User);
        // The outcome carries the reason, the user code and the two policy values from
        // Passwords.LoadPolicy.
        Assert.Equal((PasswordChange.Expired, "rossi", true, 8),
            (outcome.PasswordChange!.PasswordChange, outcome.PasswordChange.User, outcome.PasswordChange.Complex, outcome.PasswordChange.Minimum));
        Assert.Null(CurrentUser.SessionUser(ctx));
        // There is no session user yet, but a pending entry is stored for FinishPasswordChange to
        // pick up.
        Assert.Contains(PasswordChange.PendingKey, ctx.Session.Keys);
    }

    [Fact]
    public void Finishing_the_change_needs_the_pending_entry_and_the_same_user()
    {
        var none = Http.Context();
        var e = Assert.Throws<ApiException>(() => Login(null).Login.FinishPasswordChange(none, "a", "b1234567", "b1234567"));
        // Without a pending entry the call fails as unauthorized, with the expired code.
        Assert.Equal((HttpStatusCode.Unauthorized, PasswordChange.ExpiredCode), (e.Status, e.Code));

        var ctx = Http.Context();
        // The lookup returns the same user with Id 99, so the account found at finish differs from
        // the one that entered.
        var (replaced, _) = Login(PasswordChange.Forced, Http.Rossi with { Id = 99 });
        replaced.Enter(ctx, Http.Rossi);
        Assert.Equal(HttpStatusCode.Forbidden, Assert.Throws<ApiException>(() => replaced.FinishPasswordChange(ctx, "a", "b1234567", "b1234567")).Status);
        // A refused finish also discards the pending entry.
        Assert.DoesNotContain(PasswordChange.PendingKey, ctx.Session.Keys);
    }

    private sealed class Active(bool attivo) : IUtenteAttivo
    {
        public bool IsAttivo(int idUtente) => attivo;
    }

    [Theory]
    [InlineData("/api/me", false, false)]
    [InlineData("/api/me", true, true)]
    [InlineData("/index.html", false, true)]
    public async Task A_deactivated_user_is_dropped_from_the_session_on_api_requests(string path, bool attivo, bool stays)
    {
        // The context starts with Rossi signed in on the given path.
        var ctx = Http.Context(Http.Rossi, path);
        var next = false;
        await ActiveUserGate.Invoke(ctx, () => { next = true; return Task.CompletedTask; }, new Active(attivo));
        // The pipeline continues in every row; the gate changes only the session.
        Assert.True(next);
        // The session user disappears only on an API path with an inactive user; a page path keeps
        // him even when inactive.
        Assert.Equal(stays, CurrentUser.SessionUser(ctx) is not null);
    }
}
