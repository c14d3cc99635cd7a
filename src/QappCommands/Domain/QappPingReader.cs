using System.Globalization;

namespace Syrilio.QappCommands.Domain;

/// <summary>
/// Esito della sonda di raggiungibilità di una QApp, interpretato dal server:
/// una QApp viva conferma la richiesta con «Pong».
/// </summary>
public static class QappPingReader
{
    public static QappPing Read(int status, string? body, string qappName)
    {
        // Any status outside 200–299 fails before the body is read, so a "Pong" body on a 500
        // still counts as a failure.
        if (status is < 200 or > 299)
            return QappPing.Failure(
                $"La QApp «{qappName}» ha risposto con un errore " +
                $"(HTTP {status.ToString("D", CultureInfo.InvariantCulture)}).");

        // A null body never matches; surrounding whitespace and letter case are ignored, so "
        // pong\n" passes.
        return string.Equals(body?.Trim(), "Pong", StringComparison.OrdinalIgnoreCase)
            ? new QappPing(true, null)
            : QappPing.Failure($"La QApp «{qappName}» non ha risposto al ping.");
    }
}
