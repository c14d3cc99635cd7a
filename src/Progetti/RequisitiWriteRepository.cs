/*
 * Reads and writes requirement rows of PRG_REQUISITI with Dapper. Methods that take an
 * IDbConnection and transaction join the caller's unit of work and take update locks, while the
 * other overloads open their own connection per call. Sequence handling works as a pair:
 * LoadSequenze locks and reads the whole project's ordering, and ApplySequenze writes back only
 * the rows whose position changed. The Editable list drives both the snapshot read by LoadEditable
 * and the optimistic WHERE clause in Update.
 */
using System.Data;
using Dapper;
using Syrilio.Common;
using Syrilio.Config;

namespace Syrilio.Progetti;

/// <summary>Requisiti write repository. Dapper over the PRG_REQUISITI table; sequence
/// methods run within the caller's transaction. The logical resource key
/// (ID_REQUISITO, ID_PROGETTO) is immutable.</summary>
public class RequisitiWriteRepository
{
    /// <summary>
    /// Sequence name passed to Sequences.NextId to allocate ID_REQUISITO values in Insert.
    /// </summary>
    private const string SeqName = "PRGN_ID_REQUISITO";
    /// <summary>Full dataset field order (optimistic check over every field).</summary>
    public static readonly string[] Editable =
    {
        "ID_TIPO_REQUISITO", "DESCR_REQUISITO"
    };
    private readonly IDbConnectionFactory _db;

    public RequisitiWriteRepository(IDbConnectionFactory db) { _db = db; }

    /// <summary>True when the given requirement type exists.</summary>
    public virtual bool TipoExists(int idTipoRequisito)
    {
        using var conn = _db.Create();
        // Any count above zero means the type exists.
        return conn.ExecuteScalar<int>("SELECT COUNT(*) FROM PRG_TIPI_REQUISITI WHERE ID_TIPO_REQUISITO = @id", new { id = idTipoRequisito }) > 0;
    }

    /// <summary>All requirements of a project, sequence-ordered, locked for update (transactional).</summary>
    public virtual List<RequisitoSeq> LoadSequenze(IDbConnection conn, IDbTransaction? tx, int idProgetto)
        => conn.Query<(int, int)>("""
            SELECT ID_REQUISITO, SEQUENZA FROM PRG_REQUISITI WITH (UPDLOCK, HOLDLOCK)
            WHERE ID_PROGETTO = @idProgetto ORDER BY SEQUENZA
            """, new { idProgetto }, tx).Select(r => new RequisitoSeq(r.Item1, r.Item2)).ToList();

    /// <summary>Applies the changed sequences only.</summary>
    public virtual void ApplySequenze(IDbConnection conn, IDbTransaction? tx, int idProgetto,
        IReadOnlyList<RequisitoSeq> changes)
    {
        // An empty change list skips the database round trip entirely.
        if (changes.Count == 0) return;
        // Dapper runs the UPDATE once per change object; the ID_PROGETTO filter keeps a change
        // from touching a requirement of another project.
        conn.Execute("""
            UPDATE PRG_REQUISITI SET SEQUENZA = @Sequenza WHERE ID_PROGETTO = @IdProgetto AND ID_REQUISITO = @Id
            """, changes.Select(c => new { c.Id, c.Sequenza, idProgetto }), tx);
    }

    public virtual int Insert(IDbConnection conn, IDbTransaction? tx, int idProgetto, ProgettoRequisitoForm f, int sequenza)
    {
        // The id is drawn from the named sequence within the caller's transaction before the row
        // exists, and is returned to the caller.
        var id = Sequences.NextId(conn, tx, SeqName);
        conn.Execute("""
            INSERT INTO PRG_REQUISITI (ID_REQUISITO, ID_PROGETTO, ID_TIPO_REQUISITO, SEQUENZA, DESCR_REQUISITO)
            VALUES (@id, @idProgetto, @idTipoRequisito, @sequenza, @descrRequisito)
            """, new { id, idProgetto, f.IdTipoRequisito, sequenza, f.DescrRequisito }, tx);
        return id;
    }

