/*
 * Writes the revenue rows of a project in PRG_RICAVI, with the repository holding the SQL and the
 * service running each create, update or delete inside one transaction on one connection it opens.
 * Every repository method takes the caller's connection and transaction, so reads, locks and
 * writes for one operation commit together or are rolled back together when an exception skips
 * Commit. Updates use optimistic concurrency: the editable columns are read under an update lock,
 * checked against an expected version, and the UPDATE only matches if every editable column still
 * holds its prior value.
 */
using System.Data;
using Dapper;
using Syrilio.Common;
using Syrilio.Config;

namespace Syrilio.Progetti;

public class RicaviWriteRepository
{
    private const string SeqName = "PRGN_ID_RICAVO";
    private readonly IDbConnectionFactory _db;

    public RicaviWriteRepository(IDbConnectionFactory db) { _db = db; }

    /// <summary>
    /// Returns a connection that is already open, and the caller owns and disposes it.
    /// </summary>
    public virtual IDbConnection OpenConnection()
    {
        var conn = _db.Create();
        conn.Open();
        return conn;
    }

    public virtual int NextId(IDbConnection conn, IDbTransaction tx) => Sequences.NextId(conn, tx, SeqName);

    public virtual bool TipoRequiresArticolo(IDbConnection conn, IDbTransaction tx, int idTipoRicavo) =>
        conn.ExecuteScalar<int>(
            @"SELECT COUNT(*) FROM PRG_TIPI_RICAVO WHERE ID_TIPO_RICAVO = @idTipoRicavo AND ARTICOLO = 'Y'",
            new { idTipoRicavo }, tx) > 0;

    /// <summary>
    /// UPDLOCK keeps the matched phase row locked until the surrounding transaction ends, so the
    /// check still holds when the insert or update commits.
    /// </summary>
    public virtual bool FaseBelongsToProject(IDbConnection conn, IDbTransaction tx, int idProgetto, int idFase) =>
        conn.ExecuteScalar<int>(
            @"SELECT COUNT(*) FROM PRG_FASI WITH (UPDLOCK) WHERE ID_PROGETTO = @idProgetto AND ID_FASE = @idFase",
            new { idProgetto, idFase }, tx) > 0;

    public virtual void Insert(IDbConnection conn, IDbTransaction tx, int id, int idProgetto, ProgettoRicavoForm f, int idUtente) =>
        conn.Execute(
            @"
            INSERT INTO PRG_RICAVI
              (ID_RICAVO, ID_PROGETTO, ID_TIPO_RICAVO, DATA, DESCR_RICAVO, COD_UM, QTA, PREZZO,
               ID_ARTICOLO, ID_DIPENDENTE, ID_FASE,
               ID_UTENTE_INS, DATA_INS, ID_UTENTE_ULT_MOD, DATA_ULTIMA_MOD)
            VALUES
              (@id, @idProgetto, @idTipo, @data, @descr, @codUm, @qta, @prezzo,
               @idArticolo, @idDip, @idFase,
               @idUtente, GETDATE(), @idUtente, GETDATE())",
            Args(f, idUtente, new { id, idProgetto }), tx);

    /// <summary>
    /// The order of these columns matters: LoadEditable selects them in this order, UpdateRow
    /// numbers its guard parameters p0 to p8 by position here, and the service passes the list to
    /// the version helpers.
    /// </summary>
    public static readonly string[] Editable =
    {
        "ID_TIPO_RICAVO", "DATA", "DESCR_RICAVO", "COD_UM", "QTA", "PREZZO", "ID_ARTICOLO", "ID_DIPENDENTE", "ID_FASE"
    };

    /// <summary>
    /// Returns null when no row has this id; otherwise a dictionary with ID_PROGETTO plus the
    /// editable columns, and the row stays update-locked for the rest of the transaction.
    /// </summary>
    public virtual IDictionary<string, object?>? LoadEditable(IDbConnection conn, IDbTransaction tx, int idRicavo)
    {
        var rows = conn.Query(
            "SELECT ID_PROGETTO, " + string.Join(", ", Editable)
            + " FROM PRG_RICAVI WITH (UPDLOCK) WHERE ID_RICAVO = @id", new { id = idRicavo }, tx).ToList();
        return rows.Count == 0 ? null : DapperExtensions.AsDict((IDictionary<string, object?>)rows[0]);
    }

