/*
 * Writes the dispositions of an event, which are rows in EVA_ATTIVITA. Each public method opens
 * its own connection and transaction, runs its statements through Dapper and commits, while the
 * static Insert runs inside a transaction the caller supplies. Create takes an id from a sequence,
 * inserts the row, then syncs notification settings and recomputes the event status, so all three
 * commit or roll back together. Update changes only dispositions that are still open and syncs
 * notifications only when a row was changed. Move reorders rows by swapping NRO_RIGA with the
 * nearest row in the chosen direction.
 */
using System.Data;
using Dapper;
using Syrilio.Common;
using Syrilio.Cdata;
using Syrilio.Config;

namespace Syrilio.Evento;

/// <summary>
/// Disposizioni (attività) di un evento — equivalente di
/// <c>EVA_ATTIVITA</c>. Porta di <c>WriteEventoRepository</c> della web
/// app .NET legacy.
/// </summary>
public sealed partial class DisposizioniWriteRepository
{
    /// <summary>
    /// Sequence key passed to Sequences.NextId in Insert to obtain each new ID_ATTIVITA.
    /// </summary>
    public const string SeqAttivita = "EVAN_ID_ATTIVITA";
    public const string SeqDomanda = "EVAN_ID_DOMANDA_EVENTO";

    /// <summary>
    /// Counts the other open dispositions on the same step, taking
    /// UPDLOCK+HOLDLOCK on the step siblings so concurrent writers are
    /// serialized at Read Committed.
    /// </summary>
    internal const string OtherOpenSiblingsSql = @"
            SELECT ISNULL(SUM(CASE WHEN ID_ATTIVITA<>@idAttivita THEN 1 ELSE 0 END), 0)
              FROM EVA_ATTIVITA WITH (UPDLOCK, HOLDLOCK)
             WHERE ID_EVENTO=@idEvento AND ID_STEP=@step AND DATA_EFFETTIVA IS NULL";
    /// <summary>
    /// Unlike OtherOpenSiblingsSql, this count includes every open disposition on the step, the
    /// current one too. HOLDLOCK keeps the range locks until the transaction ends, so the
    /// serialization holds only when the query runs inside a transaction.
    /// </summary>
    internal const string OpenOnStepSql = @"
            SELECT COUNT(*) FROM EVA_ATTIVITA WITH (UPDLOCK, HOLDLOCK)
             WHERE ID_EVENTO = @idEvento AND ID_STEP = @step AND DATA_EFFETTIVA IS NULL";
    /// <summary>
    /// Each public method creates, opens and disposes its own connection from this factory.
    /// </summary>
    private readonly IDbConnectionFactory _db;
    private readonly CdataWriteRepository _cdataRepo;
    private readonly CdataRepository _cdataRead;

    /// <summary>
    /// Italian user messages for a checklist save that finds its disposition already closed or
    /// already deleted.
    /// </summary>
    public const string ChecklistDispositionClosed = "La disposizione è stata chiusa da un altro utente: la check list non è stata salvata.";
    public const string ChecklistDispositionGone = "La disposizione è stata eliminata da un altro utente: la check list non è stata salvata.";

    private const string SaveInsertSql = @"
        INSERT INTO EVA_ATTIVITA
            (ID_ATTIVITA, ID_EVENTO, ID_TIPO_ATTIVITA, NRO_RIGA, DESCR_ATTIVITA, DATA_PREVISTA, ORE,
             STATO_CKL, ID_RESP_ATTIVITA, IS_FUNCTION, ORA_PREVISTA, ORARIO_FINE, NOTIFICA,
             ID_UTENTE_INS, DATA_INS, ID_UTENTE_ULT_MOD, DATA_ULTIMA_MOD,
             NOTIFY_RESPONSIBLE, NOTIFY_EXECUTOR, NOTIFY_INS_USER, NOTIFY_PER_REFERENCE, NOTIFY_CLIFOR_REFERENCE,
             NOTIFY_OTHERS, NOTIFY_INADVANCE, NOTIFY_ADVANCE_DAYS, NOTIFY_DELAYS, NOTIFY_DELAYS_DAYS,
             NOTIFY_DELAYS_CONTINUE, NOTIFY_DELAYS_CONTINUE_DAYS, NOTIFY_ONCLOSE, NOTIFY_ONEXECUTION)
        VALUES (@id, @idEvento, @idTipo, @nro, ISNULL(@descr, ''), ISNULL(@dataPrevista, GETDATE()), @ore,
                @statoCkl, @idResp, @isFunction, @oraPrevista, ISNULL(@orarioFine, 0), @notifica,
                @userId, GETDATE(), @userId, GETDATE(),
                @nResp, @nExec, @nInsUser, @nPerRef, @nCliforRef,
                @nOthers, @nInAdvance, @nAdvanceDays, @nDelays, @nDelaysDays,
                @nDelaysCont, @nDelaysContDays, @nOnClose, @nOnExec)";

