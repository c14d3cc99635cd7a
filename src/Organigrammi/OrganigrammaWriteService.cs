/*
 * Validates and applies writes on organization charts: header create, update, move, duplicate and
 * delete, notes, single nodes, and the full canvas save. Public methods first check existence with
 * RequireOrg or RequireNodo, then validate, then make one repository write. A zero row count or
 * zero id from that write becomes a not-found, validation or conflict error. Header and note edits
 * that carry the client's originally loaded values are three-way merged inside the repository's
 * UpdateMerged callback, using HeaderFields and NoteFields.
 */
namespace Syrilio.Organigrammi;

using Syrilio.Common;

/// <summary>
/// Scritture di testata e di nodi dell'organigramma.
/// </summary>
public sealed class OrganigrammaWriteService
{
    private readonly OrganigrammaWriteRepository _repo;
    /// <summary>
    /// The read repository, used here only for the parent pairs that the cycle checks need.
    /// </summary>
    private readonly OrganigrammaRepository _read;

    /// <summary>
    /// Shared by the pre-delete check and by the zero-row result of the cascade delete.
    /// </summary>
    public const string HasChildrenMessage = "Non è possibile eliminare un organigramma con figli!";

    public OrganigrammaWriteService(OrganigrammaWriteRepository repo, OrganigrammaRepository read)
    {
        _repo = repo;
        _read = read;
    }

    public int Create(OrganigrammaCreateForm f)
    {
        OrganigrammiRules.ValidateDescr(f.Descr);
        // A null parent creates a root header; a given parent must already exist.
        if (f.IdPadre is { } padre && !_repo.OrganigrammaExists(padre))
            throw ApiException.Validation("idPadre", "Organigramma padre inesistente");
        return _repo.CreateHeader(f.Descr?.Trim(), f.IdPadre);
    }

    public void Update(int id, OrganigrammaHeaderForm f)
    {
        RequireOrg(id);
        OrganigrammiRules.ValidateDescr(f.Descr);
        if (f.Loaded is not null)
        {
            // Both the edit and the loaded snapshot are trimmed, so a difference only in
            // surrounding spaces on Descr does not count as a change.
            var mine = f with { Descr = f.Descr?.Trim() };
            var loaded = f.Loaded with { Descr = f.Loaded.Descr?.Trim() };
            // The callback gets the stored header and note. Returning null skips the write.
            // Returning the merged header with the untouched note writes it.
            var ok = _repo.UpdateMerged(id, (stored, note) =>
            {
                if (FieldMerge.Untouched(mine, loaded, HeaderFields))
                    return null;
                var merged = FieldMerge.Merge(mine, loaded, stored, HeaderFields);
                // Validated again because the merged Descr may come from the stored row rather
                // than from this form.
                OrganigrammiRules.ValidateDescr(merged.Descr);
                return (merged, note);
            });
            if (!ok)
                throw ApiException.NotFound($"Organigramma {id} inesistente");
            return;
        }
        // Without a loaded snapshot, the last write wins: Descr and Attivo are overwritten as
        // sent.
        var n = _repo.UpdateHeader(id, f.Descr?.Trim(), f.Attivo);
        if (n == 0)
            throw ApiException.NotFound($"Organigramma {id} inesistente");
    }

    /// <summary>Nota in merge a tre vie: senza Loaded ultima scrittura vince.</summary>
    public void SaveNote(int id, OrganigrammaNoteForm f)
    {
        if (f.Loaded is null)
        {
            // No snapshot means a plain overwrite through the other overload.
            SaveNote(id, f.Note);
            return;
        }
        RequireOrg(id);
        var ok = _repo.UpdateMerged(id, (header, stored) =>
        {
            if (FieldMerge.Untouched(f, f.Loaded, NoteFields))
                return null;
            // The stored note is wrapped in a form so Merge compares values of the same type. The
            // header in the tuple is returned unchanged.
            var merged = FieldMerge.Merge(f, f.Loaded, new OrganigrammaNoteForm(stored), NoteFields);
            return (header, merged.Note);
        });
        if (!ok)
            throw ApiException.NotFound($"Organigramma {id} inesistente");
    }

