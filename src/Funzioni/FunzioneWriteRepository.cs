using System.Data;
using System.Text;
using Dapper;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Syrilio.Config;
using Syrilio.Common;

namespace Syrilio.Funzioni;

/// <summary>Write repository for funzioni. New IDs come from the MSQN_ID_FUNZIONE sequence and the INSERT uses PROF_ID=0.
/// Delete is a cascade inside one transaction, refused when the funzione is still referenced or in use.</summary>
public sealed class FunzioneWriteRepository : IFunzioneWriteRepository
{
    public const string Seq = "MSQN_ID_FUNZIONE";

    /// <summary>Editable column list for Funzione (8 columns, the snapshot source).</summary>
    public static readonly string[] Editable =
    [
        "COD_FUNZIONE", "DESCR_FUNZIONE", "ATTIVA", "COLORE", "FORMA", "TEAM", "VISUALIZZA_MEMBRI", "NOTE",
    ];

    /// <summary>Column + parameter name correspondence for Update.</summary>
    private static readonly (string Col, string Param)[] UpdateCols =
    [
        ("COD_FUNZIONE",      "cod"),
        ("DESCR_FUNZIONE",    "descr"),
        ("ATTIVA",            "attiva"),
        ("COLORE",            "colore"),
        ("FORMA",             "forma"),
        ("TEAM",              "team"),
        ("VISUALIZZA_MEMBRI", "visualizzaMembri"),
        ("NOTE",              "note"),
    ];

    /// <summary>In-use check: the funzione is responsible or executor in activities, workflow steps, templates or maintenance operations.</summary>
    private const string IsFunInUseSql = @"
        SELECT DISTINCT ID_FUNZIONE FROM (
          SELECT ID_RESP_ATTIVITA  AS ID_FUNZIONE FROM EVA_ATTIVITA        WHERE IS_FUNCTION = 'Y'
          UNION ALL SELECT ID_DIPENDENTE          FROM WKF_STEPS           WHERE IS_FUNCTION = 'Y'
          UNION ALL SELECT ID_RESP_ATTIVITA       FROM EVA_TEMPL_ATTIVITA  WHERE IS_FUNCTION = 'Y'
          UNION ALL SELECT ID_RESPONSABILE        FROM MAN_PRG_OPERAZIONI  WHERE IS_FUNCTION_RESPONSIBLE = 'Y'
          UNION ALL SELECT ID_ESECUTORE           FROM MAN_PRG_OPERAZIONI  WHERE IS_FUNCTION = 'Y'
          UNION ALL SELECT ID_UTENTE_RESP         FROM EVA_TEMPL_TESTATA   WHERE IS_FUNCTION = 'Y'
        ) AS LIST WHERE ID_FUNZIONE = @id
        ";

    /// <summary>Delete-block reason when the funzione is in use.</summary>
    public const string InUse = "La funzione è utilizzata in eventi, workflow o manutenzioni: impossibile eliminare";

    /// <summary>Delete-block reason for a funzione (null = deletable): the reverse-reference link check first, then the in-use check.</summary>
    public string? DeleteBlockReason(int id)
    {
        // This has its own connection and no transaction, so the answer can change before a
        // delete.
        using var conn = _db.Create();
        return BlockReason(conn, null, id);
    }

    /// <summary>
    /// A link block takes precedence, and the in-use query runs only when there is none. With tx
    /// null the result is only a preview, and DeleteCascade checks again.
    /// </summary>
    private static string? BlockReason(IDbConnection conn, IDbTransaction? tx, int id)
    {
        var linkBlock = RecordDelete.LinkBlockReason(conn, tx, RecordLinks.Funzione, id);
        return linkBlock is not null ? linkBlock
            : conn.Query(IsFunInUseSql, new { id }, tx).Any() ? InUse : null;
    }

    private readonly IDbConnectionFactory           _db;
    private readonly SyrilioDbContext              _ctx;
    public FunzioneWriteRepository(IDbConnectionFactory db, SyrilioDbContext ctx) { _db = db; _ctx = ctx; }

    /// <summary>Loads the editable snapshot for a funzione (null if not found).</summary>
    public IDictionary<string, object?>? LoadEditable(int id)
    {
        using var conn = _db.Create();

        // Only the fixed Editable names are concatenated, never input.
        var cols = string.Join(", ", Editable);
        var row  = conn.Query(@"SELECT " + cols + " FROM MSQ_FUNZIONI WHERE ID_FUNZIONE = @id", new { id }).ToList();

        return row.Count == 0 ? null : ((IDictionary<string, object?>)row[0]).AsDict();
    }

    /// <summary>DB-read predicate: funzione.ID_TEMPLATE non-null. Non-throwing.</summary>
    public bool IsFromTemplate(int id)
    {
        using var conn = _db.Create();
        // A missing ID returns no row. The scalar then reads as 0, so the result is false.
        return conn.ExecuteScalar<int>(@"SELECT CASE WHEN ID_TEMPLATE IS NULL THEN 0 ELSE 1 END FROM MSQ_FUNZIONI WHERE ID_FUNZIONE = @id", new { id }) == 1;
    }

