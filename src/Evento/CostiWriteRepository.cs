/*
 * Inserts, updates and deletes an event's cost lines. Each write runs in its own transaction and
 * recomputes the event's COSTO_TOTALE in that same transaction, so the total commits or rolls back
 * together with the line. Create draws ID_COSTO from a sequence. Update and delete open their
 * connection through OpenConnection, then go through LockedRow to read the row under UPDLOCK and
 * check that it belongs to the event. They pass any expected version to RowVersion.Ensure, write,
 * recompute the total and, for versioned calls, re-read the row to build the new version before
 * committing. The unversioned overloads report a missing line as 0 rows, while the versioned ones
 * throw NotFound.
 */
using System.Data;
using Dapper;
using Syrilio.Common;
using Syrilio.Config;

namespace Syrilio.Evento;

/// <summary>
/// Write-side access to <c>EVA_COSTI</c> (the event cost lines).
///
/// The insert takes the next number out of the <c>EVAN_ID_COSTO</c> sequence
/// for <c>ID_COSTO</c>.
/// </summary>
public class CostiWriteRepository
{
    /// <summary>
    /// Sequence name handed to Sequences.NextId; ID_COSTO is supplied explicitly in the INSERT, so
    /// every new line depends on this sequence.
    /// </summary>
    public const string SeqCosto = "EVAN_ID_COSTO";

    /// <summary>
    /// CreateVersioned uses this factory directly, while the update and delete paths go through the
    /// virtual OpenConnection.
    /// </summary>
    private readonly IDbConnectionFactory _db;
    public CostiWriteRepository(IDbConnectionFactory db) => _db = db;

    /// <summary>Inserts a cost line and returns its id.</summary>
    public int Create(int idEvento, EventoCostoForm f, int idUtente) =>
        CreateVersioned(idEvento, f, idUtente).Id;

    /// <summary>
    /// Inserts a cost line and returns its id and the new row's version, which
    /// a client can use to chain a subsequent patch.
    /// </summary>
    public (int Id, string RowVersion) CreateVersioned(int idEvento, EventoCostoForm f, int idUtente)
    {
        // Creation bypasses OpenConnection, so a test override of OpenConnection does not reach
        // inserts.
        using var conn = _db.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();

        // The id is drawn on the same connection and transaction as the insert that uses it.
        int id = Sequences.NextId(conn, tx, SeqCosto);
        conn.Execute(
            """
            INSERT INTO EVA_COSTI (ID_COSTO, ID_EVENTO, DATA, ID_TIPO_COSTO, ID_DIPENDENTE, ID_ARTICOLO, ORE, PREZZO, COD_UM, NOTE,
                                     ID_UTENTE_INS, DATA_INS, ID_UTENTE_ULT_MOD, DATA_ULTIMA_MOD)
              VALUES (@id, @idEvento, @data, @idTipoCosto, @idDipendente, @idArticolo, @ore, @prezzo, @codUm, @note,
                      @idUtente, GETDATE(), @idUtente, GETDATE())
            """,
            Args(f, id, idEvento, idUtente), tx);

        // The event total is recomputed after every cost write.
        RecomputeTotal(conn, tx, idEvento);

        // The version is built from the row re-read inside the transaction, not from the form, so
        // it matches what a later LoadForWrite will compare against.
        string rv = RowVersion.Of(LoadForWrite(conn, tx, id), VersionColumns);
        tx.Commit();
        return (id, rv);
    }

    /// <summary>
    /// The fields the client sends and therefore which get compared for the
    /// row version.
    /// </summary>
    public static readonly IReadOnlyList<string> VersionColumns =
    [
        "DATA", "ID_TIPO_COSTO", "ID_DIPENDENTE", "ID_ARTICOLO",
        "ORE", "PREZZO", "COD_UM", "NOTE",
    ];

    /// <summary>
    /// Static initializers run in textual order, so VersionColumns must stay declared above this
    /// field, or string.Join receives null. The read carries ID_EVENTO for the ownership check plus
    /// every compared column. UPDLOCK keeps the row locked until the transaction ends, so a second
    /// writer of the same line waits instead of passing the version check against the same version.
    /// </summary>
    private static readonly string LoadForWriteSql =
        $"SELECT ID_EVENTO, {string.Join(", ", VersionColumns)} FROM EVA_COSTI WITH (UPDLOCK, ROWLOCK) WHERE ID_COSTO = @idCosto";

