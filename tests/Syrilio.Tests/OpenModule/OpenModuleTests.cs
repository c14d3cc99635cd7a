/*
 * Tests the handling of `CMD=OPEN_MODULE` launch links in three layers. First,
 * `OpenModuleService.Resolve` turns command, module, record id, token and session into an outcome.
 * Second, `TokenRepository` accepts a one-time token by the database clock. Third,
 * `OpenModuleMiddleware` turns the outcome into a redirect, and the last test runs the whole
 * pipeline. `Service` wires the service to a fake authenticator, a user repository over `FakeDb`,
 * and privileges that grant EXECUTE on module 5 only.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Syrilio.Auth;
using Syrilio.OpenModule;
using Syrilio.Tests.Support;
using Syrilio.User;
using Xunit;

namespace Syrilio.Tests.OpenModule;

public class OpenModuleTests
{
    /// <summary>
    /// Ignores value, TTL and skew, and returns the configured user id. Null means the token is
    /// refused.
    /// </summary>
    private sealed class Tokens(int? id) : INgtTokenAuthenticator
    {
        public int? AuthenticateUsingDatabaseClock(string value, TimeSpan ttl, TimeSpan skew) => id;
    }

    private static OpenModuleService Service(int? tokenUser, FakeDb? db = null) =>
        new(new Tokens(tokenUser), new UtenteRepository(db ?? new FakeDb()), new Privs().Grant(5, "EXECUTE"));

    /// <summary>
    /// Module 7 differs from 5 only in lacking the grant. Module 99 is not mapped to any record
    /// path. "x" does not parse as a module, and a record id of 0 is invalid. All of these fall
    /// back to "/home". Only the last row reaches "/clienti/42".
    /// </summary>
    [Theory]
    [InlineData("open_module", "5", "42", null, true, null)]        // other command: classic path
    [InlineData("OPEN_MODULE", "5", "42", null, false, "/login")]   // no token, no session
    [InlineData("OPEN_MODULE", "5", "42", "stale", true, "/login")] // token refused wins over the session
    [InlineData("OPEN_MODULE", "x", "42", null, true, "/home")]
    [InlineData("OPEN_MODULE", "99", "42", null, true, "/home")]    // unmapped module
    [InlineData("OPEN_MODULE", "5", "0", null, true, "/home")]
    [InlineData("OPEN_MODULE", "7", "42", null, true, "/home")]     // no execute privilege
    [InlineData("OPEN_MODULE", "5", "42", null, true, "/clienti/42")]
    public void Resolve_lands_on_the_record_only_for_a_known_user_with_the_privilege(
        string cmd, string kord, string mainId, string? auth, bool session, string? path)
    {
        // `Service(null)` refuses every token, so whenever `auth` is given the result is "/login",
        // even when a session exists.
        var outcome = Service(null).Resolve(cmd, kord, mainId, auth, session ? Http.Rossi : null);
        if (path is null) Assert.IsType<OpenModuleOutcome.PassThrough>(outcome);
        else Assert.Equal(OpenModuleOutcome.To(path), outcome);
    }

    [Fact]
    public void A_valid_token_switches_to_its_user_if_that_user_may_log_in()
    {
        var cols = "ID_UTENTE,COD_UTENTE,DESCR_UTENTE,ATTIVO,CAN_LOGIN";
        // The row for user 8 is active and may log in, so the redirect carries that user as
        // `SetUser`, replacing the session's user. With ATTIVO "N", the same token leads to
        // "/login".
        var ok = Service(8, new FakeDb().Then(FakeDb.Rows(cols, [8, "bianchi", "Bianchi", "Y", "Y"])))
            .Resolve("OPEN_MODULE", "5", "42", "tok", Http.Rossi);
        Assert.Equal(8, Assert.IsType<OpenModuleOutcome.Redirect>(ok).SetUser!.Id);
        var inactive = Service(8, new FakeDb().Then(FakeDb.Rows(cols, [8, "bianchi", "Bianchi", "N", "Y"])))
            .Resolve("OPEN_MODULE", "5", "42", "tok", Http.Rossi);
        Assert.Equal(OpenModuleOutcome.To("/login"), inactive);
    }

    /// <summary>
    /// Ages are seconds before the database's own clock (DB_NOW), so the check does not depend on
    /// the web server's time. Negative ages are timestamps in the future.
    /// </summary>
    [Theory]
    [InlineData(60, false, 3)]       // fresh: consumed
    [InlineData(400, false, null)]   // older than 5 minutes
    [InlineData(-100, false, 3)]     // ahead within the skew
    [InlineData(-200, false, null)]  // ahead beyond the skew
    [InlineData(60, true, null)]     // already consumed
    public void Token_is_accepted_once_within_its_window_by_the_database_clock(int ageSeconds, bool consumed, int? user)
    {
        var now = new DateTime(2026, 12, 25, 10, 0, 0);
        // The queue holds the token row with DB_NOW, then the row count 1 for the write that marks
        // the token consumed.
        var db = new FakeDb().Then(FakeDb.Rows("ID_TOKEN,ID_UTENTE,VALUE,TIME_STAMP,CONSUMED,DB_NOW",
            [1, 3, "tok", now.AddSeconds(-ageSeconds), consumed ? "Y" : "N", now]), 1);
        Assert.Equal(user, new TokenRepository(db).AuthenticateUsingDatabaseClock("tok", OpenModuleService.Ttl, OpenModuleService.Skew));
        // An accepted token costs two statements, the read and the consume. A refused one costs
        // only the read.
        Assert.Equal(user is null ? 1 : 2, db.Log.Count);   // a refused token is left as it is
    }

    [Theory]
    [InlineData("/", "", "/erp/clienti/42")]
    [InlineData("/", "/app/", "/app/erp/clienti/42")]
    [InlineData("/", "//evil.example", "/erp/clienti/42")]   // unsafe prefix dropped
    [InlineData("/index.html", "", null)]                     // not the root: next step answers
    public async Task Launch_url_redirects_under_a_safe_forwarded_prefix(string path, string prefix, string? location)
    {
        // The redirect is built as forwarded prefix plus PathBase plus the record path. "/app/"
        // plus "/erp" gives "/app/erp/..." with no double slash. A prefix starting with "//" is
        // dropped, so the location cannot become protocol-relative.
        var ctx = Http.Context(Http.Rossi, path);
        ctx.Request.Method = "GET";
        ctx.Request.PathBase = "/erp";
        ctx.Request.QueryString = new QueryString("?CMD=OPEN_MODULE&KORDAPP=5&MAIN_ID=42");
        ctx.Request.Headers["X-Forwarded-Prefix"] = prefix;
        var next = false;
        // The service refuses tokens, but the context carries a user, so the root path redirects.
        // Any other path goes to `next` and gets no Location.
        await new OpenModuleMiddleware(_ => { next = true; return Task.CompletedTask; }).InvokeAsync(ctx, Service(null), null!);
        Assert.Equal(location is null, next);
        Assert.Equal(location ?? "", ctx.Response.Headers.Location.ToString());
    }

    [Fact]
    public async Task The_pipeline_sends_a_launch_without_user_to_the_login()
    {
        // Session is registered and used before `UseOpenModule`, and the terminal handler answers
        // "spa" for whatever passes through.
        var (host, client) = await TestApp.Start(s => s.AddDistributedMemoryCache().AddSession()
            .AddSingleton(Service(null)).AddSingleton(new WebAccessLog(new FakeDb(), NullLogger<WebAccessLog>.Instance)),
            app => { app.UseSession(); app.UseOpenModule(); app.Run(c => c.Response.WriteAsync("spa")); });
        using var _ = host;
        // No session user and no token leads to "/login". Another command falls through to the
        // SPA.
        var res = await client.GetAsync("/?CMD=OPEN_MODULE&KORDAPP=5&MAIN_ID=42");
        Assert.Equal("/login", res.Headers.Location!.OriginalString);
        Assert.Equal("spa", await client.GetStringAsync("/?CMD=OTHER"));
    }
}
