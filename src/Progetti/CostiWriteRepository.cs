using System.Data;
using Dapper;
using Syrilio.Common;
using DExtensions = Syrilio.Config.DapperExtensions;
using IDbConnectionFactory = Syrilio.Config.IDbConnectionFactory;

namespace Syrilio.Progetti;

/// <summary>ERP costi write data source. Exact port of SQL and parameter order.</summary>
public class CostiWriteRepository
{
    private const string SeqName = "PRGN_ID_COSTO";
    private readonly IDbConnectionFactory _db;

    public CostiWriteRepository(IDbConnectionFactory db) => _db = db;

    public virtual IDbConnection OpenConnection() { var c = _db.Create(); c.Open(); return c; }
    public virtual int NextId(IDbConnection conn, IDbTransaction tx) => Sequences.NextId(conn, tx, SeqName);

    public virtual bool TipoRequiresArticolo(IDbConnection conn, IDbTransaction tx, int idTipoCosto) =>
        conn.ExecuteScalar<int>(
            "SELECT COUNT(*) FROM PRG_TIPI_COSTO WHERE ID_TIPO_COSTO = @idTipoCosto AND ARTICOLO = 'Y'",
            new { idTipoCosto }, tx) > 0;

    /// <summary>
    /// The count-based check returns false for a missing project or fase alike.
    /// </summary>
    public virtual bool FaseBelongsToProject(IDbConnection conn, IDbTransaction tx, int idProgetto, int idFase) =>
        conn.ExecuteScalar<int>(
            // UPDLOCK guards against a concurrent delete of the same phase.
            "SELECT COUNT(*) FROM PRG_FASI WITH (UPDLOCK) WHERE ID_PROGETTO = @idProgetto AND ID_FASE = @idFase",
            new { idProgetto, idFase }, tx) > 0;

    public virtual void Insert(IDbConnection conn, IDbTransaction tx, int id, int idProgetto,
        ProgettoCostoForm f, int idUtente)
    {
        conn.Execute(@"
            INSERT INTO PRG_COSTI
              (ID_COSTO, ID_PROGETTO, ID_TIPO_COSTO, DATA, DESCR_COSTO, COD_UM, QTA, PREZZO,
               ID_ARTICOLO, ID_DIPENDENTE, ID_FASE,
               ID_UTENTE_INS, DATA_INS, ID_UTENTE_ULT_MOD, DATA_ULTIMA_MOD)
            VALUES
              (@id, @idProgetto, @idTipo, @data, @descr, @codUm, @qta, @prezzo,
               @idArticolo, @idDip, @idFase,
               @idUtente, GETDATE(), @idUtente, GETDATE())",
            Args(f, idUtente, new { id, idProgetto }), tx);
    }

    // ==================== Update / Delete ====================

    /// <summary>Editable columns of the cost record (optimistic lock).</summary>
    public static readonly string[] Editable =
    {
        "ID_TIPO_COSTO", "DATA", "DESCR_COSTO", "COD_UM", "QTA", "PREZZO",
        "ID_ARTICOLO", "ID_DIPENDENTE", "ID_FASE",
    };

    /// <summary>Row read with UPDLOCK (only editable columns + ID_PROGETTO). Null when it does not exist.</summary>
    public virtual IDictionary<string, object?>? LoadEditable(IDbConnection conn, IDbTransaction tx, int idCosto)
    {
        // UPDLOCK holds the row until commit so the values used for the optimistic WHERE cannot
        // change under this transaction.
        var row = conn.Query(
            "SELECT ID_PROGETTO, " + string.Join(", ", Editable) +
            " FROM PRG_COSTI WITH (UPDLOCK) WHERE ID_COSTO = @id", new { id = idCosto }, tx).ToList();
        // Row values are copied into a dictionary keyed by column name, which UpdateRow looks up
        // by the Editable names.
        return row.Count == 0 ? null : DExtensions.AsDict((IDictionary<string, object?>)row[0]);
    }

