using System.Data;
using Syrilio.Common;

namespace Syrilio.Progetti;

/// <summary>
/// Lifecycle of a Progetto/Consuntivo <c>costi</c> row: the create/update/delete
/// flow: <c>ProgettoCostiRules.Validate</c> on the final values, the
/// <c>tipocosto.articolo</c> lookup, the fase-belongs-to-project check, the optimistic
/// concurrency guard and the repo mutation. Everything SQL lives in
/// <see cref="CostiWriteRepository"/>.
/// </summary>
public class CostiWriteService
{
    private readonly CostiWriteRepository _repo;
    private const string NotFound = "Costo non trovato";
    public CostiWriteService(CostiWriteRepository repo) => _repo = repo;

    // Next id and the cost type's article requirement in one transaction, then
    // ProgettoCostiRules.Validate.
    public virtual int Create(int idProgetto, ProgettoCostoForm form, int idUtente)
    {
        // Date is truncated before validation and insert, so both see only the calendar day.
        form = NormalizeDate(form);
        using var conn = _repo.OpenConnection();
        using var tx = conn.BeginTransaction();
        // The id is allocated inside the transaction; if validation below throws, the transaction
        // is disposed without Commit and rolls back.
        var newId = _repo.NextId(conn, tx);
        // IdTipoCosto null or 0 means no cost type, so no article is required and no query runs.
        var requiresArticolo = RequiresArticolo(conn, tx, form);
        ProgettoCostiRules.Validate(form, requiresArticolo, newId);
        // Checked after Validate, so field errors are reported before the fase ownership error.
        EnsureFaseInProject(conn, tx, idProgetto, form);
        _repo.Insert(conn, tx, newId, idProgetto, form, idUtente);
        tx.Commit();
        return newId;
    }

    /// <summary>
    /// Same project on both sides and no version check; the row is never moved.
    /// </summary>
    public virtual void Update(int idProgetto, int idCosto, ProgettoCostoForm form, int idUtente)
        => UpdateMoving(idProgetto, idProgetto, idCosto, form, idUtente);

    /// <summary>Optimistic-concurrency variant: the update is a conflict when the row's
    /// rowVersion no longer matches <paramref name="expectedVersion"/>; returns the row's new
    /// version.</summary>
    public virtual string Update(int idProgetto, int idCosto, ProgettoCostoForm form, int idUtente,
        string? expectedVersion) => UpdateCore(idProgetto, idProgetto, idCosto, form, idUtente,
        expectedVersion, readBack: true);

    /// <summary>Registration variant: checks write access on the current project inside the
    /// main transaction, then updates (moving the row to the target project if it differs).</summary>
    public virtual void UpdateRegistration(int currentIdProgetto, int targetIdProgetto, int idCosto,
        ProgettoCostoForm form, int idUtente, RegistrationWriteAccess access)
        => UpdateCore(currentIdProgetto, targetIdProgetto, idCosto, form, idUtente,
            null, readBack: false, access: access);

    /// <summary>
    /// No version check and no access check; only a change of project is allowed.
    /// </summary>
    public virtual void UpdateMoving(int currentIdProgetto, int targetIdProgetto, int idCosto,
        ProgettoCostoForm form, int idUtente)
        => UpdateCore(currentIdProgetto, targetIdProgetto, idCosto, form, idUtente,
            null, readBack: false);