    /// <summary>
    /// The SET part writes the form values, and one guard per editable column is appended to the
    /// WHERE clause from the prior values, so the row is changed only if nothing moved since
    /// LoadEditable. For example, a prior DATA of null adds "AND (DATA IS NULL)", and a prior
    /// DESCR_RICAVO of "abc" adds a comparison under a binary collation, so a change to "ABC" is
    /// caught. Returns the number of rows affected.
    /// </summary>
    public virtual int UpdateRow(IDbConnection conn, IDbTransaction tx, int idRicavo, int idUtente, ProgettoRicavoForm f,
        IDictionary<string, object?> prior)
    {
        var sql = new System.Text.StringBuilder(@"
            UPDATE PRG_RICAVI SET
              ID_TIPO_RICAVO = @idTipo, DATA = @data, DESCR_RICAVO = @descr, COD_UM = @codUm, QTA = @qta,
              PREZZO = @prezzo, ID_ARTICOLO = @idArticolo, ID_DIPENDENTE = @idDip, ID_FASE = @idFase,
              ID_UTENTE_ULT_MOD = @idUtente, DATA_ULTIMA_MOD = GETDATE()
            WHERE ID_RICAVO = @id");
        var p = Args(f, idUtente, new { id = idRicavo });
        var i = 0;
        foreach (var col in Editable)
        {
            // Positional names p0, p1, … cannot clash with the form's parameter names such as
            // idTipo or data.
            var key = "p" + i++;
            var v = prior.TryGetValue(col, out var ov) ? ov : null;
            // SQL treats "col = NULL" as never true, so a null prior value needs IS NULL to match.
            if (v is null) sql.Append($" AND ({col} IS NULL)");
            else if (v is string) { sql.Append($" AND ({col} = @{key} COLLATE Latin1_General_BIN2)"); p.Add(key, v); }
            else { sql.Append($" AND ({col} = @{key})"); p.Add(key, v); }
        }
        return conn.Execute(sql.ToString(), p, tx);
    }

    public virtual int DeleteRow(IDbConnection conn, IDbTransaction tx, int idProgetto, int idRicavo) =>
        conn.Execute(@"DELETE FROM PRG_RICAVI WHERE ID_PROGETTO = @idProgetto AND ID_RICAVO = @idRicavo",
            new { idProgetto, idRicavo }, tx);

    /// <summary>
    /// Builds the parameters shared by Insert and UpdateRow: a null CodUm is stored as an empty
    /// string, and an IdArticolo or IdDipendente of 0 is stored as NULL.
    /// </summary>
    private static DynamicParameters Args(ProgettoRicavoForm f, int idUtente, object extra)
    {
        var p = new DynamicParameters(extra);
        p.Add("idTipo", f.IdTipoRicavo);
        p.Add("data", f.Data);
        p.Add("descr", f.DescrRicavo);
        p.Add("codUm", f.CodUm ?? "");
        p.Add("qta", f.Qta);
        p.Add("prezzo", f.Prezzo);
        p.Add("idArticolo", f.IdArticolo is null or 0 ? null : f.IdArticolo);
        p.Add("idDip", f.IdDipendente is null or 0 ? null : f.IdDipendente);
        p.Add("idFase", f.IdFase);
        p.Add("idUtente", idUtente);
        return p;
    }
}

public class RicaviWriteService
{
    private const string NotFound = "Ricavo non trovato";
    private static (string wording, string article) Wording(int id) =>
        RowVersion.Wording($"Il ricavo N.ro {id}", 'o');
    private readonly RicaviWriteRepository _repo;

    public RicaviWriteService(RicaviWriteRepository repo) { _repo = repo; }

    /// <summary>
    /// The form is validated only after a new id is drawn, because Validate receives that id.
    /// </summary>
    public virtual int Create(int idProgetto, ProgettoRicavoForm form, int idUtente)
    {
        form = NormalizeDate(form);
        using var conn = _repo.OpenConnection();
        using var tx = conn.BeginTransaction();
        var id = _repo.NextId(conn, tx);
        var requiresArticolo = RequiresArticolo(conn, tx, form);
        ProgettoRicaviRules.Validate(form, requiresArticolo, id);
        EnsureFaseInProject(conn, tx, idProgetto, form);
        _repo.Insert(conn, tx, id, idProgetto, form, idUtente);
        tx.Commit();
        return id;
    }

