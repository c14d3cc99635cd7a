using Syrilio.Common;

namespace Syrilio.Progetti;

// Validation and sequence numbering for project requirements. Pure functions (no I/O) so
// they can be unit-tested without a database. The save can name multiple missing fields at once.

public sealed record ProgettoRequisitoForm(int? IdTipoRequisito, string? DescrRequisito);

/// <summary>
/// Pure sequential numbering over progetto_requisiti.Sequenza: compute a proposal, and the
/// new ordering after each add/insert/delete/move. The service owns transactional writes.
/// </summary>
public sealed record RequisitoSeq(int Id, int Sequenza);

public static class SequenzaOps
{
    /// <summary>
    /// First proposed Sequenza for the modal = the larger of MAX(Sequenza) and the row count,
    /// plus one. Returns 1 for an empty list.
    /// </summary>
    public static int AddSequenza(IReadOnlyList<RequisitoSeq> rows)
    {
        var maxSeq = 0;
        foreach (var r in rows) if (r.Sequenza > maxSeq) maxSeq = r.Sequenza;
        // The row count lifts the proposal when Sequenza values repeat or are zero. For example,
        // sequences 1, 1 and 2 give max 2 and count 3, so the proposal is 4.
        if (maxSeq < rows.Count) maxSeq = rows.Count;
        return maxSeq + 1;
    }

    /// <summary>
    /// Inserting at position s: shift every existing row with Sequenza >= s up by one,
    /// then place the new row at s.
    /// </summary>
    public static (int NewSequenza, List<RequisitoSeq> Updates) InsertBefore(IReadOnlyList<RequisitoSeq> rows, int beforeSequenza)
    {
        // With rows 1, 2 and 3, inserting before 2 yields 2→3 and 3→4. The new row takes 2 and is
        // not itself in the updates.
        var updates = rows
            .Where(r => r.Sequenza >= beforeSequenza)
            .Select(r => new RequisitoSeq(r.Id, r.Sequenza + 1))
            .ToList();
        // A target past the last Sequenza shifts nothing.
        return (beforeSequenza, updates);
    }

    /// <summary>
    /// After deleting a row, close the gap.
    /// </summary>
    public static List<RequisitoSeq> AfterDelete(IReadOnlyList<RequisitoSeq> remaining, int deletedSequenza)
        => remaining.Where(r => r.Sequenza > deletedSequenza)
            .Select(r => new RequisitoSeq(r.Id, r.Sequenza - 1))
            .ToList();

    /// <summary>
    /// Swapping Sequenza with the neighbour found by the exact target sequence. Returns
    /// the updates (empty if already at the top/bottom).
    /// </summary>
    public static List<RequisitoSeq> Move(IReadOnlyList<RequisitoSeq> rows, int id, bool up)
    {
        var updates = new List<RequisitoSeq>();
        var row = rows.FirstOrDefault(r => r.Id == id);
        // An unknown id gives an empty list, not an error.
        if (row is null) return updates;

        if (up)
        {
            // Sequenza 1 is the top, so moving up from there is a no-op.
            if (row.Sequenza == 1) return updates;
            var neighbor = rows.FirstOrDefault(r => r.Sequenza == row.Sequenza - 1);
            if (neighbor is not null) updates.Add(new RequisitoSeq(neighbor.Id, row.Sequenza));
            updates.Add(new RequisitoSeq(row.Id, row.Sequenza - 1));
        }
        else
        {
            var neighbor = rows.FirstOrDefault(r => r.Sequenza == row.Sequenza + 1);
            // No row at Sequenza+1 means this is the bottom, and nothing changes.
            if (neighbor is null) return updates;
            // Both rows are returned so the service can write the swap in one transaction.
            updates.Add(new RequisitoSeq(neighbor.Id, row.Sequenza));
            updates.Add(new RequisitoSeq(row.Id, row.Sequenza + 1));
        }
        return updates;
    }
}

public static class ProgettoRequisitiRules
{
    private const string MsgSenzaDescrizione = "Il requisito n.{0}: è senza descrizione.";
    private const string MsgSenzaTipo = "Il requisito n.{0}: è senza tipo.";

    public static void Validate(ProgettoRequisitoForm f, int sequenza)
    {
        // The invariant culture keeps the requirement number free of culture-specific formatting.
        var failures = Collect(f, sequenza.ToString(System.Globalization.CultureInfo.InvariantCulture));
        if (failures.Count > 0) throw ApiException.ValidationMany(failures);
    }

    public static List<(string Field, string Message)> Collect(ProgettoRequisitoForm f, string nro)
    {
        var failures = new List<(string, string)>();
        if (string.IsNullOrWhiteSpace(f.DescrRequisito))
            failures.Add(("descrRequisito", string.Format(System.Globalization.CultureInfo.InvariantCulture, MsgSenzaDescrizione, nro)));
        // Zero counts as missing, like null.
        if (f.IdTipoRequisito is null or 0)
            failures.Add(("idTipoRequisito", string.Format(System.Globalization.CultureInfo.InvariantCulture, MsgSenzaTipo, nro)));
        return failures;
    }
}