    /// <summary>One full row (fresh connection, for the optimistic update).</summary>
    public virtual IDictionary<string, object?>? LoadEditable(int idRequisito)
    {
        using var conn = _db.Create();
        // The row comes back as a dictionary keyed by column name, or null when no row matches the
        // id.
        var rows = conn.Query($"SELECT ID_PROGETTO, SEQUENZA, {string.Join(", ", Editable)} FROM PRG_REQUISITI WHERE ID_REQUISITO = @id", new { id = idRequisito }).ToList();
        return rows.Count == 0 ? null : DapperExtensions.AsDict((IDictionary<string, object?>)rows[0]);
    }

    /// <summary>One full row (transactional, row-locked).</summary>
    public virtual IDictionary<string, object?>? LoadEditable(IDbConnection conn, IDbTransaction? tx, int idRequisito)
    {
        // UPDLOCK holds the row for the transaction, so the later update and version reload see
        // the same state.
        var rows = conn.Query($"SELECT ID_PROGETTO, SEQUENZA, {string.Join(", ", Editable)} FROM PRG_REQUISITI WITH (UPDLOCK) WHERE ID_REQUISITO = @id", new { id = idRequisito }, tx).ToList();
        return rows.Count == 0 ? null : DapperExtensions.AsDict((IDictionary<string, object?>)rows[0]);
    }

    /// <summary>Updates a row only when it still matches the prior snapshot over every
    /// field; 0 rows affected = changed by another user.</summary>
    public virtual int Update(int idRequisito, ProgettoRequisitoForm f, IDictionary<string, object?> prior)
    {
        using var conn = _db.Create();
        // A null transaction lets the update run on this connection alone.
        return Update(conn, null, idRequisito, f, prior);
    }

    /// <summary>Connection form for the transactional update path.</summary>
    public virtual int Update(IDbConnection conn, IDbTransaction? tx, int idRequisito, ProgettoRequisitoForm f, IDictionary<string, object?> prior)
    {
        // SET writes the new values, while the WHERE clause, extended below, requires every
        // Editable column to still equal the prior snapshot.
        var sql = new System.Text.StringBuilder("""
            UPDATE PRG_REQUISITI SET
              ID_TIPO_REQUISITO = @idTipoRequisito, DESCR_REQUISITO = @descrRequisito
            WHERE ID_REQUISITO = @id
            """);
        var p = new DynamicParameters();
        p.Add("idTipoRequisito", f.IdTipoRequisito);
        p.Add("descrRequisito", f.DescrRequisito);
        p.Add("id", idRequisito);
        var i = 0;
        foreach (var field in Editable)
        {
            // Snapshot values get positional names p0, p1 and so on, so they cannot clash with the
            // SET parameters.
            var pname = $"p{i++}";
            // A field missing from the snapshot is treated as null and so requires IS NULL.
            var has = prior.TryGetValue(field, out var priorVal);
            var v = has ? priorVal : null;
            // IS NULL is needed because a comparison with NULL never matches in SQL.
            if (v == null) { sql.Append($" AND ({field} IS NULL)"); }
            else if (v is string)
            {
                // Case-sensitive compare.
                sql.Append($" AND ({field} = @{pname} COLLATE Latin1_General_BIN2)");
                p.Add(pname, v);
            }
            else { sql.Append($" AND ({field} = @{pname})"); p.Add(pname, v); }
        }
        // The result is the number of affected rows: 1 when the snapshot still held, 0 when the
        // row changed or no longer exists.
        return conn.Execute(sql.ToString(), p, tx);
    }

    /// <summary>
    /// Because the delete is scoped by project, a requirement id from another project deletes
    /// nothing and returns 0.
    /// </summary>
    public virtual int DeleteRow(IDbConnection conn, IDbTransaction? tx, int idProgetto, int idRequisito)
        => conn.Execute("DELETE FROM PRG_REQUISITI WHERE ID_PROGETTO = @idProgetto AND ID_REQUISITO = @idRequisito", new { idProgetto, idRequisito }, tx);

    /// <summary>
    /// The connection is returned already open so the caller can begin a transaction on it at once;
    /// the caller owns and disposes it.
    /// </summary>
    public virtual IDbConnection OpenConnection() { var conn = _db.Create(); conn.Open(); return conn; }
}