    /// <summary>
    /// Also rewrites NRO_RIGA. Like Update, it matches only rows with DATA_EFFETTIVA null, so a
    /// closed disposition yields zero affected rows.
    /// </summary>
    private const string SaveUpdateSql = @"
        UPDATE EVA_ATTIVITA
           SET ID_TIPO_ATTIVITA = @idTipo, DESCR_ATTIVITA = ISNULL(@descr, ''),
               DATA_PREVISTA = ISNULL(@dataPrevista, DATA_PREVISTA), ORE = @ore,
               ID_RESP_ATTIVITA = @idResp, IS_FUNCTION = @isFunction, NRO_RIGA = @nro,
               ORA_PREVISTA = @oraPrevista, ORARIO_FINE = ISNULL(@orarioFine, 0), NOTIFICA = @notifica,
               NOTIFY_RESPONSIBLE = @nResp, NOTIFY_EXECUTOR = @nExec, NOTIFY_INS_USER = @nInsUser,
               NOTIFY_PER_REFERENCE = @nPerRef, NOTIFY_CLIFOR_REFERENCE = @nCliforRef, NOTIFY_OTHERS = @nOthers,
               NOTIFY_INADVANCE = @nInAdvance, NOTIFY_ADVANCE_DAYS = @nAdvanceDays,
               NOTIFY_DELAYS = @nDelays, NOTIFY_DELAYS_DAYS = @nDelaysDays,
               NOTIFY_DELAYS_CONTINUE = @nDelaysCont, NOTIFY_DELAYS_CONTINUE_DAYS = @nDelaysContDays,
               NOTIFY_ONCLOSE = @nOnClose, NOTIFY_ONEXECUTION = @nOnExec,
               ID_UTENTE_ULT_MOD = @userId, DATA_ULTIMA_MOD = GETDATE()
         WHERE ID_ATTIVITA = @idAttivita AND ID_EVENTO = @idEvento AND DATA_EFFETTIVA IS NULL";

    /// <summary>
    /// Returns two result sets: a single row when the disposition exists, then its questions. The
    /// {LOCK} token is not valid T-SQL, so it must be replaced in the text before execution.
    /// </summary>
    private const string DomandeVersionSql = @"
        SELECT 1 AS P FROM EVA_ATTIVITA{LOCK} WHERE ID_ATTIVITA = @idAttivita;
        SELECT ID_DOMANDA, NRO_RIGA, RIFERIMENTI, DESCR_DOMANDA, MANDATORY, ID_EVA_RESULTS_TYPE, NOTE
        FROM EVA_DOMANDE_EVENTO WHERE ID_ATTIVITA = @idAttivita";

    public const string EventoAlreadyClosedByOther = "L'evento è già stato chiuso da un altro utente: ricarica la pagina.";

    /// <summary>
    /// These 14 columns pair positionally with the 14 parameters in StepNotifyInsertValues, so a
    /// change to the order of one needs the same change in the other.
    /// </summary>
    private const string StepNotifyInsertCols = @"
                 NOTIFY_RESPONSIBLE, NOTIFY_EXECUTOR, NOTIFY_OTHERS, NOTIFY_INADVANCE, NOTIFY_ADVANCE_DAYS,
                 NOTIFY_ONEXECUTION, NOTIFY_ONCLOSE, NOTIFY_DELAYS, NOTIFY_DELAYS_DAYS, NOTIFY_INS_USER,
                 NOTIFY_DELAYS_CONTINUE, NOTIFY_DELAYS_CONTINUE_DAYS, NOTIFY_PER_REFERENCE, NOTIFY_CLIFOR_REFERENCE";

