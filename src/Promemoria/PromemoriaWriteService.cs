using System;
using System.Collections.Generic;
using System.Data;
using Syrilio.Common;

namespace Syrilio.Promemoria;

/// <summary>
/// Promemoria write service.
///
/// Create is open to every module user. Edit, Close, Reopen and Delete
/// need the owner-or-administrator rule of
/// PromemoriaRules.RequireCanModify. Close needs an assigned executor and
/// its hours in order. Reopen also has to pass PromemoriaRules.CanReopen.
/// Each operation reads the row inside its transaction, refuses edit,
/// time and state errors before the first statement, and checks the
/// X-Row-Version token against the current row when one is supplied.
/// </summary>
public sealed class PromemoriaWriteService
{
    private readonly PromemoriaWriteRepository _repo;

    public PromemoriaWriteService(PromemoriaWriteRepository repo)
    {
        _repo = repo;
    }

    /// <summary>
    /// Validation runs before the repository is called, so a refused form never reaches the insert.
    /// The times it derives are passed along with the form.
    /// </summary>
    public int Create(PromemoriaModuleConfig m, int idItem,
                      PromemoriaForm f, int userId)
    {
        var t = PromemoriaRules.Validate(f);
        return _repo.Create(m, idItem, f, t, userId);
    }

    /// <summary>
    /// This overload runs without a token, so UpdateCore returns a null version and it is dropped
    /// here.
    /// </summary>
    public void Update(PromemoriaModuleConfig m, int idItem, int id,
                       PromemoriaForm f, int userId, bool elevated)
        => UpdateCore(m, idItem, idItem, id, f, userId, elevated, null);

    /// <summary>
    /// Edits a promemoria and moves it to the activity chosen in the form
    /// in a single operation. The edit rules are identical to Update.
    /// </summary>
    public void UpdateMoving(PromemoriaModuleConfig m, int currentIdItem,
        int targetIdItem, int id, PromemoriaForm f, int userId,
        bool elevated) => UpdateCore(m, currentIdItem, targetIdItem, id, f,
                                     userId, elevated, null);

    /// <summary>
    /// Edits a promemoria under the expected X-Row-Version token and
    /// returns the token the row carries afterwards.
    /// </summary>
    public string Update(PromemoriaModuleConfig m, int idItem, int id,
                         PromemoriaForm f, int userId, bool elevated,
                         string expectedVersion)
        => UpdateCore(m, idItem, idItem, id, f, userId, elevated, expectedVersion);

    /// <summary>
    /// The row must sit under currentIdItem now. A different targetIdItem turns the edit into a
    /// move. Checks run in this order: ownership, closed state, form times, token.
    /// </summary>
    private string UpdateCore(PromemoriaModuleConfig m, int currentIdItem,
        int targetIdItem, int id, PromemoriaForm f, int userId,
        bool elevated, string? expectedVersion)
    {
        // Reads and writes share this one transaction. Any throw before Commit leaves it
        // uncommitted when it is disposed.
        using var conn = _repo.OpenConnection();
        using var tx = conn.BeginTransaction();
        var (subject, deleted) = Wording(id);
        var versioned = PromemoriaWriteRepository.VersionColumns(m);
        var current = RequireOwnedRow(conn, tx, m, currentIdItem, id,
                                      userId, elevated, expectedVersion,
                                      deleted);
        if (IsClosed(current))
        {
            throw ApiException.Validation("id",
                "Il promemoria è chiuso e non è modificabile");
        }
        var times = PromemoriaRules.Validate(f);
        // RequireOwnedRow stays the first check, and a closed row is
        // reported before a stale token.
        RowVersion.Ensure(expectedVersion, current, versioned, subject,
                          deleted);
        // Equal ids take the plain update, and only a real change of activity goes through
        // UpdateMoving.
        var n = targetIdItem == currentIdItem
            ? _repo.Update(conn, tx, id, f, times, userId)
            : _repo.UpdateMoving(conn, tx, id, targetIdItem, f, times,
                                 userId);
        // Zero affected rows means the row vanished between the read and the write. The
        // transaction is then left uncommitted.
        if (n == 0)
        {
            throw ApiException.NotFound(NotFound(id));
        }
        // RowVersion.Ensure above has already proved a supplied token
        // equals the row, so after the edit the token is a read of the
        // row the update just wrote; no token, no read.
        var version = expectedVersion is null ? null
            : RowVersion.Of(_repo.LoadForWrite(conn, tx, id), versioned);
        tx.Commit();
        return version;
    }

    public void Close(PromemoriaModuleConfig m, int idItem, int id,
                      PromemoriaCloseForm f, int userId, bool elevated)
        => Close(m, idItem, id, f, userId, elevated, null);

