using System.Data.Common;
using Syrilio.Common;
using Syrilio.Config;

namespace Syrilio.Progetti;

/// <summary>Use case for project requirements with validation and optimistic locking.
/// Create/Move/Delete run in a transaction that takes an update lock on all the
/// project's requirements while computing the sequence.</summary>
public class RequisitiWriteService
{
    private readonly RequisitiWriteRepository _repo;

    private static readonly (string Modified, string Deleted) Messages = RowVersion.Wording("Un requisito", 'o');
    private static string Modified { get { return Messages.Modified; } }
    private static string Deleted { get { return Messages.Deleted; } }
    private const string NotFound = "Requisito non trovato";

    public RequisitiWriteService(RequisitiWriteRepository repo) { _repo = repo; }

    private void RequireTipoExists(ProgettoRequisitoForm form)
    {
        // Null or zero means no type chosen and passes without a lookup.
        if (form.IdTipoRequisito is { } id && id != 0 && !_repo.TipoExists(id))
            throw ApiException.Validation("idTipoRequisito", "Il tipo di requisito non è valido");
    }

    /// <summary>Inserts before the beforeId requirement (last position when null), shifting
    /// the following sequences; validates at the new sequence.</summary>
    public virtual int Create(int idProgetto, ProgettoRequisitoForm form, int? beforeId)
    {
        RequireTipoExists(form);
        using var conn = _repo.OpenConnection();
        using var tx = conn.BeginTransaction();
        // Locking every requirement of the project first serialises sequence changes across
        // creates, moves and deletes.
        var all = _repo.LoadSequenze(conn, tx, idProgetto);
        int sequenza;
        List<RequisitoSeq> shifts;
        if (beforeId is { } before)
        {
            var anchor = all.FirstOrDefault(r => r.Id == before) ?? throw ApiException.NotFound(NotFound);
            (sequenza, shifts) = SequenzaOps.InsertBefore(all, anchor.Sequenza);
        }
        else
        {
            sequenza = SequenzaOps.AddSequenza(all);
            shifts = new List<RequisitoSeq>();
        }
        // The requirement being inserted must be valid at its own final sequence.
        ProgettoRequisitiRules.Validate(form, sequenza);
        // Shifts are written before the insert so the new row never shares a sequence with an
        // existing one.
        _repo.ApplySequenze(conn, tx, idProgetto, shifts);
        var id = _repo.Insert(conn, tx, idProgetto, form, sequenza);
        tx.Commit();
        return id;
    }

    /// <summary>Requirement edit; the logical key and sequence are immutable. Optimistic
    /// locking: stale snapshot → Conflict.</summary>
    public virtual void Update(int idProgetto, int idRequisito, ProgettoRequisitoForm form)
    {
        var prior = _repo.LoadEditable(idRequisito);
        // A requirement belonging to another project is reported as not found rather than updated.
        if (prior == null || Cols.IntOr(prior, "ID_PROGETTO", -1) != idProgetto)
            throw ApiException.NotFound(NotFound);
        RequireTipoExists(form);
        // The sequence comes from the stored row because Update never changes it.
        ProgettoRequisitiRules.Validate(form, Cols.IntOr(prior, "SEQUENZA", 0));
        if (_repo.Update(idRequisito, form, prior) == 0)
            throw ApiException.Conflict("Record modificato da un altro utente");
    }

    /// <summary>Optimistic requirement edit: expectedVersion is checked against the row read
    /// under the update lock; a mismatch is a Conflict, a vanished row is reported as deleted.
    /// Validation runs on the state under the update lock. Returns the reloaded version.</summary>
    public virtual string Update(int idProgetto, int idRequisito, ProgettoRequisitoForm form, string? expectedVersion)
    {
        RequireTipoExists(form);
        using var conn = _repo.OpenConnection();
        using var tx = conn.BeginTransaction();
        // Ownership and existence are checked on the locked row before validation, so errors
        // reflect the current state.
        var prior = ProgettoRowVersion.EnsureOwned(expectedVersion, _repo.LoadEditable(conn, tx, idRequisito),
            idProgetto, NotFound, Deleted);
        ProgettoRequisitiRules.Validate(form, Cols.IntOr(prior, "SEQUENZA", 0));
        // A version mismatch is a conflict raised before any write.
        ProgettoRowVersion.Ensure(expectedVersion, prior, RequisitiWriteRepository.Editable, Modified, Deleted);
        if (_repo.Update(conn, tx, idRequisito, form, prior) == 0)
            throw ApiException.Conflict("Record modificato da un altro utente");
        // The version is recomputed from the row after update, inside the transaction, so the
        // caller gets the committed state.
        var latest = ProgettoRowVersion.Of(_repo.LoadEditable(conn, tx, idRequisito), RequisitiWriteRepository.Editable);
        tx.Commit();
        return latest;
    }

    /// <summary>Up/down move between adjacent requirements (no-op at the ends).</summary>
    public virtual void Move(int idProgetto, int idRequisito, bool up)
    {
        using var conn = _repo.OpenConnection();
        using var tx = conn.BeginTransaction();
        var all = _repo.LoadSequenze(conn, tx, idProgetto);
        // An id not in this project is rejected before any sequence changes.
        if (all.All(r => r.Id != idRequisito)) throw ApiException.NotFound(NotFound);
        var updated = SequenzaOps.Move(all, idRequisito, up);
        _repo.ApplySequenze(conn, tx, idProgetto, updated);
        tx.Commit();
    }

    public virtual void Delete(int idProgetto, int idRequisito) => Delete(idProgetto, idRequisito, null);

    /// <summary>Optimistic delete: when expectedVersion is supplied the row is snapshot-checked
    /// under the lock; null = unchecked delete.</summary>
    public virtual void Delete(int idProgetto, int idRequisito, string? expectedVersion)
    {
        using var conn = _repo.OpenConnection();
        using var tx = conn.BeginTransaction();
        var all = _repo.LoadSequenze(conn, tx, idProgetto);
        if (expectedVersion != null)
        {
            // The version check runs only after the project's sequences are locked, so the row
            // cannot change between check and delete.
            var row = ProgettoRowVersion.EnsureOwned(expectedVersion, _repo.LoadEditable(conn, tx, idRequisito),
                idProgetto, NotFound, Deleted);
            ProgettoRowVersion.Ensure(expectedVersion, row, RequisitiWriteRepository.Editable, Modified, Deleted);
        }
        // The target is taken from the locked list so its sequence is known for compaction.
        var target = all.FirstOrDefault(r => r.Id == idRequisito) ?? throw ApiException.NotFound(NotFound);
        if (_repo.DeleteRow(conn, tx, idProgetto, idRequisito) == 0) throw ApiException.Conflict("Record modificato da un altro utente");
        // Remaining rows past the deleted sequence are renumbered to close the gap.
        var compacted = SequenzaOps.AfterDelete(all.Where(r => r.Id != idRequisito).ToList(), target.Sequenza);
        _repo.ApplySequenze(conn, tx, idProgetto, compacted);
        tx.Commit();
    }
}
