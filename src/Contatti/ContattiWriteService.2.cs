/*
 * Handles writes to the contacts of one account (idConto): create, update, move under another
 * parent, delete, and a bulk save of a whole organisation chart. Single-contact operations first
 * call Require, so a contact of another account is reported as NotFound, the same as a missing
 * one. _read supplies the account's current contact list for the tree and existence checks, while
 * _repo performs the writes. When a repository write reports 0 affected rows, it becomes an
 * ApiException.
 */
using Syrilio.Common;

namespace Syrilio.Contatti;

/// <summary>Scritture Contatti: orchestrazione leggera su repository e regole di dominio.</summary>
public sealed class ContattiWriteService
{
    private readonly ContattiWriteRepository _repo;
    private readonly ContattoRepository _read;

    public ContattiWriteService(ContattiWriteRepository repo, ContattoRepository read)
    {
        _repo = repo;
        _read=read;
    }

    /// <summary>Crea un contatto dell'anagrafica; con parent deve appartenere alla stessa anagrafica.</summary>
    public int Create(int idConto, ContattoForm f)
    {
        ContattiRules.Validate(f);
        if (f.IdPadre is int parent)
        {
            // The parent must exist and belong to the same account, otherwise the new contact
            // would hang under another account's tree.
            var m=_repo.LoadMeta(parent);
            if(m==null||m.IdConto!=idConto)
                throw ApiException.Validation("idPadre","Il contatto responsabile non esiste in questa anagrafica");
        }
        return _repo.Create(idConto, f);
    }

    /// <summary>Aggiorna un contatto dell'anagrafica.</summary>
    public void Update(int idConto, int id, ContattoForm f)
    {
        Require(idConto, id);
        ContattiRules.Validate(f);
        if (_repo.Update(id, f) == 0) throw ApiException.NotFound($"Contatto {id} inesistente");
    }

    /// <summary>Sposta un contatto di anagrafica verificando che resti un albero valido.</summary>
    public void Move(int idConto, int id, int? idPadre)
    {
        Require(idConto, id);
        if (idPadre is { } p)
        {
            Require(idConto, p);
            // Builds (Id, IdPadre) pairs for every contact of the account, so the cycle check sees
            // the whole current tree together with the proposed new parent.
            var tree = _read.ForClifor(idConto).Select(c => (c.Id, c.IdPadre)).ToList();
            ContattiRules.RequireNoCycle(tree, id, idPadre);
        }
        if (_repo.MoveParent(id, idPadre) == 0) throw ApiException.NotFound($"Contatto {id} inesistente");
    }

    /// <summary>Cancella un contatto senza collaboratori dell'anagrafica.</summary>
    public void Delete(int idConto, int id)
    {
        var m = Require(idConto, id);
        // Children are checked first so the caller gets the explanatory Conflict message before
        // any delete is attempted.
        if (m.HasChildren) throw ApiException.Conflict("Il contatto ha collaboratori: spostali o eliminali prima");
        // A delete that affects 0 rows is also reported as the same Conflict.
        if (_repo.Delete(id) == 0)
            throw ApiException.Conflict("Il contatto ha collaboratori: spostali o eliminali prima");
    }

    public void SaveContatti(int idConto, ContattiSaveForm form)
    {
        var nodes = form.Nodes ?? [];
        var keys = new HashSet<int>();
        foreach (var n in nodes)
        {
            // Keys must be unique, so two nodes cannot claim the same contact.
            if (!keys.Add(n.Key)) throw ApiException.Validation("nodes", "Contatto duplicato nell'organigramma");
        }

        var dbIds = new HashSet<int>(_read.ForClifor(idConto).Select(c => c.Id));
        var knownIds = new HashSet<int>((form.Known ?? []).Select(k => k.Id));
        foreach (var n in nodes)
        {
            // A parent key must name a node in this same submission. A parent that exists only in
            // the database is rejected.
            if (n.ParentKey is { } pk && !keys.Contains(pk))
                throw ApiException.Validation("nodes", "Il contatto responsabile non esiste nell'organigramma");
            ContattiRules.Validate(n.ToForm());
            // Only keys of 0 or more are looked up. For example, key -1 skips this check, while
            // key 5 must be among the account's contacts or in Known.
            if (n.Key >= 0 && !dbIds.Contains(n.Key) && !knownIds.Contains(n.Key))
                throw ApiException.NotFound($"Contatto {n.Key} inesistente");
        }

        // All validation finishes before this single reconcile call, so a rejected chart writes
        // nothing.
        ContattiRules.RequireTreeAcyclic(nodes.Select(n => (n.Key, n.ParentKey)).ToList());
        _repo.ReconcileContatti(idConto, nodes, form.Known ?? []);
    }

    /// <summary>Carica id, anagrafica e figli, rifiutando contatti inesistenti o di altra clifor.</summary>
    private ContattoMeta Require(int idConto, int id)
    {
        var m=_repo.LoadMeta(id)??throw ApiException.NotFound($"Contatto {id} inesistente");
        if(m.IdConto!=idConto)throw ApiException.NotFound($"Contatto {id} inesistente");
        return m;
    }
}