    /// <summary>In-use predicate.</summary>
    public bool IsFunctionInUse(int id)
    {
        using var conn = _db.Create();
        return conn.Query(IsFunInUseSql, new { id }).Any();
    }

    /// <summary>Creates a funzione: reads the next ID from its sequence, INSERT with PROF_ID=0, in one transaction.</summary>
    public int CreateWithNewId(FunzioneForm f)
    {
        // The sequence read, the EF insert and the raw insert all share this transaction. If
        // Commit is not reached, disposal rolls back all three.
        using var tx = _ctx.Database.BeginTransaction();
        var conn = _ctx.Database.GetDbConnection();
        var dbTx = tx.GetDbTransaction();

        int newId = Sequences.NextId(conn, dbTx, Seq);

        _ctx.Funzioni.Add(new FunzioneEntity
        {
            IdFunzione     = newId,
            ProfId         = 0,
            CodFunzione    = f.Cod,
            DescrFunzione  = f.Descr,
            Attiva         = f.Attiva ? "Y" : "N",
            Colore         = f.Colore,
            Forma          = f.Forma,
            Team           = f.Team,
            VisualizzaMembri = f.VisualizzaMembri ? "Y" : "N",
            Note           = f.Note,
        });
        // Flushes the MSQ_FUNZIONI insert inside the transaction before the raw command runs.
        _ctx.SaveChanges();                                  // first INSERT (MSQ_FUNZIONI)
        // Registers the common custom-data sections of the funzione module (KORD_APP 6) for the new funzione, on the same transaction.
        {
            using var cmd = conn.CreateCommand();
            // Without this, the command is not part of the open transaction.
            cmd.Transaction = dbTx;
            // Adds one row per common section of module 6. With no such sections, nothing is
            // inserted.
            cmd.CommandText =
                "INSERT INTO CDATA_MODULE_TYPE (ID_CDATA_SEC, ID_TIPO) " +
                "SELECT ID_CDATA_SEC, @newId FROM CDATA_SECTIONS " +
                "WHERE KORD_APP = @kord AND IS_COMMON = 'Y'";

            var pNew  = cmd.CreateParameter(); pNew.ParameterName  = "@newId"; pNew.Value  = newId; cmd.Parameters.Add(pNew);
            var pKord = cmd.CreateParameter(); pKord.ParameterName = "@kord";  pKord.Value = 6; cmd.Parameters.Add(pKord);
            cmd.ExecuteNonQuery();
        }
        tx.Commit();

        return newId;
    }

    /// <summary>Updates the 8 editable columns with WHERE=snapshot optimistic concurrency, then propagates COLORE to MSQ_ORG_FUNZIONI
    /// within the same transaction. Returns the number of funzione rows updated.</summary>
    public int Update(int id, FunzioneForm f, IDictionary<string, object?> prior)
    {
        // WHERE each column IS NULL or = @pN depending on the prior value type.
        var sb = new StringBuilder("UPDATE MSQ_FUNZIONI SET ");

        // Parameter names must match the p.Add names below.
        sb.Append(string.Join(", ", UpdateCols.Select(c => $"{c.Col} = @{c.Param}")));
        sb.Append(" WHERE ID_FUNZIONE = @id");

        var p = new DynamicParameters();
        p.Add("id",               id);
        p.Add("cod",              f.Cod);
        p.Add("descr",            f.Descr);
        p.Add("attiva",           f.Attiva ? "Y" : "N");
        p.Add("colore",           f.Colore);
        p.Add("forma",            f.Forma);
        p.Add("team",             f.Team);
        p.Add("visualizzaMembri", f.VisualizzaMembri ? "Y" : "N");
        p.Add("note",             f.Note);

        int seq = 0;
        foreach (var col in Editable)
        {
            // The p-prefixed names keep prior-value parameters apart from the SET parameters.
            var pn = $"p{seq++}";

            // WHERE matches the DB cell: NULL->IS NULL, string->Latin1_General_BIN2 (byte-for-byte), otherwise typed value.
            prior.TryGetValue(col, out var v);

            // A key missing from prior leaves v null, so that column must be NULL. Strings are
            // compared with a binary collation, so a change only in case or accent still counts as
            // a conflict.
            if (v is null) { sb.Append($" AND ({col} IS NULL)"); }
            else if (v is string) { sb.Append($" AND ({col} = @{pn} COLLATE Latin1_General_BIN2)"); p.Add(pn, v); }
            else { sb.Append($" AND ({col} = @{pn})"); p.Add(pn, v); }
        }

        using var conn = _db.Create();
        // BeginTransaction needs an open connection.
        conn.Open();
        using var tx = conn.BeginTransaction();

        // 0 means the ID does not exist or some editable column changed since the snapshot.
        int n = conn.Execute(sb.ToString(), p, tx);

        // Propagates the new COLORE to the organizational functions (MSQ_ORG_FUNZIONI) in the same transaction, only if the funzione was updated.
        if (n > 0)
        {
            // Rows that already match are skipped. A NULL on only one side counts as a difference,
            // so rows move to or from a NULL colour too.
            conn.Execute(
                "UPDATE MSQ_ORG_FUNZIONI SET COLORE = @colore WHERE ID_FUNZIONE = @id AND (COLORE <> @colore " +
                "OR (COLORE IS NULL AND @colore IS NOT NULL) OR (COLORE IS NOT NULL AND @colore IS NULL))",
                new { id, colore = f.Colore }, tx);
        }

        // When n is 0, the commit writes nothing.
        tx.Commit();
        return n;
    }

