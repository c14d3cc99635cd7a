/*
 * Handles the write side of an event's dispositions (EVA_ATTIVITA rows) and their notification
 * recipients. Each mutating public method opens its own connection and transaction and commits
 * only after every step, including RecomputeStatus, has run. AddMultipleFromStep builds a
 * disposition from a template step and calls SeedDispositionNotifications, which copies the step's
 * P/C/O recipients and then calls SyncDispositionNotifications to rebuild the R/E/I rows and
 * statuses. Recipients live in NTF_RECIPIENTS under KORD_APP=14, keyed by DETAIL_ID = disposition
 * id, and NTF_STATUS rows point at them, so statuses are always cleared before recipients are
 * deleted. The P/C/O save path is guarded by a version check and regenerates NOTIFY_OTHERS.
 */
using System.Data;
using Dapper;
using Syrilio.Cdata;
using Syrilio.Common;
using Syrilio.Config;

namespace Syrilio.Evento;

/// <summary>
/// Disposizioni WRITE side (§50).
/// </summary>
public sealed partial class DisposizioniWriteRepository
{
    /// <summary>
    /// Returns the new disposition id, or 0 after a rollback when the event has no template or the
    /// step is not part of that template.
    /// </summary>
    public int AddMultipleFromStep(int idEvento, int idStep, int userId)
    {
        using var conn = _db.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();
        // A NULL template on the event is turned into 0 and handled as "no template".
        var idTemplate = conn.ExecuteScalar<int?>("SELECT ID_TEMPLATE_EVENTO FROM EVA_TESTATA_EVENTO WHERE ID_EVENTO = @idEvento", new { idEvento }, tx) ?? 0;
        if (idTemplate == 0) { tx.Rollback(); return 0; }

        // ISNULL/RTRIM turn missing flags into 'N' and strip padding, so the 'Y'/'N' and
        // executor-type checks below compare clean values.
        const string sqlStep = @"
            SELECT RTRIM(ISNULL(s.STEP_DESCRIPTION,'')) AS DESCR, s.ID_TIPO_ATTIVITA,
                   RTRIM(ISNULL(s.EXECUTOR_TYPE,'')) AS EXECUTOR_TYPE, s.ID_DIPENDENTE, RTRIM(ISNULL(s.IS_FUNCTION,'N')) AS IS_FUNCTION,
                   s.ORARIO_INIZIO, s.ORARIO_FINE, 
        RTRIM(ISNULL(s.NOTIFICA,'N')) AS NOTIFICA,
        RTRIM(ISNULL(s.NOTIFY_RESPONSIBLE,'N')) AS NOTIFY_RESPONSIBLE, RTRIM(ISNULL(s.NOTIFY_EXECUTOR,'N')) AS NOTIFY_EXECUTOR,
        s.NOTIFY_OTHERS, RTRIM(ISNULL(s.NOTIFY_INADVANCE,'N')) AS NOTIFY_INADVANCE, s.NOTIFY_ADVANCE_DAYS,
        RTRIM(ISNULL(s.NOTIFY_ONEXECUTION,'N')) AS NOTIFY_ONEXECUTION, RTRIM(ISNULL(s.NOTIFY_ONCLOSE,'N')) AS NOTIFY_ONCLOSE,
        RTRIM(ISNULL(s.NOTIFY_DELAYS,'N')) AS NOTIFY_DELAYS, s.NOTIFY_DELAYS_DAYS, RTRIM(ISNULL(s.NOTIFY_INS_USER,'N')) AS NOTIFY_INS_USER,
        RTRIM(ISNULL(s.NOTIFY_DELAYS_CONTINUE,'N')) AS NOTIFY_DELAYS_CONTINUE, s.NOTIFY_DELAYS_CONTINUE_DAYS,
        RTRIM(ISNULL(s.NOTIFY_PER_REFERENCE,'N')) AS NOTIFY_PER_REFERENCE, RTRIM(ISNULL(s.NOTIFY_CLIFOR_REFERENCE,'N')) AS NOTIFY_CLIFOR_REFERENCE
            FROM WKF_STEPS s WHERE s.ID_STEP = @idStep AND s.ID_TEMPLATE_EVENTO = @idTemplate";
        var stp = conn.QueryFirstOrDefault<dynamic?>(sqlStep, new { idStep, idTemplate }, tx);
        if (stp is null) { tx.Rollback(); return 0; }

        Dictionary<string, object?> d = DapperExtensions.AsDict((IDictionary<string, object?>)stp);
        int? idDip = null;
        // A responsible employee is set only for executor type "M" that is not a function. Any
        // other case, or an ID_DIPENDENTE of 0, leaves it null.
        if ((Cols.Str(d, "EXECUTOR_TYPE") ?? "").Trim() == "M" && !Cols.IsY(d, "IS_FUNCTION"))
        {
            int id = Cols.IntOr(d, "ID_DIPENDENTE", 0);
            idDip = id > 0 ? id : null;
        }
        // Times are kept only when the driver returns them as double (fractions of a day);
        // anything else becomes null.
        double? ora1 = d.TryGetValue("ORARIO_INIZIO", out var o1) && o1 is double ora1d ? ora1d : null;
        double? ora2 = d.TryGetValue("ORARIO_FINE", out var o2) && o2 is double ora2d ? ora2d : null;
        // Hours = day fraction × 24, e.g. 0.375 (09:00) to 0.5 (12:00) gives 0.125 × 24 = 3. If
        // either time is missing the duration is 0.
        double durata = ora1 != null && ora2 != null ? (ora2.Value - ora1.Value) * 24 : 0;
        string descr = Cols.Str(d, "DESCR") ?? "";

        // Next row number is MAX+1 within the event, so the first disposition gets 1. It is read
        // inside the same transaction as the insert.
        int nro = conn.ExecuteScalar<int>("SELECT ISNULL(MAX(NRO_RIGA),0)+1 FROM EVA_ATTIVITA WHERE ID_EVENTO=@idEvento", new { idEvento }, tx);
        int idAtt = Sequences.NextId(conn, tx, SeqAttivita);

        const string sqlIns = @"
            INSERT INTO EVA_ATTIVITA
                (ID_ATTIVITA, ID_EVENTO, ID_STEP, ID_TIPO_ATTIVITA, NRO_RIGA, DESCR_ATTIVITA, DATA_PREVISTA, ORE,
                 STATO_CKL, ID_RESP_ATTIVITA, IS_FUNCTION, ORA_PREVISTA, ORARIO_FINE, NOTIFICA,
                 ID_UTENTE_INS, DATA_INS, ID_UTENTE_ULT_MOD, DATA_ULTIMA_MOD,
                 NOTIFY_RESPONSIBLE, NOTIFY_EXECUTOR, NOTIFY_OTHERS, NOTIFY_INADVANCE, NOTIFY_ADVANCE_DAYS,
                 NOTIFY_ONEXECUTION, NOTIFY_ONCLOSE, NOTIFY_DELAYS, NOTIFY_DELAYS_DAYS, NOTIFY_INS_USER,
                 NOTIFY_DELAYS_CONTINUE, NOTIFY_DELAYS_CONTINUE_DAYS, NOTIFY_PER_REFERENCE, NOTIFY_CLIFOR_REFERENCE)
            VALUES (@id, @idEvento, @step, @tipo, @nro, @descr, GETDATE(), @ore,
                    'N', @resp, 'N', @ora, @fine, @notifica,
                    @userId, GETDATE(), @userId, GETDATE(), @nR, @nE, @nO, @nIA, @nAD, @nOE, @nOC, @nD, @nDD, @nIU, @nDC, @nDCD, @nPR, @nCR)";
        // The SQL also needs @nR…@nCR, which are not in the anonymous object, so they must come
        // through WithStepNotify from the step row. DATA_PREVISTA is today, STATO_CKL and
        // IS_FUNCTION are fixed at 'N', and missing times are stored as 0.
        conn.Execute(sqlIns, WithStepNotify(d, new { id = idAtt, idEvento, step = idStep, tipo = Cols.IntOr(d, "ID_TIPO_ATTIVITA", 0), nro,
            descr, ore = durata, resp = idDip, ora = ora1 ?? 0, fine = ora2 ?? 0, notifica = Cols.Str(d, "NOTIFICA") ?? "N", userId }), tx);

        // Seed this disposition's rows from the template step's per-disposition recipients, then
        // apply its per-disposition notification toggles.
        SeedDispositionNotifications(conn, tx, idTemplate, idStep, idEvento, idAtt,
            StepNotifyForm(d, descr, DateTime.Today, durata, idDip, false, ora1, ora2));

        // Status is recomputed inside the transaction, so the event state and the new disposition
        // are committed together.
        RecomputeStatus(conn, tx, idEvento);
        tx.Commit();
        return idAtt;
    }

