/*
 * Handles adding, editing and removing interface-phase links, each in its own transaction. Each
 * operation opens a connection, begins a transaction and checks that the phase belongs to the
 * project. It then validates the input, writes through the repository, recalculates the project's
 * progress with RecalcAvanzamento on the same transaction and commits. An ApiException thrown
 * before Commit leaves the transaction uncommitted, and disposing it rolls back. Edit and delete
 * can take an expected version string for optimistic concurrency. UpdateLink's WHERE guard also
 * makes an edit fail when the guarded columns have changed since they were read.
 */
using Syrilio.Common;

namespace Syrilio.Progetti;

public sealed record FaseInterfacceAddInput(List<int> IdInterfacce);

/// <summary>
/// A NewIdInterf that is null or equal to the current interface keeps the link on the same
/// interface.
/// </summary>
public sealed record FaseInterfacciaEditInput(
    decimal OrePreviste, string? Note, int? NewIdInterf);

public class InterfacceFasiWriteService
{
    private const string NotFound = "Interfaccia della fase non trovata";
    private static readonly (string Modified, string Deleted) Messages =
        RowVersion.Wording("Un'interfaccia della fase", 'a');
    private static string Modified => Messages.Modified;
    private static string Deleted => Messages.Deleted;

    private readonly InterfacceFasiWriteRepository _repo;
    private readonly FasiWriteService _fasi;

    public InterfacceFasiWriteService(InterfacceFasiWriteRepository repo, FasiWriteService fasi)
    {
        _repo = repo;
        _fasi = fasi;
    }

    /// <summary>
    /// Adds interfaces to the phase, skipping any that are already linked, and
    /// returns the ids actually added.
    /// </summary>
    public virtual List<int> AddInterfacce(
        int idProgetto, int idFase, IReadOnlyList<int> idInterfacce)
    {
        using var conn = _repo.OpenConnection();
        using var tx = conn.BeginTransaction();

        // A phase that does not exist gives a null project, which also fails this comparison, so
        // an unknown phase and a phase of another project both give NotFound.
        if (_repo.LoadFaseProject(conn, tx, idFase) != idProgetto)
        {
            throw ApiException.NotFound("Fase non trovata");
        }

        var existing = _repo.ExistingInterfIds(conn, tx, idProgetto, idFase);
        // Duplicates within the request and ids already linked are dropped here.
        var toAdd = InterfacceFasiRules.NotAlreadyLinked(idInterfacce, existing);

        if (toAdd.Count > 0)
        {
            // Every id is checked before any insert, so one foreign interface rejects the whole
            // request.
            var ownedInterfIds = _repo.ProjectInterfIds(conn, tx, idProgetto, toAdd);
            foreach (var idInterf in toAdd)
            {
                if (!ownedInterfIds.Contains(idInterf))
                {
                    throw ApiException.Validation("idInterfacce", InterfacceFasiRules.MsgNotInProject);
                }
            }
            foreach (var idInterf in toAdd)
            {
                _repo.InsertLink(conn, tx, idProgetto, idFase, idInterf);
            }
            // Progress is recalculated only when something was inserted.
            _fasi.RecalcAvanzamento(conn, tx, idProgetto);
        }

        tx.Commit();
        // When every id was already linked, this returns an empty list.
        return toAdd;
    }

    public virtual void UpdateInterfaccia(
        int idProgetto, int idFase, int idInterf, FaseInterfacciaEditInput input)
        => UpdateCore(idProgetto, idFase, idInterf, input, null, false);

    /// <summary>
    /// Works out the new fingerprint from the row as it stands after the update —
    /// the reassigned interface's row, when NEW_ID_INTERF changed it.
    /// </summary>
    public virtual string? UpdateInterfaccia(
        int idProgetto, int idFase, int idInterf, FaseInterfacciaEditInput input, string expectedVersion)
        => UpdateCore(idProgetto, idFase, idInterf, input, expectedVersion, true);