    /// <summary>
    /// The lock-respecting row read that seeds both branches of
    /// <see cref="LockedRow"/>. Virtual so the write-path tests can stand in for it.
    /// </summary>
    public virtual IDictionary<string, object>? LoadForWrite(
        IDbConnection conn, IDbTransaction tx, int idCosto)
    {
        // Dapper's non-generic QueryFirstOrDefault returns null when there is no row and otherwise
        // a row object that implements IDictionary<string, object>, which the cast relies on.
        dynamic? row = conn.QueryFirstOrDefault(LoadForWriteSql, new { idCosto }, tx);
        return row is null ? null : ((IDictionary<string, object>)row).AsDict();
    }

    /// <returns>
    ///   The row, read under UPDLOCK. Without <paramref name="expectedVersion"/>,
    ///   <c>null</c> when the row is missing or belongs to another event; with
    ///   one, <see cref="RowVersion.EnsureOwned"/> decides.
    /// </returns>
    private IDictionary<string, object>? LockedRow(
        IDbConnection conn, IDbTransaction tx, int idEvento, int idCosto, string? expectedVersion)
    {
        var row = LoadForWrite(conn, tx, idCosto);
        // Ownership compares the row's ID_EVENTO with the event in the request, so a valid cost id
        // under another event is treated like a missing one.
        bool Owned(IDictionary<string, object> r) => r.IntOr("ID_EVENTO") == idEvento;

        // Unversioned callers get null for both a missing row and a foreign row, which the core
        // methods turn into 0 rows.
        if (expectedVersion is null)
            return row is not null && Owned(row) ? row : null;

        // With a version, the outcome for a missing or foreign row is left to EnsureOwned, which
        // receives the not-found message and the Gender part of Wording.
        return RowVersion.EnsureOwned(expectedVersion, row, Owned, NotFound(idCosto), Wording(idCosto).Gender);
    }

    /// <summary>
    /// For example, idCosto 42 gives "Costo 42 inesistente", the same text the versioned overloads
    /// throw.
    /// </summary>
    private static string NotFound(int idCosto) => $"Costo {idCosto} inesistente";
    private static (string Noun, string Gender) Wording(int idCosto) => RowVersion.Wording($"Il costo N.ro {idCosto}", 'o');

    /// <summary>The connections of the update/delete paths — virtual so the write-path tests can stand in for a database.</summary>
    public virtual IDbConnection OpenConnection()
    {
        // The caller owns the returned open connection and disposes it, as UpdateCore and
        // DeleteCore do with using.
        var conn = _db.Create();
        conn.Open();
        return conn;
    }

    /// <returns>Rows affected — 0 is "no such row owned by this event".</returns>
    public int Update(int idEvento, int idCosto, EventoCostoForm f, int idUtente) =>
        UpdateCore(idEvento, idCosto, f, null, idUtente).Rows;

    /// <returns>Rows affected — 0 is "no such row owned by this event".</returns>
    public int Delete(int idEvento, int idCosto) => DeleteCore(idEvento, idCosto, null);

    /// <param name="expectedVersion">The <c>RowVersion</c> the client read.</param>
    /// <returns>The row's new version — the client's next patch baseline.</returns>
    public string Update(int idEvento, int idCosto, EventoCostoForm f, string expectedVersion, int idUtente)
    {
        // rv is non-null here because a non-null expectedVersion makes UpdateCore compute it. A
        // zero row count, whether from LockedRow or from the UPDATE itself, becomes NotFound.
        var (rows, rv) = UpdateCore(idEvento, idCosto, f, expectedVersion, idUtente);
        if (rows == 0) throw ApiException.NotFound(NotFound(idCosto));
        return rv!;
    }

    /// <param name="expectedVersion">The <c>RowVersion</c> the client read.</param>
    public void Delete(int idEvento, int idCosto, string expectedVersion)
    {
        // A versioned delete turns "nothing deleted" into NotFound instead of returning 0.
        if (DeleteCore(idEvento, idCosto, expectedVersion) == 0)
            throw ApiException.NotFound(NotFound(idCosto));
    }

    /// <summary>
    /// The locked read, the version check, the write and the total recompute.
    /// </summary>
    private (int Rows, string? RowVersion) UpdateCore(
        int idEvento, int idCosto, EventoCostoForm f, string? expectedVersion, int idUtente)
    {
        using var conn = OpenConnection();
        using var tx = conn.BeginTransaction();

        // The locked read comes first, so the version check and the write see the same row and no
        // other writer can change it in between.
        var row = LockedRow(conn, tx, idEvento, idCosto, expectedVersion);
        if (row is null) return (0, null);

        var (noun, gender) = Wording(idCosto);
        // If Ensure throws, the using disposes tx without a commit, which rolls back, so nothing
        // is written.
        RowVersion.Ensure(expectedVersion, row, VersionColumns, noun, gender);

        int changed = UpdateRow(conn, tx, idEvento, idCosto, f, idUtente);
        // The total is recomputed through the virtual hook here, whereas CreateVersioned calls
        // RecomputeTotal directly, so overriding the hook does not affect creation.
        RecomputeCostoTotale(conn, tx, idEvento);

        // Only versioned callers get a new version. It is read while the row is still locked by
        // this transaction.
        string? rv = expectedVersion is null ? null : RowVersion.Of(LoadForWrite(conn, tx, idCosto), VersionColumns);
        tx.Commit();
        return (changed, rv);
    }

