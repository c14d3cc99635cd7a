namespace Syrilio.Common;

/// <summary>A row as the client last saw it: its id, the version it holds, and whether the user changed its cells.</summary>
public sealed record KnownRow(int Id, string Version, bool Changed);

/// <summary>A row as it stands on the server: its id, its version, whether it is open, and its current row number.</summary>
public sealed record VersionedRow(int Id, string Version, bool IsOpen, int NroRiga);

/// <summary>
/// What a save should do about the rows: delete what the client removed, and rewrite what it changed — both only
/// where the server still holds exactly what the client saw.
/// </summary>
public sealed record ReconcilePlan(IReadOnlyList<int> Deletes, IReadOnlySet<int> FullUpdates);

/// <summary>The wording for a conflict, so each caller keeps its own phrasing while sharing the check.</summary>
public sealed record ReconcileConflictMessages(string Gone, string Modified);

/// <summary>
/// Reconcile in-line-saved rows on replacing save, by id and version. Rows arrive in place with their ids; the
/// server deletes the rows the client removed, and rewrites the ones it marks changed. Everything else is left
/// alone.
/// <para>
/// Both parts decide on the same two checks: is the id still there, and is it still the version the client saw.
/// A vanished or modified row is a 409, never a silent resurrection or deletion of someone else's row; a row that
/// is no longer open is left out of both. An unchanged row still returned is a no-op: it costs no write, and it
/// is not re-checked.
/// </para>
/// </summary>
public static class KnownRowsReconcile
{
    public const string UnknownRowMessage = "Richiesta non coerente con i dati caricati: ricarica la scheda.";

    /// <summary>
    /// The plan for a replacing save. <paramref name="payloadIds"/> is every real id the client sent; <paramref name="known"/>
    /// is every row it had when the save started, each with the version it saw and whether it changed;
    /// <paramref name="current"/> is what the server holds. Throws a 400 for a payload row that wasn't known, and a
    /// 409 at the first conflict.
    /// </summary>
    public static ReconcilePlan Plan(
        IEnumerable<int> payloadIds,
        IReadOnlyList<KnownRow> known,
        IReadOnlyDictionary<int, VersionedRow> current,
        ReconcileConflictMessages messages)
    {
        // Ids of zero or below are not real rows; they are dropped before any check.
        var payload = payloadIds.Where(id => id > 0).ToHashSet();
        // The same row can be listed more than once. Merge by id before planning; a second row with the same id is
        // the same row for version reconciliation, not a user conflict.
        var knownById = new Dictionary<int, KnownRow>();
        // A null known list counts as empty, so any real payload id then fails with a 400.
        foreach (var k in known ?? System.Array.Empty<KnownRow>())
        {
            // Duplicates merge into one entry: the first version seen is kept, and the row counts
            // as changed if any copy says so.
            knownById[k.Id] = knownById.TryGetValue(k.Id, out var previous)
                ? previous with { Changed = previous.Changed || k.Changed }
                : k;
        }

        // This 400 comes before any 409. A returned id the client never loaded means the request
        // doesn't match its own data.
        if (payload.Any(id => !knownById.ContainsKey(id)))
        {
            throw ApiException.Validation("known", UnknownRowMessage);
        }

        var deletes = new List<int>();
        var fullUpdates = new HashSet<int>();
        // Going in id order makes the first conflict, and so the message thrown, the same on every
        // save. It also returns deletes in ascending order.
        foreach (var k in knownById.Values.OrderBy(k => k.Id))
        {
            var returned = payload.Contains(k.Id);
            // A returned, unchanged row is skipped before the existence and version checks. So it
            // raises no 409 even if the server has since removed or changed it.
            if (returned && !k.Changed)
            {
                continue;
            }

            // A row the client saw but the server no longer holds is a conflict, whether it would
            // be deleted or rewritten.
            if (!current.TryGetValue(k.Id, out var now))
            {
                throw ApiException.Conflict(messages.Gone);
            }
            // A null version never matches, so a row without one always conflicts once it reaches
            // this check.
            if (k.Version is null || k.Version != now.Version)
            {
                throw ApiException.Conflict(messages.Modified);
            }
            // A closed row has still passed both checks, but it is neither deleted nor rewritten.
            if (!now.IsOpen)
            {
                continue;
            }

            if (returned)
            {
                fullUpdates.Add(k.Id);
            }
            else
            {
                deletes.Add(k.Id);
            }
        }

        return new ReconcilePlan(deletes, fullUpdates);
    }
}
