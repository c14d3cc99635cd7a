/*
 * Tests how QvmCommandRunner.Read turns a QVM JSON reply into ok and message, and that
 * ExecuteAsync with an empty configuration returns a failed result instead of throwing.
 */
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Syrilio.Qvm;
using Xunit;

namespace Syrilio.Tests.Qvm;

public class QvmCommandRunnerTests
{
    /// <summary>
    /// An errormessage key fails the reply even beside ok true, and a response alone succeeds with
    /// its text. When ok is given as a string alongside a message, the reply reads as failed.
    /// </summary>
    [Theory]
    [InlineData("""{"errormessage":"no","ok":true}""", false, "no")]
    [InlineData("""{"response":"fatto"}""", true, "fatto")]
    [InlineData("""{"ok":"true","message":"m"}""", false, "m")]
    public void Read_follows_the_qvm_answer_rules(string json, bool ok, string message)
    {
        var result = QvmCommandRunner.Read(JsonDocument.Parse(json).RootElement);
        Assert.Equal(new QvmCommandResult(ok, message), result);
    }

    [Fact]
    public async Task Execute_without_a_configured_endpoint_fails_cleanly()
    {
        var runner = new QvmCommandRunner(new NoClients(), new ConfigurationBuilder().Build());
        var result = await runner.ExecuteAsync(new QvmCommand("AREA"), CancellationToken.None);
        Assert.False(result.Ok);
    }

    sealed class NoClients : IHttpClientFactory
    {
        public HttpClient CreateClient(string name) => throw new InvalidOperationException();
    }
}
