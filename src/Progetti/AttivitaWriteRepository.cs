using System.Data;
using System.Text;
using Dapper;
using Syrilio.Common;
using Syrilio.Config;

namespace Syrilio.Progetti;

/// <summary>Raw-SQL store behind the ASP.NET <c>ProgettoAttivitaDtl.asp</c> save / replace /
/// delete and the two <c>unaryDupcrea.asp</c> (single / all) duplicate flows. Reads off
/// <c>PRG_ATTIVITA</c> and its joins run through plain Dapper so the donor's column shapes
/// stay 1:1 with the page. The update WHERE also re-checks every prior value so a
/// concurrent change surfaces as zero affected rows.
/// Donor: AttivitaSave.asp / AttivitaReplace.asp / Delete.asp / unaryDupcrea.asp.</summary>
public class AttivitaWriteRepository
{
    private readonly IDbConnectionFactory _db;
    public AttivitaWriteRepository(IDbConnectionFactory db) => _db = db;

    /// <summary>Editable column set on PRG_ATTIVITA, in display order. Used by both
    /// the prior-state SELECT and the WHERE-all-prior-equal UPDATE so the two stay in
    /// sync.</summary>
    public static readonly string[] Editable =
    {
        "ID_TIPO_ATTIVITA", "DESCR_ATTIVITA", "DATA_ATTIVITA", "ORE", "COSTO_ORARIO",
        "ID_DIPENDENTE", "ID_FASE", "ORA_INIZIO", "ORA_FINE", "PROGRAMMATA", "BLOCCO_ORE",
    };

    private const string SeqName = "PRGN_ID_ATTIVITA";

    public virtual IDbConnection OpenConnection()
    {
        var conn = _db.Create();
        conn.Open();
        return conn;
    }

    /// <summary>Next value of the activity counter, taken inside the request transaction
    /// (see <see cref="Syrilio.Common.Sequences"/>).</summary>
    public virtual int NextId(IDbConnection conn, IDbTransaction tx)
        => Sequences.NextId(conn, tx, SeqName);

    /// <summary>True when PRG_FASI row ID_FASE exists AND belongs to the given project.</summary>
    public virtual bool FaseBelongsToProject(IDbConnection conn, IDbTransaction tx,
        int idProgetto, int idFase)
        => conn.ExecuteScalar<int>(
               "SELECT COUNT(*) FROM PRG_FASI WITH (UPDLOCK) WHERE ID_PROGETTO = @idProgetto AND ID_FASE = @idFase",
               new { idProgetto, idFase }, tx) > 0;

    public virtual void Insert(IDbConnection conn, IDbTransaction tx,
        int id, int idProgetto, ProgettoAttivitaForm f, int idUtente)
    {
        // Insert and last-modified stamps are both the inserting user and server time, so a fresh
        // row looks already "last modified" at creation.
        const string sql = @"
            INSERT INTO PRG_ATTIVITA
              (ID_ATTIVITA, ID_PROGETTO, ID_TIPO_ATTIVITA, DESCR_ATTIVITA, DATA_ATTIVITA, ORE, COSTO_ORARIO,
               ID_DIPENDENTE, ID_FASE, ORA_INIZIO, ORA_FINE, PROGRAMMATA, BLOCCO_ORE,
               ID_UTENTE_INS, DATA_INS, ID_UTENTE_ULT_MOD, DATA_ULTIMA_MOD)
            VALUES
              (@id, @idProgetto, @idTipo, @descr, @data, @ore, @costo,
               @idDip, @idFase, @oraInizio, @oraFine, @programmata, @bloccoOre,
               @idUtente, GETDATE(), @idUtente, GETDATE())";
        conn.Execute(sql, Args(f, idUtente, new { id, idProgetto }), tx);
    }

    /// <summary>Lock the row and pull back the all-editable prior state as a dictionary
    /// for the WHERE-clause diff in <see cref="UpdateRow"/>.</summary>
    public virtual IDictionary<string, object?>? LoadEditable(IDbConnection conn, IDbTransaction tx, int idAttivita)
    {
        const string sqlBase = "SELECT ID_PROGETTO, ";
        // ID_PROGETTO is read alongside the editable columns but is not part of Editable, so it
        // never enters the concurrency predicate.
        var rows = conn.Query($"{sqlBase}{string.Join(", ", Editable)} " +
                              "FROM PRG_ATTIVITA WITH (UPDLOCK) WHERE ID_ATTIVITA = @id", new { id = idAttivita }, tx).ToList();
        // Null means no row with that id; callers get a detached dictionary copy rather than the
        // Dapper row.
        return rows.Count == 0 ? null : ((IDictionary<string, object?>)rows[0]).AsDict();
    }