    public void SaveNote(int id, string? note)
    {
        RequireOrg(id);
        var n = _repo.UpdateNote(id, note);
        if (n == 0)
            throw ApiException.NotFound($"Organigramma {id} inesistente");
    }

    public void Move(int id, int? idPadre)
    {
        RequireOrg(id);
        if (idPadre is { } padre)
        {
            RequireOrg(padre);
            // Checked against the pairs of the whole header tree. For example, moving A under its
            // own child B is rejected. A null idPadre makes the header a root and skips the check.
            OrganigrammiRules.RequireNoCycle(_read.TreePairs(), id, idPadre);
        }
        var n = _repo.MoveHeaderParent(id, idPadre);
        if (n == 0)
            throw ApiException.NotFound($"Organigramma {id} inesistente");
    }

    public int DuplicateFrom(int id, OrganigrammaDuplicaForm f)
    {
        RequireOrg(id);
        OrganigrammiRules.ValidateDescr(f.Descr);
        // A blank or whitespace-only note is stored as null.
        var note = string.IsNullOrWhiteSpace(f.Note) ? null : f.Note;
        var newId = _repo.DuplicateFrom(id, f with { Descr = f.Descr.Trim(), Note = note });
        if (newId == 0)
            throw ApiException.NotFound($"Organigramma {id} inesistente");
        return newId;
    }

    /// <summary>Motivo di blocco o null se si può eliminare.</summary>
    public string? DeleteBlockReason(int id)
    {
        RequireOrg(id);
        var meta = _repo.LoadHeaderMeta(id)
                   ?? throw ApiException.NotFound($"Organigramma {id} inesistente");
        // Only the presence of children blocks deletion.
        return meta.HasChildren ? HasChildrenMessage : null;
    }

    public void Delete(int id)
    {
        var reason = DeleteBlockReason(id);
        if (reason is not null)
            throw ApiException.Validation("id", reason);
        // A zero count from the cascade delete is reported with the same message as the pre-check.
        var n = _repo.DeleteCascade(id);
        if (n == 0)
            throw ApiException.Validation("id", HasChildrenMessage);
    }

    public int AddNodo(int idOrg, AddNodoForm f)
    {
        RequireOrg(idOrg);
        // The function must pass FunzioneAddable for this chart; the error text covers a missing,
        // inactive or already placed function.
        if (!_repo.FunzioneAddable(idOrg, f.IdFunzione))
            throw ApiException.Validation("idFunzione",
                "Funzione inesistente, non attiva o già presente nel grafico");
        // The parent node must belong to the same chart; a null parent adds a top-level node.
        if (f.IdPadre is { } padre)
            RequireNodo(idOrg, padre);
        return _repo.CreateNodo(idOrg, f.IdFunzione, f.IdPadre);
    }

    public void RemoveNodo(int idOrg, int idNodo)
    {
        var node = RequireNodo(idOrg, idNodo);
        // Only leaf nodes can be removed. A zero-row delete is reported with the same conflict.
        if (node.HasChildren)
            throw ApiException.Conflict("Il nodo ha funzioni subordinate: spostale o eliminale prima");
        var n = _repo.DeleteNodo(idNodo);
        if (n == 0)
            throw ApiException.Conflict("Il nodo ha funzioni subordinate: spostale o eliminale prima");
    }

    public void MoveNodo(int idOrg, int idNodo, int? idPadre)
    {
        RequireNodo(idOrg, idNodo);
        if (idPadre is { } padre)
        {
            RequireNodo(idOrg, padre);
            // Only this chart's node pairs are checked, since RequireNodo already keeps both nodes
            // in idOrg.
            OrganigrammiRules.RequireNoCycle(_read.NodePairs(idOrg), idNodo, idPadre);
        }
        var n = _repo.MoveNodoParent(idNodo, idPadre);
        if (n == 0)
            throw ApiException.NotFound($"Nodo {idNodo} inesistente");
    }

