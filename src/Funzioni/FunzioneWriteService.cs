/*
 * Validates, trims and stores function records through a repository. Update first loads the stored
 * row. If the form carries the values it was loaded with, it merges field by field against that
 * row; otherwise it requires a matching snapshot hash. It then blocks code, description or
 * active-state changes on functions the repository reports as coming from a template. A write that
 * touches zero rows is reported as a conflict.
 */
using Syrilio.Common;

namespace Syrilio.Funzioni;

public sealed class FunzioneWriteService
{
    private readonly IFunzioneWriteRepository _repo;
    public FunzioneWriteService(IFunzioneWriteRepository repo)
    {
        _repo = repo;
    }

    public int Create(FunzioneForm f)
    {
        FunzioneRules.Validate(f);
        f = Normalize(f);
        return _repo.CreateWithNewId(f);
    }

    public void Update(int id, FunzioneForm f)
    {
        FunzioneRules.Validate(f);
        f = Normalize(f);
        // The row is loaded before any concurrency check so that both the merge and the hash
        // comparison work against what is stored now.
        var current = _repo.LoadEditable(id) ??
            throw ApiException.NotFound($"Funzione {id} inesistente");
        if (f.Loaded is not null)
        {
            // The loaded copy is trimmed like the incoming form, so whitespace-only differences do
            // not count as user edits and trigger a needless merge.
            var server = Normalize(f.Loaded);
            // If no field in MergedFields differs from the loaded copy, nothing is written at all.
            if (FieldMerge.Untouched(f, server, MergedFields)) return;
            f = FieldMerge.Merge(f, server, FormOf(current), MergedFields);
        }
        else if (f.SnapshotHash is null || !f.SnapshotHash.Equals(FunzioneSnapshot.Hash(current)))
            throw ApiException.Conflict("Record modificato da un altro utente");
        RejectFrozenTemplateChanges(id, current, f);
        // The repository returns the number of affected rows; zero means the row changed or
        // vanished after it was loaded.
        if (_repo.Update(id, f, current) == 0)
            throw ApiException.Conflict("Record modificato da un altro utente");
    }

    private static FunzioneForm Normalize(FunzioneForm f) =>
        f with { Cod = f.Cod?.Trim(), Descr = f.Descr?.Trim() };

    private void RejectFrozenTemplateChanges(int id, IDictionary<string, object> current, FunzioneForm f)
    {
        var codeChanged = Changed(Cols.Str(current, "COD_FUNZIONE"), f.Cod);
        var descrChanged = Changed(Cols.Str(current, "DESCR_FUNZIONE"), f.Descr);
        var activeChanged = Cols.IsY(current, "ATTIVA") != f.Attiva;
        // The template lookup runs only when a protected field actually changed, so ordinary edits
        // skip that query.
        if (!(codeChanged || descrChanged || activeChanged) || !_repo.IsFromTemplate(id))
            return;
        if (codeChanged) throw ApiException.Validation("cod", "Il codice di una funzione da modello non è modificabile.");
        if (descrChanged) throw ApiException.Validation("descr", "La descrizione di una funzione da modello non è modificabile.");
        throw ApiException.Validation("attiva", "Lo stato di una funzione da modello non è modificabile.");
    }

    /// <summary>
    /// Null and blank count as equal, and surrounding spaces are ignored: stored "A1 " against
    /// incoming "A1" is not a change.
    /// </summary>
    private static bool Changed(string? stored, string? incoming) =>
        !string.Equals(stored?.Trim() ?? "", incoming?.Trim() ?? "", StringComparison.Ordinal);

    /// <summary>
    /// The keys are the form property names that the merge and untouched checks compare.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> MergedFields = new Dictionary<string, string>
    {
        ["Cod"] = "Codice",
        ["Descr"] = "Descrizione",
        ["Attiva"] = "Attiva",
        ["Colore"] = "Colore",
        ["Forma"] = "Forma",
        ["Team"] = "Team",
        ["VisualizzaMembri"] = "Visualizza membri",
        ["Note"] = "Note",
    };

    /// <summary>
    /// Missing columns fall back to defaults: COLORE 0xFFFFFF, FORMA 0, TEAM 1.
    /// </summary>
    public static FunzioneForm FormOf(IDictionary<string, object> r) => new()
    {
        Cod = Cols.Str(r, "COD_FUNZIONE"),
        Descr = Cols.Str(r, "DESCR_FUNZIONE"),
        Attiva = Cols.IsY(r, "ATTIVA"),
        Colore = Cols.IntOr(r, "COLORE", 0xFFFFFF),
        Forma = Cols.IntOr(r, "FORMA", 0),
        Team = Cols.IntOr(r, "TEAM", 1),
        VisualizzaMembri = Cols.IsY(r, "VISUALIZZA_MEMBRI"),
        Note = Cols.Str(r, "NOTE"),
    };

    public string? DeleteBlockReason(int id) => _repo.DeleteBlockReason(id);

    public void Delete(int id)
    {
        // A zero count from the cascading delete is reported as not found.
        if (_repo.DeleteCascade(id) == 0)
            throw ApiException.NotFound($"Funzione {id} inesistente");
    }
}
