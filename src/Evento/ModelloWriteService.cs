/*
 * Validates modello forms and passes creation, update, deletion and duplication to
 * IModelloWriteRepository, turning zero or missing results into NotFound or Conflict errors.
 * Update picks between two concurrency checks. With a Loaded baseline it merges the form with the
 * stored record. Without one it compares a snapshot hash. It then guards workflow type changes
 * before writing.
 */
namespace Syrilio.Evento;

using Syrilio.Common;

// creazione e aggiornamento del modello dal wizard, su form tipato e lettura dal
// repository.
public sealed class ModelloWriteService
{
    private readonly IModelloWriteRepository _repo;
    public ModelloWriteService(IModelloWriteRepository repo) { _repo = repo; }

    public int Create(ModelloForm f)
    {
        // Validation runs before anything reaches the repository; the second argument is true here
        // and false in Update.
        ModelloRules.Validate(f, true);
        return _repo.CreateWithNewId(f);
    }

    // Pre-assegna un id al modello
    public int ReserveId() => _repo.ReserveId();

    public void Update(int id, ModelloForm f)
    {
        ModelloRules.Validate(f, false);
        // record vecchio caricato prima dei controlli di merge
        var old = f.Loaded == null ? _repo.LoadEditable(id) : _repo.LoadForMerge(id);
        if (old == null) throw ApiException.NotFound($"Modello {id} inesistente");
        // Without a Loaded baseline, the client's SnapshotHash must equal the hash of the stored
        // record, or a Conflict is thrown.
        if (f.Loaded != null)
        {
            var untouched = FieldMerge.Untouched(f, f.Loaded, ModelloRules.MergedFields);
            // The merged fields all match the loaded baseline, so nothing is written.
            if (untouched) return;
            // The submitted form, the loaded baseline and the stored record rebuilt as a form are
            // combined before the later checks.
            f = ModelloRules.Merge(f, f.Loaded, ModelloWriteRepository.FormOf(old));
        }
        else if (f.SnapshotHash == null || !f.SnapshotHash.Equals(ModelloSnapshot.Hash(old)))
            throw ApiException.Conflict("Record modificato da un altro utente");
        var oldWfType = old.TryGetValue("WORKFLOW_TYPE", out var wt) ? wt as string : null;
        // Both types are normalized first, so only a real change reaches the guard, which is told
        // whether linked eventi or disposizioni exist.
        if (ModelloRules.NormalizeWorkflowType(oldWfType) != ModelloRules.NormalizeWorkflowType(f.WorkflowType))
            ModelloRules.GuardWorkflowTypeChange(oldWfType, f.WorkflowType,
                _repo.HasLinkedEventi(id), _repo.HasDisposizioni(id));
        // Zero affected rows means the record changed since it was read.
        if (_repo.Update(id, f, old) == 0)
            throw ApiException.Conflict("Record modificato da un altro utente");
    }

    // null se si può cancellare; altrimenti il messaggio da mostrare all'utente
    public string? DeleteBlockReason(int id) => _repo.DeleteBlockReason(id);

    public void Delete(int id)
    { if (_repo.DeleteCascade(id) == 0) throw ApiException.NotFound($"Modello {id} inesistente"); }

    public int Duplicate(int sourceId)
    {
        int nid = _repo.Duplicate(sourceId);
        // The repository returns 0 when the source modello does not exist.
        if (nid == 0) throw ApiException.NotFound($"Modello {sourceId} inesistente");
        return nid;
    }
}
