/*
 * Tracks which users are online from in-memory, per-session heartbeats. Touch records a heartbeat,
 * and Remove leaves a revoked marker on sign-out. OnlineUserIds counts sessions seen within the
 * window and prunes older entries. All three share one concurrent dictionary keyed by session id.
 */
using System.Collections.Concurrent;

namespace Syrilio.Auth;

/// <summary>
/// Presenze del sito web, tenute in memoria per sessione: una sessione è viva se ha dato un segno
/// entro <see cref="OnlineWindow"/>, ed è spenta all'uscita esplicita.
/// </summary>
public sealed class WebUserPresence
{
    /// <summary>Finestra entro cui una sessione conta come online.</summary>
    public static readonly TimeSpan OnlineWindow = TimeSpan.FromMinutes(5);

    private readonly ConcurrentDictionary<string, PresenceEntry> _sessions = new(StringComparer.Ordinal);

    public void Touch(string sessionId, int userId, DateTimeOffset? now = null)
    {
        if (string.IsNullOrWhiteSpace(sessionId) || userId <= 0)
            return;
        var observedAt = now ?? DateTimeOffset.UtcNow;
        // A revoked session stays revoked if a heartbeat arrives within the window after
        // revocation, so a request racing the sign-out cannot revive it. Example: revoked at
        // 10:00, a touch at 10:03 is ignored, while one at 10:06 marks the session online again.
        _sessions.AddOrUpdate(
            sessionId,
            _ => PresenceEntry.Online(userId, observedAt),
            (_, current) => current.Revoked && current.LastSeen >= observedAt - OnlineWindow
                ? current
                : PresenceEntry.Online(userId, observedAt));
    }

    public void Remove(string sessionId, DateTimeOffset? now = null)
    {
        if (string.IsNullOrWhiteSpace(sessionId))
            return;
        var revokedAt = now ?? DateTimeOffset.UtcNow;
        // The marker is stored even for a session never seen, with user id 0 and the sign-out
        // time.
        _sessions.AddOrUpdate(
            sessionId,
            _ => PresenceEntry.RevokedAt(revokedAt),
            (_, _) => PresenceEntry.RevokedAt(revokedAt));
    }

    /// <summary>
    /// Gli utenti con almeno una sessione viva, potando in passaggio le tab chiuse senza uscita e
    /// le revoche superate. Gli scadenti si tolgono con compare-exchange sull'entrata letta, così
    /// un heartbeat arrivato in mezzo non si perde nella pulizia.
    /// </summary>
    public HashSet<int> OnlineUserIds(DateTimeOffset? now = null)
    {
        var cutoff = (now ?? DateTimeOffset.UtcNow) - OnlineWindow;
        var ids = new HashSet<int>();
        foreach (var (sessionId, entry) in _sessions)
        {
            // A revoked entry still inside the window is neither counted nor pruned. Any entry
            // older than the cutoff is dropped, whether revoked or not.
            if (!entry.Revoked && entry.LastSeen >= cutoff)
                ids.Add(entry.UserId);
            else if (entry.LastSeen < cutoff)
                _sessions.TryRemove(KeyValuePair.Create(sessionId, entry));
        }
        return ids;
    }

    private sealed record PresenceEntry(int UserId, DateTimeOffset LastSeen, bool Revoked)
    {
        public static PresenceEntry Online(int userId, DateTimeOffset lastSeen) => new(userId, lastSeen, false);

        public static PresenceEntry RevokedAt(DateTimeOffset revokedAt) => new(0, revokedAt, true);
    }
}