    public void Close(PromemoriaModuleConfig m, int idItem, int id,
                      PromemoriaCloseForm f, int userId, bool elevated,
                      string? expectedVersion)
    {
        using var conn = _repo.OpenConnection();
        using var tx = conn.BeginTransaction();
        var (subject, deleted) = Wording(id);
        var current = RequireOwnedRow(conn, tx, m, idItem, id, userId,
                                      elevated, expectedVersion, deleted);
        if (IsClosed(current))
        {
            throw ApiException.Validation("id",
                "Il promemoria è già chiuso");
        }
        // A null executor and a zero executor both count as unassigned.
        if (Cols.Integer(current, "ID_ESECUTORE") is null or 0)
        {
            throw ApiException.Validation(
                "idEsecutore",
                "Assegna un esecutore prima di chiudere il promemoria");
        }
        // The times are compared only when both are given. Equal start and end pass.
        if (f.OraInizio is { } start && f.OraFine is { } end && start > end)
        {
            throw ApiException.Validation(
                "oraInizio",
                "L'ora di inizio deve essere minore dell'ora di fine.");
        }
        // The token is checked only after the state, executor and time checks, so those errors win
        // over a stale token.
        RowVersion.Ensure(expectedVersion, current,
                          PromemoriaWriteRepository.VersionColumns(m),
                          subject, deleted);
        var n = _repo.Close(conn, tx, id, f.Esito, f.Note,
                            f.OraInizio, f.OraFine, userId);
        if (n == 0)
        {
            throw ApiException.NotFound(NotFound(id));
        }
        tx.Commit();
    }

    public void Reopen(PromemoriaModuleConfig m, int idItem, int id,
                       int userId, bool elevated, bool administrator,
                       string? expectedVersion)
    {
        using var conn = _repo.OpenConnection();
        using var tx = conn.BeginTransaction();
        var (subject, deleted) = Wording(id);
        var current = RequireOwnedRow(conn, tx, m, idItem, id, userId,
                                      elevated, expectedVersion, deleted);
        // Only closed rows can be reopened. An open row is reported before the reopen right is
        // checked, and that refusal is Forbidden rather than a validation error.
        if (!IsClosed(current))
        {
            throw ApiException.Validation("id",
                "Il promemoria è già aperto");
        }
        if (!PromemoriaRules.CanReopen(m.KordApp, true, true,
                                       administrator))
        {
            throw ApiException.Forbidden(
                "Solo un amministratore può riaprire un promemoria di " +
                "un evento");
        }
        RowVersion.Ensure(expectedVersion, current,
                          PromemoriaWriteRepository.VersionColumns(m),
                          subject, deleted);
        var n = _repo.Reopen(conn, tx, id, userId);
        if (n == 0)
        {
            throw ApiException.NotFound(NotFound(id));
        }
        tx.Commit();
    }

    public void Delete(PromemoriaModuleConfig m, int idItem, int id,
                       int userId, bool elevated)
        => Delete(m, idItem, id, userId, elevated, null);

    public void Delete(PromemoriaModuleConfig m, int idItem, int id,
                       int userId, bool elevated, string? expectedVersion)
    {
        using var conn = _repo.OpenConnection();
        using var tx = conn.BeginTransaction();
        var (subject, deleted) = Wording(id);
        var current = RequireOwnedRow(conn, tx, m, idItem, id, userId,
                                      elevated, expectedVersion, deleted);
        // Delete has no closed check, so open and closed rows can both be removed.
        RowVersion.Ensure(expectedVersion, current,
                          PromemoriaWriteRepository.VersionColumns(m),
                          subject, deleted);
        var n = _repo.Delete(conn, tx, id);
        if (n == 0)
        {
            throw ApiException.NotFound(NotFound(id));
        }
        tx.Commit();
    }

    private static string NotFound(int id) =>
        $"Promemoria {id} inesistente";

    /// <summary>The subject phrase of every concurrency refusal here
    /// and its participle; the wording itself comes from the shared
    /// <see cref="RowVersion"/>.</summary>
    private static (string Subject, string Deleted) Wording(int id) =>
        RowVersion.Wording($"Il promemoria N.ro {id}", 'o');

    /// <summary>
    /// A row counts as closed only when it has a non-null DATA_CHIUSURA. A row without that column
    /// counts as open.
    /// </summary>
    private static bool IsClosed(IDictionary<string, object?> row) =>
        row.TryGetValue("DATA_CHIUSURA", out var d) && d is not null;

    /// <summary>
    /// A row with a different KORD_APP or ID_ITEM is reported the same way as a missing one.
    /// Missing columns fall back to -1 for the match and to 0 for the inserting user.
    /// </summary>
    private IDictionary<string, object?> RequireOwnedRow(IDbConnection conn,
        IDbTransaction tx, PromemoriaModuleConfig m, int idItem, int id,
        int userId, bool elevated, string? expectedVersion, string deleted)
    {
        var row = RowVersion.EnsureOwned(expectedVersion,
            _repo.LoadForWrite(conn, tx, id),
            r => Cols.IntOr(r, "KORD_APP", -1) == m.KordApp &&
                 Cols.IntOr(r, "ID_ITEM", -1) == idItem,
            NotFound(id), deleted);
        // The owner-or-administrator condition stays in one shared place.
        PromemoriaRules.RequireCanModify(
            Cols.IntOr(row, "ID_UTENTE_INS", 0), userId, elevated);
        return row;
    }
}
