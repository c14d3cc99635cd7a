/*
 * Writes reminder rows in DIS_PROMEMORIA through Dapper. Each operation has two overloads: one
 * that gets its own connection from the factory, and one that works on the caller's connection and
 * optional transaction so several steps can share one unit of work. Create and Delete open and
 * commit their own transaction, while Update, UpdateMoving and Close run without one. Create draws
 * the new id from a sequence before inserting, Close can rebuild the start and end timestamps from
 * day fractions, and LoadForWrite takes an update lock so a read followed by a write in the same
 * transaction works on a stable row.
 */
using System.Collections.Concurrent;
using Dapper;
using Syrilio.Common;
using Syrilio.Config;
using System.Data;

namespace Syrilio.Promemoria;

#region repository

public class PromemoriaWriteRepository
{
    #region constants
    /// <summary>
    /// Name of the sequence from which Create draws each new ID_PROMEMORIA, inside the caller's
    /// transaction.
    /// </summary>
    private const string SeqName = "DIS_ID_PROMEMORIA";

    // Columns shared by every module; module-specific columns are appended by VersionColumns.
    public static readonly IReadOnlyList<string> CommonVersionColumns =
        ["ID_TIPO_PROMEMORIA", "ID_STATO_PROMEMORIA", "DESCR_PROMEMORIA", "PROMEMORIA_GRUPPO",
         "DATA_INIZIO_PROMEMORIA", "ORARIO_INIZIO", "DATA_FINE_PROMEMORIA", "ORARIO_FINE",
         "ID_ESECUTORE", "DATA_CHIUSURA", "NOTE_CHIUSURA", "ID_UTENTE_CHIUSURA"];

    // Per-module match columns, computed once per config.
    private static readonly ConcurrentDictionary<PromemoriaModuleConfig, IReadOnlyList<string>> VersionColumnsByModule = new();

    /// <summary>
    /// Under concurrent first calls GetOrAdd may run the factory more than once, but only one list
    /// is kept and every caller then sees it. For example, a config with IncludeContatto and
    /// IncludeFase set gives the 12 common columns followed by ASF_CF_ID_CONTATTO and
    /// ASF_PR_ID_FASE, which is 14 in all. Optional columns are always appended in the order
    /// contatto, fase, interfaccia.
    /// </summary>
    public static IReadOnlyList<string> VersionColumns(PromemoriaModuleConfig m) =>
        VersionColumnsByModule.GetOrAdd(m, static cfg =>
        {
            // Copies the shared list so that the appends below never alter CommonVersionColumns.
            var cols = new List<string>(CommonVersionColumns);
            if (cfg.IncludeContatto) cols.Add("ASF_CF_ID_CONTATTO");
            if (cfg.IncludeFase) cols.Add("ASF_PR_ID_FASE");
            if (cfg.IncludeInterfaccia) cols.Add("ASF_PR_ID_INTERF");
            return cols;
        });

    #endregion

    private readonly IDbConnectionFactory _db;
    public PromemoriaWriteRepository(IDbConnectionFactory db) => _db = db;

    /// <summary>
    /// Opens the connection explicitly because BeginTransaction needs an open connection. If the
    /// insert throws, the transaction is disposed without Commit and the sequence draw and insert
    /// are not committed.
    /// </summary>
    public virtual int Create(PromemoriaModuleConfig m, int idItem, PromemoriaForm f, PromemoriaTimes t, int userId)
    {
        using var conn = _db.Create(); conn.Open();
        using var tx = conn.BeginTransaction();
        var id = Create(conn, tx, m, idItem, f, t, userId);
        tx.Commit();
        return id;
    }

    public virtual int Create(IDbConnection conn, IDbTransaction? tx, PromemoriaModuleConfig m, int idItem, PromemoriaForm f, PromemoriaTimes t, int userId)
    {
        // The id is taken before the INSERT and on the same connection and transaction, so a
        // rollback covers both steps. The connection must already be open.
        var id = Sequences.NextId(conn, tx, SeqName);
        // The insert also stamps ID_UTENTE_ULT_MOD / DATA_ULTIMA_MOD with the creation values.
        conn.Execute(
            @"
            INSERT INTO DIS_PROMEMORIA
              (ID_PROMEMORIA, KORD_APP, ID_ITEM, ID_TIPO_PROMEMORIA, ID_STATO_PROMEMORIA, DESCR_PROMEMORIA, PROMEMORIA_GRUPPO,
               DATA_INIZIO_PROMEMORIA, ORARIO_INIZIO, DATA_FINE_PROMEMORIA, ORARIO_FINE,
               ID_ESECUTORE, ASF_CF_ID_CONTATTO, ASF_PR_ID_FASE, ASF_PR_ID_INTERF, RISERVATO, ID_UTENTE_INS, DATA_INS, ID_UTENTE_ULT_MOD, DATA_ULTIMA_MOD)
            VALUES
              (@id, @kordApp, @idItem, @idTipo, @idStato, @descr, @gruppo,
               @dataInizio, @orarioInizio, @dataFine, @orarioFine,
               @idEsec, @idContatto, @idFase, @idInterf, 'N', @userId, GETDATE(), @userId, GETDATE())",
            new { id, kordApp = m.KordApp, idItem, idTipo = f.IdTipo, idStato = f.IdStato, descr = f.Descrizione, gruppo = Gruppo(f),
                  dataInizio = t.DataInizio, orarioInizio = t.OrarioInizio, dataFine = t.DataFine, orarioFine = t.OrarioFine,
                  idEsec = f.IdEsecutore, idContatto = f.IdContatto, idFase = f.IdFase, idInterf = f.IdInterfaccia,
                  userId }, tx);
        // RISERVATO is always 'N' on creation, and both timestamps use the database server's
        // clock. The contatto, fase and interfaccia ids are written whatever the module flags say.
        return id;
    }