    /// <summary>
    /// Returns false when the event is not closed (state 9) or does not exist. It throws a
    /// validation error when the parameters forbid reopening.
    /// </summary>
    public bool ReopenEvento(int idEvento)
    {
        using var conn = _db.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();

        // TOP 1 has no ORDER BY. With no parameter row the value is null, and EventoReopenRule
        // decides what null means.
        string? consenti = conn.ExecuteScalar<string?>(
            "SELECT TOP 1 RTRIM(ISNULL(IMPEDISCI_RIAPERTURA,'N')) FROM EVA_PARAMETRI", null, tx);
        if (EventoReopenRule.IsForbidden(consenti))
        {
            tx.Rollback();
            throw ApiException.Validation("riapertura", "La riapertura degli eventi non è consentita.");
        }

        // The state filter makes the update a no-op for open events. A closed event moves to state
        // 3 and loses its gravity, closure date and closing user.
        int n = conn.Execute(@"
            UPDATE EVA_TESTATA_EVENTO
               SET ID_GRAVITA=NULL, DATA_CHIUSURA=NULL, ID_UTENTE_CHIUS=NULL, ID_STATO_EVENTO=3
             WHERE ID_EVENTO=@idEvento AND ID_STATO_EVENTO=9", new { idEvento }, tx);
        if (n == 0) { tx.Rollback(); return false; }

        RecomputeStatus(conn, tx, idEvento);
        tx.Commit();
        return true;
    }

    /// <summary>
    /// Throws NotFound, Conflict (already closed) or validation errors. On any throw the
    /// transaction is disposed without commit. hasDatiP is only passed on to the CDATA reader.
    /// </summary>
    public void ChiudiEvento(int idEvento, int? gravita, int userId, bool hasDatiP = true)
    {
        using var conn = _db.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();

        // LEFT JOIN keeps events without a typology, and their default gravity comes back as 0.
        var head = (IDictionary<string, object?>?)(object?)conn.QueryFirstOrDefault<dynamic?>(@"
            SELECT RTRIM(ISNULL(e.WORKFLOW_TYPE,'N')) AS WT, e.ID_STATO_EVENTO AS STATO, ISNULL(t.ID_GRAVITA_DEFAULT,0) AS GDEF
            FROM EVA_TESTATA_EVENTO e LEFT JOIN EVA_TIPOLOGIE_EVENTO t ON t.ID_TIPOLOGIA = e.ID_TIPOLOGIA
            WHERE e.ID_EVENTO = @idEvento", new { idEvento }, tx);
        if (head is null) throw ApiException.NotFound("Evento non trovato.");
        Dictionary<string, object?> headRow = DapperExtensions.AsDict(head);
        if (Cols.IntOr(headRow, "STATO", 0) == 9) throw ApiException.Conflict("L'evento è già chiuso.");

        // CDATA must be complete and every AUTO_POPOLA control identical to its
        // CDATA_P source before the event can close.
        var sections = _cdataRead.ForEvento(idEvento, userId, hasDatiP);
        // Validation runs on the same transaction, and every error is returned in one response
        // instead of stopping at the first.
        var errors = EventoClosureValidator.Validate(conn, idEvento, tx, sections);
        if (errors.Count > 0)
            throw ApiException.ValidationMany(errors.Select(e => ("chiusura", e)).ToList());

        // Optional explicit gravità at close; otherwise default from the typology, else required.
        int grav = gravita is > 0 ? gravita.Value : Cols.IntOr(headRow, "GDEF", 0);
        if (grav <= 0) throw ApiException.Validation("gravita", "Selezionare la gravità di chiusura dell'evento.");

        // A result of 0 from Chiudi means the event was closed between the check above and this
        // update, so it is reported as a conflict.
        if (EventoStato.Chiudi(conn, tx, idEvento, grav, userId) == 0)
            throw ApiException.Conflict("L'evento è già chiuso.");
        tx.Commit();
    }

    /// <summary>
    /// Returns the number of rows signed (0 or 1). It returns 0 with a rollback when the
    /// disposition is closed, has no step, or is the last open one of its step.
    /// </summary>
    public int FirmaMultipleSibling(int idEvento, int idAttivita, string? note, int userId)
    {
        // Firm the chosen participant under a multiple parent in one atomic step, only while
        // other participants of the same step are still open.
        using var conn = _db.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();
        // Only open, step-linked dispositions of this event qualify.
        var step = conn.QueryFirstOrDefault<dynamic?>(
            "SELECT ID_STEP AS Step FROM EVA_ATTIVITA\r\n" +
            "              WHERE ID_ATTIVITA=@idAttivita AND ID_EVENTO=@idEvento AND ID_STEP IS NOT NULL AND DATA_EFFETTIVA IS NULL",
            new { idAttivita, idEvento }, tx);
        if (step is null) { tx.Rollback(); return 0; }
        int idStep = (int)step.Step;

        // Other open participants = the not-yet-completed siblings of this same step.
        int open = conn.ExecuteScalar<int>(OtherOpenSiblingsSql,
            new { idEvento, step = idStep, idAttivita }, tx);
        // If no other sibling is still open, signing this one is refused and the caller gets 0.
        if (open == 0) { tx.Rollback(); return 0; }

        // DATA_EFFETTIVA IS NULL is checked again, so a concurrent signature makes this update hit
        // 0 rows.
        int n = conn.Execute(@"UPDATE EVA_ATTIVITA
                 SET ESITO='Y', DATA_EFFETTIVA=GETDATE(), NOTE_CHIUSURA=@note, ID_UTENTE_CHIUSURA=@userId
               WHERE ID_ATTIVITA=@idAttivita AND ID_EVENTO=@idEvento AND DATA_EFFETTIVA IS NULL",
            new { note, userId, idAttivita, idEvento }, tx);
        // Status is recomputed only when a row actually changed.
        if (n > 0) RecomputeStatus(conn, tx, idEvento);
        tx.Commit();
        return n;
    }

    /// <summary>Sync (replace) a disposition's body recipient rows (responsible/executor/creator)
    /// and its per-type notification statuses.</summary>
    internal void SyncDispositionNotifications(IDbConnection conn, IDbTransaction? tx, int idEvento, int idAttivita, EventoDisposizioneForm f)
    {
        // The enabled types are computed from the form before any delete, so the rebuilt statuses
        // reflect the new toggles.
        var types = EnabledTypes(f.NotifyOnClose, f.NotifyOnExecution, f.NotifyInAdvance, f.NotifyDelays, f.NotifyDelaysContinue);

        // Statuses go first so that none are left pointing at the recipient rows deleted next.
        ClearStatuses(conn, tx, idAttivita);
        // Only responsible/executor/creator rows are replaced. P/C/O rows survive and get statuses
        // again at the end.
        conn.Execute("DELETE FROM NTF_RECIPIENTS WHERE KORD_APP=14 AND DETAIL_ID=@d AND RECIPIENT_TYPE IN ('R','E','I')", new { d = idAttivita }, tx);

        int? idResp = null, idIns = null;
        if (f.NotifyResponsible || f.NotifyInsUser)
        {
            // The event head is read only when a responsible or creator notification is wanted. If
            // the event is missing, both are skipped.
            var ev = conn.QueryFirstOrDefault<dynamic?>("SELECT ID_UTENTE_RESP, ID_UTENTE_INS FROM EVA_TESTATA_EVENTO WHERE ID_EVENTO=@e", new { e = idEvento }, tx);
            if (ev is not null)
            {
                Dictionary<string, object?> r = DapperExtensions.AsDict((IDictionary<string, object?>)ev);
                // Responsible and creator are stored as users on the event and mapped to employee
                // ids through GetIdDip. Non-positive results insert nothing.
                if (f.NotifyResponsible) idResp = GetIdDip(conn, tx, Cols.Integer(r, "ID_UTENTE_RESP"));
                if (f.NotifyInsUser) idIns = GetIdDip(conn, tx, Cols.Integer(r, "ID_UTENTE_INS"));
            }
        }
        // The executor id is taken directly from the form, together with its function flag.
        if (f.NotifyExecutor && f.IdRespAttivita is int o && o > 0)
            InsertRecipient(conn, tx, idEvento, idAttivita, "E", o, f.IsFunction, null, null);
        if (f.NotifyResponsible && idResp is int ir && ir > 0)
            InsertRecipient(conn, tx, idEvento, idAttivita, "R", ir, false, null, null);
        if (f.NotifyInsUser && idIns is int ii && ii > 0)
            InsertRecipient(conn, tx, idEvento, idAttivita, "I", ii, false, null, null);

        // Statuses are created only after every recipient row for the disposition is in place.
        InsertStatuses(conn, tx, idAttivita, types);
    }

    /// <summary>Copy the additional (P person / C client / O other) recipient rows from the template
    /// step and create statuses; then apply the disposition toggles.</summary>
    internal void SeedDispositionNotifications(IDbConnection conn, IDbTransaction tx, int idTemplate, int templateDetailId, int idEvento, int idAttivita, EventoDisposizioneForm f)
    {
        // Template rows are read by template id (m) and template step id (d). Their type defaults
        // to "O", and the RECPIENT_VALUE column name is used as it stands.
        foreach (dynamic r in conn.Query(TemplAltriRowsSql,
            new { m = idTemplate, d = templateDetailId }, tx).AsList())
        {
            Dictionary<string, object?> d = DapperExtensions.AsDict((IDictionary<string, object?>)r);
            InsertRecipient(conn, tx, idEvento, idAttivita,
                Cols.Str(d, "RECIPIENT_TYPE") ?? "O",
                Cols.Str(d, "RECPIENT_VALUE"),
                false,
                Cols.Str(d, "EMAIL"),
                Cols.Str(d, "NOTES"));
        }
        // The per-disposition sync runs after the copy, so the R/E/I rows and the statuses cover
        // the copied recipients too.
        SyncDispositionNotifications(conn, tx, idEvento, idAttivita, f);
    }

    /// <summary>Delete the statuses of a disposition's recipients, then the recipients.
    /// Only KORD_APP=14 recipient rows keyed by the disposition id are touched.</summary>
    private static void DeleteDispositionNotifications(IDbConnection conn, IDbTransaction? tx, string attivitaIn, object args)
    {
        // attivitaIn is a parenthesised list written into the SQL text, e.g. "(@idAttivita)", and
        // its parameters come from args. Statuses are removed before the recipients they
        // reference.
        conn.Execute("DELETE FROM NTF_STATUS WHERE ID_RECIPIENT IN\r\n" +
            "                         (SELECT ID_RECIPIENT FROM NTF_RECIPIENTS WHERE KORD_APP = 14 AND DETAIL_ID IN " + attivitaIn + ")", args, tx);
        conn.Execute("DELETE FROM NTF_RECIPIENTS WHERE KORD_APP = 14 AND DETAIL_ID IN " + attivitaIn, args, tx);
    }

    /// <summary>Delete the disposition's questions and, if it has not been executed, the disposition
    /// itself with its notifications, then recompute stato.</summary>
    private static int DeleteOpenAttivita(IDbConnection conn, IDbTransaction tx, int idEvento, int idAttivita)
    {
        // Questions are deleted even when the disposition is already executed and therefore kept.
        conn.Execute("DELETE FROM EVA_DOMANDE_EVENTO WHERE ID_ATTIVITA = @idAttivita AND ID_EVENTO = @idEvento", new { idAttivita, idEvento }, tx);
        int n = conn.Execute("DELETE FROM EVA_ATTIVITA WHERE ID_ATTIVITA = @idAttivita AND ID_EVENTO = @idEvento AND DATA_EFFETTIVA IS NULL", new { idAttivita, idEvento }, tx);
        // Notifications and status are touched only when an open disposition was actually removed.
        if (n > 0)
        {
            DeleteDispositionNotifications(conn, tx, "(@idAttivita)", new { idAttivita });
            RecomputeStatus(conn, tx, idEvento);
        }
        return n;
    }

    public IReadOnlyList<NotificaAltroRecipient> LoadAltriRecipients(int idAttivita)
    {
        using var conn = _db.Create();
        conn.Open();
        // Only P/C/O rows are returned, ordered by type and then id. A null value reads as '0',
        // and NOTES is exposed as Rvalue.
        var sql = @"SELECT ID_RECIPIENT AS Id, RTRIM(RECIPIENT_TYPE) AS Type, RTRIM(ISNULL(RECPIENT_VALUE,'0')) AS RecValue,
                     NOTES AS Rvalue, EMAIL AS Email
              FROM NTF_RECIPIENTS
              WHERE KORD_APP=14 AND DETAIL_ID=@d AND RECIPIENT_TYPE IN ('P','C','O')
              ORDER BY RECIPIENT_TYPE, ID_RECIPIENT";
        var rows = conn.Query<dynamic>(sql, new { d = idAttivita });
        var result = new List<NotificaAltroRecipient>();
        foreach (var r in rows)
        {
            Dictionary<string, object?> m = DapperExtensions.AsDict((IDictionary<string, object?>)r);
            int recValue;
            // A non-numeric recipient value leaves recValue at 0 instead of throwing.
            int.TryParse(Cols.Str(m, "RecValue"), out recValue);
            result.Add(new NotificaAltroRecipient(
                Cols.Integer(m, "Id") ?? 0,
                Cols.Str(m, "Type") ?? "O",
                recValue,
                Cols.Str(m, "Rvalue"),
                Cols.Str(m, "Email")));
        }
        return result;
    }

    /// <summary>Replace the dispositions other recipients and return the regenerated notifyOthers string.</summary>
    public string SaveAltriRecipients(int idEvento, int idAttivita, IReadOnlyList<NotificaAltroRecipient> recipients, int userId)
        => SaveAltriRecipientsVersioned(idEvento, idAttivita, recipients, userId).NotifyOthers;

    /// <summary>§44: version-checked, all-or-nothing replace of a disposition's other recipients.
    /// Returns the new notifyOthers string together with the owner's previous and current
    /// versions and the new recipient-set version.</summary>
    public AltriSaveResult SaveAltriRecipientsVersioned(int idEvento, int idAttivita,
        IReadOnlyList<NotificaAltroRecipient> recipients, int userId, string? expectedVersion = null)
    {
        using var conn = _db.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();

        // Every e-mail is checked before any database change, so a single blank address rejects
        // the whole save.
        foreach (var r in recipients)
            if (string.IsNullOrWhiteSpace(r.Email))
                throw ApiException.Validation("email", "Indicare l'indirizzo e-mail di ogni destinatario.");

        // The owning rows are read with forUpdate, and the disposition's version before the change
        // is captured for the result.
        if (!DisposizioniVersions.ReadAttivita(conn, tx, idEvento, forUpdate: true)
                .TryGetValue(idAttivita, out var owner))
            throw ApiException.NotFound("Disposizione non trovata.");
        string parentVersion = owner.Version;

        // Compares expectedVersion with the current version of this disposition's recipient set,
        // reporting AltriConflictMessage on mismatch.
        Syrilio.Common.DataVersion.Check(conn, tx, AltriVersionSql, new { d = idAttivita }, expectedVersion,
            AltriConflictMessage);

        // Statuses are cleared before the P/C/O rows are deleted and then recreated for all
        // remaining recipients.
        ClearStatuses(conn, tx, idAttivita);
        conn.Execute("DELETE FROM NTF_RECIPIENTS WHERE KORD_APP=14 AND DETAIL_ID=@d AND RECIPIENT_TYPE IN ('P','C','O')", new { d = idAttivita }, tx);
        foreach (var r in recipients)
        {
            // Unknown recipient types are stored as "O". Addresses and notes are trimmed.
            var t = r.Type is "P" or "C" or "O" ? r.Type : "O";
            InsertRecipient(conn, tx, idEvento, idAttivita, t, r.RecValue, false, r.Email.Trim(), r.Rvalue?.Trim());
        }

        // NOTIFY_OTHERS is regenerated from the submitted list, not from the rows just stored.
        var notifyOthers = GenerateNotifyOthers(recipients);
        conn.Execute("UPDATE EVA_ATTIVITA SET NOTIFY_OTHERS=@o, ID_UTENTE_ULT_MOD=@u, DATA_ULTIMA_MOD=GETDATE() WHERE ID_ATTIVITA=@d AND ID_EVENTO=@e",
            new { o = notifyOthers, u = userId, d = idAttivita, e = idEvento }, tx);
        // Recreate statuses for the recipients using the types enabled on the disposition.
        InsertStatuses(conn, tx, idAttivita, EnabledTypesFromDb(conn, tx, idAttivita));

        // Owning row's version after the notify_others change...
        string? ownerVersion = DisposizioniVersions.ReadAttivita(conn, tx, idEvento, forUpdate: false)
            .TryGetValue(idAttivita, out var refreshed) ? refreshed.Version : null;

        // ...and the new recipient-set version, to be echoed on the next save.
        string freshVersion = Syrilio.Common.DataVersion.Read(conn, tx, AltriVersionSql, new { d = idAttivita });
        // All three versions are read before the commit, inside the same transaction as the
        // writes.
        tx.Commit();
        // ownerVersion is null if the disposition row can no longer be read.
        return new AltriSaveResult(notifyOthers, parentVersion, ownerVersion, freshVersion);
    }

    /// <summary>§44: lets the widget detect a save that happened elsewhere since it loaded.</summary>
    public string AltriRecipientsVersion(int idAttivita)
        => Syrilio.Common.DataVersion.Read(_db, AltriVersionSql, new { d = idAttivita });

    /// <summary>§44: version of a template step's other recipients.</summary>
    public string StepAltriRecipientsVersion(int templateId, int idStep)
        => Syrilio.Common.DataVersion.Read(_db, StepAltriVersionSql, new { m = templateId, d = idStep });

    /// <summary>§44: version of a template disposition's other recipients.</summary>
    public string DispAltriRecipientsVersion(int templateId, int idTemplAttivita)
        => Syrilio.Common.DataVersion.Read(_db, DispAltriVersionSql, new { m = templateId, d = idTemplAttivita });
}
