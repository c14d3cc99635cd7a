/*
 * Reads and writes PRG_INTERFACCE rows with Dapper, using connections from the injected factory.
 * Most operations come in two forms: one opens its own connection, and the other runs on the
 * caller's connection and transaction so the service can chain several steps in one transaction.
 * Updates carry an optimistic-lock guard built from a snapshot of the Editable columns, and
 * LoadEditable provides that snapshot. Deletes first read candidate rows with their dependency
 * flags, then delete with the same dependency conditions repeated in SQL.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using Dapper;
using Syrilio.Common;
using static Syrilio.Config.DapperExtensions;
using static Syrilio.Common.Cols;

namespace Syrilio.Progetti;

/// <summary>Entity loading + persistence for the Interfacce gestionali editor.</summary>
public class InterfacceWriteRepository
{
  private readonly Syrilio.Config.IDbConnectionFactory _db;
  /// <summary>
  /// Sequence passed to Sequences.NextId in Create, inside the insert's transaction.
  /// </summary>
  private const string SeqName = "PRGN_ID_INTERF";

  /// <summary>Columns participating in the optimistic lock (= the editable ones).</summary>
  public static readonly string[] Editable = new[]
  {
    "ID_TIPO_INTERF", "ID_FUNZIONE", "ID_DIPENDENTE", "ID_CONTO", "ID_CONTATTO",
    "DESCR_INTERF", "COSTO_PREVISTO", "RECEIVE_DOC_NOTIFICATION", "INTERFACE_ADMIN"
  };

  public InterfacceWriteRepository(Syrilio.Config.IDbConnectionFactory db) => _db = db;

  /// <summary>Descrizione + flag set of the chosen type — drives which controls are enabled and
  /// which are required.</summary>
  public virtual InterfTipoFlags? TipoFlags(int idTipoInterf)
  {
    using var conn = _db.Create();
    return TipoFlags(conn, null, idTipoInterf);
  }

  /// <summary>
  /// Runs on the caller's connection and transaction and returns null when no PRG_TIPI_INTERF row
  /// matches the id. The four booleans come from Cols.IsY on the FUNZIONE, DIPENDENTE, CLIENTE and
  /// FORNITORE columns.
  /// </summary>
  public virtual InterfTipoFlags? TipoFlags(IDbConnection conn, IDbTransaction? tx, int idTipoInterf)
  {
    var r = conn.Query(
      "SELECT DESCR_TIPO_INTERF, FUNZIONE, DIPENDENTE, CLIENTE, FORNITORE FROM PRG_TIPI_INTERF WHERE ID_TIPO_INTERF = @id",
      new { id = idTipoInterf }, tx).FirstOrDefault();
    if (r is null) return null;
    // The Dapper dynamic row is cast to a dictionary and passed through AsDict so the Cols helpers
    // can read columns by name.
    var row = Syrilio.Config.DapperExtensions.AsDict((IDictionary<string, object?>)r);
    return new InterfTipoFlags(
      Cols.Str(row, "DESCR_TIPO_INTERF"), Cols.IsY(row, "FUNZIONE"), Cols.IsY(row, "DIPENDENTE"),
      Cols.IsY(row, "CLIENTE"), Cols.IsY(row, "FORNITORE"));
  }

  /// <summary>
  /// Snapshot for the non-transactional Update: ID_PROGETTO plus every Editable column, or null
  /// when the id is absent. No lock is taken, so the row can change before Update runs, and
  /// Update's WHERE guard catches that case.
  /// </summary>
  public virtual IDictionary<string, object?>? LoadEditable(int idInterf)
  {
    using var conn = _db.Create();
    var r = conn.Query("SELECT ID_PROGETTO, " + string.Join(", ", Editable)
      + " FROM PRG_INTERFACCE WHERE ID_INTERF = @id", new { id = idInterf }).ToList();
    return r.Count == 0 ? null : Syrilio.Config.DapperExtensions.AsDict((IDictionary<string, object?>)r[0]);
  }

  /// <summary>
  /// Single-id wrapper over the batch overload, which reads WITH (UPDLOCK). GetValueOrDefault
  /// yields null when the id was not found.
  /// </summary>
  public virtual IDictionary<string, object?>? LoadEditable(IDbConnection conn, IDbTransaction tx, int idInterf)
    => LoadEditable(conn, tx, new[] { idInterf }).GetValueOrDefault(idInterf);

  /// <summary>Batch variant — one statement for every prior (used by the delete path).</summary>
  public virtual Dictionary<int, IDictionary<string, object?>> LoadEditable(
    IDbConnection conn, IDbTransaction? tx, IReadOnlyCollection<int> ids)
    => conn.Query("SELECT ID_INTERF, ID_PROGETTO, " + string.Join(", ", Editable)
        + " FROM PRG_INTERFACCE WITH (UPDLOCK) WHERE ID_INTERF IN @ids", new { ids }, tx)
      .Select(r => (IDictionary<string, object?>)Syrilio.Config.DapperExtensions.AsDict((IDictionary<string, object?>)r!))
      .ToDictionary(r => Cols.IntOr(r, "ID_INTERF"));

  /// <summary>(ID_INTERF, ID_DIPENDENTE) for every interfaccia of the progetto.</summary>
  public virtual List<(int Id, int? Dipendente)> ProjectRows(IDbConnection conn, IDbTransaction? tx, int idProgetto)
    => conn.Query("SELECT ID_INTERF, ID_DIPENDENTE FROM PRG_INTERFACCE WHERE ID_PROGETTO = @idProgetto",
      new { idProgetto }, tx)
      .Select(r => Syrilio.Config.DapperExtensions.AsDict((IDictionary<string, object?>)r!))
      .Select(r => (Cols.IntOr(r, "ID_INTERF"), Cols.Integer(r, "ID_DIPENDENTE")))
      .ToList();

  /// <summary>Dipendenti of the other interfacce of the progetto, excluding one.</summary>
  public virtual List<int> AltriDipendenti(int idProgetto, int? excludeIdInterf)
  {
    using var conn = _db.Create();
    // With @exclude null (the create path), no row is skipped. Rows without a dipendente are left
    // out, and a dipendente shared by several interfacce appears once per row.
    return conn.Query<int>(@"
            SELECT ID_DIPENDENTE FROM PRG_INTERFACCE
            WHERE ID_PROGETTO = @idProgetto AND ID_DIPENDENTE IS NOT NULL
              AND (@exclude IS NULL OR ID_INTERF <> @exclude)", new { idProgetto, exclude = excludeIdInterf }).ToList();
  }

  /// <summary>
  /// Binds the form to the named parameters shared by the INSERT and the UPDATE, storing the two
  /// booleans as 'Y'/'N'. Update adds p0..p8 on top of these, so those names must stay free here.
  /// </summary>
  private static DynamicParameters FormParams(ProgettoInterfacciaForm f)
  {
    var p = new DynamicParameters();
    p.Add("idTipoInterf", f.IdTipoInterf);
    p.Add("idFunzione", f.IdFunzione);
    p.Add("idDipendente", f.IdDipendente);
    p.Add("idConto", f.IdConto);
    p.Add("idContatto", f.IdContatto);
    p.Add("descrInterf", f.DescrInterf);
    p.Add("costoPrevisto", f.CostoPrevisto);
    p.Add("receiveDocNotification", f.NotificheDocumenti ? "Y" : "N");
    p.Add("interfaceAdmin", f.Admin ? "Y" : "N");
    return p;
  }

  // ---------- create ----------

  public virtual int Create(int idProgetto, ProgettoInterfacciaForm f)
  {
    using var conn = _db.Create();
    // BeginTransaction needs an open connection, so it is opened explicitly here.
    conn.Open();
    using var tx = conn.BeginTransaction();
    var id = Sequences.NextId(conn, tx, SeqName);
    var p = FormParams(f);
    p.Add("id", id);
    p.Add("idProgetto", idProgetto);
    conn.Execute(@"
            INSERT INTO PRG_INTERFACCE
              (ID_INTERF, ID_PROGETTO, ID_TIPO_INTERF, ID_FUNZIONE, ID_DIPENDENTE, ID_CONTO,
               ID_CONTATTO, DESCR_INTERF, COSTO_PREVISTO, RECEIVE_DOC_NOTIFICATION, INTERFACE_ADMIN)
            VALUES
              (@id, @idProgetto, @idTipoInterf, @idFunzione, @idDipendente, @idConto,
               @idContatto, @descrInterf, @costoPrevisto, @receiveDocNotification, @interfaceAdmin)", p, tx);
    // If the sequence call or the insert throws, the transaction is disposed without Commit and
    // nothing is kept.
    tx.Commit();
    return id;
  }

  // ---------- update ----------

  public virtual int Update(int idInterf, ProgettoInterfacciaForm f, IDictionary<string, object?> prior)
  {
    using var conn = _db.Create();
    return Update(conn, null, idInterf, f, prior);
  }

  public virtual int Update(IDbConnection conn, IDbTransaction? tx, int idInterf,
    ProgettoInterfacciaForm f, IDictionary<string, object?> prior)
  {
    var sb = new StringBuilder(@"
            UPDATE PRG_INTERFACCE SET
              ID_TIPO_INTERF = @idTipoInterf, ID_FUNZIONE = @idFunzione, ID_DIPENDENTE = @idDipendente,
              ID_CONTO = @idConto, ID_CONTATTO = @idContatto, DESCR_INTERF = @descrInterf,
              COSTO_PREVISTO = @costoPrevisto, RECEIVE_DOC_NOTIFICATION = @receiveDocNotification,
              INTERFACE_ADMIN = @interfaceAdmin
            WHERE ID_INTERF = @id");
    var p = FormParams(f);
    p.Add("id", idInterf);
    // i advances for every column, including null ones that add no parameter, so pN always matches
    // the column's position in Editable.
    int i = 0; // p0..p8 in Editable order — null guards, binary collation on strings
    foreach (var col in Editable)
    {
      var pn = $"p{i++}";
      // A column missing from prior counts as null, so the guard then demands IS NULL.
      var after = prior.TryGetValue(col, out var v) ? v : null;
      // SQL's = never matches NULL, so null priors need an explicit IS NULL test.
      if (after is null) sb.Append($" AND ({col} IS NULL)");
      else if (after is string)
      {
        // Binary collation makes the comparison case- and accent-sensitive, so an edit that only
        // changes letter case still fails the guard.
        sb.Append($" AND ({col} = @{pn} COLLATE Latin1_General_BIN2)");
        p.Add(pn, after);
      }
      else
      {
        sb.Append($" AND ({col} = @{pn})");
        p.Add(pn, after);
      }
    }
    return conn.Execute(sb.ToString(), p, tx);
  }

  // ---------- delete ----------

  private const string SqlDeleteCandidates = @"
        SELECT PI.ID_INTERF,
          MF.COD_FUNZIONE + ' ' + MF.DESCR_FUNZIONE AS DESCR_FUNZIONE,
          VUD.DESCR_DIPENDENTE,
          LTRIM(ISNULL(GC.COGNOME,'') + ' ' + ISNULL(GC.NOME,'')) AS CONTATTO,
          GCF.RAGIONE_SOCIALE,
          CASE WHEN EXISTS (SELECT 1 FROM PRG_INTERF_FASI PIF WHERE PIF.ID_INTERF = PI.ID_INTERF)
               THEN 1 ELSE 0 END AS USED_IN_FASI,
          CASE WHEN PI.ID_DIPENDENTE IS NOT NULL AND EXISTS (
                 SELECT 1 FROM PRG_FASI PF
                 WHERE PF.ID_PROGETTO = PI.ID_PROGETTO AND PF.ID_RESPONSABILE = PI.ID_DIPENDENTE)
               THEN 1 ELSE 0 END AS DIP_RESP_FASE
        FROM PRG_INTERFACCE PI
          LEFT OUTER JOIN GCF_ANAGRAFICA GCF ON GCF.ID_CONTO = PI.ID_CONTO
          LEFT OUTER JOIN GCF_CONTATTI GC ON GC.ID_CONTATTO = PI.ID_CONTATTO
          LEFT OUTER JOIN MSQ_FUNZIONI MF ON MF.ID_FUNZIONE = PI.ID_FUNZIONE
          LEFT OUTER JOIN V_UTENTI_DIPENDENTI VUD ON VUD.ID_DIPENDENTE = PI.ID_DIPENDENTE
        WHERE PI.ID_PROGETTO = @idProgetto AND PI.ID_INTERF IN @ids";

  /// <summary>
  /// Returns, in requested order, one candidate per id that exists in the given progetto. Each
  /// candidate has its composed description and two flags: USED_IN_FASI when PRG_INTERF_FASI
  /// references it, and DIP_RESP_FASE when its dipendente is responsible for a fase of the same
  /// progetto.
  /// </summary>
  public virtual List<InterfDeleteCandidate> DeleteCandidates(
    IDbConnection conn, IDbTransaction? tx, int idProgetto, IReadOnlyList<int> ids)
  {
    var byId = conn.Query(SqlDeleteCandidates, new { idProgetto, ids }, tx)
      .Select(r => Syrilio.Config.DapperExtensions.AsDict((IDictionary<string, object?>)r!))
      .ToDictionary(
        r => Cols.IntOr(r, "ID_INTERF"),
        r => new InterfDeleteCandidate(
          Cols.IntOr(r, "ID_INTERF"),
          ProgettoInterfacceRules.ComposeDescr(
            Cols.Str(r, "DESCR_FUNZIONE"), Cols.Str(r, "DESCR_DIPENDENTE"), Cols.Str(r, "CONTATTO"), Cols.Str(r, "RAGIONE_SOCIALE")),
          Cols.IntOr(r, "USED_IN_FASI") == 1,
          Cols.IntOr(r, "DIP_RESP_FASE") == 1));
    // Gap-tolerant select: unknown ids are skipped here;
    // InterfacceWriteService.Delete's count check (expected = distinct requested ids) is what
    // turns that gap into the "not found" flow. Output follows the requested id order.
    return ids.Where(byId.ContainsKey).Select(id => byId[id]).ToList();
  }

  /// <summary>
  /// Repeats both dependency conditions in the WHERE clause, so a row that gained a fase link or a
  /// responsible dipendente after the candidate check is not deleted. The caller compares the
  /// returned count against the requested ids.
  /// </summary>
  public virtual int DeleteRows(IDbConnection conn, IDbTransaction? tx, int idProgetto, IReadOnlyList<int> ids)
    => conn.Execute(@"
            DELETE FROM PRG_INTERFACCE
            WHERE ID_PROGETTO = @idProgetto AND ID_INTERF IN @ids
              AND NOT EXISTS (SELECT 1 FROM PRG_INTERF_FASI PIF WHERE PIF.ID_INTERF = PRG_INTERFACCE.ID_INTERF)
              AND NOT (ID_DIPENDENTE IS NOT NULL AND EXISTS (
                    SELECT 1 FROM PRG_FASI PF
                    WHERE PF.ID_PROGETTO = @idProgetto AND PF.ID_RESPONSABILE = PRG_INTERFACCE.ID_DIPENDENTE))",
      new { idProgetto, ids }, tx);

  /// <summary>
  /// Returns an already opened connection, ready for BeginTransaction. The caller owns it and must
  /// dispose it.
  /// </summary>
  public virtual IDbConnection OpenConnection()
  {
    var conn = _db.Create();
    conn.Open();
    return conn;
  }
}