    /// <summary>Colore e flag assistente di un nodo; field omesso = lascia.</summary>
    public void UpdateNodoProps(int idOrg, int idNodo, NodoPropsForm f)
    {
        var node = RequireNodo(idOrg, idNodo);
        // An assistant needs a parent. IsAssistant false or null is allowed on a top-level node.
        if (f.IsAssistant == true && node.IdPadre is null)
            throw ApiException.Validation("isAssistant", "Un nodo di primo livello non può essere un assistente");

        var color = f.Color is null ? (int?)null : OrganigrammiColor.FromHex(f.Color);
        // Stored as 2 for true and 1 for false. For example, Color null with IsAssistant false
        // gives color null and assist 1, so the update runs. If both fields are null, nothing is
        // written.
        var assist = f.IsAssistant is null ? (int?)null : (f.IsAssistant.Value ? 2 : 1);
        if (color is null && assist is null)
            return;
        var n = _repo.UpdateNodoProps(idNodo, color, assist);
        if (n == 0)
            throw ApiException.NotFound($"Nodo {idNodo} inesistente");
    }

    /// <summary>Salvataggio canvas; con <paramref name="expectedVersion"/> mismatch restituisce la versione in DB.</summary>
    public string? SaveGrafico(int idOrg, GraficoSaveForm form, string? expectedVersion = null)
    {
        RequireOrg(idOrg);
        var nodes = form.Nodes ?? [];
        // Keys are all collected first, so the next pass can resolve any ParentKey regardless of
        // order.
        var keys = new HashSet<int>();
        foreach (var n in nodes)
        {
            if (!keys.Add(n.Key))
                throw ApiException.Validation("nodes", "Nodo duplicato nel grafico");
        }
        // Ids of the nodes already stored in this chart.
        var existing = _read.NodePairs(idOrg).Select(p => p.Item1).ToHashSet();
        var fnSeen = new HashSet<int>();
        foreach (var n in nodes)
        {
            if (n.ParentKey is { } pk && !keys.Contains(pk))
                throw ApiException.Validation("nodes", "Nodo padre inesistente nel grafico");
            // A negative key marks a new node: it needs a function, the function must not repeat
            // within the payload, and it must be addable. A non-negative key must be an existing
            // node of this chart.
            if (n.Key < 0) // nodo nuovo
            {
                if (n.IdFunzione is not { } fn)
                    throw ApiException.Validation("idFunzione", "Funzione mancante per un nuovo nodo");
                if (!fnSeen.Add(fn))
                    throw ApiException.Validation("idFunzione", "Funzione ripetuta nel grafico");
                if (!_repo.FunzioneAddable(idOrg, fn))
                    throw ApiException.Validation("idFunzione",
                        "Funzione inesistente, non attiva o già presente nel grafico");
            }
            else if (!existing.Contains(n.Key))
                throw ApiException.NotFound($"Nodo {n.Key} inesistente");
        }
        // The acyclic check runs on payload keys only. Top-level nodes flagged as assistants are
        // then silently reset to false, not rejected as in UpdateNodoProps.
        OrganigrammiRules.RequireTreeAcyclic(
            nodes.Select(n => (n.Key, n.ParentKey)).ToList());
        // un nodo di primo livello non può essere un assistente
        var normalized = OrganigrammiRules.NormalizeSeq(
            nodes.Select(n => n.ParentKey is null && n.IsAssistant ? n with { IsAssistant = false } : n).ToList());
        // The normalized list replaces the chart's stored nodes; expectedVersion is passed through
        // for the version check.
        return _repo.ReconcileGrafico(idOrg, normalized, expectedVersion);
    }

    private void RequireOrg(int id)
    {
        if (!_repo.OrganigrammaExists(id))
            throw ApiException.NotFound($"Organigramma {id} inesistente");
    }

    private NodoMeta RequireNodo(int idOrg, int idNodo)
    {
        var node = _repo.LoadNodoMeta(idNodo)
                   ?? throw ApiException.NotFound($"Nodo {idNodo} inesistente");
        // A node from another chart is reported exactly like a missing one.
        if (node.IdOrganigramma != idOrg)
            throw ApiException.NotFound($"Nodo {idNodo} inesistente");
        return node;
    }

    /// <summary>
    /// Property names compared by FieldMerge, mapped to Italian labels; the header merge covers
    /// only Descr and Attivo.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> HeaderFields =
        new Dictionary<string, string> { ["Descr"] = "Descrizione", ["Attivo"] = "Attivo" };
    public static readonly IReadOnlyDictionary<string, string> NoteFields =
        new Dictionary<string, string> { ["Note"] = "Note" };
}
