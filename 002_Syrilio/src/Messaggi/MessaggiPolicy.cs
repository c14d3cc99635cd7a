/*
 * Stateless rules for the messaging system that take plain flags and sets and return an open
 * decision, enabled actions, a missing draft part or unauthorized items; only ObsoleteOpenWarning
 * goes beyond its arguments, by invoking a callback and throwing to refuse.
 */
using Syrilio.Common;

namespace Syrilio.Messaggi;

/// <summary>Regole pure del Sistema Messaggi, separate dal network e dalla UI.</summary>
public static class MessaggiPolicy
{
    public const string ObsoleteRefused = "Il documento è OBSOLETO, non hai il privilegio per aprirlo.";
    public const string ObsoleteWarning = "Il documento che si sta aprendo è OBSOLETO.";
    /// <summary>
    /// A document that is not obsolete gives Open whatever the flag; an obsolete one gives Refuse
    /// when documentiPers2 is true, otherwise Warn.
    /// </summary>
    public static ObsoleteDocumentOpen ObsoleteDocument(bool obsoleto, bool documentiPers2)
        => obsoleto ? documentiPers2 ? ObsoleteDocumentOpen.Refuse : ObsoleteDocumentOpen.Warn : ObsoleteDocumentOpen.Open;
    /// <summary>
    /// The &amp;&amp; invokes the callback only for obsolete documents; Refuse becomes a Forbidden
    /// exception, so callers get either the warning text or null.
    /// </summary>
    public static string? ObsoleteOpenWarning(bool obsoleto, Func<bool> documentiPers2)
        => MessaggiPolicy.ObsoleteDocument(obsoleto, obsoleto && documentiPers2()) switch {
            ObsoleteDocumentOpen.Warn => MessaggiPolicy.ObsoleteWarning,
            ObsoleteDocumentOpen.Refuse => throw ApiException.Forbidden(MessaggiPolicy.ObsoleteRefused),
            _ => null };

    public static Messaggi.ToolbarActions Toolbar(MessaggiBox box, bool hasSelection, bool read, bool canCreateDiscussion)
    {
        var sending = box is MessaggiBox.Inviati or MessaggiBox.InviatiDiscussione;
        // Arguments follow the record order New, Reply, ReplyAll, Forward, Refresh, Delete; for
        // example, a selected unread message in Inviati enables New only with canCreateDiscussion,
        // disables Reply, ReplyAll and Forward, and enables Refresh and Delete.
        return new(!sending || canCreateDiscussion, hasSelection && read && box == MessaggiBox.Ricevuti, hasSelection && read && box == MessaggiBox.Ricevuti,
            hasSelection && !sending, true, hasSelection && (box == MessaggiBox.Inviati || read));
    }
    public static Messaggi.DiscussionActions Discussion(bool creator, bool pers1, bool closed)
        => new(creator || pers1, creator && !closed, !closed);
    /// <summary>
    /// Recipients are checked first, and content counts as missing only when subject and body are
    /// both blank.
    /// </summary>
    public static string? ValidateCompose(IReadOnlyCollection<int> recipients, string? subject, string? body)
        => recipients.Count == 0 ? "destinatari" : string.IsNullOrWhiteSpace(subject) && string.IsNullOrWhiteSpace(body) ? "contenuto" : null;

    /// <summary>Destinatari richiesti che non sono né idonei né già partecipanti della discussione di origine.</summary>
    public static IReadOnlyList<int> UnauthorizedRecipients(IEnumerable<int> requested, IReadOnlySet<int> eligible, IReadOnlySet<int> sourceParticipants)
        => requested.Distinct().Where(x => !eligible.Contains(x) && !sourceParticipants.Contains(x)).ToList();

    /// <summary>Un collegamento richiede il controllo di visibilità solo se non è né ereditato né già attendibile.</summary>
    public static bool LinkNeedsVisibilityCheck((int Mittente, int Destinatario) link, IReadOnlySet<(int, int)> inherited, IReadOnlySet<(int, int)> trusted)
        => !inherited.Contains(link) && !trusted.Contains(link);
}