    private const string StepNotifyInsertValues = "@nR, @nE, @nO, @nIA, @nAD, @nOE, @nOC, @nD, @nDD, @nIU, @nDC, @nDCD, @nPR, @nCR";

    private const string StepDispositionInsertSql = @"
            INSERT INTO EVA_ATTIVITA
                (ID_ATTIVITA, ID_EVENTO, ID_STEP, ID_TIPO_ATTIVITA, NRO_RIGA, DESCR_ATTIVITA, DATA_PREVISTA, ORE,
                 STATO_CKL, ID_RESP_ATTIVITA, ID_RESP_EVENTO, IS_FUNCTION, ORA_PREVISTA, ORARIO_FINE, NOTIFICA,
                 ID_UTENTE_INS, DATA_INS, ID_UTENTE_ULT_MOD, DATA_ULTIMA_MOD,
                 NOTIFY_RESPONSIBLE, NOTIFY_EXECUTOR, NOTIFY_OTHERS, NOTIFY_INADVANCE, NOTIFY_ADVANCE_DAYS,
                 NOTIFY_ONEXECUTION, NOTIFY_ONCLOSE, NOTIFY_DELAYS, NOTIFY_DELAYS_DAYS, NOTIFY_INS_USER,
                 NOTIFY_DELAYS_CONTINUE, NOTIFY_DELAYS_CONTINUE_DAYS, NOTIFY_PER_REFERENCE, NOTIFY_CLIFOR_REFERENCE)
            VALUES (@id, @idEvento, @step, @tipo, @nro, @descr, @data, @ore,
                    @statoCkl, @resp, @idRespEvento, @isFunc, @ora, @fine, @notifica,
                    @userId, GETDATE(), @userId, GETDATE(), @nR, @nE, @nO, @nIA, @nAD, @nOE, @nOC, @nD, @nDD, @nIU, @nDC, @nDCD, @nPR, @nCR)";

    /// <summary>
    /// Expects the step table under alias s. Yes/no flags default to 'N' and are right-trimmed,
    /// while NOTIFY_OTHERS and the day counts are passed through and may be null.
    /// </summary>
    private const string StepNotifyCols = @"
        RTRIM(ISNULL(s.NOTIFICA,'N')) AS NOTIFICA,
        RTRIM(ISNULL(s.NOTIFY_RESPONSIBLE,'N')) AS NOTIFY_RESPONSIBLE, RTRIM(ISNULL(s.NOTIFY_EXECUTOR,'N')) AS NOTIFY_EXECUTOR,
        s.NOTIFY_OTHERS, RTRIM(ISNULL(s.NOTIFY_INADVANCE,'N')) AS NOTIFY_INADVANCE, s.NOTIFY_ADVANCE_DAYS,
        RTRIM(ISNULL(s.NOTIFY_ONEXECUTION,'N')) AS NOTIFY_ONEXECUTION, RTRIM(ISNULL(s.NOTIFY_ONCLOSE,'N')) AS NOTIFY_ONCLOSE,
        RTRIM(ISNULL(s.NOTIFY_DELAYS,'N')) AS NOTIFY_DELAYS, s.NOTIFY_DELAYS_DAYS, RTRIM(ISNULL(s.NOTIFY_INS_USER,'N')) AS NOTIFY_INS_USER,
        RTRIM(ISNULL(s.NOTIFY_DELAYS_CONTINUE,'N')) AS NOTIFY_DELAYS_CONTINUE, s.NOTIFY_DELAYS_CONTINUE_DAYS,
        RTRIM(ISNULL(s.NOTIFY_PER_REFERENCE,'N')) AS NOTIFY_PER_REFERENCE, RTRIM(ISNULL(s.NOTIFY_CLIFOR_REFERENCE,'N')) AS NOTIFY_CLIFOR_REFERENCE";

