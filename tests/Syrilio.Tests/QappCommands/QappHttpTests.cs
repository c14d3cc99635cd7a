/*
 * Drives QappHttpClient and AppManQAppDeletion against a QappStub over real HTTP, and runs the
 * close-disposition check of QappCommandsController end to end. The client uses five-second
 * timeouts. In the close-check test one FakeDb script is shared by the module gate, the hook
 * repository and the service, so the order of its results matters.
 */
using Microsoft.Extensions.Logging.Abstractions;
using Syrilio.Opzioni;
using Syrilio.QappCommands;
using Syrilio.QappCommands.Domain;
using Syrilio.Stubs.Qapp;
using Syrilio.Tests.Support;
using Xunit;

namespace Syrilio.Tests.QappCommands;

public class QappHttpTests
{
    /// <summary>
    /// Hands out clients built on QappHttpClient.CreatePrimaryHandler, so the tests run through the
    /// handler that QappHttpClient itself supplies.
    /// </summary>
    sealed class Clients : IHttpClientFactory
    {
        public HttpClient CreateClient(string name) => new(QappHttpClient.CreatePrimaryHandler());
    }

    static QappHttpClient Client() => new(new Clients(), NullLogger<QappHttpClient>.Instance, TimeSpan.FromSeconds(5));

    /// <summary>
    /// The stub's reply to the command sets the decision: open proceeds and refuse stops, both in
    /// mode A.
    /// </summary>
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
        // The expected message joins the command and the main id with a space, showing that both
        // reached the handler.
        Assert.Equal("stampa 12_3", answer.Message);
    }

    [Fact]
    public async Task AppMan_ping_reaches_a_live_qapp_and_refuses_a_bad_address()
    {
        using var qapp = new QappStub();
        var deletion = new AppManQAppDeletion(Client(), null!);
        Assert.True((await deletion.PingAsync(new AppManQAppDeleteInfo(1, "Q", "Q", qapp.Url), CancellationToken.None)).Ok);
        // An address that is not a URL gives Ok false rather than an exception.
        Assert.False((await deletion.PingAsync(new AppManQAppDeleteInfo(1, "Q", "Q", "nowhere"), CancellationToken.None)).Ok);
    }

    /// <summary>
    /// Surrounding spaces in the confirmation reply are tolerated. Any other reply yields the
    /// Italian message naming the app and the reply, and an error text is returned unchanged.
    /// </summary>
    [Theory]
    [InlineData(" Deletion Completed ", null, null)]
    [InlineData("no", null, "La QApp «Q» non ha confermato l'eliminazione (risposta: no).")]
    [InlineData(null, "err", "err")]
    public void Self_deletion_is_confirmed_only_by_its_reply(string? message, string? error, string? failure)
        => Assert.Equal(failure, AppManQAppDeletion.SelfDeletionFailure(new QappAnswer(QappDecision.None, message, error, null), "Q"));

    /// <summary>
    /// Offers two CH commands for one app: the display hook with the display command and an ask
    /// flag, and the confirmation hook with conferma and a silent flag. The $$ raw string lets
    /// {{…}} interpolate while single braces stay literal JSON.
    /// </summary>
    sealed class CloseCommands(string url, string display) : QappCommandRepository(null!)
    {
        public override int? FilterIdOf(int kord, int recordId) => null;
        public override IReadOnlyList<QappCommandRow> ListForModule(int userId, int kord) =>
            [Row("DisplayChiudiDisposizione", display, "Ask For Permission"), Row("ChiudiDisposizioneConfirmation", "conferma", "silent")];

        QappCommandRow Row(string hook, string command, string flag) => new(1, 9, "Q", url, "C", 14, 1, null, true, "N", false,
            $$"""{"destination":"CH","customHook":"{{hook}}","urlCommand":"{{command}}","{{flag}}":true}""", true, false, false, false, false, false);
    }

    /// <summary>
    /// Records the hook of each Resolve call, keeping only the last one, and then resolves as
    /// usual.
    /// </summary>
    sealed class Hooks(QappCommandRepository commands, FakeDb db) : QappHookContextResolver(commands, new(db), null!, null!)
    {
        public string? Resolved;
        public override QappHookContext Resolve(QappContext ctx) { Resolved = ctx.Hook; return base.Resolve(ctx); }
    }

    [Theory]
    [InlineData("open", true, "conferma 9")]
    [InlineData("refuse", false, null)]
    public async Task Close_check_resolves_the_confirmation_hook_and_asks_once_the_display_command_allows(string display, bool allowed, string? question)
    {
        using var qapp = new QappStub();
        var user = Signed.As(14, "E");
        var db = new FakeDb().Then(0, FakeDb.Rows("ID_EVENTO,CLOSED", [5, "N"]), 1, 1);   // class not hidden, open disposition, tokens
        var commands = new CloseCommands(qapp.Url, display);
        var hooks = new Hooks(commands, db);
        var controller = new QappCommandsController(new(commands, new(db), Client(), null!, hooks),
            new(user, null!, null!, null!, null!, null!, null!, new(db)), commands, user);

        // Open allows the close and asks the question built from conferma and disposition 9;
        // refuse denies it with no question. In both cases the last hook resolved is the
        // confirmation hook.
        var check = await controller.CheckChiudiDisposizione(new(14, 5, 9), CancellationToken.None);
        Assert.Equal((allowed, question), (check.Allowed, check.Question));
        Assert.Equal("ChiudiDisposizioneConfirmation", hooks.Resolved);
    }
}
