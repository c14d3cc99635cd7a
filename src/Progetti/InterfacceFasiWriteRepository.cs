/*
 * Runs the Dapper SQL for the PRG_INTERF_FASI rows that link an interface to a phase of a project.
 * Apart from OpenConnection, every method takes the caller's connection and transaction, so the
 * caller controls the transaction. The UPDLOCK reads hold update locks on the rows they read until
 * that transaction ends. UpdateLink adds an optimistic-concurrency guard: it only changes the row
 * if ORE_PREVISTE and NOTE still hold the values read earlier.
 */
using System.Data;
using System.Text;
using Dapper;
using Syrilio.Config;

namespace Syrilio.Progetti;

public class InterfacceFasiWriteRepository
{
    /// <summary>
    /// Guarded columns for UpdateLink's WHERE clause; their order sets the parameter names p0, p1
    /// there.
    /// </summary>
    public static readonly string[] Editable = ["ORE_PREVISTE", "NOTE"];

    private readonly IDbConnectionFactory _db;

    public InterfacceFasiWriteRepository(IDbConnectionFactory db)
    {
        _db = db;
    }

    /// <summary>
    /// The returned connection is already open, and the caller must dispose it.
    /// </summary>
    public virtual IDbConnection OpenConnection()
    {
        var conn = _db.Create();
        conn.Open();
        return conn;
    }

    /// <summary>
    /// Returns null when the phase does not exist; the UPDLOCK keeps concurrent writers on the same
    /// phase waiting until this transaction ends.
    /// </summary>
    public virtual int? LoadFaseProject(IDbConnection conn, IDbTransaction tx, int idFase)
    {
        return conn.ExecuteScalar<int?>(
            "SELECT ID_PROGETTO FROM PRG_FASI WITH (UPDLOCK) WHERE ID_FASE = @idFase",
            new { idFase }, tx);
    }

    public virtual List<int> ExistingInterfIds(
        IDbConnection conn, IDbTransaction tx, int idProgetto, int idFase)
    {
        return conn.Query<int>(
            "SELECT ID_INTERF FROM PRG_INTERF_FASI WHERE ID_PROGETTO = @idProgetto AND ID_FASE = @idFase",
            new { idProgetto, idFase }, tx).ToList();
    }

    /// <summary>The subset of the requested ids that belongs to the project.</summary>
    public virtual HashSet<int> ProjectInterfIds(
        IDbConnection conn, IDbTransaction tx, int idProgetto,
        IReadOnlyCollection<int> ids)
    {
        // Returns early so no query runs with an empty IN list; Dapper expands a non-empty list
        // into one parameter per id.
        if (ids.Count == 0)
        {
            return [];
        }
        var found = conn.Query<int>(
            "SELECT ID_INTERF FROM PRG_INTERFACCE WHERE ID_PROGETTO = @idProgetto AND ID_INTERF IN @ids",
            new { idProgetto, ids }, tx);
        return [.. found];
    }

    public virtual void InsertLink(
        IDbConnection conn, IDbTransaction tx, int idProgetto, int idFase, int idInterf)
    {
        // A new link starts with SEQUENZA 1, no note and 0 planned hours.
        conn.Execute(
            """
            INSERT INTO PRG_INTERF_FASI (ID_PROGETTO, ID_FASE, ID_INTERF, SEQUENZA, NOTE, ORE_PREVISTE)
            VALUES (@idProgetto, @idFase, @idInterf, 1, NULL, 0)
            """,
            new { idProgetto, idFase, idInterf }, tx);
    }

    /// <summary>
    /// Current ORE_PREVISTE and NOTE of the row, taken under UPDLOCK.
    /// </summary>
    public virtual IDictionary<string, object?>? LoadEditable(
        IDbConnection conn, IDbTransaction tx, int idProgetto, int idFase, int idInterf)
    {
        var rows = conn.Query(
            """
            SELECT ORE_PREVISTE, NOTE FROM PRG_INTERF_FASI WITH (UPDLOCK)
            WHERE ID_PROGETTO = @idProgetto AND ID_FASE = @idFase AND ID_INTERF = @idInterf
            """,
            new { idProgetto, idFase, idInterf }, tx).ToList();
        // Null means the link row does not exist; the key columns identify at most one row, and
        // only the first is used.
        return rows.Count == 0 ? null : DapperExtensions.AsDict((IDictionary<string, object?>)rows[0]);
    }

    public virtual int UpdateLink(
        IDbConnection conn, IDbTransaction tx, int idProgetto, int idFase, int idInterf,
        int newIdInterf, decimal orePreviste, string? note,
        IDictionary<string, object?> prior)
    {
        // The WHERE matches the old idInterf, so a different newIdInterf moves the link to another
        // interface.
        var sql = new StringBuilder(
            """
            UPDATE PRG_INTERF_FASI SET ID_INTERF = @newIdInterf, ORE_PREVISTE = @orePreviste, NOTE = @note
            WHERE ID_PROGETTO = @idProgetto AND ID_FASE = @idFase AND ID_INTERF = @idInterf
            """);
        var p = new DynamicParameters();
        p.Add("idProgetto", idProgetto);
        p.Add("idFase", idFase);
        p.Add("idInterf", idInterf);
        p.Add("newIdInterf", newIdInterf);
        p.Add("orePreviste", orePreviste);
        p.Add("note", note);
        var i = 0;
        // Example: with prior ORE_PREVISTE 8 and NOTE null, this appends "AND (ORE_PREVISTE = @p0)
        // AND (NOTE IS NULL)" with p0 = 8; a column missing from prior counts as null.
        foreach (var col in Editable)
        {
            var name = $"p{i++}";
            var v = prior.TryGetValue(col, out var got) ? got : null;
            // Strings are compared with a binary collation, so a change in case or accents alone
            // still counts as a mismatch.
            if (v is null) sql.Append($" AND ({col} IS NULL)");
            else if (v is string) { sql.Append($" AND ({col} = @{name} COLLATE Latin1_General_BIN2)"); p.Add(name, v); }
            else { sql.Append($" AND ({col} = @{name})"); p.Add(name, v); }
        }
        // Returns 0 when the row is gone or a guarded column no longer matches prior.
        return conn.Execute(sql.ToString(), p, tx);
    }

    public virtual int DeleteLink(
        IDbConnection conn, IDbTransaction tx, int idProgetto, int idFase, int idInterf)
    {
        // Returns the number of rows deleted; 0 means no link matched.
        return conn.Execute(
            """
            DELETE FROM PRG_INTERF_FASI
            WHERE ID_PROGETTO = @idProgetto AND ID_FASE = @idFase AND ID_INTERF = @idInterf
            """,
            new { idProgetto, idFase, idInterf }, tx);
    }
}
