using System.Collections.Concurrent;

namespace Syrilio.Auth;

/// <summary>Live session presence (the legacy NGT_LOGIN.ONLINE flag). Touched by every
/// authenticated request, removed on logout. A session idle longer than <see cref="OnlineWindow"/>
/// is no longer online even if the cookie still exists (abandoned tab).
/// <para>A logout is represented by a revoked session marker, not by simply deleting presence.
/// Otherwise the same browser's next anonymous request could immediately re-add the ASP.NET
/// session id and make its own logout appear online. The revoked marker expires naturally:
/// after <see cref="OnlineWindow"/>, a fresh login recreates the session id and clears it.</para>
/// In-memory, single-server (a restart clears it — transient by nature).</summary>
public sealed class WebUserPresence
{
    public static readonly TimeSpan OnlineWindow = TimeSpan.FromMinutes(5);

    private sealed record PresenceEntry(int UserId, DateTimeOffset LastSeen, bool Revoked)
    {
        public static PresenceEntry Online(int userId, DateTimeOffset lastSeen) =>
            new(userId, lastSeen, false);

        public static PresenceEntry RevokedAt(DateTimeOffset revokedAt) =>
            new(0, revokedAt, true);
    }

    private readonly ConcurrentDictionary<string, PresenceEntry> _sessions =
        new(StringComparer.Ordinal);

    public void Touch(string sessionId, int userId, DateTimeOffset? now = null)
    {
        // Empty session ids and user ids of zero or below are ignored. Id 0 is also the user id on
        // revoked markers.
        if (string.IsNullOrWhiteSpace(sessionId) || userId <= 0) return;
        var observedAt = now ?? DateTimeOffset.UtcNow;
        // A fresh login may replace an expired revoked marker. A new request for the revoked
        // session itself cannot reach here because the auth attribute rejects it.
        _sessions.AddOrUpdate(sessionId,
            _ => PresenceEntry.Online(userId, observedAt),
            (_, current) =>
                current.Revoked && current.LastSeen >= observedAt - OnlineWindow
                    ? current
                    : PresenceEntry.Online(userId, observedAt));
    }

    public void Remove(string sessionId, DateTimeOffset? now = null)
    {
        if (string.IsNullOrWhiteSpace(sessionId)) return;
        // Keep an explicit revoked record until the session's normal inactivity window expires.
        var revokedAt = now ?? DateTimeOffset.UtcNow;
        // A logout always overwrites the entry, even for a session that was never seen.
        _sessions.AddOrUpdate(sessionId,
            _ => PresenceEntry.RevokedAt(revokedAt),
            (_, _) => PresenceEntry.RevokedAt(revokedAt));
    }

    /// <summary>User ids with at least one non-stale, non-revoked session; an expired or revoked
    /// session marker encountered here is discarded without requiring a timer.</summary>
    public HashSet<int> OnlineUserIds(DateTimeOffset? now = null)
    {
        var cutoff = (now ?? DateTimeOffset.UtcNow) - OnlineWindow;
        var ids = new HashSet<int>();
        // ConcurrentDictionary allows enumeration and removal at the same time without throwing.
        foreach (var (sessionId, entry) in _sessions)
        {
            // A revoked marker still inside the window is kept but not counted as online. Only
            // entries older than the cutoff are removed.
            if (!entry.Revoked && entry.LastSeen >= cutoff) ids.Add(entry.UserId);
            else if (entry.LastSeen < cutoff)
                _sessions.TryRemove(new KeyValuePair<string, PresenceEntry>(sessionId, entry));
        }
        return ids;
    }
}
