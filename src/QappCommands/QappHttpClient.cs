using System.Diagnostics;
using System.Globalization;
using Microsoft.Extensions.Logging;
using Syrilio.QappCommands.Domain;

namespace Syrilio.QappCommands;

/// <summary>
/// Il canale HTTP verso una QApp: una GET, la busta di ritorno nel corpo.
/// Chi lo chiama riceve una risposta o un errore di dominio.
/// </summary>
public class QappHttpClient(IHttpClientFactory http, ILogger<QappHttpClient> log, TimeSpan? timeout = null)
{
    /// <summary>Il nome del client registrato.</summary>
    public const string ClientName = "qapp";

    /// <summary>Il tempo massimo di attesa predefinito di una chiamata.</summary>
    public static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(20);

    private readonly TimeSpan _timeout = timeout ?? DefaultTimeout;

    /// <summary>
    /// Il gestore del client <see cref="ClientName"/>: la connessione deve
    /// aprirsi entro 5 secondi e i cookie sono spenti.
    /// </summary>
    public static SocketsHttpHandler CreatePrimaryHandler() => new()
    {
        ConnectTimeout = TimeSpan.FromSeconds(5),
        UseCookies = false,
    };

    /// <summary>Chiama una QApp e ne legge la busta di ritorno.</summary>
    public virtual async Task<QappAnswer> CallAsync(
        string qappName, Uri endpoint, int commandId, string mode, CancellationToken ct)
    {
        var exchange = await SendAsync(qappName, endpoint, commandId, mode, ct);
        return exchange.Failure != null
            ? QappAnswer.Failure(exchange.Failure)
            : QappAnswerReader.Read(exchange.Status, exchange.Body, qappName);
    }

    /// <summary>Chiede a una QApp se è viva e la sua versione.</summary>
    public virtual async Task<QappPing> PingAsync(
        string qappName, Uri endpoint, int commandId, CancellationToken ct)
    {
        var exchange = await SendAsync(qappName, endpoint, commandId, "P", ct);
        return exchange.Failure != null
            ? QappPing.Failure(exchange.Failure)
            : QappPingReader.Read(exchange.Status, exchange.Body, qappName);
    }

    private async Task<Exchange> SendAsync(
        string qappName, Uri endpoint, int commandId, string mode, CancellationToken ct)
    {
        var started = Stopwatch.GetTimestamp();
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The linked source adds the per-call timeout on top of the caller's token, so either one
        // can end the request.
        timeout.CancelAfter(_timeout);

        try
        {
            var client = http.CreateClient(ClientName);
            using var request = new HttpRequestMessage(HttpMethod.Get, endpoint);
            // The call is always a GET; the override header tells the QApp which operation is
            // meant.
            request.Headers.TryAddWithoutValidation("X-HTTP-Method-Override", "ForwardCommand");

            using var response = await client.SendAsync(request, timeout.Token);
            // The body is read under the same deadline, so a slow body also counts as a timeout.
            var body = await response.Content.ReadAsStringAsync(timeout.Token);
            log.LogInformation("Qapp call {CommandId} {Qapp} mode {Mode} answered {Status} in {ElapsedMs} ms",
                commandId, qappName, mode, (int)response.StatusCode, ElapsedMs(started));
            return new Exchange((int)response.StatusCode, body, null);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            log.LogWarning("Qapp call {CommandId} {Qapp} mode {Mode} timed out after {ElapsedMs} ms",
                commandId, qappName, mode, ElapsedMs(started));
            // Seconds are rounded up and formatted invariantly, e.g. a 2.5 s timeout reads "3 s",
            // the default "20 s".
            var seconds = ((int)Math.Ceiling(_timeout.TotalSeconds))
                .ToString(CultureInfo.InvariantCulture);
            return new Exchange(0, null, $"La QApp «{qappName}» non risponde ({seconds} s).");
        }
        catch (HttpRequestException e)
        {
            log.LogWarning("Qapp call {CommandId} {Qapp} mode {Mode} failed: {Reason}",
                commandId, qappName, mode, e.HttpRequestError);
            return new Exchange(0, null, $"La QApp «{qappName}» non è raggiungibile.");
        }
        catch (Exception e) when (e is IOException or InvalidOperationException)
        {
            log.LogWarning("Qapp call {CommandId} {Qapp} mode {Mode} failed reading the answer: {ExceptionType}",
                commandId, qappName, mode, e.GetType().Name);
            return new Exchange(0, null, $"La QApp «{qappName}» non è raggiungibile.");
        }
    }

    private static long ElapsedMs(long started) => (long)Stopwatch.GetElapsedTime(started).TotalMilliseconds;

    /// <summary>
    /// Failure set means Status 0 and Body null; readers are only called when Failure is null.
    /// </summary>
    private sealed record Exchange(int Status, string? Body, string? Failure);
}
