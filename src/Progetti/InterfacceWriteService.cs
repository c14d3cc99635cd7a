/*
 * Applies the business rules around InterfacceWriteRepository: it resolves the type flags,
 * normalizes and validates the form, and then writes. One update path compares against a snapshot
 * read without a transaction. The other checks a client-supplied row version under a lock and
 * returns the new version. Delete runs version checks, the existence check, the dependency rules
 * and the guarded delete in one transaction, and commits only if every step passes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;

namespace Syrilio.Progetti;

public class InterfacceWriteService
{
  private readonly InterfacceWriteRepository _repo;
  /// <summary>
  /// Conflict and deletion messages, built once for this entity by RowVersion.Wording.
  /// </summary>
  private static readonly (string Modified, string Deleted) Messages = Common.RowVersion.Wording("Un'interfaccia", 'a');
  private static string Modified => Messages.Modified;
  private static string Deleted => Messages.Deleted;
  private const string NotFound = "Interfaccia non trovata";

  public InterfacceWriteService(InterfacceWriteRepository repo) => _repo = repo;

  /// <summary>
  /// A null or unknown type id becomes a validation error on idTipoInterf. The returned flags then
  /// drive both Normalize and Validate.
  /// </summary>
  private InterfTipoFlags RequireTipo(int? idTipoInterf)
  {
    var flags = idTipoInterf is int id ? _repo.TipoFlags(id) : null;
    if (flags is null)
      throw Common.ApiException.Validation("idTipoInterf", "Il tipo di interfaccia non è valido");
    return flags;
  }

  public virtual int Create(int idProgetto, ProgettoInterfacciaForm form)
  {
    var flags = RequireTipo(form.IdTipoInterf);
    form = ProgettoInterfacceRules.Normalize(form, flags);
    // Excluding nothing makes every existing dipendente of the progetto count against the new
    // form.
    ProgettoInterfacceRules.Validate(form, flags, _repo.AltriDipendenti(idProgetto, null));
    return _repo.Create(idProgetto, form);
  }

  public virtual void Update(int idProgetto, int idInterf, ProgettoInterfacciaForm form)
  {
    // A row of another progetto is reported exactly like a missing one. IntOr's -1 default makes a
    // null ID_PROGETTO fail the comparison.
    var current = _repo.LoadEditable(idInterf);
    if (current is null || Common.Cols.IntOr(current, "ID_PROGETTO", -1) != idProgetto)
      throw Common.ApiException.NotFound(NotFound);
    var flags = RequireTipo(form.IdTipoInterf);
    form = ProgettoInterfacceRules.Normalize(form, flags);
    ProgettoInterfacceRules.Validate(form, flags, _repo.AltriDipendenti(idProgetto, idInterf));
    // Zero affected rows means the prior-value guard in the repository update did not match.
    if (_repo.Update(idInterf, form, current) == 0)
      throw Common.ApiException.Conflict("Record modificato da un altro utente");
  }

  // ---------- version-verified writes ----------------------------------------------------

  public virtual string Update(int idProgetto, int idInterf, ProgettoInterfacciaForm form, string? expectedVersion)
  {
    // The type is resolved and the form normalized before any connection is opened, so an invalid
    // type fails early.
    var flags = RequireTipo(form.IdTipoInterf);
    form = ProgettoInterfacceRules.Normalize(form, flags);
    using var conn = _repo.OpenConnection();
    using var tx = conn.BeginTransaction();
    // Reading on the transaction takes UPDLOCK, so the row stays locked until commit. EnsureOwned
    // handles a missing or foreign row using the NotFound and Deleted messages.
    var prior = ProgettoRowVersion.EnsureOwned(expectedVersion, _repo.LoadEditable(conn, tx, idInterf), idProgetto, NotFound, Deleted);
    ProgettoInterfacceRules.Validate(form, flags, _repo.AltriDipendenti(idProgetto, idInterf));
    ProgettoRowVersion.Ensure(expectedVersion, prior, InterfacceWriteRepository.Editable, Modified, Deleted);
    if (_repo.Update(conn, tx, idInterf, form, prior) == 0)
      throw Common.ApiException.Conflict("Record modificato da un altro utente");
    // The version is recomputed from the row re-read inside the same transaction, so it reflects
    // the values actually written.
    var updated = ProgettoRowVersion.Of(_repo.LoadEditable(conn, tx, idInterf), InterfacceWriteRepository.Editable);
    tx.Commit();
    return updated;
  }
  public virtual void Delete(int idProgetto, IReadOnlyList<int> ids)
    => Delete(idProgetto, ids, null);

  /// <summary>Deletes per the version map: the versioned rows are compared first, then the
  /// candidates are read and CheckDelete'd (USED_IN_FASI / DIP_RESP_FASE).</summary>
  public virtual void Delete(int idProgetto, IReadOnlyList<int> ids, IReadOnlyDictionary<int, string?>? versions)
  {
    // Deduplicating keeps the count checks meaningful. For example, [5,5,7] becomes [5,7], and
    // both checks then expect 2.
    ids = ids.Distinct().ToList();
    if (ids.Count == 0) return;
    using var conn = _repo.OpenConnection();
    using var tx = conn.BeginTransaction();
    // Versioned rows are checked first; a row missing or of another progetto gets NotFound.
    var versionIds = versions is null ? new List<int>() : ids.Where(versions.ContainsKey).ToList();
    if (versionIds.Count > 0)
    {
      var priors = _repo.LoadEditable(conn, tx, versionIds);
      foreach (var id in versionIds)
        ProgettoRowVersion.Ensure(versions![id], ProgettoRowVersion.EnsureOwned(versions[id], priors.GetValueOrDefault(id), idProgetto, NotFound, Deleted), InterfacceWriteRepository.Editable, Modified, Deleted);
    }

    var candidates = _repo.DeleteCandidates(conn, tx, idProgetto, ids);
    // Fewer candidates than ids means some id is missing or belongs to another progetto.
    if (candidates.Count != ids.Count)
      throw Common.ApiException.NotFound(NotFound);
    // Cascade failures are raised before the concurrency condition.
    ProgettoInterfacceRules.CheckDelete(candidates);
    // A shortfall means a row vanished or gained a dependency after CheckDelete. Throwing skips
    // Commit, so no row is deleted.
    if (_repo.DeleteRows(conn, tx, idProgetto, ids) != ids.Count)
      throw Common.ApiException.Conflict("Record modificato da un altro utente");
    tx.Commit();
  }
}
