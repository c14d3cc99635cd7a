/*
 * Builds a GET request to the configured command address with the command's Area as the "area"
 * query value, sends it through the named client "UserOptionsQvm", and turns the JSON answer into
 * a QvmCommandResult through Read. A missing or non-http(s) setting, a non-success status, a
 * network error, unreadable JSON or a timeout the caller did not ask for each becomes a result
 * with Ok false and an Italian message instead of an exception.
 */
namespace Syrilio.Qvm;

using System.Net.Http.Json;
using System.Text.Json;

/// <summary>
/// Sends one QvmCommand to the QVM command endpoint (setting Qvm:CommandUrl) and reads its JSON
/// answer. Singleton: it holds only the HTTP client factory and the configuration.
/// </summary>
public sealed class QvmCommandRunner(IHttpClientFactory clients, IConfiguration configuration) : IQvmCommandRunner {
    public const string CommandUrlSetting = "Qvm:CommandUrl";

    public async Task<QvmCommandResult> ExecuteAsync(QvmCommand command, CancellationToken cancellationToken) {
        // Only an absolute http or https address passes. An empty, relative or other-scheme value
        // returns the not-configured result without sending any request.
        if (!Uri.TryCreate(configuration[CommandUrlSetting]?.Trim(), UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https"))
            return new QvmCommandResult(false, "QVM non configurata.");
        try {
            using var client = clients.CreateClient("UserOptionsQvm");
            // Area is appended without escaping, after a "?" added whatever query the configured
            // address already carries.
            using var response = await client.GetAsync(new Uri($"{uri}?area={command.Area}"), cancellationToken);
            if (!response.IsSuccessStatusCode) return new QvmCommandResult(false, "La QVM ha rifiutato la richiesta.");
            return Read(await response.Content.ReadFromJsonAsync<JsonElement>(cancellationToken));
        }
        catch (HttpRequestException) { return new QvmCommandResult(false, "QVM non raggiungibile."); }
        catch (JsonException) { return new QvmCommandResult(false, "Risposta QVM non valida."); }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested) { return new QvmCommandResult(false, "La QVM non ha risposto nel tempo previsto."); }
    }

    /// <summary>Same reading as QvmUserController: "errormessage" wins, a missing "ok" is success.</summary>
    public static QvmCommandResult Read(JsonElement body) {
        // A JSON value that is not an object, such as a bare string, counts as success with its
        // text as the message.
        if (body.ValueKind != JsonValueKind.Object) return new QvmCommandResult(true, body.ToString());
        if (body.TryGetProperty("errormessage", out var error)) return new QvmCommandResult(false, error.ToString());
        // Any "ok" other than the literal true gives failure, including false, the string "true"
        // or 1. For example, {"ok":1,"message":"x"} reads as (false, "x").
        var ok = !body.TryGetProperty("ok", out var okProperty) || okProperty.ValueKind == JsonValueKind.True;
        return new QvmCommandResult(ok, body.TryGetProperty("response", out var msg) ? msg.ToString() : body.TryGetProperty("message", out msg) ? msg.ToString() : body.ToString());
    }
}