    /// <summary>
    /// The connection is not opened here; Dapper opens a closed connection for the single call and
    /// closes it again.
    /// </summary>
    public virtual int Update(int id, PromemoriaForm f, PromemoriaTimes t, int userId)
    {
        using var conn = _db.Create();
        return Update(conn, null, id, f, t, userId);
    }

    /// <summary>
    /// Overwrites every editable column with the form's values, not only the changed ones. It
    /// leaves ID_ITEM, KORD_APP and the closing fields untouched. It returns the affected row
    /// count, which is 0 when the id does not exist.
    /// </summary>
    public virtual int Update(IDbConnection conn, IDbTransaction? tx, int id, PromemoriaForm f, PromemoriaTimes t, int userId)
        => conn.Execute(
            @"
            UPDATE DIS_PROMEMORIA SET
              ID_TIPO_PROMEMORIA = @idTipo, ID_STATO_PROMEMORIA = @idStato, DESCR_PROMEMORIA = @descr, PROMEMORIA_GRUPPO = @gruppo,
              DATA_INIZIO_PROMEMORIA = @dataInizio, ORARIO_INIZIO = @orarioInizio,
              DATA_FINE_PROMEMORIA = @dataFine, ORARIO_FINE = @orarioFine, ID_ESECUTORE = @idEsec,
              ASF_CF_ID_CONTATTO = @idContatto,
              ASF_PR_ID_FASE = @idFase, ASF_PR_ID_INTERF = @idInterf,
              ID_UTENTE_ULT_MOD = @userId, DATA_ULTIMA_MOD = GETDATE()
            WHERE ID_PROMEMORIA = @id",
            new { id, idTipo = f.IdTipo, idStato = f.IdStato, descr = f.Descrizione, gruppo = Gruppo(f),
                  dataInizio = t.DataInizio, orarioInizio = t.OrarioInizio, dataFine = t.DataFine, orarioFine = t.OrarioFine,
                  idEsec = f.IdEsecutore, idContatto = f.IdContatto, idFase = f.IdFase, idInterf = f.IdInterfaccia,
                  userId },
            tx);

    // Used by the move — same SQL as Update, also sets ID_ITEM.
    public virtual int UpdateMoving(int id, int targetIdItem, PromemoriaForm f, PromemoriaTimes t, int userId)
    {
        // Same connection handling as Update: there is no transaction, and Dapper opens the
        // connection for the call.
        using var conn = _db.Create();
        return UpdateMoving(conn, null, id, targetIdItem, f, t, userId);
    }

    /// <summary>
    /// Only ID_ITEM changes ownership; KORD_APP is left as stored, so the target item is assumed to
    /// belong to the same app.
    /// </summary>
    public virtual int UpdateMoving(IDbConnection conn, IDbTransaction? tx, int id, int targetIdItem, PromemoriaForm f, PromemoriaTimes t, int userId)
        => conn.Execute(
            @"
            UPDATE DIS_PROMEMORIA SET
              ID_ITEM = @targetIdItem,
              ID_TIPO_PROMEMORIA = @idTipo, ID_STATO_PROMEMORIA = @idStato, DESCR_PROMEMORIA = @descr, PROMEMORIA_GRUPPO = @gruppo,
              DATA_INIZIO_PROMEMORIA = @dataInizio, ORARIO_INIZIO = @orarioInizio,
              DATA_FINE_PROMEMORIA = @dataFine, ORARIO_FINE = @orarioFine, ID_ESECUTORE = @idEsec,
              ASF_CF_ID_CONTATTO = @idContatto,
              ASF_PR_ID_FASE = @idFase, ASF_PR_ID_INTERF = @idInterf,
              ID_UTENTE_ULT_MOD = @userId, DATA_ULTIMA_MOD = GETDATE()
            WHERE ID_PROMEMORIA = @id",
            new { id, targetIdItem,
                  idTipo = f.IdTipo, idStato = f.IdStato, descr = f.Descrizione, gruppo = Gruppo(f),
                  dataInizio = t.DataInizio, orarioInizio = t.OrarioInizio, dataFine = t.DataFine, orarioFine = t.OrarioFine,
                  idEsec = f.IdEsecutore, idContatto = f.IdContatto, idFase = f.IdFase, idInterf = f.IdInterfaccia,
                  userId },
            tx);

