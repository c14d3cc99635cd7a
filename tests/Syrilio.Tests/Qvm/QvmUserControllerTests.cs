/*
 * Runs QvmUserController against a QvmStub over real HTTP, with one FakeDb serving the admin
 * check, the stub's base URL and the token rows. The second test shows that for a refused user the
 * admin check is the first and only database call.
 */
using Microsoft.Extensions.DependencyInjection;
using Syrilio.QappLaunch;
using Syrilio.Qvm;
using Syrilio.Stubs.Qvm;
using Syrilio.Tests.Support;
using Syrilio.UserOptions;
using Xunit;

namespace Syrilio.Tests.Qvm;

/// <summary>The QVM user toggle, forwarded to the QVM stand-in with a one-use token.</summary>
public class QvmUserControllerTests
{
    [Fact]
    public async Task An_admin_toggles_an_area_and_reads_it_back_and_the_token_is_revoked()
    {
        using var qvm = new QvmStub();
        var db = new FakeDb();
        // A real IHttpClientFactory from AddHttpClient, so requests reach the stub over the
        // network.
        var clients = new ServiceCollection().AddHttpClient().BuildServiceProvider().GetRequiredService<IHttpClientFactory>();
        var controller = new QvmUserController(Http.Current(Http.Context(Http.Rossi)), new UserOptionsRepository(db), db,
            new QappLaunchRepository(db), clients);

        // admin check, base URL, token minted, token revoked; twice.
        db.Then(2, qvm.BaseUrl, 1, 1, 2, qvm.BaseUrl, 1, 1);
        var toggled = await controller.Toggle("SMART_WORK", new QvmToggleRequest(true), CancellationToken.None);
        var read = await controller.Read("SMART_WORK", CancellationToken.None);

        // Both calls return an anonymous object compared through ToString, so the read reports the
        // area as on after the toggle.
        Assert.Equal("{ ok = True, message = SMART_WORK=on }", toggled.ToString());
        Assert.Equal(toggled.ToString(), read.ToString());
        Assert.Contains(db.Log, l => l.Sql.StartsWith("DELETE FROM NGT_TOKENS"));
    }

    [Fact]
    public async Task A_non_admin_is_refused_before_the_qvm_is_reached()
    {
        var db = new FakeDb().Then(1);
        var controller = new QvmUserController(Http.Current(Http.Context(Http.Rossi)), new UserOptionsRepository(db), db,
            new QappLaunchRepository(db), null!);

        var error = await Assert.ThrowsAsync<Syrilio.Common.ApiException>(() => controller.Read("SMART_WORK", CancellationToken.None));
        Assert.Equal(System.Net.HttpStatusCode.Forbidden, error.Status);
        // A single log entry and a null client factory show that nothing ran past the admin check.
        Assert.Single(db.Log);
    }
}
