/*
 * Pure messaging policy: request records plus functions that compute toolbar and discussion action
 * flags, validate a compose, and pick out recipients or links needing authorization checks.
 */
namespace Syrilio.Messaggi;

public sealed record DiscussionePostRequest(string Testo);
public sealed record AddParticipantsRequest(IReadOnlyList<int> IdUtenti);
public static partial class MessaggiPolicy
{
    public static ToolbarActions Toolbar(MessaggiBox box, bool hasSelection, bool read, bool canCreateDiscussion)
    {
        bool discussione = box is MessaggiBox.DiscussioniAperte or MessaggiBox.DiscussioniChiuse;
        // Flags in order: outside discussions or with create permission; two need a read selection
        // in Ricevuti; any selection outside discussions; always true; a selection in Inviati or a
        // read one.
        return new(!discussione || canCreateDiscussion,
            hasSelection && read && box == MessaggiBox.Ricevuti,
            hasSelection && read && box == MessaggiBox.Ricevuti,
            hasSelection && !discussione,
            true,
            hasSelection && (box == MessaggiBox.Inviati || read));
    }

    /// <summary>
    /// Flags in order: creator or pers1; creator on an open discussion; any open discussion.
    /// </summary>
    public static DiscussionActions Discussion(bool creator, bool pers1, bool closed) =>
        new(creator || pers1, creator && !closed, !closed);

    /// <summary>Validation failure reason, or null when the compose is allowed.</summary>
    public static string? ValidateCompose(IReadOnlyCollection<int> recipients, string? subject, string? body)
    {
        // Recipients are checked first, so an empty list reports destinatari even when the content
        // is also blank.
        if (recipients.Count == 0) return "destinatari";
        if (string.IsNullOrWhiteSpace(subject) && string.IsNullOrWhiteSpace(body)) return "contenuto";
        return null;
    }

    /// <summary>
    /// Distinct reports each id once: requested [3,3,5], eligible {5} and no participants gives
    /// [3].
    /// </summary>
    public static IReadOnlyList<int> UnauthorizedRecipients(IEnumerable<int> requested, IReadOnlySet<int> eligible, IReadOnlySet<int> sourceParticipants) =>
        requested.Distinct().Where(x => !eligible.Contains(x) && !sourceParticipants.Contains(x)).ToList();

    /// <summary>A link needs a visibility check only when it was not inherited and is not trusted.</summary>
    public static bool LinkNeedsVisibilityCheck((int From, int To) link, IReadOnlySet<(int, int)> inherited, IReadOnlySet<(int, int)> trusted) => !inherited.Contains(link) && !trusted.Contains(link);
}