    /// <summary>
    /// Never returns null, so the column gets an empty string rather than NULL. For example, "  abc
    /// " becomes "abc", and a 60-character group keeps its first 50 characters after trimming.
    /// </summary>
    private static string Gruppo(PromemoriaForm f)
    {
        var g = (f.Gruppo ?? "").Trim();
        return g.Length <= 50 ? g : g[..50];
    }

    /// <summary>Close: DATA_CHIUSURA=GETDATE, user, note, ESITO.
    /// If OrarioInizio/OrarioFine provided, also set ORARIO_INIZIO/ORARIO_FINE
    /// (fraction 0–1) and resynthesise DATA_INIZIO_PROMEMORIA / DATA_FINE_PROMEMORIA
    /// (date-at-midnight + orario seconds, fin==0 → 23:59:59 aka day end). Omitting the params leaves the times unchanged.</summary>
    public virtual int Close(int id, bool esito, string? note, double? oraInizio, double? oraFine, int userId)
    {
        using var conn = _db.Create();
        return Close(conn, null, id, esito, note, oraInizio, oraFine, userId);
    }

    /// <summary>
    /// Passing either time sets both: if only oraFine is given, ORARIO_INIZIO becomes 0 and the
    /// start moves to midnight. Both new timestamps are built on the day part of the stored
    /// DATA_INIZIO_PROMEMORIA. There is no check on DATA_CHIUSURA, so closing an already closed row
    /// overwrites its closing date, user, note and ESITO.
    /// </summary>
    public virtual int Close(IDbConnection conn, IDbTransaction? tx, int id, bool esito, string? note, double? oraInizio, double? oraFine, int userId)
    {
        var setTimes = oraInizio.HasValue || oraFine.HasValue ? 1 : 0;
        // Values strictly between 0 and 1 are kept as-is; anything else becomes 0,
        // and 0 produces 23:59:59 on the FINE end (day-end).
        var oi = oraInizio.HasValue && oraInizio.Value > 0 && oraInizio.Value < 1 ? oraInizio.Value : 0.0;
        // For example, oraFine 1.0 or -0.2 is clamped to 0.0, which the SQL below turns into
        // 23:59:59 on the start day.
        var of_ = oraFine.HasValue   && oraFine.Value   > 0 && oraFine.Value   < 1 ? oraFine.Value   : 0.0;
        // Seconds come from rounding fraction × 86400: 0.375 gives 32400 (09:00:00) and 0.5 gives
        // 43200 (12:00:00). The SQL tests @of = 0 on the already clamped value. ESITO is stored as
        // 'Y' or 'N'. Unlike Update, Close does not touch ID_UTENTE_ULT_MOD or DATA_ULTIMA_MOD.
        return conn.Execute(
            @"
            UPDATE DIS_PROMEMORIA SET
              DATA_CHIUSURA = GETDATE(), ID_UTENTE_CHIUSURA = @userId, NOTE_CHIUSURA = @note, ESITO = @esito,
              ORARIO_INIZIO = CASE WHEN @setTimes=1 THEN @oi ELSE ORARIO_INIZIO END,
              ORARIO_FINE   = CASE WHEN @setTimes=1 THEN @of ELSE ORARIO_FINE END,
              DATA_INIZIO_PROMEMORIA = CASE WHEN @setTimes=1
                THEN DATEADD(SECOND, @oiSec, CAST(CAST(DATA_INIZIO_PROMEMORIA AS DATE) AS DATETIME))
                ELSE DATA_INIZIO_PROMEMORIA END,
              DATA_FINE_PROMEMORIA = CASE WHEN @setTimes=1 THEN
                (CASE WHEN @of = 0 THEN DATEADD(SECOND, 86399, CAST(CAST(DATA_INIZIO_PROMEMORIA AS DATE) AS DATETIME))
                      ELSE DATEADD(SECOND, @ofSec, CAST(CAST(DATA_INIZIO_PROMEMORIA AS DATE) AS DATETIME)) END)
                ELSE DATA_FINE_PROMEMORIA END
            WHERE ID_PROMEMORIA = @id",
            new { id, userId, note, esito = esito ? "Y" : "N",
                  setTimes, oi, of = of_,
                  oiSec = (int)Math.Round(oi * 86400), ofSec = (int)Math.Round(of_ * 86400) }, tx);
    }