    /// <summary>Same SET as <see cref="UpdateRow"/> plus <c>ID_PROGETTO</c> set to the target
    /// project; the WHERE is the same ID + prior-equality predicate.
    /// Donor: AttivitaReplace.asp.</summary>
    public virtual int UpdateRowMoveProject(IDbConnection conn, IDbTransaction tx,
        int idAttivita, int targetIdProgetto, int idUtente,
        ProgettoAttivitaForm f, IDictionary<string, object?> prior)
    {
        // Moving to another project still requires every editable prior value to match, so a
        // concurrent edit makes the move affect zero rows.
        var sql = new StringBuilder(@"
            UPDATE PRG_ATTIVITA SET
              ID_PROGETTO = @targetProg,
              ID_TIPO_ATTIVITA = @idTipo, DESCR_ATTIVITA = @descr, DATA_ATTIVITA = @data, ORE = @ore,
              COSTO_ORARIO = @costo, ID_DIPENDENTE = @idDip, ID_FASE = @idFase, ORA_INIZIO = @oraInizio,
              ORA_FINE = @oraFine, PROGRAMMATA = @programmata, BLOCCO_ORE = @bloccoOre,
              ID_UTENTE_ULT_MOD = @idUtente, DATA_ULTIMA_MOD = GETDATE()
            WHERE ID_ATTIVITA = @id");
        // Both update paths bind the same named parameters through Args; the prior-value
        // parameters p0..p10 are added after, so their names must not collide with these.
        var args = Args(f, idUtente, new { id = idAttivita, targetProg = targetIdProgetto });
        AppendPriorPredicate(sql, args, prior);
        return conn.Execute(sql.ToString(), args, tx);
    }

    /// <summary>UPDATE PRG_ATTIVITA SET …WHERE ID and every editable column matches its
    /// prior value. <see cref="AppendPriorPredicate"/> emits an explicit <c>IS NULL</c>
    /// branch when the prior cell is NULL — <c>= NULL</c> is UNKNOWN under three-valued
    /// logic and would match zero rows — and compares string priors under a binary
    /// collation. Unmodified concurrently → 1 row; modified → 0.</summary>
    public virtual int UpdateRow(IDbConnection conn, IDbTransaction tx,
        int idAttivita, int idUtente, ProgettoAttivitaForm f, IDictionary<string, object?> prior)
    {
        var sql = new StringBuilder(@"
            UPDATE PRG_ATTIVITA SET
              ID_TIPO_ATTIVITA = @idTipo, DESCR_ATTIVITA = @descr, DATA_ATTIVITA = @data, ORE = @ore,
              COSTO_ORARIO = @costo, ID_DIPENDENTE = @idDip, ID_FASE = @idFase, ORA_INIZIO = @oraInizio,
              ORA_FINE = @oraFine, PROGRAMMATA = @programmata, BLOCCO_ORE = @bloccoOre,
              ID_UTENTE_ULT_MOD = @idUtente, DATA_ULTIMA_MOD = GETDATE()
            WHERE ID_ATTIVITA = @id");
        var args = Args(f, idUtente, new { id = idAttivita });
        AppendPriorPredicate(sql, args, prior);
        return conn.Execute(sql.ToString(), args, tx);
    }

    private static void AppendPriorPredicate(StringBuilder sql, DynamicParameters args, IDictionary<string, object?> prior)
    {
        var i = 0;
        foreach (var col in Editable)
        {
            var key = $"p{i++}";
            // A column absent from the prior dictionary is treated like NULL, so that row only
            // matches if the stored cell is NULL.
            var val = prior.TryGetValue(col, out var v) ? v : null;
            // A NULL prior becomes IS NULL with no parameter, since "= NULL" never matches; the
            // parameter index still advances, so p-numbers stay aligned with Editable positions
            // and a skipped column leaves a gap (e.g. p0, p2).
            if (val is null) sql.Append($" AND ({col} IS NULL)");
            else if (val is string) { sql.Append($" AND ({col} = @{key} COLLATE Latin1_General_BIN2)"); args.Add(key, val); }
            else { sql.Append($" AND ({col} = @{key})"); args.Add(key, val); }
        }
    }

    public static ProgettoAttivitaForm FromEditableRow(IDictionary<string, object?> r)
    {
        return new ProgettoAttivitaForm(
            Cols.Integer(r, "ID_TIPO_ATTIVITA"),
            Cols.Str(r, "DESCR_ATTIVITA"),
            Cols.Dt(r, "DATA_ATTIVITA"),
            Cols.Dec(r, "ORE"),
            Cols.Dec(r, "COSTO_ORARIO"),
            Cols.Integer(r, "ID_DIPENDENTE"),
            Cols.Integer(r, "ID_FASE"),
            Cols.Dbl(r, "ORA_INIZIO"),
            Cols.Dbl(r, "ORA_FINE"),
            Cols.IsY(r, "PROGRAMMATA"),
            Cols.IsY(r, "BLOCCO_ORE"));
    }

    private const string SqlDuplicateSources = @"
        SELECT PA.ID_ATTIVITA, PA.ID_PROGETTO, PA.ID_TIPO_ATTIVITA, PA.DESCR_ATTIVITA, PA.DATA_ATTIVITA,
          PA.ORE, PA.COSTO_ORARIO, PA.ID_DIPENDENTE, PA.ID_FASE, PA.ORA_INIZIO, PA.ORA_FINE,
          PA.PROGRAMMATA, PA.BLOCCO_ORE,
          PP.DATA_FINE AS DATA_FINE_PROGETTO,
          PF.DATA_INIZIO AS DATA_INIZIO_FASE, PF.DATA_FINE AS DATA_FINE_FASE,
          VUD.DESCR_DIPENDENTE
        FROM PRG_ATTIVITA PA
          INNER JOIN PRG_PROGETTI PP ON PP.ID_PROGETTO = PA.ID_PROGETTO
          LEFT OUTER JOIN PRG_FASI PF ON PF.ID_FASE = PA.ID_FASE
          LEFT OUTER JOIN V_UTENTI_DIPENDENTI VUD ON VUD.ID_DIPENDENTE = PA.ID_DIPENDENTE
        WHERE PA.ID_ATTIVITA IN @ids";

    /// <summary>Read back every duplicate-source column from PRG_ATTIVITA, joined with
    /// the project's end date, the (optional) fase's date window, and the dipendente's
    /// displayed name.</summary>
    public virtual List<DuplicateSourceRow> LoadDuplicateSources(IDbConnection conn, IDbTransaction tx,
        IEnumerable<int> ids)
    {
        const string sql = SqlDuplicateSources;
        // Dapper expands "IN @ids" into one parameter per id; an empty list matches no rows. Ids
        // with no row are simply missing from the result.
        var raw = conn.Query(sql, new { ids }, tx).ToList();
        var rows = new List<DuplicateSourceRow>(raw.Count);
        foreach (var o in raw)
        {
            var d = ((IDictionary<string, object?>)o).AsDict();
            var projEnd = Cols.Dt(d, "DATA_FINE_PROGETTO");
            var faseEnd = Cols.Dt(d, "DATA_FINE_FASE");
            var actD = Cols.Dt(d, "DATA_ATTIVITA");
            // Set whenever the project has any end date, or when the phase ends on a day before
            // the activity date. Example: phase ending on the 10th with the activity on the 12th
            // gives true even without a project end date.
            var recoveryEnd = (projEnd.HasValue)
                              || (faseEnd.HasValue && actD.HasValue && faseEnd.Value.Date < actD.Value.Date);
            rows.Add(new DuplicateSourceRow(
                Cols.IntOr(d, "ID_ATTIVITA", 0), Cols.IntOr(d, "ID_PROGETTO", 0),
                FromEditableRow(d), Cols.Str(d, "DESCR_ATTIVITA"), Cols.IntOr(d, "ID_DIPENDENTE", 0), Cols.Dec(d, "ORE"),
                Cols.Dt(d, "DATA_INIZIO_FASE"), faseEnd, recoveryEnd, Cols.Str(d, "DESCR_DIPENDENTE")));
        }
        return rows;
    }

    public virtual int DeleteRow(IDbConnection conn, IDbTransaction tx, int idProgetto, int idAttivita)
        => conn.Execute("DELETE FROM PRG_ATTIVITA WHERE ID_PROGETTO = @idProgetto AND ID_ATTIVITA = @idAttivita",
                        new { idProgetto, idAttivita }, tx);

    /// <summary>Read the two cap parameters used at activity save: the per-activity cap and the daily per-dipendente cap.</summary>
    public virtual (int? OreMaxAttivita, int? MaxOreDipPerGiorno) LoadParams(IDbConnection conn, IDbTransaction tx)
    {
        // TOP 1 without ORDER BY: with several parameter rows, which one is read is not defined.
        // No row yields both caps as null.
        var row = conn.Query("SELECT TOP 1 ATTIVITA_MAX_ORE, MAX_ACT_HRS_EMPL_PER_DAY FROM PRG_PARAMETRI",
                             transaction: tx).FirstOrDefault();
        if (row is null) return (null, null);
        var d = ((IDictionary<string, object?>)row).AsDict();
        return (Cols.Integer(d, "ATTIVITA_MAX_ORE"), Cols.Integer(d, "MAX_ACT_HRS_EMPL_PER_DAY"));
    }

    /// <summary>Dipendente STATO + display label, read off V_UTENTI_DIPENDENTI.</summary>
    public virtual (string? Stato, string? Descr) DipendenteStato(IDbConnection conn, IDbTransaction tx, int idDip)
    {
        // No matching employee yields (null, null), the same shape as an employee whose columns
        // are NULL.
        var row = conn.Query("SELECT TOP 1 STATO, DESCR_DIPENDENTE FROM V_UTENTI_DIPENDENTI WHERE ID_DIPENDENTE = @idDip",
                             new { idDip }, tx).FirstOrDefault();
        if (row is null) return (null, null);
        var d = ((IDictionary<string, object?>)row).AsDict();
        return (Cols.Str(d, "STATO"), Cols.Str(d, "DESCR_DIPENDENTE"));
    }

    /// <summary>SUM(ORE) for the (dipendente, date) pair, EXCLUDING the given activity. For updates pass its id; for inserts pass 0.</summary>
    public virtual decimal SumOreForDipOnDate(IDbConnection conn, IDbTransaction tx,
        int idDip, DateTime data, int excludeId)
        => conn.ExecuteScalar<decimal>(@"
            SELECT ISNULL(SUM(ORE), 0) FROM PRG_ATTIVITA
            WHERE ID_DIPENDENTE = @idDip AND DATA_ATTIVITA = @data AND ID_ATTIVITA <> @excludeId",
            new { idDip, data, excludeId }, tx);

    /// <summary>SUM(ORE) for the (dipendente, date) pair, EXCLUDING the given ids in this project.
    /// Multi-row counterpart of <see cref="SumOreForDipOnDate"/> for the duplicate flow.</summary>
    public virtual decimal SumOreForDipOnDateExcluding(IDbConnection conn, IDbTransaction tx,
        int idProgetto, int idDip, DateTime data, IReadOnlyCollection<int> excludeIds)
    {
        // With no ids to exclude, 0 is passed as the single excluded id, which excludes nothing if
        // no activity has id 0; it also avoids expanding an empty IN list.
        if (excludeIds.Count == 0) return SumOreForDipOnDate(conn, tx, idDip, data, 0);
        return conn.ExecuteScalar<decimal>(@"
            SELECT ISNULL(SUM(ORE), 0) FROM PRG_ATTIVITA
            WHERE ID_DIPENDENTE = @idDip AND DATA_ATTIVITA = @data
              AND NOT (ID_PROGETTO = @idProgetto AND ID_ATTIVITA IN @ids)",
            new { idDip, data, idProgetto, ids = excludeIds.ToArray() }, tx);
    }

    private static DynamicParameters Args(ProgettoAttivitaForm f, int idUtente, object extra)
    {
        // The extra object's properties become parameters first; Add with a name already present
        // replaces it.
        var p = new DynamicParameters(extra);
        p.Add("idTipo", f.IdTipoAttivita);
        p.Add("descr", f.DescrAttivita);
        p.Add("data", f.Data);
        p.Add("ore", f.Ore);
        p.Add("costo", f.CostoOrario);
        p.Add("idDip", f.IdDipendente);
        p.Add("idFase", f.IdFase);
        p.Add("oraInizio", f.OraInizio);
        p.Add("oraFine", f.OraFine);
        // Booleans are stored as "Y"/"N" strings, matching what FromEditableRow reads back through
        // IsY.
        p.Add("programmata", f.Programmata ? "Y" : "N");
        p.Add("bloccoOre", f.BloccoOre ? "Y" : "N");
        p.Add("idUtente", idUtente);
        return p;
    }
}
