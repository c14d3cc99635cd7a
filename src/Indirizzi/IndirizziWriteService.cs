/*
 * Validates a submitted address list for one account and passes it to the repository's reconcile.
 * Duplicate keys are rejected first. Then each node is validated, and every non-negative key must
 * exist now or appear among the client's known rows. Writing happens only after all checks pass,
 * so an invalid list changes nothing.
 */
using Syrilio.Common;

namespace Syrilio.Indirizzi;

/// <summary>
/// Validazione e salvataggio degli indirizzi del foglio 'Gestione Indirizzi Legali'
/// (GCF_ANAGRAFICA_INDIRIZZI, ID_CONTO), con reconcile dell'intero elenco (key&lt;0 temporaneo,
/// key&gt;=0 esistente). Le regole per-nodo restano su IndirizziRules (ANAGRAFICA_CNT_S.CHECKFIELD).
/// </summary>
public sealed class IndirizziWriteService
{
    private readonly IndirizziWriteRepository _repo;

    public IndirizziWriteService(IndirizziWriteRepository repo) => _repo = repo;

    /// <summary>
    /// Indirizzi del conto, validati con le stesse regole per-nodo (nuove righe e aggiornamento).
    /// Chiavi duplicate nell'elenco sono un errore utente. Ogni chiave non negativa deve esistere
    /// ancora o essere fra le righe note al client, altrimenti l'indirizzo risulta inesistente.
    /// </summary>
    public void SaveIndirizzi(int idConto, IndirizziSaveForm form)
    {
        // A null node list is treated as empty.
        var nodes = form.Nodes ?? new List<IndirizzoNodeForm>();
        var seen = new HashSet<int>();
        foreach (var f in nodes)
        {
            // HashSet.Add returns false on a repeat, so two new nodes both keyed -1 are rejected
            // as well.
            if (!seen.Add(f.Key))
            {
                throw ApiException.Validation("nodes", "Indirizzo duplicato nell'elenco");
            }
        }
        var existingIds = new HashSet<int>(_repo.ExistingIds(idConto));
        var pendingIds = new HashSet<int>((form.Known ?? Array.Empty<KnownRow>()).Select(k => k.Id));
        foreach (var node in nodes)
        {
            IndirizziRules.Validate(node);
            // Negative keys skip the existence check because they are new rows.
            if (node.Key >= 0 && !existingIds.Contains(node.Key) && !pendingIds.Contains(node.Key))
            {
                throw ApiException.NotFound($"Indirizzo {node.Key} inesistente");
            }
        }
        // A null Known list is passed as an empty list.
        _repo.ReconcileIndirizzi(idConto, nodes, form.Known ?? new List<KnownRow>());
    }
}
