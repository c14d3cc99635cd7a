using Syrilio.Common;
using Syrilio.QappCommands;
using Syrilio.QappCommands.Domain;
using Syrilio.QappLaunch;

namespace Syrilio.Opzioni;

/// <summary>QApp deletion support for «App. Manager»: the ping of a QApp's handler endpoint, and the
/// «D» self-deletion call made before its row is dropped.</summary>
public class AppManQAppDeletion
{
    /// <summary>The reply with which a QApp confirms the «D» request.</summary>
    public const string DeletionCompleted = "deletion completed";

    private readonly QappHttpClient _qapp;
    private readonly QappLaunchRepository _tokens;

    public AppManQAppDeletion(QappHttpClient qapp, QappLaunchRepository tokens)
    {
        _qapp = qapp;
        _tokens = tokens;
    }

    /// <summary>Pings the QApp's handler endpoint; a failure when its web address is not valid.</summary>
    public virtual Task<QappPing> PingAsync(AppManQAppDeleteInfo qapp, CancellationToken ct)
    {
        // "P" is the ping action and carries no token. HandlerUri yields null for an address it
        // cannot use, and that becomes a failed ping instead of a call.
        var url = QappEndpoint.HandlerUri(qapp.WebUrl, "", "", "", "P");
        return url is null
            ? Task.FromResult(QappPing.Failure($"La QApp «{qapp.Name}» non ha un indirizzo web valido."))
            : _qapp.PingAsync(qapp.Name, url, 0, ct);
    }

    /// <summary>Asks the QApp to delete itself. Returns null when it did so
    /// («deletion completed»), otherwise the reason.</summary>
    public virtual async Task<string?> RequestSelfDeletionAsync(AppManQAppDeleteInfo qapp, int userId, CancellationToken ct)
    {
        // The address is checked before a token is minted, so an unusable address never creates
        // one.
        if (QappEndpoint.Origin(qapp.WebUrl) is null)
            return $"La QApp «{qapp.Name}» non ha un indirizzo web valido.";

        // A fresh token for this user goes with the «D» request.
        var url = QappEndpoint.HandlerUri(qapp.WebUrl, "", "", _tokens.MintToken(userId), "D");
        var answer = await _qapp.CallAsync(qapp.Name, url, 0, "D", ct);
        return SelfDeletionFailure(answer, qapp.Name);
    }

    /// <summary>Null when the QApp confirmed its deletion («deletion completed»), otherwise why.</summary>
    public static string? SelfDeletionFailure(QappAnswer answer, string qappName)
    {
        // Only this reply counts as success, trimmed and in any case. Every other reply, including
        // an empty one, is reported as a failure.
        if (string.Equals(answer.Message?.Trim(), DeletionCompleted, StringComparison.OrdinalIgnoreCase))
            return null;
        // The QApp's own error text comes first, then the raw reply, then a bare message. Empty
        // strings are skipped at each step.
        return answer.ErrorMessage is { Length: > 0 } error
            ? error
            : answer.Message is { Length: > 0 } message
                ? $"La QApp «{qappName}» non ha confermato l'eliminazione (risposta: {message})."
                : $"La QApp «{qappName}» non ha confermato l'eliminazione.";
    }
}