    /// <summary>Cascade delete in a transaction, children first and MSQ_FUNZIONI last: MSQ_PERS_FUNZIONI, MSQ_ATTRIBUTI_FUNZIONI,
    /// CDATA_MODULE_TYPE, DOC_FILES/DOC_ALTRI_FILE, FUN_DOCUMENTI and the shared record data. Returns the affected rows of MSQ_FUNZIONI (0=not found).</summary>
    public int DeleteCascade(int id)
    {
        // Locks the funzione row first, before the block check, so no dependent is created concurrently.
        using var conn = _db.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();
        // A missing row returns 0 with no commit, so disposal rolls back.
        if (!RecordDelete.LockTestata(conn, tx, "MSQ_FUNZIONI", "ID_FUNZIONE", id)) { return 0; }

        string? gate = BlockReason(conn, tx, id);            // block check inside the transaction
        // Throwing here skips Commit, so the lock is released by the rollback.
        if (gate is not null) throw ApiException.Validation("id", gate);

        // Dependent rows are removed before MSQ_FUNZIONI, which is deleted last.
        conn.Execute("DELETE FROM MSQ_PERS_FUNZIONI WHERE ID_FUNZIONE = @id", new { id }, tx);
        conn.Execute("DELETE FROM MSQ_ATTRIBUTI_FUNZIONI WHERE ID_FUNZIONE = @id", new { id }, tx);

        // Common custom-data sections of the funzione module, then the attached documents.
        conn.Execute("DELETE FROM CDATA_MODULE_TYPE WHERE ID_TIPO = @id AND ID_CDATA_SEC IN " +
            "(SELECT ID_CDATA_SEC FROM CDATA_SECTIONS WHERE KORD_APP = @kord AND IS_COMMON = 'Y')", new { id, kord = 6 }, tx);
        // DOC_FILES must go before DOC_ALTRI_FILE, because the subquery reads DOC_ALTRI_FILE. In
        // the reverse order it would match nothing, and the DOC_FILES rows would remain.
        conn.Execute(
            "DELETE FROM DOC_FILES WHERE ID_DOC_FILE IN " +
            "(SELECT ID_DOC_FILE FROM DOC_ALTRI_FILE WHERE ID_ORIGINE = @kord AND ID_FUNZIONE = @id)", new { id, kord = 6 }, tx);
        conn.Execute("DELETE FROM DOC_ALTRI_FILE WHERE ID_ORIGINE = @kord AND ID_FUNZIONE = @id", new { id, kord = 6 }, tx);
        conn.Execute("DELETE FROM FUN_DOCUMENTI WHERE ID_FUNZIONE = @id", new { id }, tx);
        // 6 is the funzione module code, the same value used in the create and in the link checks.
        RecordDelete.DeleteExternalDocs(conn, tx, 6, id);
        RecordDelete.DeleteSpreadsheets(conn, tx, 6, id);
        RecordDelete.DeletePromemoria(conn, tx, 6, id);
        RecordDelete.DeleteCdata(conn, tx, 6, id);
        RecordDelete.DeleteOwnReferences(conn, tx, 6, id);

        // The row is still locked by this transaction, so 0 is not expected here.
        int rows = conn.Execute("DELETE FROM MSQ_FUNZIONI WHERE ID_FUNZIONE = @id", new { id }, tx);
        tx.Commit();
        return rows;
    }

    /// <summary>Editable snapshot built from a raw DB row.</summary>
    public static Dictionary<string, object?> EditableSnapshotOf(IDictionary<string, object?> row) =>
        new(Editable.Length, StringComparer.Ordinal)
        {
            ["COD_FUNZIONE"]      = row.TryGetValue("COD_FUNZIONE",      out var v1) ? v1 : null,
            ["DESCR_FUNZIONE"]    = row.TryGetValue("DESCR_FUNZIONE",    out var v2) ? v2 : null,
            ["ATTIVA"]            = row.TryGetValue("ATTIVA",            out var v3) ? v3 : null,
            ["COLORE"]            = row.TryGetValue("COLORE",            out var v4) ? v4 : null,
            ["FORMA"]             = row.TryGetValue("FORMA",             out var v5) ? v5 : null,
            ["TEAM"]              = row.TryGetValue("TEAM",              out var v6) ? v6 : null,
            ["VISUALIZZA_MEMBRI"] = row.TryGetValue("VISUALIZZA_MEMBRI", out var v7) ? v7 : null,
            ["NOTE"]              = row.TryGetValue("NOTE",              out var v8) ? v8 : null,
        };
}