    /// <summary>Conditional update (optimistic lock): WHERE with the loaded editable values. Returns the affected rows — 0 means concurrent change.</summary>
    public virtual int UpdateRow(IDbConnection conn, IDbTransaction tx, int idCosto, int idUtente,
        ProgettoCostoForm f, IDictionary<string, object?> prior)
    {
        var sql = new System.Text.StringBuilder(@"
            UPDATE PRG_COSTI SET
              ID_TIPO_COSTO = @idTipo, DATA = @data, DESCR_COSTO = @descr, COD_UM = @codUm, QTA = @qta,
              PREZZO = @prezzo, ID_ARTICOLO = @idArticolo, ID_DIPENDENTE = @idDip, ID_FASE = @idFase,
              ID_UTENTE_ULT_MOD = @idUtente, DATA_ULTIMA_MOD = GETDATE()
            WHERE ID_COSTO = @id");
        var dp = Args(f, idUtente, new { id = idCosto });
        // String values are compared with a binary collation, so case-only differences count as changes.
        // Null values are matched with IS NULL instead of a parameter.
        var i = 0;
        // Parameter names p0, p1... follow the Editable order and must not collide with the names
        // Args adds.
        foreach (var col in Editable)
        {
            var (pname, _) = ($"p{i++}", 0);
            // A column missing from prior is treated as null and so matched with IS NULL.
            prior.TryGetValue(col, out var val);
            // A parameter equal to NULL would never match in SQL, so null priors use IS NULL
            // instead.
            if (val is null)
            {
                sql.Append($" AND ({col} IS NULL)");
            }
            else if (val is string)
            {
                sql.Append($" AND ({col} = @{pname} COLLATE Latin1_General_BIN2)");
                dp.Add(pname, val);
            }
            else
            {
                sql.Append($" AND ({col} = @{pname})");
                dp.Add(pname, val);
            }
        }
        return conn.Execute(sql.ToString(), dp, tx);
    }

    /// <summary>Conditional update moving the record to another project (idProgetto change allowed; optimistic lock on the data).</summary>
    public virtual int UpdateRowMoveProject(IDbConnection conn, IDbTransaction tx, int idCosto, int targetIdProgetto,
        int idUtente, ProgettoCostoForm f, IDictionary<string, object?> prior)
    {
        // Same WHERE construction as UpdateRow; only ID_PROGETTO is additionally set, and it is
        // not part of the optimistic match.
        var sql = new System.Text.StringBuilder(@"
            UPDATE PRG_COSTI SET
              ID_PROGETTO = @targetProg,
              ID_TIPO_COSTO = @idTipo, DATA = @data, DESCR_COSTO = @descr, COD_UM = @codUm, QTA = @qta,
              PREZZO = @prezzo, ID_ARTICOLO = @idArticolo, ID_DIPENDENTE = @idDip, ID_FASE = @idFase,
              ID_UTENTE_ULT_MOD = @idUtente, DATA_ULTIMA_MOD = GETDATE()
            WHERE ID_COSTO = @id");
        var dp = Args(f, idUtente, new { id = idCosto, targetProg = targetIdProgetto });
        var i = 0;
        foreach (var col in Editable)
        {
            var (pname, _) = ($"p{i++}", 0);
            prior.TryGetValue(col, out var val);
            if (val is null)
            {
                sql.Append($" AND ({col} IS NULL)");
            }
            else if (val is string)
            {
                sql.Append($" AND ({col} = @{pname} COLLATE Latin1_General_BIN2)");
                dp.Add(pname, val);
            }
            else
            {
                sql.Append($" AND ({col} = @{pname})");
                dp.Add(pname, val);
            }
        }
        return conn.Execute(sql.ToString(), dp, tx);
    }

    /// <summary>Delete of the cost record. idProgetto in the condition (cross-project safety). Returns the affected rows.</summary>
    public virtual int DeleteRow(IDbConnection conn, IDbTransaction tx, int idProgetto, int idCosto) =>
        conn.Execute("DELETE FROM PRG_COSTI WHERE ID_PROGETTO = @idProgetto AND ID_COSTO = @idCosto",
            new { idProgetto, idCosto }, tx);

    // ==================== Photo (ERP PRGNCARICAFOTO / PRGNVISUALIZZAFOTO) ====================

    /// <summary>Returns the cost record photo (BLOB) applying the visibility
    /// filter: when tutte=false, only photos on costs of the employee linked to the user
    /// (V_UTENTI_DIPENDENTI) or costs inserted by the user (PRG_COSTI.ID_UTENTE_INS=@idUtente).
    /// Returns null when the record/photo is not found or not visible.
    /// Opens its own connection (the photo is fetched outside the write transaction).</summary>
    public virtual byte[]? LoadFoto(int idProgetto, int idCosto, int idUtente, bool tutte)
    {
        using var conn = _db.Create();
        // LEFT JOIN keeps costs with no linked employee, so they remain visible to their inserter
        // or when tutte is set.
        return conn.QueryFirstOrDefault<byte[]>(@"
            SELECT PC.FOTO
            FROM PRG_COSTI PC
            LEFT OUTER JOIN V_UTENTI_DIPENDENTI VUD ON VUD.ID_DIPENDENTE = PC.ID_DIPENDENTE
            WHERE PC.ID_PROGETTO = @idProgetto
              AND PC.ID_COSTO = @idCosto
              AND (VUD.ID_UTENTE = @idUtente OR PC.ID_UTENTE_INS = @idUtente OR 1 = @tutte)",
            new { idProgetto, idCosto, idUtente, tutte = tutte ? 1 : 0 });
    }

    /// <summary>Saves the photo bytes. Outside the write transaction (own connection), ERP PRGNCARICAFOTO.</summary>
    public virtual int SaveFoto(int idProgetto, int idCosto, byte[] data)
    {
        using var conn = _db.Create();
        // Zero rows returned means the cost is missing or belongs to another project; the caller
        // decides how to report it.
        return conn.Execute("UPDATE PRG_COSTI SET FOTO = @data WHERE ID_PROGETTO = @idProgetto AND ID_COSTO = @idCosto",
            new { data, idProgetto, idCosto });
    }

    /// <summary>Deletes the photo (set FOTO to NULL). Outside the write transaction (own connection).</summary>
    public virtual int ClearFoto(int idProgetto, int idCosto)
    {
        using var conn = _db.Create();
        return conn.Execute("UPDATE PRG_COSTI SET FOTO = NULL WHERE ID_PROGETTO = @idProgetto AND ID_COSTO = @idCosto",
            new { idProgetto, idCosto });
    }

    /// <summary>Preserves the zero-as-null article/employee conversion of the legacy ERP.</summary>
    private static DynamicParameters Args(ProgettoCostoForm f, int idUtente, object extra)
    {
        // Values from extra (id, idProgetto or targetProg) are carried as parameters alongside the
        // form fields.
        var p = new DynamicParameters(extra);
        p.Add("idTipo", f.IdTipoCosto);
        p.Add("data", f.Data);
        p.Add("descr", f.DescrCosto);
        // A null unit of measure is stored as an empty string, not NULL.
        p.Add("codUm", f.CodUm ?? "");
        p.Add("qta", f.Qta);
        p.Add("prezzo", f.Prezzo);
        // Zero article or employee ids are stored as NULL; idFase is passed as is.
        p.Add("idArticolo", f.IdArticolo is null or 0 ? null : f.IdArticolo);
        p.Add("idDip", f.IdDipendente is null or 0 ? null : f.IdDipendente);
        p.Add("idFase", f.IdFase);
        p.Add("idUtente", idUtente);
        return p;
    }
}
