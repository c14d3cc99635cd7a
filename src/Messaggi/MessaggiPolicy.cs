/*
 * Stateless rules for the messaging system that take plain flags and sets and return an open
 * decision, enabled actions, a missing draft part or unauthorized items; only ObsoleteOpenWarning
 * goes beyond its arguments, by invoking a callback and throwing to refuse.
 */
using Syrilio.Common;

namespace Syrilio.Messaggi;

/// <summary>Regole pure del Sistema Messaggi, separate dal network e dalla UI.</summary>
public static partial class MessaggiPolicy
{
    public const string ObsoleteRefused = "Il documento è OBSOLETO, non hai il privilegio per aprirlo.";
    public const string ObsoleteWarning = "Il documento che si sta aprendo è OBSOLETO.";
    /// <summary>
    /// A document that is not obsolete gives Open whatever the flag; an obsolete one gives Warn
    /// when documentiPers2 is true, otherwise Refuse.
    /// </summary>
    public static ObsoleteDocumentOpen ObsoleteDocument(bool obsoleto, bool documentiPers2)
        => obsoleto ? documentiPers2 ? ObsoleteDocumentOpen.Warn : ObsoleteDocumentOpen.Refuse : ObsoleteDocumentOpen.Open;
    /// <summary>
    /// The &amp;&amp; invokes the callback only for obsolete documents; Refuse becomes a Forbidden
    /// exception, so callers get either the warning text or null.
    /// </summary>
    public static string? ObsoleteOpenWarning(bool obsoleto, Func<bool> documentiPers2)
        => MessaggiPolicy.ObsoleteDocument(obsoleto, obsoleto && documentiPers2()) switch {
            ObsoleteDocumentOpen.Warn => MessaggiPolicy.ObsoleteWarning,
            ObsoleteDocumentOpen.Refuse => throw ApiException.Forbidden(MessaggiPolicy.ObsoleteRefused),
            _ => null };
}
