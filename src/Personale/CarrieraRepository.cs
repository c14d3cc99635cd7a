/*
 * Reads and writes an employee's career rows in PER_CARRIERE, along with the function and
 * qualification lookups used to fill them in. Reads attach a version token built from
 * VersionColumns. Writes go through CarrieraWriteService, which checks a form with CarrieraRules
 * before saving it. Update and delete run in a single transaction: they lock the row with
 * LoadForWrite, check that it belongs to the given employee and compare versions, then change it.
 * A new version is computed after an update only when the caller sent one.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using Syrilio.Common;
using Syrilio.Config;

namespace Syrilio.Personale;

public class CarrieraRepository
{
    private readonly IDbConnectionFactory _db;

    public CarrieraRepository(IDbConnectionFactory db) => _db = db;

    private const string SqlForDipendente = @"
        SELECT c.ID_CARRIERA, c.ID_DIPENDENTE, c.DA_DATA, c.A_DATA,
               c.ID_FUNZIONE, f.DESCR_FUNZIONE, c.ID_QUALIFICA, q.DESCR_QUALIFICA, c.NOTE
        FROM PER_CARRIERE c
        LEFT JOIN MSQ_FUNZIONI f ON f.ID_FUNZIONE = c.ID_FUNZIONE
        LEFT JOIN PER_QUALIFICHE q ON q.ID_QUALIFICA = c.ID_QUALIFICA
        WHERE c.ID_DIPENDENTE = @idDipendente
        ORDER BY c.DA_DATA DESC, c.ID_CARRIERA DESC";

    /// <summary>
    /// Returns the newest periods first, with ID_CARRIERA as the tie-break between periods that
    /// share a start date. Each row's version is built from CarrieraWriteRepository.VersionColumns,
    /// so it uses the same column list the write path applies to LoadForWrite rows.
    /// </summary>
    public virtual List<Carriera> ForDipendente(int idDipendente)
    {
        using var conn = _db.Create();
        var rows = conn.Query(SqlForDipendente, new { idDipendente });
        return rows.Select(r =>
        {
            var row = ((IDictionary<string, object>)r).AsDict();
            return Carriera.FromRow(row) with
            {
                Version = RowVersion.Of(row, CarrieraWriteRepository.VersionColumns)
            };
        }).ToList();
    }

    public virtual List<CarrieraLookup> Funzioni()
    {
        using var conn = _db.Create();
        // Only active functions (ATTIVA = 'Y') are offered, sorted by description.
        var rows = conn.Query("SELECT ID_FUNZIONE, DESCR_FUNZIONE FROM MSQ_FUNZIONI WHERE ATTIVA = 'Y' ORDER BY DESCR_FUNZIONE");
        return rows.Select(r =>
        {
            var row = ((IDictionary<string, object?>)r).AsDict();
            return new CarrieraLookup(Cols.IntOr(row, "ID_FUNZIONE"), Cols.Str(row, "DESCR_FUNZIONE"));
        }).ToList();
    }

    /// <summary>
    /// Lists the active functions linked to the employee through MSQ_PERS_FUNZIONI, labelled as
    /// code and description joined by ' - '.
    /// </summary>
    public virtual List<FunzioneRicoperta> FunzioniRicoperte(int idDipendente)
    {
        using var conn = _db.Create();
        var rows = conn.Query(@"SELECT MF.ID_FUNZIONE, MF.COD_FUNZIONE + ' - ' + MF.DESCR_FUNZIONE AS FUNZIONE
                  FROM MSQ_FUNZIONI MF
                  INNER JOIN MSQ_PERS_FUNZIONI MPF ON MF.ID_FUNZIONE = MPF.ID_FUNZIONE
                  WHERE MPF.ID_DIPENDENTE = @idDipendente AND MF.ATTIVA = 'Y'
                  ORDER BY MF.DESCR_FUNZIONE", new { idDipendente });
        return rows.Select(r =>
        {
            var row = ((IDictionary<string, object?>)r).AsDict();
            return new FunzioneRicoperta(Cols.IntOr(row, "ID_FUNZIONE"), Cols.Str(row, "FUNZIONE"));
        }).ToList();
    }

    public virtual List<CarrieraLookup> Qualifiche()
    {
        using var conn = _db.Create();
        // Unlike Funzioni, this query has no active filter, so every qualification is returned.
        var rows = conn.Query("SELECT ID_QUALIFICA, DESCR_QUALIFICA FROM PER_QUALIFICHE ORDER BY DESCR_QUALIFICA");
        return rows.Select(r =>
        {
            var row = ((IDictionary<string, object?>)r).AsDict();
            return new CarrieraLookup(Cols.IntOr(row, "ID_QUALIFICA"), Cols.Str(row, "DESCR_QUALIFICA"));
        }).ToList();
    }
}

public static class CarrieraRules
{
    public const int NoteMaxLength = 255;

    // Riproduce la validazione del ramo "carriera" di AggiornaPersonale.
    public static (DateTime Da, DateTime? A) Validate(CarrieraForm f)
    {
        // The checks run in a fixed order and throw on the first failure, so the caller sees only
        // one field error at a time.
        if (f.IdFunzione <= 0)
            throw ApiException.Validation("idFunzione", "La funzione è obbligatoria");
        if (f.IdQualifica <= 0)
            throw ApiException.Validation("idQualifica", "Il contratto è obbligatorio");
        if (string.IsNullOrWhiteSpace(f.DaData))
            throw ApiException.Validation("daData", "La data di inizio è obbligatoria");
        // The blank check above means ParseDate always gets a non-blank start date here, and the
        // code takes its result as having a value.
        var da = PersonaleRules.ParseDate(f.DaData, "daData")!.Value;
        var a = PersonaleRules.ParseDate(f.AData, "aData");
        // Only a strictly earlier end date is rejected, so a period that starts and ends on the
        // same day passes; a missing end date means the period is open.
        if (a.HasValue && da > a.Value)
            throw ApiException.Validation("aData", "La data di fine deve essere successiva alla data di inizio");
        // A null note is allowed; 255 characters pass and 256 fail.
        if (f.Note is not null && f.Note.Length > NoteMaxLength)
            throw ApiException.Validation("note",
                $"Le note superano i {NoteMaxLength} caratteri");
        return (da, a);
    }
}

public class CarrieraWriteRepository
{
    /// <summary>
    /// These are the columns whose values make up a row's version token. ID_DIPENDENTE is read
    /// alongside them but is not part of the token.
    /// </summary>
    public static readonly IReadOnlyList<string> VersionColumns =
        ["DA_DATA", "A_DATA", "ID_FUNZIONE", "ID_QUALIFICA", "NOTE"];

    private const string SeqName = "PERN_ID_CARRIERA";
    private readonly IDbConnectionFactory _db;

    /// <summary>
    /// UPDLOCK with ROWLOCK holds an update lock on the one row until the surrounding transaction
    /// ends. This stops a concurrent writer from changing the row between the version check and the
    /// write.
    /// </summary>
    private static readonly string LoadForWriteSql =
        "SELECT ID_DIPENDENTE, " + string.Join(", ", VersionColumns) +
        " FROM PER_CARRIERE WITH (UPDLOCK, ROWLOCK) WHERE ID_CARRIERA = @id";

    public CarrieraWriteRepository(IDbConnectionFactory db) => _db = db;

    /// <summary>
    /// Same as CreateVersioned but discards the version token.
    /// </summary>
    public virtual int Create(int idDipendente, CarrieraForm f,
        DateTime daData, DateTime? aData) =>
        CreateVersioned(idDipendente, f, daData, aData).Id;

    public virtual (int Id, string Version) CreateVersioned(
        int idDipendente, CarrieraForm f, DateTime daData, DateTime? aData)
    {
        using var conn = _db.Create();
        // The connection is opened explicitly because BeginTransaction needs an open connection.
        conn.Open();
        using var tx = conn.BeginTransaction();
        // The new id is drawn from the sequence inside the same transaction as the insert.
        var id = Sequences.NextId(conn, tx, SeqName);
        conn.Execute(@"
            INSERT INTO PER_CARRIERE
              (ID_CARRIERA, ID_DIPENDENTE, DA_DATA, A_DATA, ID_FUNZIONE, ID_QUALIFICA, NOTE)
            VALUES
              (@id, @idDipendente, @daData, @aData, @idFunzione, @idQualifica, @note)",
            new { id, idDipendente, daData, aData, f.IdFunzione, f.IdQualifica,
                  f.Note }, tx);
        // The token is computed from the row as read back from the table rather than from the
        // form, then the transaction commits.
        var version = RowVersion.Of(LoadForWrite(conn, tx, id), VersionColumns);
        tx.Commit();
        return (id, version);
    }

    /// <summary>
    /// Plain update with no lock, ownership or version check; returns the affected row count, so 0
    /// means no row with that id exists.
    /// </summary>
    public virtual int Update(int id, CarrieraForm f, DateTime daData, DateTime? aData)
    {
        using var conn = _db.Create();
        return conn.Execute(UpdateSql, new
        {
            id, daData, aData, f.IdFunzione, f.IdQualifica, f.Note
        });
    }

    public virtual int Delete(int id)
    {
        using var conn = _db.Create();
        return conn.Execute(
            "DELETE FROM PER_CARRIERE WHERE ID_CARRIERA = @id",
            new { id });
    }

    const string UpdateSql = @"
            UPDATE PER_CARRIERE SET
              DA_DATA = @daData, A_DATA = @aData, ID_FUNZIONE = @idFunzione,
              ID_QUALIFICA = @idQualifica, NOTE = @note
            WHERE ID_CARRIERA = @id";

    /// <summary>
    /// The caller owns the opened connection and must dispose it.
    /// </summary>
    public virtual IDbConnection OpenConnection()
    {
        IDbConnection conn = _db.Create();
        conn.Open();
        return conn;
    }

    /// <summary>
    /// Returns null when the id does not exist. The lock only lasts as long as tx, so this is meant
    /// to be called inside the transaction that performs the write.
    /// </summary>
    public virtual IDictionary<string, object?>? LoadForWrite(
        IDbConnection conn, IDbTransaction tx, int id)
    {
        var row = conn.QueryFirstOrDefault(LoadForWriteSql, new { id }, tx);
        return row is null ? null : ((IDictionary<string, object?>)row).AsDict();
    }

    public virtual int Update(IDbConnection conn, IDbTransaction tx,
        int id, CarrieraForm f, DateTime daData, DateTime? aData) =>
        conn.Execute(UpdateSql, new
        {
            id, daData, aData, f.IdFunzione, f.IdQualifica, f.Note
        }, tx);

    public virtual int Delete(IDbConnection conn, IDbTransaction tx, int id) =>
        conn.Execute(
            "DELETE FROM PER_CARRIERE WHERE ID_CARRIERA = @id",
            new { id }, tx);

    /// <summary>
    /// Maps the aliased column onto the record; returns null for an unknown id.
    /// </summary>
    public virtual CarrieraMeta? LoadMeta(int id)
    {
        using var conn = _db.Create();
        return conn.QueryFirstOrDefault<CarrieraMeta>(
            "SELECT ID_DIPENDENTE AS IdDipendente FROM PER_CARRIERE " +
                "WHERE ID_CARRIERA = @id",
            new { id });
    }
}

public sealed record CarrieraMeta(int IdDipendente);

public sealed class CarrieraWriteService
{
    private readonly CarrieraWriteRepository _repo;

    public CarrieraWriteService(CarrieraWriteRepository repo) => _repo = repo;

    public int Create(int idDipendente, CarrieraForm f)
    {
        var (da, a) = CarrieraRules.Validate(f);
        return _repo.Create(idDipendente, f, da, a);
    }

    public (int Id, string Version) CreateVersioned(
        int idDipendente, CarrieraForm f)
    {
        var (da, a) = CarrieraRules.Validate(f);
        return _repo.CreateVersioned(idDipendente, f, da, a);
    }

    public void Update(int idDipendente, int id, CarrieraForm f) =>
        Update(idDipendente, id, f, null);

    public void Delete(int idDipendente, int id) => Delete(idDipendente, id, null);

    /// <summary>
    /// The order of steps matters. The row is loaded and locked, then checked for ownership, then
    /// the form is validated, then the version is compared. So a missing or foreign row is reported
    /// before form errors. If anything throws before Commit, disposing the uncommitted transaction
    /// rolls it back and nothing is written.
    /// </summary>
    public string? Update(int idDipendente, int id, CarrieraForm f,
        string? expectedVersion)
    {
        using var conn = _repo.OpenConnection();
        using var tx = conn.BeginTransaction();
        var (wording, deleted) = Wording(id);
        var row = RequireScopedRow(conn, tx, idDipendente, id,
            expectedVersion, deleted);
        var (da, a) = CarrieraRules.Validate(f);
        RowVersion.Ensure(expectedVersion, row,
            CarrieraWriteRepository.VersionColumns, wording, deleted);

        // A zero count is still reported as not found, even though the row was just read under
        // lock.
        if (_repo.Update(conn, tx, id, f, da, a) == 0)
            throw ApiException.NotFound(NotFound(id));
        // A new token is returned only when the caller used versioning; otherwise the method
        // returns null.
        var version = expectedVersion is null ? null : RowVersion.Of(
            _repo.LoadForWrite(conn, tx, id)!,
            CarrieraWriteRepository.VersionColumns);
        tx.Commit();
        return version;
    }

    /// <summary>
    /// Follows the same lock, ownership and version steps as Update but skips form validation.
    /// </summary>
    public void Delete(int idDipendente, int id, string? expectedVersion)
    {
        using var conn = _repo.OpenConnection();
        using var tx = conn.BeginTransaction();
        var (wording, deleted) = Wording(id);
        var row = RequireScopedRow(conn, tx, idDipendente, id,
            expectedVersion, deleted);
        RowVersion.Ensure(expectedVersion, row,
            CarrieraWriteRepository.VersionColumns, wording, deleted);

        if (_repo.Delete(conn, tx, id) == 0)
            throw ApiException.NotFound(NotFound(id));
        tx.Commit();
    }

    static string NotFound(int id) => $"Carriera {id} inesistente";

    static (string Wording, string Deleted) Wording(int id) =>
        RowVersion.Wording($"La riga {id} della carriera", 'a');

    /// <summary>
    /// Loads the locked row and passes it to RowVersion.EnsureOwned. The predicate checks that the
    /// row's ID_DIPENDENTE equals the employee in the request, and the call also gets the not-found
    /// and deleted messages. The row it returns is the one Ensure later checks the version against.
    /// </summary>
    IDictionary<string, object?> RequireScopedRow(
        IDbConnection conn, IDbTransaction tx, int idDipendente, int id,
        string? expectedVersion, string deleted) =>
        RowVersion.EnsureOwned(
            expectedVersion,
            _repo.LoadForWrite(conn, tx, id),
            r => Cols.IntOr(r, "ID_DIPENDENTE") == idDipendente,
            NotFound(id), deleted);
}
