using System.Collections.Generic;
using Syrilio.Common;

namespace Syrilio.Evento.Duplica;

/// <summary>
/// Piano puro (senza DB) dell'allineamento riferimenti del duplica-bozza, speculare a
/// <see cref="DuplicaDraftPlan">disposizioni</see>: le righe già esistenti sono allineate via riferimento
/// mappato, quelle non richieste cancellate, i riferimenti senza origine inseriti. Estratto da
/// <c>DuplicaEventoService</c> (PUT /gestione-eventi/duplica/{id_evento}, sezione riferimenti).
/// </summary>
public static class DuplicaRiferimentiPlan
{
    public sealed record Plan(
        IReadOnlyList<(int NewIdEvaReferences, DuplicaDraftRiferimento Data)> Updates,
        IReadOnlyList<int> DeleteNewIds,
        IReadOnlyList<DuplicaDraftRiferimento> Inserts);

    /// <summary>
    /// existingNewIds drives the update/delete split; srcToNew only links request rows to those
    /// ids.
    /// </summary>
    public static Plan Build(
        IReadOnlyDictionary<int, int> srcToNew,
        IReadOnlyList<int> existingNewIds,
        IReadOnlyList<DuplicaDraftRiferimento>? desired)
    {
        if (desired is null)
            return new Plan(new List<(int, DuplicaDraftRiferimento)>(), new List<int>(), new List<DuplicaDraftRiferimento>());

        var byMappedRef = new Dictionary<int, DuplicaDraftRiferimento>();
        var unmatched = new List<DuplicaDraftRiferimento>();

        foreach (var d in desired)
        {
            int refSrcId;
            if (d.SourceIdEvaReferences is int s) refSrcId = s; else { unmatched.Add(d); continue; }
            // Duplicates are checked on the mapped new id, so two source ids mapping to one row
            // are also rejected. Unmapped source ids are dropped.
            if (srcToNew.TryGetValue(refSrcId, out int newRefId) && !byMappedRef.TryAdd(newRefId, d))
                throw ApiException.Validation("riferimenti", "Riferimento duplicato nella richiesta");
        }

        var updates = new List<(int, DuplicaDraftRiferimento)>();
        var deleteIds = new List<int>();
        // A mapped row missing from existingNewIds gets no update. Unlike dispositions, no rule
        // keeps at least one reference, so every row may be deleted.
        foreach (var newId in existingNewIds)
            if (byMappedRef.TryGetValue(newId, out var d)) updates.Add((newId, d));
            else deleteIds.Add(newId);

        return new Plan(updates, deleteIds, unmatched);
    }
}