    /// <summary>
    /// Italian message shown when the «Ad altri» recipients changed under the user.
    /// </summary>
    private const string AltriConflictMessage = "I destinatari «Ad altri» sono stati modificati da un altro utente: chiudi e riapri la finestra.";
    /// <summary>
    /// Same column list, in the same order, as the recipient selects below.
    /// </summary>
    private const string AltriColumns = "MAIN_ID, RECIPIENT_TYPE, RECPIENT_VALUE, IS_FUNCTION, SUB_RECPIENT_VALUE, EMAIL, NOTES";
    /// <summary>
    /// First result set is one row when the disposition exists, second is its recipients of type P,
    /// C or O. This variant filters by DETAIL_ID only, and the three below also filter by MAIN_ID.
    /// </summary>
    private const string AltriVersionSql = "SELECT 1 AS P FROM EVA_ATTIVITA{LOCK} WHERE ID_ATTIVITA = @d; SELECT MAIN_ID, RECIPIENT_TYPE, RECPIENT_VALUE, IS_FUNCTION, SUB_RECPIENT_VALUE, EMAIL, NOTES FROM NTF_RECIPIENTS WHERE KORD_APP = 14 AND DETAIL_ID = @d AND RECIPIENT_TYPE IN ('P','C','O')";
    private const string TemplAltriRowsSql = "SELECT MAIN_ID, RECIPIENT_TYPE, RECPIENT_VALUE, IS_FUNCTION, SUB_RECPIENT_VALUE, EMAIL, NOTES FROM NTF_RECIPIENTS WHERE KORD_APP = 15 AND MAIN_ID = @m AND DETAIL_ID = @d AND RECIPIENT_TYPE IN ('P','C','O')";
    /// <summary>
    /// Same two-set shape, with the existence check made against WKF_STEPS.
    /// </summary>
    private const string StepAltriVersionSql = "SELECT 1 AS P FROM WKF_STEPS{LOCK} WHERE ID_STEP = @d; SELECT MAIN_ID, RECIPIENT_TYPE, RECPIENT_VALUE, IS_FUNCTION, SUB_RECPIENT_VALUE, EMAIL, NOTES FROM NTF_RECIPIENTS WHERE KORD_APP = 15 AND MAIN_ID = @m AND DETAIL_ID = @d AND RECIPIENT_TYPE IN ('P','C','O')";
    /// <summary>
    /// Same two-set shape, with the existence check made against EVA_TEMPL_ATTIVITA.
    /// </summary>
    private const string DispAltriVersionSql = "SELECT 1 AS P FROM EVA_TEMPL_ATTIVITA{LOCK} WHERE ID_TEMPL_ATTIVITA = @d; SELECT MAIN_ID, RECIPIENT_TYPE, RECPIENT_VALUE, IS_FUNCTION, SUB_RECPIENT_VALUE, EMAIL, NOTES FROM NTF_RECIPIENTS WHERE KORD_APP = 15 AND MAIN_ID = @m AND DETAIL_ID = @d AND RECIPIENT_TYPE IN ('P','C','O')";

    public DisposizioniWriteRepository(IDbConnectionFactory db, CdataWriteRepository cdataRepo, CdataRepository cdataRead)
    {
        _db = db;
        _cdataRepo = cdataRepo;
        _cdataRead = cdataRead;
    }

    // A default CDATA reader over the same factory serves callers that
    // don't carry their own CDATA context.
    public DisposizioniWriteRepository(IDbConnectionFactory db, CdataWriteRepository cdataRepo)
        : this(db, cdataRepo, new CdataRepository(db, new CdataModuleLabel(db)))
    { }

    /// <summary>
    /// Builds both the CDATA writer and the CDATA reader over the one factory.
    /// </summary>
    public DisposizioniWriteRepository(IDbConnectionFactory db)
        : this(db, new CdataWriteRepository(db), new CdataRepository(db, new CdataModuleLabel(db)))
    { }

    /// <summary>
    /// Returns the id of the new disposition.
    /// </summary>
    public int Create(int idEvento, EventoDisposizioneForm f, int userId)
    {
        using var conn = _db.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();
        var newId = Insert(conn, tx, idEvento, f, userId);
        // The disposition's notification flags are propagated after the insert.
        SyncDispositionNotifications(conn, tx, idEvento, newId, f);
        // STATO_EVENTO is recomputed after the new disposition is added.
        RecomputeStatus(conn, tx, idEvento);
        // Commit comes only after the sync and the recompute. If either throws, the transaction is
        // disposed without a commit, and the ADO.NET provider then rolls back the insert as well.
        tx.Commit();
        return newId;
    }

