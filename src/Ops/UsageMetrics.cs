/*
 * Keeps in-memory counts of logins, failed logins and unhandled server errors, and turns them into
 * a UsageSnapshot on request. Each Record method appends a timestamp under one shared lock.
 * Snapshot trims every queue to the last 24 hours before counting, so old entries stay in memory
 * until the next snapshot asks for figures. Online users come from WebUserPresence and are split
 * into full and light by the light flag of each user's latest recorded login.
 */
using Syrilio.Auth;

namespace Syrilio.Ops
{
    /// <summary>
    /// Process-wide usage counters: logins, failed logins and unhandled server errors over the
    /// last 24 hours, and the users online now (from WebUserPresence). Nothing is persisted, so a
    /// restart starts the counts again.
    /// </summary>
    public sealed class UsageMetrics
    {
        public const int Schema = 1;
        private static readonly TimeSpan Window = TimeSpan.FromHours(24);

        private readonly WebUserPresence _presence;
        private readonly TimeProvider _clock;
        private readonly object _gate = new();
        private readonly Queue<(DateTimeOffset At, int UserId)> _logins = new();
        private readonly Queue<DateTimeOffset> _failures = new();
        private readonly Queue<DateTimeOffset> _errors = new();
        private readonly HashSet<int> _lightUsers = new();
        private ServerErrorSample? _lastError;

        public UsageMetrics(WebUserPresence presence, TimeProvider? clock = null)
        {
            _presence = presence;
            _clock = clock ?? TimeProvider.System;
            StartedAt = _clock.GetUtcNow();
        }

        public DateTimeOffset StartedAt { get; }

        /// <summary>A completed login; light tells whether the user signed in with a light login.</summary>
        public void RecordLogin(int userId, bool light)
        {
            lock (_gate)
            {
                _logins.Enqueue((_clock.GetUtcNow(), userId));
                // Only the latest login sets the light flag: a full login after a light one takes
                // the user out of the set, so the split follows the most recent sign-in.
                if (light) _lightUsers.Add(userId); else _lightUsers.Remove(userId);
            }
        }

        public void RecordLoginFailure()
        {
            lock (_gate) _failures.Enqueue(_clock.GetUtcNow());
        }

        public void RecordServerError(string path, string? detail)
        {
            lock (_gate)
            {
                var now = _clock.GetUtcNow();
                _errors.Enqueue(now);
                _lastError = new ServerErrorSample(now, path, detail);
            }
        }

        public UsageSnapshot Snapshot()
        {
            var now = _clock.GetUtcNow();
            // Presence is read before the lock is taken, so the lock guards only this class's own
            // queues and the light set.
            var online = _presence.OnlineUserIds(now);
            lock (_gate)
            {
                // The clock is read inside the same lock that enqueues, so each queue is in time
                // order and trimming from the front can stop at the first entry still inside the
                // window.
                var from = now - Window;
                while (_logins.Count > 0 && _logins.Peek().At < from) _logins.Dequeue();
                while (_failures.Count > 0 && _failures.Peek() < from) _failures.Dequeue();
                while (_errors.Count > 0 && _errors.Peek() < from) _errors.Dequeue();
                var light = online.Count(_lightUsers.Contains);
                // Full users are online minus light. Logins is every login in the window, the next
                // figure is distinct users, e.g. three logins by two users give 3 and 2. The last
                // error is reported even after it has left the 24-hour window.
                return new UsageSnapshot(Schema, StartedAt, online.Count - light, light,
                    _logins.Count, _logins.Select(l => l.UserId).Distinct().Count(),
                    _failures.Count, _errors.Count, _lastError);
            }
        }
    }
}
