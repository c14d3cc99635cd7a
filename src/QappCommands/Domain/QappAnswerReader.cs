using System.Text.Json;

namespace Syrilio.QappCommands.Domain;

/// <summary>
/// Turns a QApp's HTTP reply into a <see cref="QappAnswer"/> QualiCore can read.
/// </summary>
/// <remarks>
/// <para><b>A refusal is <c>200</c> with <c>"response":"Stop"</c>, not an <c>HTTP</c> status.</b></para>
/// <para>
/// Any status outside <c>2xx</c> is a failure whatever the body says; the body's
/// <c>message</c>, when present, is added to the error text. A successful reply whose
/// <c>response</c> is missing or unknown carries no opinion.
/// </para>
/// </remarks>
public static class QappAnswerReader
{
    /// <returns>
    /// <para><see cref="QappAnswer.Failure(string)"/> when the status is an error or the body is
    /// not a JSON object.</para>
    /// <para>The full decision otherwise: an empty body reads as no opinion.</para>
    /// </returns>
    /// <param name="status"><c>2xx</c> is the normal reply to a command. Any other value is a
    /// QApp-level error.</param>
    /// <param name="body">The raw reply payload.</param>
    /// <param name="qappName">The QApp's name, used to build a readable message.</param>
    public static QappAnswer Read(int status, string body, string qappName)
    {
        // The body is parsed before the status check so an error reply can still lend its message
        // to the failure text.
        var root = TryParse(body);

        // A non-2xx status fails even when the body holds a valid decision, so a Stop sent with an
        // error status never reaches the caller as a Stop.
        if (status is < 200 or > 299)
        {
            var message = root is { } e ? Get(e, "message") : null;
            var code = status.ToString(System.Globalization.CultureInfo.InvariantCulture);
            return QappAnswer.Failure(message is { Length: > 0 }
                ? $"La QApp «{qappName}» ha risposto con un errore (HTTP {code}): {message}"
                : $"La QApp «{qappName}» ha risposto con un errore (HTTP {code}).");
        }

        // An empty or whitespace body on success means no opinion, not an invalid reply; only a
        // non-empty body that is not a JSON object fails.
        if (string.IsNullOrWhiteSpace(body))
        {
            return new QappAnswer(QappDecision.None, null, null, null);
        }

        if (root is not { } d)
        {
            return QappAnswer.Failure($"La QApp «{qappName}» ha restituito una risposta non valida.");
        }

        // Values match without regard to case, so "proceed" and "STOP" count; any other string, or
        // a non-string value read as raw text, gives no opinion.
        var decision = Get(d, "response") is { } response
            ? response.Equals("Proceed", StringComparison.OrdinalIgnoreCase) ? QappDecision.Proceed
                : response.Equals("Stop", StringComparison.OrdinalIgnoreCase) ? QappDecision.Stop
                : QappDecision.None
            : QappDecision.None;
        return new QappAnswer(decision, Get(d, "message"), Get(d, "errormessage"), Get(d, "downloadUrl"));
    }

    private static JsonElement? TryParse(string body)
    {
        if (string.IsNullOrWhiteSpace(body))
        {
            return null;
        }

        try
        {
            using var json = JsonDocument.Parse(body);
            // The root is cloned because the document is disposed on return; an array or scalar
            // root counts as unparseable.
            return json.RootElement.ValueKind == JsonValueKind.Object ? json.RootElement.Clone() : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Reads one property whatever its case: PascalCase as the QApp answer contract, camelCase as
    /// the <c>ErrorEnvelope</c> problem document.
    /// </summary>
    private static string? Get(JsonElement root, string key)
    {
        foreach (var property in root.EnumerateObject())
        {
            if (string.Equals(property.Name, key, StringComparison.OrdinalIgnoreCase))
            {
                // Numbers, booleans, objects and arrays come back as their raw JSON text, so a
                // numeric message still reads as a string.
                return property.Value.ValueKind switch
                {
                    JsonValueKind.String => property.Value.GetString(),
                    JsonValueKind.Null or JsonValueKind.Undefined => null,
                    _ => property.Value.GetRawText()
                };
            }
        }
        return null;
    }
}
