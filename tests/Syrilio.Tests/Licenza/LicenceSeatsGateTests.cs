/*
 * Tests the seat gate in two parts. LicenceSeatsMiddleware refuses signed-in users on gated API
 * paths while the seats are exceeded. LicenceSeatsGuard caches the seat count for a minute through
 * a TimeProvider and keeps the last state when a reload throws a DbException. In both cases the
 * seat figures come in as delegates, so no database is involved.
 */
using System.Data.Common;
using Microsoft.Extensions.Logging.Abstractions;
using Syrilio.Common;
using Syrilio.Licenza;
using Syrilio.Tests.Support;
using Xunit;

namespace Syrilio.Tests.Licenza;

public class LicenceSeatsGateTests
{
    /// <summary>
    /// 12 logins on 10 licences: two logins over the limit.
    /// </summary>
    static readonly LicenceSeats Over = new(10, false, 12, 5, 5, 0);

    [Theory]
    [InlineData("/api/menu", true, true)]
    [InlineData("/api/licenza/posti", true, false)]   // where logins are removed stays open
    [InlineData("/api/loginx", true, true)]           // open paths match whole segments
    [InlineData("/api/login/mfa", true, false)]
    [InlineData("/index.html", true, false)]
    [InlineData("/api/menu", false, false)]           // nobody signed in: nothing to block
    public async Task Exceeded_seats_stop_signed_in_users_on_gated_api_paths(string path, bool signedIn, bool refused)
    {
        var ctx = Http.Context(signedIn ? Http.Rossi : null, path);
        var reached = false;
        var run = () => LicenceSeatsMiddleware.Invoke(ctx, _ => { reached = true; return Task.CompletedTask; }, () => Over);
        if (refused) Assert.Equal(LicenceSeats.Code, (await Assert.ThrowsAsync<ApiException>(run)).Code);
        else await run();
        Assert.Equal(!refused, reached);
    }

    /// <summary>
    /// Settable clock, so the test moves time forward instead of waiting.
    /// </summary>
    sealed class Clock : TimeProvider
    {
        public DateTimeOffset Now = DateTimeOffset.Parse("2026-01-01T00:00:00Z");
        public override DateTimeOffset GetUtcNow() => Now;
    }

    /// <summary>
    /// Empty DbException subclass that stands for a database failure during a reload.
    /// </summary>
    sealed class Down : DbException { }

    [Fact]
    public void Guard_rereads_the_seats_once_a_minute_and_keeps_the_last_state_while_the_database_is_down()
    {
        var clock = new Clock();
        // Each Current call that reloads dequeues one entry. The final Assert.Empty therefore
        // proves exactly three loads happened.
        var loads = new Queue<Func<LicenceSeats>>([() => LicenceSeats.Unknown, () => Over, () => throw new Down()]);
        var guard = new LicenceSeatsGuard(() => loads.Dequeue()(), clock, NullLogger.Instance);
        Assert.Same(LicenceSeats.Unknown, guard.Current());
        // At 59 seconds no reload happens.
        clock.Now += TimeSpan.FromSeconds(59);
        Assert.Same(LicenceSeats.Unknown, guard.Current());   // cached
        // At 60 seconds the cache has expired and the second load, Over, is read.
        clock.Now += TimeSpan.FromSeconds(1);
        Assert.Same(Over, guard.Current());
        // The third load throws Down; the guard swallows it and still answers Over.
        clock.Now += TimeSpan.FromMinutes(1);
        Assert.Same(Over, guard.Current());                   // database down: the last state holds
        Assert.Empty(loads);
    }
}

/// <summary>
/// Tests LicenceSeatsController.Fix. Only a user with TipoUtente 2 may remove logins, and only
/// while a fresh read of the seats still shows them exceeded. A refusal must run no SQL.
/// </summary>
public class LicenceSeatsControllerTests
{
    /// <summary>
    /// Within is exactly 10 logins on 10 licences, which is full but not exceeded.
    /// </summary>
    static readonly LicenceSeats Over = new(10, false, 12, 5, 5, 0), Within = new(10, false, 10, 5, 5, 0);

    /// <summary>
    /// TipoUtente 0 gets 403. TipoUtente 2 with seats within limits gets 409. TipoUtente 2 over the
    /// limit gets the fix.
    /// </summary>
    [Theory]
    [InlineData(0, true, "403")]
    [InlineData(2, false, "409")]   // reread: no longer over the licences
    [InlineData(2, true, "fixed")]
    public void Only_the_administrator_removes_logins_and_only_while_the_seats_are_exceeded(int tipoUtente, bool over, string outcome)
    {
        // The first load is what Fix checks before acting. The second, always Within, is the state
        // reported after the removal.
        var loads = new Queue<LicenceSeats>([over ? Over : Within, Within]);
        // The two queued results answer the two statements checked in the "fixed" case.
        var db = new FakeDb { Transactions = true }.Then(2, 1);
        var controller = new LicenceSeatsController(new LicenceSeatsGuard(loads.Dequeue, TimeProvider.System, NullLogger.Instance), db,
            Http.Current(Http.Context(Http.Rossi with { TipoUtente = tipoUtente })));
        var fix = new LicenceSeatsFix([3, 4], [8]);
        if (outcome == "fixed")
        {
            var view = controller.Fix(fix);
            // The view reflects the second load: not blocked, no user list, 10 login users.
            Assert.Equal((false, null, 10), (view.Blocked, view.Users, view.LoginUsers));
            // Ids 3 and 4 are bound one parameter each, and the acting user's id 5 is bound as
            // byUserId.
            Assert.Equal((3, 4, 5), ((int)db.Log[0].Args["ids1"]!, (int)db.Log[0].Args["ids2"]!, (int)db.Log[0].Args["byUserId"]!));
            // The second statement handles the [8] list through the LIGHT_LOGIN = 'Y' rows.
            Assert.Contains("LIGHT_LOGIN = 'Y'", db.Log[1].Sql);
        }
        else
        {
            Assert.Equal(outcome, ((int)Assert.Throws<ApiException>(() => controller.Fix(fix)).Status).ToString());
            // An empty log shows the refusal happens before any statement runs.
            Assert.Empty(db.Log);
        }
    }
}