    /// <summary>
    /// Static so a disposition can be added inside another transaction. It neither syncs
    /// notifications nor recomputes status; Create does both after calling it.
    /// </summary>
    public static int Insert(IDbConnection conn, IDbTransaction tx, int idEvento, EventoDisposizioneForm f, int userId)
    {
        // Single transaction (tx is the caller's, committed by the caller):
        // sequence increment + row insert are one atomic unit.
        var newId = Sequences.NextId(conn, tx, SeqAttivita);
        // NRO_RIGA is one more than the event's highest row: rows 1, 2 and 5 give 6, and an event
        // with no rows gives 1. STATO_CKL always starts at 'N'. A null due date becomes the
        // current time and a null end time becomes 0.
        conn.Execute(
            """
            INSERT INTO EVA_ATTIVITA
                  (ID_ATTIVITA, ID_EVENTO, ID_TIPO_ATTIVITA, NRO_RIGA, DESCR_ATTIVITA, DATA_PREVISTA, ORE,
                   STATO_CKL, ID_RESP_ATTIVITA, IS_FUNCTION, ORA_PREVISTA, ORARIO_FINE, NOTIFICA,
                   ID_UTENTE_INS, DATA_INS, ID_UTENTE_ULT_MOD, DATA_ULTIMA_MOD,
                   NOTIFY_RESPONSIBLE, NOTIFY_EXECUTOR, NOTIFY_INS_USER, NOTIFY_PER_REFERENCE, NOTIFY_CLIFOR_REFERENCE,
                   NOTIFY_OTHERS, NOTIFY_INADVANCE, NOTIFY_ADVANCE_DAYS, NOTIFY_DELAYS, NOTIFY_DELAYS_DAYS,
                   NOTIFY_DELAYS_CONTINUE, NOTIFY_DELAYS_CONTINUE_DAYS, NOTIFY_ONCLOSE, NOTIFY_ONEXECUTION)
              VALUES (@id, @idEvento, @idTipo,
                      (SELECT ISNULL(MAX(NRO_RIGA), 0) + 1 FROM EVA_ATTIVITA WHERE ID_EVENTO = @idEvento),
                      @descr, ISNULL(@dataPrevista, GETDATE()), @ore, 'N', @idResp, @isFunction,
                      @oraPrevista, ISNULL(@orarioFine, 0), @notifica,
                      @userId, GETDATE(), @userId, GETDATE(),
                      @nResp, @nExec, @nInsUser, @nPerRef, @nCliforRef,
                      @nOthers, @nInAdvance, @nAdvanceDays, @nDelays, @nDelaysDays,
                      @nDelaysCont, @nDelaysContDays, @nOnClose, @nOnExec)
            """, Args(f, newId, idEvento, userId), tx);
        return newId;
    }