    private string? UpdateCore(
        int idProgetto, int idFase, int idInterf, FaseInterfacciaEditInput input,
        string? expectedVersion, bool readBack)
    {
        // The note is checked before a connection is opened.
        InterfacceFasiRules.ValidateNote(input.Note);

        using var conn = _repo.OpenConnection();
        using var tx = conn.BeginTransaction();

        if (_repo.LoadFaseProject(conn, tx, idFase) != idProgetto)
        {
            throw ApiException.NotFound("Fase non trovata");
        }
        // The row read here, taken under UPDLOCK, becomes the prior values that UpdateLink's WHERE
        // guard compares against.
        var prior = ProgettoRowVersion.EnsureOwned(
            expectedVersion, _repo.LoadEditable(conn, tx, idProgetto, idFase, idInterf), null, NotFound, Deleted);

        var targetInterf = idInterf;
        // Example: editing interface 5 with NewIdInterf 7 checks that 7 belongs to the project and
        // is not already linked to the phase, then targets 7; a NewIdInterf of 5 or null keeps 5.
        if (input.NewIdInterf is { } newIdInterf && newIdInterf != idInterf)
        {
            var ownedInterfIds = _repo.ProjectInterfIds(conn, tx, idProgetto, [newIdInterf]);
            if (!ownedInterfIds.Contains(newIdInterf))
            {
                throw ApiException.Validation("newIdInterf", InterfacceFasiRules.MsgNotInProject);
            }
            var alreadyLinked = _repo.ExistingInterfIds(conn, tx, idProgetto, idFase);
            if (alreadyLinked.Contains(newIdInterf))
            {
                throw ApiException.Validation("newIdInterf", InterfacceFasiRules.MsgAlreadyInserted);
            }
            targetInterf = newIdInterf;
        }

        ProgettoRowVersion.Ensure(expectedVersion, prior, InterfacceFasiWriteRepository.Editable, Modified, Deleted);

        var updated = _repo.UpdateLink(
            conn, tx, idProgetto, idFase, idInterf, targetInterf, input.OrePreviste, input.Note, prior);
        // Zero rows means the guarded values changed after prior was read, so the edit is refused.
        if (updated == 0)
        {
            throw ApiException.Conflict("Record modificato da un altro utente");
        }
        _fasi.RecalcAvanzamento(conn, tx, idProgetto);
        // The new version is read from the row under targetInterf, because its key may have
        // changed.
        var version = readBack
            ? ProgettoRowVersion.Of(
                _repo.LoadEditable(conn, tx, idProgetto, idFase, targetInterf), InterfacceFasiWriteRepository.Editable)
            : null;
        tx.Commit();
        return version;
    }

    public virtual void DeleteInterfaccia(int idProgetto, int idFase, int idInterf)
        => DeleteInterfaccia(idProgetto, idFase, idInterf, null);

    public virtual void DeleteInterfaccia(
        int idProgetto, int idFase, int idInterf, string? expectedVersion)
    {
        using var conn = _repo.OpenConnection();
        using var tx = conn.BeginTransaction();

        if (_repo.LoadFaseProject(conn, tx, idFase) != idProgetto)
        {
            throw ApiException.NotFound("Fase non trovata");
        }
        // A version check runs only when a version is supplied.
        if (expectedVersion is not null)
        {
            ProgettoRowVersion.Ensure(
                expectedVersion,
                ProgettoRowVersion.EnsureOwned(
                    expectedVersion,
                    _repo.LoadEditable(conn, tx, idProgetto, idFase, idInterf),
                    null, NotFound, Deleted),
                InterfacceFasiWriteRepository.Editable, Modified, Deleted);
        }

        // Without a version check, a missing link is detected only here, when nothing is deleted.
        if (_repo.DeleteLink(conn, tx, idProgetto, idFase, idInterf) == 0)
        {
            throw ApiException.NotFound(NotFound);
        }
        _fasi.RecalcAvanzamento(conn, tx, idProgetto);
        tx.Commit();
    }
}