    /// <summary>
    /// This overload passes a null expected version and does not read the row back, so nothing is
    /// returned.
    /// </summary>
    public virtual void Update(int idProgetto, int idRicavo, ProgettoRicavoForm form, int idUtente) =>
        UpdateCore(idProgetto, idRicavo, form, idUtente, null, false);

    public virtual string Update(int idProgetto, int idRicavo, ProgettoRicavoForm form, int idUtente, string? expectedVersion) =>
        UpdateCore(idProgetto, idRicavo, form, idUtente, expectedVersion, true);

    private string UpdateCore(int idProgetto, int idRicavo, ProgettoRicavoForm form, int idUtente,
        string? expectedVersion, bool readBack)
    {
        form = NormalizeDate(form);
        using var conn = _repo.OpenConnection();
        using var tx = conn.BeginTransaction();
        var (wording, article) = Wording(idRicavo);
        // The row is loaded and locked before validation, so its prior values and project
        // ownership are checked first.
        var prior = ProgettoRowVersion.EnsureOwned(expectedVersion, _repo.LoadEditable(conn, tx, idRicavo), idProgetto, NotFound, article);
        var requiresArticolo = RequiresArticolo(conn, tx, form);
        ProgettoRicaviRules.Validate(form, requiresArticolo, idRicavo);
        EnsureFaseInProject(conn, tx, idProgetto, form);
        ProgettoRowVersion.Ensure(expectedVersion, prior, RicaviWriteRepository.Editable, wording, article);
        // Zero affected rows means at least one editable column no longer equals its prior value.
        if (_repo.UpdateRow(conn, tx, idRicavo, idUtente, form, prior) == 0)
            throw ApiException.Conflict("Record modificato da un altro utente");
        // The new version is read inside the same transaction, so it reflects the values about to
        // be committed; without readBack the method returns null, which the void overload
        // discards.
        var version = readBack ? ProgettoRowVersion.Of(_repo.LoadEditable(conn, tx, idRicavo), RicaviWriteRepository.Editable) : null;
        tx.Commit();
        return version!;
    }

    public virtual void Delete(int idProgetto, int idRicavo) => Delete(idProgetto, idRicavo, null);

    /// <summary>
    /// With no expected version, the row is deleted without a version check; DeleteRow also filters
    /// on the project, so a ricavo of another project affects zero rows and yields NotFound.
    /// </summary>
    public virtual void Delete(int idProgetto, int idRicavo, string? expectedVersion)
    {
        using var conn = _repo.OpenConnection();
        using var tx = conn.BeginTransaction();
        if (expectedVersion is not null)
        {
            var (wording, article) = Wording(idRicavo);
            var prior = ProgettoRowVersion.EnsureOwned(expectedVersion, _repo.LoadEditable(conn, tx, idRicavo), idProgetto, NotFound, article);
            ProgettoRowVersion.Ensure(expectedVersion, prior, RicaviWriteRepository.Editable, wording, article);
        }
        if (_repo.DeleteRow(conn, tx, idProgetto, idRicavo) == 0)
            throw ApiException.NotFound(NotFound);
        tx.Commit();
    }

    /// <summary>
    /// A null or 0 tipo never requires an articolo and skips the query.
    /// </summary>
    private bool RequiresArticolo(System.Data.IDbConnection conn, System.Data.IDbTransaction tx, ProgettoRicavoForm form)
    {
        if (form.IdTipoRicavo is int id && id != 0)
            return _repo.TipoRequiresArticolo(conn, tx, id);
        return false;
    }

    /// <summary>Drop time component from date input.</summary>
    private static ProgettoRicavoForm NormalizeDate(ProgettoRicavoForm f) =>
        f with { Data = f.Data?.Date };

    /// <summary>
    /// A null or 0 phase and a phase of another project all raise the same validation error, so
    /// every ricavo needs a phase of its own project.
    /// </summary>
    private void EnsureFaseInProject(System.Data.IDbConnection conn, System.Data.IDbTransaction tx,
        int idProgetto, ProgettoRicavoForm form)
    {
        if (form.IdFase is not int idFase || idFase == 0 ||
            !_repo.FaseBelongsToProject(conn, tx, idProgetto, idFase))
        {
            throw ApiException.Validation("idFase", "La fase selezionata non appartiene al progetto");
        }
    }
}
