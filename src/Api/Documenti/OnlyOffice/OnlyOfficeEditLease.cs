using System.Collections.Concurrent;
using Syrilio.Documenti.OnlyOffice;

namespace Syrilio.Api.Documenti.OnlyOffice;

// In-memory edit leases behind the editor session. JWT expiry alone would reject
// the Document Server callback that lands after a browser has stayed open past
// exp; the lease keeps callbacks acceptable while the user has the editor open.
//
// A save is accepted for Grace after the last ping: while the editor is open the
// frontend pings every PingInterval, so the whole saving window is covered.
public sealed class OnlyOfficeEditLease
{
    /// <summary>
    /// The frontend pings at this interval; OpenWindow and Grace are both derived from it.
    /// </summary>
    public static readonly TimeSpan PingInterval = TimeSpan.FromMinutes(5);
    /// <summary>
    /// Grace is longer than OpenWindow: a save callback may arrive well after the editor has
    /// stopped pinging.
    /// </summary>
    public static readonly TimeSpan Grace = TimeSpan.FromMinutes(60);
    /// <summary>
    /// 10 minutes: IsEditorOpen turns false after two missed 5-minute pings.
    /// </summary>
    public static readonly TimeSpan OpenWindow = PingInterval + PingInterval; // two missed pings close it

    private readonly TimeProvider _clock;

    // key = (fileId, userId, exp of the token that last touched this session)
    private readonly ConcurrentDictionary<(int, int, long), DateTimeOffset> _lastPing = new();

    /// <summary>
    /// TimeProvider is injected so expiry and grace can be tested with a fake clock.
    /// </summary>
    public OnlyOfficeEditLease(TimeProvider clock) => _clock = clock;

    // Records the user's editor presence (open or heartbeat ping) and sweeps stale
    // leases (idle for longer than the grace window).
    public void Touch(OnlyOfficeFileToken token)
    {
        DateTimeOffset now = _clock.GetUtcNow();
        // Each token exp gets its own entry, so a session reopened with a new token does not
        // extend the lease of the old one.
        _lastPing[(token.FileId, token.UserId, token.Exp)] = now;
        // The sweep runs on every touch, over a snapshot (ToArray), so removing entries does not
        // disturb the enumeration. With no touches, stale entries are kept.
        foreach ((int, int, long) key in _lastPing.Where(kv => now - kv.Value > Grace).Select(kv => kv.Key).ToArray())
            _lastPing.TryRemove(key, out _);
    }

    // An expired write token is still accepted while this user has an open editor
    // session — the callback may land well past the token's exp.
    public bool AcceptsSave(OnlyOfficeFileToken token)
    {
        DateTimeOffset now = _clock.GetUtcNow();
        // A save is accepted if the token is still valid, or if the same (file, user, exp) was
        // touched no more than 60 minutes ago.
        return !OnlyOfficeTokens.IsExpired(token, now)
            || (_lastPing.TryGetValue((token.FileId, token.UserId, token.Exp), out DateTimeOffset at) && now - at <= Grace);
    }

    // Whether there is a recent editor presence for this user on this file.
    public bool IsEditorOpen(int fileId, int userId)
    {
        DateTimeOffset now = _clock.GetUtcNow();
        // Any token exp counts here; only the file and user must match, and the last ping must be
        // within 10 minutes.
        return _lastPing.Any(kv => kv.Key.Item1 == fileId && kv.Key.Item2 == userId && now - kv.Value <= OpenWindow);
    }
}