    /// <summary>
    /// The row must belong to currentIdProgetto and ends up in targetIdProgetto. A version is
    /// returned only when readBack is set.
    /// </summary>
    private string? UpdateCore(int currentIdProgetto, int targetIdProgetto, int idCosto,
        ProgettoCostoForm form, int idUtente, string? expectedVersion, bool readBack,
        RegistrationWriteAccess? access = null)
    {
        form = NormalizeDate(form);
        using var conn = _repo.OpenConnection();
        using var tx = conn.BeginTransaction();
        // Access is checked first, inside this transaction, before the row is read.
        access?.Ensure(conn, tx, cost: true, currentIdProgetto, idCosto);
        var (notFoundLabel, refLabel) = Wording(idCosto);
        // Ownership is checked against the current project, not the target.
        var current = ProgettoRowVersion.EnsureOwned(expectedVersion,
            _repo.LoadEditable(conn, tx, idCosto), currentIdProgetto, NotFound, refLabel);
        var requiresArticolo = RequiresArticolo(conn, tx, form);
        ProgettoCostiRules.Validate(form, requiresArticolo, idCosto);
        // The fase must belong to the target project, because the row may be moving there.
        EnsureFaseInProject(conn, tx, targetIdProgetto, form);
        // Version checked after validation and before the mutation.
        ProgettoRowVersion.Ensure(expectedVersion, current,
            CostiWriteRepository.Editable, notFoundLabel, refLabel);
        // A genuine change that matched nothing = a concurrent edit slipped through.
        var rows = targetIdProgetto == currentIdProgetto
            ? _repo.UpdateRow(conn, tx, idCosto, idUtente, form, current)
            : _repo.UpdateRowMoveProject(conn, tx, idCosto, targetIdProgetto,
                idUtente, form, current);
        // Zero affected rows means the row changed after LoadEditable, so this is treated as a
        // conflict, not a not-found.
        if (rows == 0) throw ApiException.Conflict("Record modificato da un altro utente");
        // Read back before Commit, so the returned version reflects this write.
        string? version = readBack
            ? ProgettoRowVersion.Of(_repo.LoadEditable(conn, tx, idCosto), CostiWriteRepository.Editable)
            : null;
        tx.Commit();
        return version;
    }

    public virtual void Delete(int idProgetto, int idCosto) => Delete(idProgetto, idCosto, null);

    /// <summary>Optimistic-concurrency variant: the delete is a conflict when the row's
    /// rowVersion no longer matches <paramref name="expectedVersion"/>.</summary>
    public virtual void Delete(int idProgetto, int idCosto, string? expectedVersion)
        => DeleteCore(idProgetto, idCosto, expectedVersion, null);

    /// <summary>Registration variant: enforces current project access inside the deletion
    /// transaction.</summary>
    public virtual void DeleteRegistration(int idProgetto, int idCosto, RegistrationWriteAccess access)
        => DeleteCore(idProgetto, idCosto, null, access);

    private void DeleteCore(int idProgetto, int idCosto, string? expectedVersion,
        RegistrationWriteAccess? access)
    {
        using var conn = _repo.OpenConnection();
        using var tx = conn.BeginTransaction();
        access?.Ensure(conn, tx, cost: true, idProgetto, idCosto);
        // Without an expected version, no version check runs, and DeleteRow alone decides.
        if (expectedVersion is not null)
        {
            var (notFoundLabel, refLabel) = Wording(idCosto);
            var current = ProgettoRowVersion.EnsureOwned(expectedVersion,
                _repo.LoadEditable(conn, tx, idCosto), idProgetto, NotFound, refLabel);
            ProgettoRowVersion.Ensure(expectedVersion, current,
                CostiWriteRepository.Editable, notFoundLabel, refLabel);
        }
        // DeleteRow is filtered by idProgetto too, so a cost in another project is reported as not
        // found.
        if (_repo.DeleteRow(conn, tx, idProgetto, idCosto) == 0)
            throw ApiException.NotFound(NotFound);
        tx.Commit();
    }

    private static (string NotFound, string Ref) Wording(int id)
        => RowVersion.Wording($"Il costo N.ro {id}", 'o');

    // tipocosto.articolo lookup: whether the chosen cost type requires an article.
    private bool RequiresArticolo(IDbConnection conn, IDbTransaction tx, ProgettoCostoForm form)
        => form.IdTipoCosto is not (null or 0) && _repo.TipoRequiresArticolo(conn, tx, form.IdTipoCosto.Value);

    // Keeps only the calendar date of Data.
    private static ProgettoCostoForm NormalizeDate(ProgettoCostoForm f)
        => f with { Data = f.Data?.Date };

    // The fase must be set and belong to the project.
    private void EnsureFaseInProject(IDbConnection conn, IDbTransaction tx,
        int idProgetto, ProgettoCostoForm form)
    {
        // IdFase null or 0 counts as unset; the short-circuit skips the lookup in that case.
        if (form.IdFase is null or 0 || !_repo.FaseBelongsToProject(conn, tx, idProgetto, form.IdFase.Value))
            throw ApiException.Validation("idFase",
                "La fase selezionata non appartiene al progetto");
    }
}
