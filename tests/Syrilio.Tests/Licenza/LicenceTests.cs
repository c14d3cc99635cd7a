/*
 * Tests the pure licence rules: seat arithmetic and login refusal in LicenceSeats,
 * QwebLeaseGuard.Evaluate on lease strings, and QwebLeaseMiddleware passing or refusing requests
 * by path while the lease is not valid.
 */
using Xunit;
using Microsoft.AspNetCore.Http;
using Syrilio.Common;
using Syrilio.Licenza;
using Syrilio.User;

namespace Syrilio.Tests.Licenza;

public class LicenceTests
{
    /// <summary>
    /// tipo sets TipoUtente (2 is let in) and nes sets NesUser.
    /// </summary>
    private static Utente User(int tipo = 0, bool nes = false) => new(1, "u", "U", true, true, null, tipo, NesUser: nes);

    /// <summary>
    /// Example: 10 licences and 12 logins gives 2 logins to remove. In concurrent mode only Light
    /// counts, so 7 Light on 5 Light licences gives 2. Zero licences means no limit is enforced.
    /// </summary>
    [Theory]
    [InlineData(10, false, 12, 5, 5, 2, 0)]   // login over by 2
    [InlineData(10, true, 12, 5, 7, 0, 2)]    // concurrent: only Light counts
    [InlineData(0, false, 99, 0, 99, 0, 0)]   // no licences: not enforced
    [InlineData(10, false, 10, 5, 5, 0, 0)]   // exactly full
    public void Seats_to_remove(int lic, bool concurrent, int login, int lightLic, int light, int loginRemove, int lightRemove)
    {
        var s = new LicenceSeats(lic, concurrent, login, lightLic, light, 0);
        Assert.Equal((loginRemove, lightRemove), (s.LoginToRemove, s.LightToRemove));
        Assert.Equal(loginRemove + lightRemove > 0, s.Exceeded);
        // Remaining holds one entry per kind that is over.
        Assert.Equal((loginRemove > 0 ? 1 : 0) + (lightRemove > 0 ? 1 : 0), s.Remaining().Count);
    }

    [Fact]
    public void Exceeded_seats_refuse_users_but_let_the_administrator_in()
    {
        var s = new LicenceSeats(10, false, 12, 5, 5, 1);
        Assert.True(s.RefusesLogin(User()));
        Assert.False(s.RefusesLogin(User(tipo: 2)));
        Assert.Equal(LicenceSeats.AdminMessage, s.MessageFor(User(tipo: 2)));
        // The NES user is not blocked here because only the login count is over, not Light.
        Assert.False(s.Blocks(User(nes: true)));          // NES within its limit on named licences
        // In concurrent mode with Light over, 7 on 5, the NES user is blocked.
        Assert.True(new LicenceSeats(10, true, 1, 5, 7, 1).Blocks(User(nes: true)));
    }

    /// <summary>
    /// A null lease is Missing. Text without a valid dot-separated form is Malformed. A well-formed
    /// payload whose signature does not verify against NesPublicKey is BadSignature.
    /// </summary>
    [Theory]
    [InlineData(null, QwebLeaseStatus.Missing)]
    [InlineData("abc", QwebLeaseStatus.Malformed)]
    [InlineData("!!.!!", QwebLeaseStatus.Malformed)]
    [InlineData("eyJzeXN0ZW0iOiJ4IiwiaXNzdWVkQXQiOiIyMDI2LTAxLTAxVDAwOjAwOjAwWiIsImV4cGlyZXNBdCI6IjIwOTktMDEtMDFUMDA6MDA6MDBaIn0=.AAAA", QwebLeaseStatus.BadSignature)]
    public void Lease_that_is_not_signed_by_the_program_key_is_refused(string? lease, QwebLeaseStatus expected) =>
        Assert.Equal(expected, QwebLeaseGuard.Evaluate(lease, "x", QwebLeaseKeys.NesPublicKey, DateTimeOffset.UtcNow));

    [Theory]
    [InlineData("/api/menu", true)]
    [InlineData("/index.html", false)]
    public async Task Lease_middleware_refuses_api_requests_while_not_valid(string path, bool refused)
    {
        var ctx = new DefaultHttpContext();
        ctx.Request.Path = path;
        var reached = false;
        // Local next delegate that records whether the middleware let the request through.
        Task Next(HttpContext _) { reached = true; return Task.CompletedTask; }
        // The status supplier always answers Expired: API paths are refused with
        // QwebLeaseGuard.Code, while other paths pass.
        if (refused)
            Assert.Equal(QwebLeaseGuard.Code, (await Assert.ThrowsAsync<ApiException>(() => QwebLeaseMiddleware.Invoke(ctx, Next, () => QwebLeaseStatus.Expired))).Code);
        else
            await QwebLeaseMiddleware.Invoke(ctx, Next, () => QwebLeaseStatus.Expired);
        Assert.Equal(!refused, reached);
    }
}
