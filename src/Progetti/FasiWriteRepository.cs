/*
 * Reads and writes project phase rows in PRG_FASI with Dapper, inside a connection and transaction
 * that the caller passes in; OpenConnection returns an already opened connection for that purpose.
 * LoadEditable returns a phase's editable columns as a dictionary. UpdateFase takes such a
 * dictionary as the prior snapshot and matches the row only if every editable column still holds
 * its prior value, which gives optimistic concurrency. AutoRecalcRows gathers hour totals for
 * unfinished phases with automatic progress, and UpdatePercAvanzamento writes a recalculated
 * percentage back.
 */
using System.Data;
using System.Globalization;
using System.Text;
using Dapper;
using Syrilio.Common;
using Syrilio.Config;

namespace Syrilio.Progetti;

/// <summary>
/// One unfinished, automatic-progress phase; each hour figure is 0 when the database has no value.
/// </summary>
public sealed record FaseAutoRecalcRow(int IdFase, int Perc, decimal OreLavoroPrev, decimal OreInterf, decimal OreConsuntivate);

public class FasiWriteRepository
{
    private readonly IDbConnectionFactory _db;

    public FasiWriteRepository(IDbConnectionFactory db) => _db = db;

    public virtual IDbConnection OpenConnection()
    {
        var conn = _db.Create();
        conn.Open();
        return conn;
    }

    /// <summary>
    /// The order here sets the column order in both the SELECT lists and the UPDATE. Every entry
    /// needs a key in SetParams, or UpdateFase throws KeyNotFoundException.
    /// </summary>
    public static readonly string[] Editable =
    {
        "ID_TIPO_FASE", "DESCR_FASE", "ID_RESPONSABILE", "DATA_INIZIO_PREV", "DATA_FINE_PREV",
        "DATA_INIZIO", "DATA_FINE", "PERC_AVANZAMENTO", "AVANZAMENTO_MANUALE", "NOTIFICA",
        "VISUALIZZA_GANTT", "SOSPESA", "ORE_LAVORO_PREV", "COSTO_ORARIO", "ALTRI_COSTI", "RICAVI_PREVISTI",
    };

    /// <summary>
    /// Maps each column to its SET parameter name. The comparison is ordinal, so keys must match
    /// Editable exactly, including case.
    /// </summary>
    private static readonly Dictionary<string, string> SetParams = new(StringComparer.Ordinal)
    {
        ["ID_TIPO_FASE"] = "idTipoFase", ["DESCR_FASE"] = "descrFase", ["ID_RESPONSABILE"] = "idResponsabile",
        ["DATA_INIZIO_PREV"] = "dataInizioPrev", ["DATA_FINE_PREV"] = "dataFinePrev", ["DATA_INIZIO"] = "dataInizio",
        ["DATA_FINE"] = "dataFine", ["PERC_AVANZAMENTO"] = "percAvanzamento", ["AVANZAMENTO_MANUALE"] = "avanzamentoManuale",
        ["NOTIFICA"] = "notifica", ["VISUALIZZA_GANTT"] = "visualizzaGantt", ["SOSPESA"] = "sospesa",
        ["ORE_LAVORO_PREV"] = "oreLavoroPrev", ["COSTO_ORARIO"] = "costoOrario", ["ALTRI_COSTI"] = "altriCosti",
        ["RICAVI_PREVISTI"] = "ricaviPrevisti",
    };

    public virtual IDictionary<string, object?>? LoadEditable(IDbConnection conn, IDbTransaction tx, int idFase)
    {
        var cols = string.Join(", ", Editable.Select(c => "PF." + c));
        var rows = conn.Query("SELECT PF.ID_PROGETTO, PF.COD_FASE, PF.RIESAME, PTF.DESCR_TIPO_FASE, VUD.DESCR_DIPENDENTE, " + cols +
            " FROM PRG_FASI PF LEFT OUTER JOIN PRG_TIPI_FASE PTF ON PTF.ID_TIPO_FASE = PF.ID_TIPO_FASE" +
            " LEFT OUTER JOIN V_UTENTI_DIPENDENTI VUD ON VUD.ID_DIPENDENTE = PF.ID_RESPONSABILE WHERE PF.ID_FASE = @idFase",
            new { idFase }, tx).ToList();
        // Returns null when no phase has this id; otherwise the first row is returned as a
        // dictionary.
        return rows.Count > 0 ? (IDictionary<string, object?>?)((IDictionary<string, object?>)rows[0]).AsDict() : null;
    }

