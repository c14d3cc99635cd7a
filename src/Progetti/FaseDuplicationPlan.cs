using System.Linq;

namespace Syrilio.Progetti;

/// <summary>
/// The destination data of the duplication of one phase subtree: the new rows to insert,
/// already decided, so that the write is a straight replay of it.
///
/// The decisions held here: walking the subtree from the source phase (children ordered by
/// sequence, then by id), assigning the new ids (<c>nextId</c> is the <c>PRGN</c> counter
/// generator), remapping <c>ID_FASE_PADRE</c> onto the copies, re-parenting the root onto the
/// destination, numbering the copies <c>base+1..base+N</c>, and carrying the <c>RIESAME</c> reset
/// rule in the data (a duplicated phase is a NEW candidature: A stays, C/1/2 ⇒ A). A preview /
/// dry-run is exactly calling <c>Build</c> and not replaying the plan.
/// </summary>
public sealed record FaseDuplicationPlan(
    IReadOnlyList<FaseDupNewFase> Fasi,
    IReadOnlyList<FaseDupNewInterfFase> InterfacceFasi,
    IReadOnlyList<FaseDupNewRiesame> Riesami)
{
    /// <summary>
    /// Builds the plan starting from the source phase <paramref name="sourceId"/>: the source and
    /// all its descendants are copied, the copy of the source is placed under
    /// <paramref name="destParentId"/> and every other copy under the copy of its parent. The
    /// interface links of the subtree are copied onto the new phases; the review rows are copied
    /// onto the new phases with new row ids.
    /// </summary>
    public static FaseDuplicationPlan Build(
        int sourceId,
        int? destParentId,
        IReadOnlyList<FaseDupSourceFase> projectFasi,
        IReadOnlyList<FaseDupSourceInterfFase> interfFasi,
        IReadOnlyList<FaseDupSourceRiesame> riesami,
        int seqBase,
        Func<string, int> nextId)
    {
        // Walk setup: each phase's children, grouped by id_fase_padre and ordered by sequence,
        // then id; the source's subtree is flattened depth-first.
        var childrenOf = projectFasi
            .Where(f => f.IdFasePadre != null)
            .GroupBy(f => f.IdFasePadre!.Value)
            .ToDictionary(g => g.Key, g => g.OrderBy(f => f.Sequenza).ThenBy(f => f.IdFase).ToList());
        var byId = projectFasi.ToDictionary(f => f.IdFase);
        var ordered = new List<FaseDupSourceFase>();
        // When sourceId is not among projectFasi, nothing is walked, nextId is never called, and
        // the plan comes back with three empty lists.
        if (byId.TryGetValue(sourceId, out var root))
        {
            void Walk(FaseDupSourceFase n)
            {
                // Pre-order: a phase is added before its children, so every copy's parent copy
                // comes earlier in the list.
                ordered.Add(n);
                if (childrenOf.TryGetValue(n.IdFase, out var kids))
                {
                    foreach (var c in kids) Walk(c);
                }
            }
            Walk(root);
        }
        // The middle setup: the copies' sequence base, the fresh phases (the RIESAME reset rule)
        // and the old→new id map.
        int seq = seqBase;
        // One PRGN_ID_FASE id is drawn per phase, in walk order, and ++seq numbers the copies from
        // seqBase+1. For example, seqBase 10 with three phases gives 11, 12 and 13.
        var newFases = ordered
            .Select(f => new FaseDupNewFase(nextId("PRGN_ID_FASE"), null, ++seq, ResetRiesame(f.Riesame!), f))
            .ToList();
        var map = new Dictionary<int, int>(ordered.Count);
        // This pairs by index, so it relies on newFases keeping the same order as ordered.
        for (int i = 0; i < ordered.Count; i++) map[ordered[i].IdFase] = newFases[i].IdFase;
        // Parents are remapped in a second pass because a copy's parent id exists only once every
        // id is drawn. The lookup always succeeds because every non-root phase was reached through
        // a parent in the subtree.
        newFases = newFases
            .Select(f => f.Source.IdFase == sourceId
                ? f with { IdFasePadre = destParentId }
                : f with { IdFasePadre = map[f.Source.IdFasePadre!.Value] })
            .ToList();

        // The subtree's interface links and review rows, re-pointed onto the copies.
        var subtreeIds = map.Keys.ToHashSet();
        // Links get no new id and keep their own Sequenza; only the phase is re-pointed.
        var newInterfs = interfFasi
            .Where(l => subtreeIds.Contains(l.IdFase))
            .Select(l => new FaseDupNewInterfFase(map[l.IdFase], l.IdInterf, l.Sequenza, l.Note, l.OrePreviste))
            .ToList();
        // Review ids are drawn after all phase ids, and each row keeps its NroRiga.
        var newRiesami = riesami
            .Where(r => subtreeIds.Contains(r.IdFase))
            .Select(r => new FaseDupNewRiesame(nextId("PRGN_ID_RIGA_RIESAME"), map[r.IdFase], r.NroRiga, r.Riferimenti, r.DescrDomanda))
            .ToList();
        return new FaseDuplicationPlan(newFases, newInterfs, newRiesami);
    }

    /// <summary>
    /// <c>RIESAME</c> reset rule: the duplicated phase is a NEW candidature — the acceptance stays
    /// <c>A</c>, the other positive values (<c>C</c>/<c>1</c>/<c>2</c>) are reset to <c>A</c>;
    /// every other value passes through unchanged.
    /// </summary>
    private static string ResetRiesame(string riesame) =>
        riesame is "C" or "1" or "2" ? "A" : riesame;
}
