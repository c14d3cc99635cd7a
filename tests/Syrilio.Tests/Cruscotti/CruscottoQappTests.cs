/*
 * Drives opening a dashboard's QApp end to end against an in-process QApp stub. A repository
 * subclass supplies the command's URL and JSON parameters, another returns a fixed token, and the
 * service pings the QApp before it builds the tab. Each case sets the command the stub answers and
 * whether the parameters ask for permission. It then checks whether the tab carries a tokened URL
 * or a refusal or error message.
 */
using Microsoft.Extensions.Logging.Abstractions;
using Syrilio.Cruscotti;
using Syrilio.QappCommands;
using Syrilio.QappLaunch;
using Syrilio.Stubs.Qapp;
using Xunit;

namespace Syrilio.Tests.Cruscotti;

public class CruscottoQappTests
{
    /// <summary>
    /// Builds every client on QappHttpClient's own primary handler rather than on a default one.
    /// </summary>
    sealed class Clients : IHttpClientFactory { public HttpClient CreateClient(string name) => new(QappHttpClient.CreatePrimaryHandler()); }
    /// <summary>
    /// The base is given null, and only Resolve is overridden, so no database is involved.
    /// </summary>
    sealed class Command(string? url, string cmdParams) : CruscottoQappRepository(null!)
    {
        public override QappCommandUrlInfo? Resolve(int idQappCommand) => new(url, cmdParams, "Report");
    }
    /// <summary>
    /// A fixed token lets the URL be checked for TKN=tk.
    /// </summary>
    sealed class Tokens() : QappLaunchRepository(null!) { public override string MintToken(int userId) => "tk"; }

    [Theory]
    [InlineData("open", true, "url")]
    [InlineData("refuse", true, "refused")]     // the QApp was asked and said no
    [InlineData("refuse", false, "url")]        // not asked: it opens
    [InlineData(null, false, "unreachable")]
    public async Task A_qapp_dashboard_opens_after_a_ping_and_the_permission_the_command_asks_for(string? command, bool ask, string outcome)
    {
        using var stub = new QappStub();
        // A null command points the service at an address where nothing answers, which gives the
        // unreachable case; otherwise the stub's URL is used.
        var url = command is null ? "http://127.0.0.1:1/" : stub.Url;
        // The $$ raw string keeps single braces as literal JSON, while {{...}} inserts the command
        // (or x) and the permission flag.
        var service = new CruscottoQappService(new Command(url, $$"""{"urlCommand":"{{command ?? "x"}}","Ask For Permission":{{(ask ? "true" : "false")}}}"""),
            new QappLaunchService(new Tokens()), new QappHttpClient(new Clients(), NullLogger<QappHttpClient>.Instance, TimeSpan.FromSeconds(5)));
        // The fake Resolve ignores the command id, so these numbers only pass through.
        var tab = (await service.OpenAsync(4, 7, 5, CancellationToken.None))!;
        if (outcome == "url")
        {
            Assert.StartsWith(stub.Url, tab.Url);
            Assert.Contains("TKN=tk", tab.Url);
        }
        else
        {
            Assert.Null(tab.Url);
            // A refusal may come as Message or as ErrorMessage, so either is accepted; any other
            // failure must set ErrorMessage.
            Assert.False(string.IsNullOrEmpty(outcome == "refused" ? tab.Message ?? tab.ErrorMessage : tab.ErrorMessage));
        }
    }
}