    public virtual Dictionary<int, IDictionary<string, object?>> LoadEditable(IDbConnection conn, IDbTransaction tx, IReadOnlyCollection<int> ids)
    {
        // An empty id list returns an empty dictionary without querying. Unlike the single-id
        // overload, this query does not join the responsible employee's description.
        if (ids.Count == 0) return new();
        var cols = string.Join(", ", Editable.Select(c => "PF." + c));
        return conn.Query("SELECT PF.ID_FASE, PF.ID_PROGETTO, PF.COD_FASE, PF.RIESAME, PTF.DESCR_TIPO_FASE, " + cols +
            " FROM PRG_FASI PF LEFT OUTER JOIN PRG_TIPI_FASE PTF ON PTF.ID_TIPO_FASE = PF.ID_TIPO_FASE WHERE PF.ID_FASE IN @ids",
            new { ids }, tx)
            .Select(r => (IDictionary<string, object?>)((IDictionary<string, object?>)r).AsDict())
            .ToDictionary(r => Cols.IntOr(r, "ID_FASE", 0));
    }

    public virtual (DateTime? Inizio, DateTime? Fine)? ProjectDates(IDbConnection conn, IDbTransaction tx, int idProgetto)
    {
        var rows = conn.Query("SELECT DATA_INIZIO, DATA_FINE FROM PRG_PROGETTI WHERE ID_PROGETTO = @idProgetto", new { idProgetto }, tx).ToList();
        // A missing project gives null; otherwise either date in the tuple may still be null.
        if (rows.Count == 0) return null;
        var r = ((IDictionary<string, object?>)rows[0]).AsDict();
        return (Cols.Dt(r, "DATA_INIZIO"), Cols.Dt(r, "DATA_FINE"));
    }

    /// <summary>
    /// When no row exists, ExecuteScalar yields null, which is not equal to 1, so the result is
    /// false.
    /// </summary>
    public virtual bool IsInterfacciaDipendente(IDbConnection conn, IDbTransaction tx, int idProgetto, int idDipendente) =>
        conn.ExecuteScalar<int?>("SELECT TOP 1 1 FROM PRG_INTERFACCE WHERE ID_PROGETTO = @idProgetto AND ID_DIPENDENTE = @idDipendente",
            new { idProgetto, idDipendente }, tx) == 1;

    public virtual int UpdateFase(IDbConnection conn, IDbTransaction tx, int idFase, FaseEditForm f, IDictionary<string, object?> prior)
    {
        var sql = new StringBuilder("UPDATE PRG_FASI SET ");
        // The SET clause covers every editable column, so each call overwrites all of them from
        // the form.
        sql.Append(string.Join(", ", Editable.Select(c => c + " = @" + SetParams[c])));
        sql.Append(" WHERE ID_FASE = @idFase");
        var p = new DynamicParameters();
        p.Add("idFase", idFase);
        p.Add("idTipoFase", f.IdTipoFase);
        p.Add("descrFase", f.DescrFase);
        p.Add("idResponsabile", f.IdResponsabile);
        p.Add("dataInizioPrev", f.DataInizioPrev);
        p.Add("dataFinePrev", f.DataFinePrev);
        p.Add("dataInizio", f.DataInizio);
        p.Add("dataFine", f.DataFine);
        p.Add("percAvanzamento", f.PercAvanzamento);
        // Boolean flags are stored as the strings "Y" and "N".
        p.Add("avanzamentoManuale", f.AvanzamentoManuale ? "Y" : "N");
        p.Add("notifica", f.Notifica ? "Y" : "N");
        p.Add("visualizzaGantt", f.VisualizzaGantt ? "Y" : "N");
        p.Add("sospesa", f.Sospesa ? "Y" : "N");
        p.Add("oreLavoroPrev", f.OreLavoroPrev);
        p.Add("costoOrario", f.CostoOrario);
        p.Add("altriCosti", f.AltriCosti);
        p.Add("ricaviPrevisti", f.RicaviPrevisti);

        // Builds the concurrency guard, with parameters p0, p1 and onward named by position in
        // Editable. A null prior value becomes IS NULL, because = NULL never matches. Strings are
        // compared with a binary collation, so a case-only change also counts as a conflict. For
        // example, a prior "Scavo" against a stored "scavo" matches no row.
        int i = 0;
        foreach (var c in Editable)
        {
            var name = $"p{i++}";
            // A column missing from prior is treated as null, so the row must hold NULL there.
            var pv = prior.TryGetValue(c, out var o) ? o : null;
            if (pv is null) sql.Append($" AND ({c} IS NULL)");
            else if (pv is string) { sql.Append($" AND ({c} = @{name} COLLATE Latin1_General_BIN2)"); p.Add(name, pv); }
            else { sql.Append($" AND ({c} = @{name})"); p.Add(name, pv); }
        }
        // Returns 0 when the row was changed or deleted after the prior snapshot was read.
        return conn.Execute(sql.ToString(), p, tx);
    }

