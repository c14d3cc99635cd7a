using Syrilio.Common;

namespace Syrilio.Indirizzi;

public sealed class IndirizziWriteService
{
    private readonly IndirizziWriteRepository _repo;

    public IndirizziWriteService(IndirizziWriteRepository repo) => _repo = repo;

    /// <summary>
    /// Riconciliazione globale degli indirizzi di un conto (azione Salva Indirizzi).
    /// Ogni indirizzo va validato; le Key duplicate sono un errore di validazione,
    /// le Key ≥0 sconosciute danno "inesistente".
    /// </summary>
    public void SaveIndirizzi(int idConto, IndirizziSaveForm form)
    {
        // A null node list is treated as empty, so the save still reconciles and can remove every
        // existing address.
        IReadOnlyList<IndirizzoNodeForm> nodes = form.Nodes ?? new List<IndirizzoNodeForm>();

        var seen = new HashSet<int>();
        foreach (IndirizzoNodeForm n in nodes)
        {
            // Duplicate keys are rejected before any other check, so a repeated new key (<0) fails
            // validation too.
            if (!seen.Add(n.Key))
            {
                throw ApiException.Validation("nodes", "Indirizzo duplicato nell'elenco");
            }
        }

        // Existing ids are loaded once, so each node is looked up in the set rather than queried
        // one by one.
        HashSet<int> existing = new(_repo.ExistingIds(idConto));

        // ognuno dei Key ≥0 deve esistere per quel conto; i nuovi (<0) sono ammessi.
        foreach (IndirizzoNodeForm node in nodes)
        {
            IndirizziRules.Validate(node);
            // Every node is validated before the unknown-key check, and the first failure stops
            // the whole save, so nothing is reconciled.
            if (node.Key >= 0 && !existing.Contains(node.Key))
            {
                throw ApiException.NotFound($"Indirizzo {node.Key} inesistente");
            }
        }

        _repo.ReconcileIndirizzi(idConto, nodes, form.Known ?? new List<KnownRow>());
    }
}
