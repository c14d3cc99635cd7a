using Microsoft.Extensions.Logging.Abstractions;
using Syrilio.Opzioni;
using Syrilio.QappCommands;
using Syrilio.QappCommands.Domain;
using Syrilio.Stubs.Qapp;
using Xunit;

namespace Syrilio.Tests.QappCommands;

public class QappHttpTests
{
    sealed class Clients : IHttpClientFactory
    {
        public HttpClient CreateClient(string name) => new(QappHttpClient.CreatePrimaryHandler());
    }

    static QappHttpClient Client() => new(new Clients(), NullLogger<QappHttpClient>.Instance, TimeSpan.FromSeconds(5));

    [Theory]
    [InlineData("open", QappDecision.Proceed)]
    [InlineData("refuse", QappDecision.Stop)]
    public async Task Ask_call_reads_the_qapp_decision(string command, QappDecision decision)
    {
        using var qapp = new QappStub();
        var answer = await Client().CallAsync("Q", QappEndpoint.HandlerUri(qapp.Url, command, "12_3", "tk", "A")!, 1, "A", CancellationToken.None);
        Assert.Equal(decision, answer.Decision);
    }

    [Fact]
    public async Task Execute_call_passes_command_and_main_id()
    {
        using var qapp = new QappStub();
        var answer = await Client().CallAsync("Q", QappEndpoint.HandlerUri(qapp.Url, "stampa", "12_3", "tk", "N")!, 1, "N", CancellationToken.None);
        Assert.Equal("stampa 12_3", answer.Message);
    }

    [Fact]
    public async Task AppMan_ping_reaches_a_live_qapp_and_refuses_a_bad_address()
    {
        using var qapp = new QappStub();
        var deletion = new AppManQAppDeletion(Client(), null!);
        Assert.True((await deletion.PingAsync(new AppManQAppDeleteInfo(1, "Q", "Q", qapp.Url), CancellationToken.None)).Ok);
        Assert.False((await deletion.PingAsync(new AppManQAppDeleteInfo(1, "Q", "Q", "nowhere"), CancellationToken.None)).Ok);
    }

    [Theory]
    [InlineData(" Deletion Completed ", null, null)]
    [InlineData("no", null, "La QApp «Q» non ha confermato l'eliminazione (risposta: no).")]
    [InlineData(null, "err", "err")]
    public void Self_deletion_is_confirmed_only_by_its_reply(string? message, string? error, string? failure)
        => Assert.Equal(failure, AppManQAppDeletion.SelfDeletionFailure(new QappAnswer(QappDecision.None, message, error, null), "Q"));
}