    /// <summary>
    /// Consumed hours are summed from PRG_ATTIVITA per project and phase, and interface hours from
    /// PRG_INTERF_FASI per phase. ISNULL turns phases without such rows into 0. The alias
    /// ORE_CONSENTIVATE must match the name read by Dec below.
    /// </summary>
    public virtual List<FaseAutoRecalcRow> AutoRecalcRows(IDbConnection conn, IDbTransaction tx, int idProgetto) =>
        conn.Query(@"
            SELECT PF.ID_FASE, PF.PERC_AVANZAMENTO, PF.ORE_LAVORO_PREV,
              ISNULL(OREI.ORE_INTERF, 0) AS ORE_INTERF,
              ISNULL(CONS.ORE_CONSENTIVATE, 0) AS ORE_CONSENTIVATE
            FROM PRG_FASI PF
              LEFT OUTER JOIN (SELECT ID_PROGETTO, ID_FASE, SUM(ORE) AS ORE_CONSENTIVATE
                 FROM PRG_ATTIVITA GROUP BY ID_PROGETTO, ID_FASE) CONS
                ON CONS.ID_FASE = PF.ID_FASE AND CONS.ID_PROGETTO = PF.ID_PROGETTO
              LEFT OUTER JOIN (SELECT PIF.ID_FASE, SUM(PIF.ORE_PREVISTE) AS ORE_INTERF
                 FROM PRG_INTERF_FASI PIF GROUP BY PIF.ID_FASE) OREI
                ON OREI.ID_FASE = PF.ID_FASE
            WHERE PF.ID_PROGETTO = @idProgetto AND PF.AVANZAMENTO_MANUALE = 'N' AND PF.DATA_FINE IS NULL",
            new { idProgetto }, tx)
            .Select(r => ((IDictionary<string, object?>)r).AsDict())
            .Select(r => new FaseAutoRecalcRow(Cols.IntOr(r, "ID_FASE", 0), Cols.IntOr(r, "PERC_AVANZAMENTO", 0),
                Dec(r, "ORE_LAVORO_PREV"), Dec(r, "ORE_INTERF"), Dec(r, "ORE_CONSENTIVATE")))
            .ToList();

    /// <summary>
    /// Missing, null or DBNull values become 0m; other values are converted with the invariant
    /// culture.
    /// </summary>
    internal static decimal Dec(IDictionary<string, object?> r, string col) =>
        r.TryGetValue(col, out var v) && v != null && v is not DBNull ? Convert.ToDecimal(v, CultureInfo.InvariantCulture) : 0m;

    /// <summary>
    /// Writes unconditionally, without the prior-value check that UpdateFase applies.
    /// </summary>
    public virtual void UpdatePercAvanzamento(IDbConnection conn, IDbTransaction tx, int idFase, int perc) =>
        conn.Execute("UPDATE PRG_FASI SET PERC_AVANZAMENTO = @perc WHERE ID_FASE = @idFase", new { idFase, perc }, tx);
}
