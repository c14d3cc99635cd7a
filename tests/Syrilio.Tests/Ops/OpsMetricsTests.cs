/*
 * Tests the metrics endpoint and the counters behind it. `OpsMetricsEndpoint.Invoke` answers only
 * local GETs on its path and passes other paths on. `UsageMetrics` records logins, failures and
 * server errors, and `Snapshot` combines them with `WebUserPresence` over a 24-hour window.
 */
using System.Net;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Syrilio.Auth;
using Syrilio.Ops;
using Syrilio.Tests.Support;
using Xunit;

namespace Syrilio.Tests.Ops;

public class OpsMetricsTests
{
    /// <summary>
    /// A settable clock lets the snapshot test move across the 24-hour boundary.
    /// </summary>
    private sealed class Clock : TimeProvider
    {
        public DateTimeOffset Now = new(2026, 12, 25, 8, 0, 0, TimeSpan.Zero);
        public override DateTimeOffset GetUtcNow() => Now;
    }

    /// <summary>
    /// The path match ignores case, and an IPv4-mapped loopback address counts as local. A remote
    /// address or a POST gets 404 and does not reach `next`. Any other path goes to `next`
    /// untouched.
    /// </summary>
    [Theory]
    [InlineData("/ops/metrics", "GET", "127.0.0.1", 200, false)]
    [InlineData("/OPS/METRICS", "GET", "::ffff:127.0.0.1", 200, false)]
    [InlineData("/ops/metrics", "GET", "10.0.0.9", 404, false)]
    [InlineData("/ops/metrics", "POST", "127.0.0.1", 404, false)]
    [InlineData("/api/menu", "GET", "10.0.0.9", 200, true)]
    public async Task Metrics_answer_local_gets_only(string path, string method, string ip, int status, bool passes)
    {
        var ctx = Http.Context(path: path);
        ctx.Request.Method = method;
        ctx.Connection.RemoteIpAddress = IPAddress.Parse(ip);
        // The endpoint resolves `UsageMetrics` from the request's services.
        ctx.RequestServices = new ServiceCollection().AddSingleton(new UsageMetrics(new WebUserPresence())).BuildServiceProvider();
        ctx.Response.Body = new MemoryStream();
        var next = false;
        await OpsMetricsEndpoint.Invoke(ctx, () => { next = true; return Task.CompletedTask; });
        Assert.Equal((status, passes), (ctx.Response.StatusCode, next));
        if (status == 200 && !passes)
            Assert.Equal(1, JsonDocument.Parse(((MemoryStream)ctx.Response.Body).ToArray()).RootElement.GetProperty("schema").GetInt32());
    }

    [Fact]
    public void Snapshot_counts_the_last_24_hours_and_splits_online_users_by_login_kind()
    {
        // Trace: at hour 0, user 1 logs in light and one login fails. At hour 23, user 2 logs in
        // twice and one server error is recorded. At hour 25, the hour-0 events are out of the
        // window, giving 2 logins, 1 distinct user, 0 failures and 1 error.
        var clock = new Clock();
        var presence = new WebUserPresence();
        var m = new UsageMetrics(presence, clock);
        m.RecordLogin(1, light: true);
        m.RecordLoginFailure();
        clock.Now = clock.Now.AddHours(23);
        m.RecordLogin(2, light: false);
        m.RecordLogin(2, light: false);
        m.RecordServerError("/api/x", null);
        clock.Now = clock.Now.AddHours(2);
        // User 1 still counts as a light online user, although the login that set that kind is now
        // outside the window.
        presence.Touch("s1", 1, clock.Now);
        presence.Touch("s2", 2, clock.Now);
        var s = m.Snapshot();
        Assert.Equal((1, 1, 2, 1, 0, 1), (s.OnlineWebUsers, s.OnlineLightUsers, s.Logins24h, s.DistinctUsers24h, s.LoginFailures24h, s.ServerErrors24h));
        Assert.Equal("/api/x", s.LastServerError!.Path);
    }
}
