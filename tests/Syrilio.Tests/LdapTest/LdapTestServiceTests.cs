using System.Net;
using System.Net.Sockets;
using Syrilio.Common;
using Syrilio.LdapTest;
using Syrilio.Stubs.Ldap;
using Xunit;

namespace Syrilio.Tests.LdapTest;

public class LdapTestServiceTests
{
    /// <summary>
    /// Fixed saved configuration, so the service binds to whatever server and port the test
    /// supplies.
    /// </summary>
    sealed class Settings(string server, int port) : ILdapSettingsRepository
    {
        public LdapTestConfiguration Load() => new(server, port);
    }

    /// <summary>
    /// enabled defaults to true; only the switch test turns the endpoint off.
    /// </summary>
    static LdapTestService Service(int port, bool enabled = true)
        => new(new Settings("127.0.0.1", port), new LdapAuthenticator(), enabled);

    [Theory]
    [InlineData("cn=admin", "secret", "SUCCESS")]
    [InlineData("cn=admin", "wrong", "INVALID_CREDENTIALS")]
    public async Task Bind_against_the_directory_reports_the_outcome(string user, string password, string code)
    {
        // The stub listens on its own port, read back through directory.Port.
        using var directory = new LdapBindStub("cn=admin", "secret");
        var result = await Service(directory.Port).TestSavedAsync(user, password, CancellationToken.None);
        Assert.Equal(code, result.Code);
    }

    [Fact]
    public async Task A_closed_port_is_unreachable()
    {
        // Port 0 lets the OS pick a free port. After Stop, nothing listens on it, so the bind
        // cannot connect and must report UNREACHABLE.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var result = await Service(port).TestSavedAsync("u", "p", CancellationToken.None);
        Assert.Equal("UNREACHABLE", result.Code);
    }

    /// <summary>
    /// A wrong token is refused even when enabled, and the right legacy token is refused when the
    /// switch is off.
    /// </summary>
    [Theory]
    [InlineData(true, "WRONG", 389)]
    [InlineData(false, LdapTestService.LegacyToken, 389)]
    public void Token_or_disabled_switch_hides_the_endpoint(bool enabled, string token, int port)
        => Assert.Throws<ApiException>(() => Service(port, enabled).GetConfiguration(token));

    /// <summary>
    /// No stub runs on 389, so this ApiException comes from the blank user " " before any
    /// connection is tried.
    /// </summary>
    [Fact]
    public async Task Blank_credentials_are_refused_before_any_bind()
        => await Assert.ThrowsAsync<ApiException>(() => Service(389).TestSavedAsync(" ", "p", CancellationToken.None));

    /// <summary>
    /// Either grant alone, E or U, is forbidden; only both together reach the bind and get SUCCESS.
    /// </summary>
    [Theory]
    [InlineData("E", "403")]
    [InlineData("U", "403")]
    [InlineData("EU", "SUCCESS")]
    public async Task General_options_test_needs_execute_and_update_on_the_general_area(string grants, string outcome)
    {
        using var directory = new LdapBindStub("cn=admin", "secret");
        var controller = new GeneralOptionsLdapTestController(Signed.As(3, grants), Service(directory.Port));
        // A refusal surfaces as an ApiException carrying HttpStatusCode.Forbidden. A success is an
        // OkObjectResult wrapping the LdapTestResult.
        if (outcome == "403")
            Assert.Equal(HttpStatusCode.Forbidden, (await Assert.ThrowsAsync<ApiException>(() => controller.Test(new("cn=admin", "secret"), CancellationToken.None))).Status);
        else
            Assert.Equal(outcome, ((LdapTestResult)((Microsoft.AspNetCore.Mvc.OkObjectResult)(await controller.Test(new("cn=admin", "secret"), CancellationToken.None)).Result!).Value!).Code);
    }

    [Fact]
    public async Task Public_test_takes_the_legacy_token_and_binds_to_the_saved_server()
    {
        using var directory = new LdapBindStub("cn=admin", "secret");
        var controller = new LdapTestController(Service(directory.Port));
        // The configuration answered to the legacy token must equal the saved server and the
        // stub's port.
        var config = (LdapTestConfiguration)((Microsoft.AspNetCore.Mvc.OkObjectResult)controller.Configuration(LdapTestService.LegacyToken).Result!).Value!;
        Assert.Equal(new LdapTestConfiguration("127.0.0.1", directory.Port), config);
        // The bad password must come back as INVALID_CREDENTIALS, which shows the bind reached the
        // stub on the saved port.
        var result = (LdapTestResult)((Microsoft.AspNetCore.Mvc.OkObjectResult)(await controller.Test(new(LdapTestService.LegacyToken, "cn=admin", "bad"), CancellationToken.None)).Result!).Value!;
        Assert.Equal("INVALID_CREDENTIALS", result.Code);
    }
}
