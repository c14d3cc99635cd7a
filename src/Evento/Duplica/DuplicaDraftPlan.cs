using System.Collections.Generic;
using System.Linq;
using Syrilio.Common;

namespace Syrilio.Evento.Duplica;

/// <summary>
/// Piano puro (senza DB) dell'allineamento disposizioni del duplica-bozza: dato il mapping
/// <c>vecchia→nuova ID_ATTIVITA_EVENTO</c> e le disposizioni dal client, decide quali campi aggiornare
/// (allineate per vecchio ID via <c>source_id_attivita_evento</c>), quali duplicati nuovi cancellare e
/// quali disposizioni nuove inserire. Estratto dalla logica imperativa di <c>DuplicaEventoService</c>
/// (PUT /gestione-eventi/duplica/{id_evento}, sezione disposizioni).
/// </summary>
public static class DuplicaDraftPlan
{
    /// <summary>Messaggio identico al legacy per l'evento che rimarrebbe senza disposizioni.</summary>
    public const string MsgNoDisposizioni = "L'evento duplicato deve mantenere almeno una disposizione";

    public sealed record Plan(
        IReadOnlyList<(int NewIdAttivita, DuplicaDraftDisposizione Data)> Updates,
        IReadOnlyList<int> DeleteNewIds,
        IReadOnlyList<DuplicaDraftDisposizione> Inserts);

    /// <param name="attMap">Mapping vecchia→nuova ID disposizione prodotto dal clone del grafo di approvazione.</param>
    /// <param name="desired">Disposizioni ricevute dal client; <c>null</c> se il campo manca nella richiesta (PHP: undefined).</param>
    public static Plan Build(IReadOnlyDictionary<int, int> attMap, IReadOnlyList<DuplicaDraftDisposizione>? desired)
    {
        // Campo assente nella richiesta: nessuna modifica alle disposizioni.
        if (desired is null)
            return new Plan(new List<(int, DuplicaDraftDisposizione)>(), new List<int>(), new List<DuplicaDraftDisposizione>());

        // Esistente allineato per vecchio ID; una disposizione senza vecchio ID è nuova.
        var byOld = new Dictionary<int, DuplicaDraftDisposizione>();
        var unmatched = new List<DuplicaDraftDisposizione>();

        foreach (var d in desired)
        {
            // Only a disposition without a source id must carry form data, and each one becomes an
            // insert.
            int oldSrc; if (d.SourceIdAttivita is int osi){ oldSrc=osi;}else { if (d.Form is null) throw ApiException.Validation("disposizioni", "Disposizione senza dati nella richiesta");
                unmatched.Add(d); continue; }
            // A source id absent from attMap is dropped: it is neither updated nor inserted.
            // Duplicates are rejected only among mapped ids.
            if (attMap.ContainsKey(oldSrc) && !byOld.TryAdd(oldSrc, d))
                throw ApiException.Validation("disposizioni", "Disposizione duplicata nella richiesta");
        }

        // This rejects only when the clone had dispositions and the request keeps none. An empty
        // request with an empty map passes, and unmapped source ids don't count as kept.
        if (attMap.Count > 0 && byOld.Count == 0 && unmatched.Count == 0)
            throw ApiException.Validation("disposizioni", MsgNoDisposizioni);

        var updates = new List<(int, DuplicaDraftDisposizione)>();
        var deleteIds = new List<int>();
        // Ordering by old id keeps the plan deterministic. Each mapped disposition lands in
        // exactly one list: with map {5→50, 7→70} and only 7 requested, 70 is updated and 50
        // deleted.
        foreach (var (oldId, newId) in attMap.OrderBy(kv => kv.Key))
            if (byOld.TryGetValue(oldId, out var d)) updates.Add((newId, d));
            else deleteIds.Add(newId);

        return new Plan(updates, deleteIds, unmatched);
    }
}