    /// <summary>Reopen: clears the closing data of a closed promemoria, on the caller's
    /// connection+transaction so it can be part of a multi-step unit of work.</summary>
    public virtual int Reopen(IDbConnection conn, IDbTransaction? tx, int id, int userId)
        => conn.Execute(
            @"
            UPDATE DIS_PROMEMORIA SET
              DATA_CHIUSURA = NULL, ID_UTENTE_CHIUSURA = NULL, ESITO = NULL, NOTE_CHIUSURA = NULL,
              ID_UTENTE_ULT_MOD = @userId, DATA_ULTIMA_MOD = GETDATE()
            WHERE ID_PROMEMORIA = @id AND DATA_CHIUSURA IS NOT NULL",
            new { id, userId }, tx);

    /// <summary>Delete promemoria + associated resources.</summary>
    public virtual int Delete(int id)
    {
        // Both deletes run in one transaction, so a failure on either leaves the resources and the
        // reminder in place.
        using var conn = _db.Create(); conn.Open();
        using var tx = conn.BeginTransaction();
        var n = Delete(conn, tx, id);
        tx.Commit();
        return n;
    }

    public virtual int Delete(IDbConnection conn, IDbTransaction? tx, int id)
    {
        // Dependent MEM_RESOURCES rows go first. The returned count covers only the DIS_PROMEMORIA
        // row, so it is 0 when the id is missing even if resources were removed.
        conn.Execute("DELETE FROM MEM_RESOURCES WHERE ID_PROMEMORIA = @id", new { id }, tx);
        return conn.Execute("DELETE FROM DIS_PROMEMORIA WHERE ID_PROMEMORIA = @id", new { id }, tx);
    }

    /// <summary>Open a connection (no transaction). Callers own <c>using</c>.</summary>
    public virtual IDbConnection OpenConnection()
    {
        // The connection is returned already open, ready for BeginTransaction and the overloads
        // that take a connection.
        var conn = _db.Create(); conn.Open();
        return conn;
    }

    /// <summary>Fetch the raw row (+ FK columns) by id, locked for update.</summary>
    public virtual IDictionary<string, object?>? LoadForWrite(IDbConnection conn, IDbTransaction? tx, int id)
    {
        // The UPDLOCK is held until the transaction ends only when tx is passed; without a
        // transaction, SQL Server releases it once the statement completes. ID_PROMEMORIA itself
        // is not selected.
        var o = conn.QueryFirstOrDefault(
            @"
            SELECT KORD_APP, ID_ITEM, ID_UTENTE_INS, ID_TIPO_PROMEMORIA, ID_STATO_PROMEMORIA, DESCR_PROMEMORIA,
                   PROMEMORIA_GRUPPO, DATA_INIZIO_PROMEMORIA, ORARIO_INIZIO, DATA_FINE_PROMEMORIA, ORARIO_FINE,
                   ID_ESECUTORE, DATA_CHIUSURA, NOTE_CHIUSURA, ID_UTENTE_CHIUSURA,
                   ASF_CF_ID_CONTATTO, ASF_PR_ID_FASE, ASF_PR_ID_INTERF
            FROM DIS_PROMEMORIA WITH (UPDLOCK, ROWLOCK) WHERE ID_PROMEMORIA = @id", new { id }, tx);
        // Returns null when no row matches; otherwise Dapper's dynamic row is treated as a
        // string-keyed dictionary before conversion.
        return o == null ? null : DapperExtensions.AsDict((IDictionary<string, object>)o);
    }

    /// <summary>Meta-only fetch for the pre-tx checks. Returns null when
    /// the row is missing.</summary>
    public virtual PromemoriaMeta? LoadMeta(int id)
    {
        // Reads without a transaction or lock, so the values can change before a later write;
        // re-read with LoadForWrite inside the transaction if they matter. Chiuso is 1 exactly
        // when DATA_CHIUSURA is set, and the result is null when the id is missing.
        using var conn = _db.Create();
        return conn.QueryFirstOrDefault<PromemoriaMeta>(
            @"
            SELECT ID_UTENTE_INS AS IdUtenteIns, KORD_APP AS KordApp, ID_ITEM AS IdItem,
                   CAST(CASE WHEN DATA_CHIUSURA IS NULL THEN 0 ELSE 1 END AS bit) AS Chiuso,
                   ID_ESECUTORE AS IdEsecutore
            FROM DIS_PROMEMORIA WHERE ID_PROMEMORIA = @id", new { id });
    }
}

/// <summary>
/// Pre-tx metadata for a promemoria row.
/// Field names match the SELECT aliases of LoadMeta verbatim.
/// </summary>
public sealed record PromemoriaMeta(int IdUtenteIns, int KordApp, int IdItem, bool Chiuso, int? IdEsecutore);
#endregion