    /// <summary>
    /// Mirrors UpdateCore but returns only the count, since no version can be built for a row that
    /// no longer exists.
    /// </summary>
    private int DeleteCore(int idEvento, int idCosto, string? expectedVersion)
    {
        using var conn = OpenConnection();
        using var tx = conn.BeginTransaction();

        var row = LockedRow(conn, tx, idEvento, idCosto, expectedVersion);
        if (row is null) return 0;

        var (noun, gender) = Wording(idCosto);
        RowVersion.Ensure(expectedVersion, row, VersionColumns, noun, gender);

        int changed = DeleteRow(conn, tx, idEvento, idCosto);
        // Recomputing after the delete drops that line's ORE*PREZZO from the event total.
        RecomputeCostoTotale(conn, tx, idEvento);
        tx.Commit();
        return changed;
    }

    /// <summary>
    /// Writes the row. Virtual so the write-path tests can assert it ran
    /// without standing up a database.
    /// </summary>
    public virtual int UpdateRow(IDbConnection conn, IDbTransaction tx, int idEvento, int idCosto, EventoCostoForm f, int idUtente)
    {
        // The WHERE clause repeats ID_EVENTO, so this public method cannot touch another event's
        // line even when called outside LockedRow.
        return conn.Execute(
            """
            UPDATE EVA_COSTI SET DATA=@data, ID_TIPO_COSTO=@idTipoCosto, ID_DIPENDENTE=@idDipendente,
                     ID_ARTICOLO=@idArticolo, ORE=@ore, PREZZO=@prezzo, COD_UM=@codUm, NOTE=@note,
                     ID_UTENTE_ULT_MOD=@idUtente, DATA_ULTIMA_MOD=GETDATE()
              WHERE ID_COSTO=@idCosto AND ID_EVENTO=@idEvento
            """,
            Args(f, idCosto, idEvento, idUtente), tx);
    }

    /// <summary>
    /// Deletes the row. Virtual so the write-path tests can assert it ran
    /// without standing up a database.
    /// </summary>
    public virtual int DeleteRow(IDbConnection conn, IDbTransaction tx, int idEvento, int idCosto) =>
        conn.Execute("DELETE FROM EVA_COSTI WHERE ID_COSTO=@idCosto AND ID_EVENTO=@idEvento",
            new { idCosto, idEvento }, tx);

    /// <summary>
    /// Event-cost total recompute after a cost line is touched. Virtual so the
    /// write-path tests can assert it ran without standing up a database.
    /// </summary>
    protected virtual void RecomputeCostoTotale(IDbConnection conn, IDbTransaction tx, int idEvento)
    {
        // Worked example: COSTO_FISSO 100 with lines of 2×30 and 1×50 gives 100 + 60 + 50 = 210.
        // With no lines, SUM yields NULL and ISNULL leaves the fixed cost alone, and a NULL
        // COSTO_FISSO counts as 0.
        RecomputeTotal(conn, tx, idEvento);
    }

    private static object Args(EventoCostoForm f, int key, int idEvento, int idUtente) => new
    {
        id = key,
        idCosto = key,
        idEvento,
        idUtente,
        data = f.Data,
        idTipoCosto = f.IdTipoCosto,
        idDipendente = f.IdDipendente,
        idArticolo = f.IdArticolo,
        ore = f.Ore,
        prezzo = f.Prezzo,
        codUm = f.CodUm,
        note = f.Note,
    };

    /// <summary>
    /// COSTO_TOTALE = fixed cost + Σ cost lines.
    /// </summary>
    internal static void RecomputeTotal(IDbConnection conn, IDbTransaction tx, int idEvento) =>
        conn.Execute("""
            UPDATE EVA_TESTATA_EVENTO
              SET COSTO_TOTALE = ISNULL(COSTO_FISSO, 0)
                  + ISNULL((SELECT SUM(ORE * PREZZO) FROM EVA_COSTI WHERE ID_EVENTO = @idEvento), 0)
              WHERE ID_EVENTO = @idEvento
            """, new { idEvento }, tx);
}
