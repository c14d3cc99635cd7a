using System.Data;
using System.Text;
using Dapper;
using Syrilio.Common;
using Syrilio.Config;

namespace Syrilio.Progetti;

/// <summary>
/// "Riesami" editor write side: raw review findings of a progetto phase plus the
/// editor's lookups — active esiti and the checklist domande of the project's forms.
/// </summary>
public class RiesamiWriteRepository
{
    private readonly IDbConnectionFactory _db;
    public RiesamiWriteRepository(IDbConnectionFactory db) => _db = db;

    public virtual RiesamiEditorView Load(int idProgetto, int idFase)
    {
        using var conn = _db.Create();
        conn.Open();

        // Rows come back in NRO_RIGA order, which is the order the grid displays them in.
        var riesami = conn.Query(@"
            SELECT ID_RIGA_RIESAME, NRO_RIGA, RIFERIMENTI, DESCR_DOMANDA, ID_TIPO_ESITO, NOTE
            FROM PRG_RIESAMI
            WHERE ID_PROGETTO = @idProgetto AND ID_FASE = @idFase
            ORDER BY NRO_RIGA", new { idProgetto, idFase })
            .Select(r => ((IDictionary<string, object?>)r).AsDict())
            .Select(r => new RiesameRow(
                Cols.IntOr(r, "ID_RIGA_RIESAME"),
                Cols.IntOr(r, "NRO_RIGA"),
                Cols.Str(r, "RIFERIMENTI"),
                Cols.Str(r, "DESCR_DOMANDA"),
                Cols.Integer(r, "ID_TIPO_ESITO"),
                Cols.Str(r, "NOTE")) { Version = RiesamiWriteRepository.TokenOf(r) })
            .ToList();

        var esiti = conn.Query(@"
            SELECT ID_TIPO_ESITO, DESCR_TIPO_ESITO
            FROM PRG_TIPI_ESITO
            WHERE ATTIVO = 'Y'
            ORDER BY SEQUENZA, DESCR_TIPO_ESITO")
            .Select(r => ((IDictionary<string, object?>)r).AsDict())
            .Select(r => new TipoEsitoLookup(Cols.IntOr(r, "ID_TIPO_ESITO"), Cols.Str(r, "DESCR_TIPO_ESITO")))
            .ToList();

        // Template domande: VIS_CKLIST joined to project form types (TIPOLOGIA = 'P').
        var domande = conn.Query(@"
            SELECT VC.ID_TIPO_CKLIST, VTC.DESCR_TIPO_CKLIST, VC.RIF_NORMA, VC.DESCR_DOMANDA, VC.SEQUENZA
            FROM VIS_CKLIST VC
              INNER JOIN VIS_TIPI_CKLIST VTC ON VTC.ID_TIPO_CKLIST = VC.ID_TIPO_CKLIST
            WHERE VTC.TIPOLOGIA = 'P'
            ORDER BY VTC.DESCR_TIPO_CKLIST, VC.SEQUENZA")
            .Select(r => ((IDictionary<string, object?>)r).AsDict())
            .Select(r => new ChecklistTemplateGroup(
                Cols.IntOr(r, "ID_TIPO_CKLIST"),
                Cols.Str(r, "DESCR_TIPO_CKLIST"),
                Cols.Str(r, "RIF_NORMA"),
                Cols.Str(r, "DESCR_DOMANDA"),
                Cols.IntOr(r, "SEQUENZA")))
            .ToList();

        return new RiesamiEditorView(riesami, esiti, domande);
    }

    /// Columns covered by the optimistic-concurrency token of one row: the values are the
    /// very ones the grid rendered (ID_RIGA_RIESAME and NRO_RIGA are not included).
    private static readonly string[] Editable =
        { "RIFERIMENTI", "DESCR_DOMANDA", "ID_TIPO_ESITO", "NOTE" };

    /// <summary>
    /// These are the columns of the set-level version. Unlike the per-row token, they include the
    /// id and the row number, so adding, deleting or renumbering rows changes the version.
    /// </summary>
    public static readonly string[] VersionColumns =
        { "ID_RIGA_RIESAME", "NRO_RIGA", "RIFERIMENTI", "DESCR_DOMANDA", "ID_TIPO_ESITO", "NOTE" };

    /// <summary>
    /// This token is computed from the same dictionary the grid row is built from, so it matches
    /// the values UpdateRiesame later compares.
    /// </summary>
    public static string TokenOf(IDictionary<string, object?> row) =>
        RowVersionToken.Of(row, RiesamiWriteRepository.Editable);

    /// Renumber pass: sets the row's own NRO_RIGA, leaving rows that already carry it untouched.
    public virtual void UpdateRiesameNro(IDbConnection conn, IDbTransaction tx, int idRigaRiesame, int nroRiga)
    {
        // Rows already carrying the target number are skipped, so an unchanged row is not written
        // again. A NULL NRO_RIGA compares as -1 and is therefore always renumbered, unless the
        // target itself is -1.
        conn.Execute("UPDATE PRG_RIESAMI SET NRO_RIGA = @nroRiga WHERE ID_RIGA_RIESAME = @idRigaRiesame"
            + " AND ISNULL(NRO_RIGA, -1) <> @nroRiga", new { idRigaRiesame, nroRiga }, tx);
    }

    /// Renumbers the phase's riesami through the shared alignment routine (see
    /// <see cref="PositionRenumber"/>).
    public virtual void RenumberRiesami(IDbConnection conn, IDbTransaction tx, int idProgetto, int idFase) =>
        PositionRenumber.Run(conn, tx, "PRG_RIESAMI", "NRO_RIGA", "ID_RIGA_RIESAME",
            "ID_PROGETTO = @idProgetto AND ID_FASE = @idFase", new { idProgetto, idFase });

    /// <summary>
    /// Every row is reduced to exactly VersionColumns, and absent columns become null, so extra
    /// columns in a row do not alter the version.
    /// </summary>
    public static string VersionOf(IEnumerable<IDictionary<string, object?>> rows) =>
        DataVersion.Of(rows.Select(r => VersionColumns.ToDictionary(c => c, c => r.TryGetValue(c, out var v) ? v : null)));

    /// <summary>Version of the current set of PRG_RIESAMI rows of a phase, for the editor —
    /// the client copies it and the next save echoes it back.</summary>
    public virtual string Version(int idProgetto, int idFase)
    {
        using var conn = _db.Create();
        // Dapper opens the closed connection for the query and closes it again afterwards.
        return VersionOf(conn.Query(
            "SELECT " + string.Join(", ", RiesamiWriteRepository.VersionColumns)
            + " FROM PRG_RIESAMI WHERE ID_PROGETTO = @idProgetto AND ID_FASE = @idFase",
            new { idProgetto, idFase }).Select(r => ((IDictionary<string, object?>)r).AsDict()));
    }

    /// <summary>
    /// The connection is returned already open, and the caller owns and must dispose it.
    /// </summary>
    public virtual IDbConnection OpenConnection()
    {
        var conn = _db.Create();
        conn.Open();
        return conn;
    }

    public virtual int NextId(IDbConnection conn, IDbTransaction? tx, string sequence) =>
        Sequences.NextId(conn, tx, sequence);

    /// Phase of the project being reviewed, locked within the transaction.
    public virtual RiesameFaseRow? LoadFase(IDbConnection conn, IDbTransaction tx, int idFase)
    {
        // UPDLOCK keeps the phase row locked until the transaction ends. A second save of the same
        // phase that takes the same lock waits here instead of interleaving.
        var r = conn.Query(@"
            SELECT ID_PROGETTO, COD_FASE FROM PRG_FASI WITH (UPDLOCK)
            WHERE ID_FASE = @idFase", new { idFase }, transaction: tx).ToList();
        // An unknown phase yields null. A NULL COD_FASE becomes an empty string.
        if (r.Count == 0) return null;
        var row = ((IDictionary<string, object?>)r[0]).AsDict();
        return new RiesameFaseRow(Cols.IntOr(row, "ID_PROGETTO"), Cols.Str(row, "COD_FASE") ?? "");
    }

    /// The existing review grid of the phase, locked within the transaction (the
    /// optimistic-concurrency check inspects the rows' values).
    public virtual List<IDictionary<string, object?>> LoadRiesamiForUpdate(
        IDbConnection conn, IDbTransaction tx, int idProgetto, int idFase) =>
        conn.Query(@"
            SELECT ID_RIGA_RIESAME, NRO_RIGA, RIFERIMENTI, DESCR_DOMANDA, ID_TIPO_ESITO, NOTE
            FROM PRG_RIESAMI WITH (UPDLOCK)
            WHERE ID_PROGETTO = @idProgetto AND ID_FASE = @idFase",
            new { idProgetto, idFase }, transaction: tx)
            .Select(r => (IDictionary<string, object?>)((IDictionary<string, object?>)r).AsDict()).ToList();

    public virtual void DeleteRiesame(IDbConnection conn, IDbTransaction tx, int idRigaRiesame) =>
        conn.Execute("DELETE FROM PRG_RIESAMI WHERE ID_RIGA_RIESAME = @idRigaRiesame", new { idRigaRiesame }, tx);

    /// Writes every editable column again, guarded by an optimistic-concurrency predicate
    /// over the row's values at save time. 0 rows affected means the row was changed or
    /// deleted since it was displayed.
    public virtual int UpdateRiesame(
        IDbConnection conn, IDbTransaction tx, int idRigaRiesame, int nroRiga,
        RiesameValues values, IDictionary<string, object?> prior)
    {
        // NRO_RIGA is overwritten but is not part of the predicate, so a renumbering by another
        // save does not make this update fail.
        var sql = new StringBuilder(@"
            UPDATE PRG_RIESAMI
            SET NRO_RIGA = @nroRiga, RIFERIMENTI = @riferimenti, DESCR_DOMANDA = @descrDomanda,
                ID_TIPO_ESITO = @idTipoEsito, NOTE = @note
            WHERE ID_RIGA_RIESAME = @idRigaRiesame");
        var p = new DynamicParameters();
        p.Add("idRigaRiesame", idRigaRiesame);
        p.Add("nroRiga", nroRiga);
        p.Add("riferimenti", values.Riferimenti);
        p.Add("descrDomanda", values.DescrDomanda);
        p.Add("idTipoEsito", values.IdTipoEsito);
        p.Add("note", values.Note);

        // Builds one predicate per column in Editable, each comparing against the value the grid
        // rendered. A column missing from prior is treated like a NULL value.
        int g = 0;
        foreach (var col in RiesamiWriteRepository.Editable)
        {
            // The names p0..p3 cannot collide with the named parameters added above.
            var pn = $"p{g++}";
            var had = prior.TryGetValue(col, out var pv);
            var pval = had ? pv : null;
            // Prior NULL needs IS NULL, because "col = NULL" never matches and would turn every
            // such row into a false conflict.
            if (pval is null) sql.Append($" AND ({col} IS NULL)");
            else if (pval is string)
            {
                // The binary collation makes a change in case or accent alone count as a conflict,
                // even when the column's own collation would treat the two strings as equal.
                sql.Append($" AND ({col} = @{pn} COLLATE Latin1_General_BIN2)");
                p.Add(pn, pval);
            }
            else { sql.Append($" AND ({col} = @{pn})"); p.Add(pn, pval); }
        }
        return conn.Execute(sql.ToString(), p, tx);
    }

    public virtual void InsertRiesame(
        IDbConnection conn, IDbTransaction tx, int idRigaRiesame, int idProgetto, int idFase, int nroRiga, RiesameValues values) =>
        conn.Execute(@"
            INSERT INTO PRG_RIESAMI
              (ID_RIGA_RIESAME, ID_PROGETTO, ID_FASE, NRO_RIGA, RIFERIMENTI, DESCR_DOMANDA, ID_TIPO_ESITO, NOTE)
            VALUES (@idRigaRiesame, @idProgetto, @idFase, @nroRiga, @riferimenti, @descrDomanda, @idTipoEsito, @note)",
            new { idRigaRiesame, idProgetto, idFase, nroRiga, values.Riferimenti, values.DescrDomanda, values.IdTipoEsito, values.Note }, tx);

    /// Sets the phase's review status letter.
    public virtual void UpdateFaseRiesame(IDbConnection conn, IDbTransaction tx, int idFase, char status) =>
        conn.Execute("UPDATE PRG_FASI SET RIESAME = @status WHERE ID_FASE = @idFase",
            new { idFase, status = status.ToString() }, tx);
}

/// <summary>One full replacement of the review grid of a project phase.</summary>
public sealed record RiesamiSaveInput(List<RiesameInputRow> Rows, List<KnownRow>? Known = null);

/// One row of the submitted review grid.
public sealed record RiesameInputRow(
    int? IdRigaRiesame,
    string? Riferimenti,
    string? DescrDomanda,
    int? IdTipoEsito,
    string? Note);