    public int Update(int idEvento, int idAttivita, EventoDisposizioneForm f, int userId)
    {
        using var conn = _db.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();
        var rows = conn.Execute("""
            UPDATE EVA_ATTIVITA
                 SET ID_TIPO_ATTIVITA = @idTipo, DESCR_ATTIVITA = @descr,
                     DATA_PREVISTA = ISNULL(@dataPrevista, DATA_PREVISTA), ORE = @ore,
                     ID_RESP_ATTIVITA = @idResp, IS_FUNCTION = @isFunction,
                     ORA_PREVISTA = @oraPrevista, ORARIO_FINE = ISNULL(@orarioFine, 0), NOTIFICA = @notifica,
                     NOTIFY_RESPONSIBLE = @nResp, NOTIFY_EXECUTOR = @nExec, NOTIFY_INS_USER = @nInsUser,
                     NOTIFY_PER_REFERENCE = @nPerRef, NOTIFY_CLIFOR_REFERENCE = @nCliforRef, NOTIFY_OTHERS = @nOthers,
                     NOTIFY_INADVANCE = @nInAdvance, NOTIFY_ADVANCE_DAYS = @nAdvanceDays,
                     NOTIFY_DELAYS = @nDelays, NOTIFY_DELAYS_DAYS = @nDelaysDays,
                     NOTIFY_DELAYS_CONTINUE = @nDelaysCont, NOTIFY_DELAYS_CONTINUE_DAYS = @nDelaysContDays,
                     NOTIFY_ONCLOSE = @nOnClose, NOTIFY_ONEXECUTION = @nOnExec,
                     ID_UTENTE_ULT_MOD = @userId, DATA_ULTIMA_MOD = GETDATE()
               WHERE ID_ATTIVITA = @idAttivita AND ID_EVENTO = @idEvento AND DATA_EFFETTIVA IS NULL
            """, Args(f, idAttivita, idEvento, userId), tx);
        // Skipping the sync when nothing was updated leaves the notification settings of a closed
        // or missing disposition untouched.
        if (rows > 0)
        {
            SyncDispositionNotifications(conn, tx, idEvento, idAttivita, f);
        }
        // Committing with zero rows is harmless because nothing was written.
        tx.Commit();
        return rows;
    }

    /// <summary>
    /// Returns the count from DeleteOpenAttivita, run in its own transaction.
    /// </summary>
    public int Delete(int idEvento, int idAttivita)
    {
        using var conn = _db.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();
        var rows = DeleteOpenAttivita(conn, tx, idEvento, idAttivita);
        tx.Commit();
        return rows;
    }

    /// <summary>
    /// Up/down swap: swaps NRO_RIGA with the adjacent disposition
    /// (no-op at the edges).
    /// </summary>
    public bool Move(int idEvento, int idAttivita, bool up)
    {
        using var conn = _db.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();
        // Null means the disposition does not exist under this event, so the method rolls back and
        // reports no move.
        var nro = conn.QueryFirstOrDefault<int?>(
            "SELECT NRO_RIGA FROM EVA_ATTIVITA WHERE ID_ATTIVITA = @idAttivita AND ID_EVENTO = @idEvento",
            new { idAttivita, idEvento }, tx);
        if (nro is null)
        {
            tx.Rollback();
            return false;
        }
        // Up takes the largest NRO_RIGA below the current one and down takes the smallest above
        // it, so gaps are skipped. With rows 1, 3 and 4, moving 3 up picks row 1. These lookups
        // ignore DATA_EFFETTIVA, so closed rows can be swap partners.
        var neighborSql = up
            ? "SELECT TOP 1 ID_ATTIVITA AS Id, NRO_RIGA AS Nro FROM EVA_ATTIVITA WHERE ID_EVENTO = @idEvento AND NRO_RIGA < @curNro ORDER BY NRO_RIGA DESC"
            : "SELECT TOP 1 ID_ATTIVITA AS Id, NRO_RIGA AS Nro FROM EVA_ATTIVITA WHERE ID_EVENTO = @idEvento AND NRO_RIGA > @curNro ORDER BY NRO_RIGA ASC";
        var nb = conn.QueryFirstOrDefault(neighborSql, new { idEvento, curNro = nro }, tx);
        // No neighbour means the row is already first (up) or last (down), so this is the edge
        // no-op.
        if (nb is null)
        {
            tx.Rollback();
            return false;
        }
        // The dynamic row exposes the Id and Nro aliases from the neighbour query.
        int nbId = nb.Id, nbNro = nb.Nro, curNro = nro.Value;
        // One UPDATE with CASE swaps both values at once. In the example the moved row gets 1 and
        // the neighbour gets 3, and no intermediate state with duplicate values is written.
        var rows = conn.Execute(
            """
            UPDATE EVA_ATTIVITA
                 SET NRO_RIGA = CASE ID_ATTIVITA WHEN @idAttivita THEN @nbNro ELSE @curNro END
               WHERE ID_ATTIVITA IN (@idAttivita, @nbId) AND ID_EVENTO = @idEvento
            """, new { idAttivita, nbNro, curNro, nbId, idEvento }, tx);
        tx.Commit();
        // True only when both rows were updated.
        return rows == 2;
    }
}
