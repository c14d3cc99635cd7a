using Syrilio.Common;

namespace Syrilio.Progetti;

/// <summary>
/// Piano riconciliato dell’albero fasi di un progetto.
///
/// Dato il batch desiderato (fasi esistenti modificate e nuove fasi con Id negativo temporaneo),
/// gli id da eliminare e l’albero corrente, valida l’input e produce:
///   - l’ordine di eliminazione, dai figli ai padri (più profondo prima);
///   - l’ordine di inserimento delle nuove fasi, i padri temp prima dei figli;
///   - le fasi esistenti da aggiornare;
///   - lo stato finale atteso dell’albero, una volta risolti gli id temp.
/// </summary>
public sealed class FasiReconcilePlan
{
    /// <summary>
    /// Existing phases that are not deleted, with batch values applied, followed by new phases that
    /// still carry their negative temporary ids.
    /// </summary>
    private readonly IReadOnlyList<Surv> _survivors;

    private FasiReconcilePlan(
        IReadOnlyList<int> deleteOrder,
        IReadOnlyList<FasiBatchFase> insertOrder,
        IReadOnlyList<FasiBatchFase> updates,
        IReadOnlyList<Surv> survivors,
        int defaultFaseId)
    {
        DeleteOrder = deleteOrder;
        InsertOrder = insertOrder;
        Updates = updates;
        _survivors = survivors;
        DefaultFaseId = defaultFaseId;
    }

    /// Id fase da eliminare, in ordine figli→padri (più profondo prima).
    public IReadOnlyList<int> DeleteOrder { get; }

    /// Nuove fasi (Id negativo) in ordine da inserire: i padri temp prima dei figli,
    /// altrimenti in ordine di input.
    public IReadOnlyList<FasiBatchFase> InsertOrder { get; }

    /// Fasi esistenti presenti nel batch, da aggiornare.
    public IReadOnlyList<FasiBatchFase> Updates { get; }

    public int DefaultFaseId { get; }

    /// Stato finale atteso (sopravvissute riallineate), con gli id temp risolti.
    public IReadOnlyList<FaseTreeOperations.FaseNode> FinalNodes(IReadOnlyDictionary<int, int> tempToReal)
    {
        // tempToReal must contain every negative id among survivors and their parents, or the
        // indexer throws.
        int Resolve(int id) => id >= 0 ? id : tempToReal[id];
        return _survivors.Select(s => new FaseTreeOperations.FaseNode(Resolve(s.Id),
            s.Parent is { } p ? Resolve(p) : null, s.Sequenza, s.IsDefault)).ToList();
    }

    private static ApiException Bad(string field, string message) => ApiException.Validation(field, message);

    public static FasiReconcilePlan Build(
        IReadOnlyList<FasiBatchFase> desired,
        IReadOnlyList<int> deletedIds,
        IReadOnlyList<FaseTreeRow> currentTree,
        int defaultFaseId)
    {
        desired ??= [];
        // A null list counts as empty, and repeated ids collapse into a single deletion.
        var deleted = new HashSet<int>(deletedIds ?? []);
        var currentById = currentTree.ToDictionary(n => n.IdFase);

        // ---- input --------------------------------------------------------
        var ids = new HashSet<int>();
        foreach (var f in desired)
        {
            // The sign separates new phases (negative) from existing ones (positive), so zero fits
            // neither.
            if (f.Id == 0) throw Bad("fasi", "Identificativo fase non valido");
            if (!ids.Add(f.Id)) throw Bad("fasi", "Fase duplicata nel batch");
            if (f.Id > 0 && !currentById.ContainsKey(f.Id)) throw Bad("fasi", "Fase sconosciuta nel batch");
            if (f.Id > 0 && deleted.Contains(f.Id)) throw Bad("fasi", "Una fase non può essere sia modificata sia eliminata");
            if (f.IsNew && f.IdTipoFase is null) throw Bad("idTipoFase", "Tipo fase obbligatorio per una nuova fase");
        }
        // This cannot hit a duplicate key, because the loop above already rejected repeated ids.
        var desiredById = desired.ToDictionary(f => f.Id);

        foreach (var id in deleted)
        {
            if (!currentById.ContainsKey(id)) throw Bad("deletedIds", "Fase da eliminare sconosciuta");
            if (id == defaultFaseId) throw Bad("deletedIds", "La fase predefinita del progetto non può essere eliminata");
        }

        foreach (var f in desired)
        {
            // The default phase must stay a root in the batch.
            if (f.Id == defaultFaseId && f.IdFasePadre != null)
                throw Bad("idFasePadre", "La fase predefinita del progetto non può essere spostata");
            if (f.IdFasePadre is { } p)
            {
                if (p == f.Id) throw Bad("idFasePadre", "Una fase non può essere figlia di sé stessa");
                if (p == defaultFaseId) throw Bad("idFasePadre", "Impossibile usare la fase predefinita del progetto come destinazione");
                if (p < 0)
                {
                    // A negative parent must be another new phase from this same batch.
                    if (!desiredById.ContainsKey(p)) throw Bad("idFasePadre", "Fase padre sconosciuta");
                }
                else if (!currentById.ContainsKey(p) || deleted.Contains(p))
                    throw Bad("idFasePadre", "Fase padre sconosciuta o eliminata");
            }
        }

        // ---- sopravvissute: esistenti non eliminate, poi le nuove ---------
        var survivors = new List<Surv>();
        foreach (var n in currentTree)
        {
            // Deleted phases drop out. A batch entry overrides parent and sequence, but IsDefault
            // always comes from the stored row.
            if (deleted.Contains(n.IdFase)) continue;
            if (desiredById.TryGetValue(n.IdFase, out var d))
                survivors.Add(new Surv(n.IdFase, d.IdFasePadre, d.Sequenza, n.IsDefault));
            else
                survivors.Add(new Surv(n.IdFase, n.IdFasePadre, n.Sequenza, n.IsDefault));
        }
        // New phases are never the default phase.
        foreach (var f in desired.Where(f => f.IsNew))
            survivors.Add(new Surv(f.Id, f.IdFasePadre, f.Sequenza, false));

        // ---- anti-ciclo sui sopravvissuti ---------------------------------
        var parentOf = survivors.ToDictionary(s => s.Id, s => s.Parent);
        // Walks each parent chain upward, and seeing an id twice on the path means a loop.
        // Example: with 5→8→5 the walk fails at the second 5.
        foreach (var start in survivors)
        {
            var pathV = new HashSet<int> { start.Id };
            var cur = start.Parent;
            while (cur is { } c)
            {
                if (!pathV.Add(c)) throw Bad("idFasePadre", "Impossibile spostare una fase sotto un suo discendente");
                // A parent that is not among the survivors ends the walk.
                cur = parentOf.TryGetValue(c, out var pp) ? pp : null;
            }
        }

        // ---- deleteOrder: desc Livello (figli→padri) ----------------------
        var deleteOrder = deleted
            .OrderByDescending(id => currentById[id].Livello)
            .ThenBy(id => id)
            .ToList();

        // ---- insertOrder: temp dei padri prima dei figli ------------------
        var temps = desired.Where(f => f.IsNew).ToList();
        var insertOrder = TopoSortTemps(temps);

        // ---- updates: fasi esistenti del batch ----------------------------
        var updates = desired.Where(f => !f.IsNew).ToList();

        return new FasiReconcilePlan(deleteOrder, insertOrder, updates, survivors, defaultFaseId);
    }

    /// Ordine di inserimento: rispetta la relazione padre→figlio fra nuove fasi (temp), altrimenti
    /// ordine di input.
    private static List<FasiBatchFase> TopoSortTemps(List<FasiBatchFase> temps)
    {
        var byId = temps.ToDictionary(f => f.Id);
        var ordered = new List<FasiBatchFase>(temps.Count);
        var state = new Dictionary<int, int>();           // 0 non visto · 1 in lavorazione · 2 chiuso

        void Visit(FasiBatchFase f)
        {
            // An id that has not been seen reads as 0.
            state.TryGetValue(f.Id, out var s);
            if (s == 2) return;
            if (s == 1) throw Bad("idFasePadre", "Impossibile spostare una fase sotto un suo discendente");
            state[f.Id] = 1;
            // Only temporary parents are visited first, since positive parents already exist and
            // need no ordering.
            if (f.IdFasePadre is { } p && p < 0 && byId.TryGetValue(p, out var padre)) Visit(padre);
            state[f.Id] = 2;
            ordered.Add(f);
        }

        // Example: the input [-2 under -5, -5 root] yields [-5, -2].
        foreach (var f in temps) Visit(f);
        return ordered;
    }

    private sealed record Surv(int Id, int? Parent, int Sequenza, bool IsDefault);
}
