/*
 * Creates workflow activity rows (dispositions) in EVA_ATTIVITA for a step that spawns several of
 * them, and reopens an event at an earlier closed disposition. Both creation methods run on the
 * caller's connection and transaction. They read the step's WKF_STEPS record, the event's
 * responsible user and whether the step has template questions. They then insert one row per child
 * with increasing NRO_RIGA, copy the checklist, seed notifications and return the first new id.
 * Rollback opens its own transaction, locks the event, deletes every row numbered after the chosen
 * one, reopens that row and the event, and recomputes status before committing.
 */
using System.Data;
using Dapper;
using Syrilio.Common;
using Syrilio.Config;

namespace Syrilio.Evento;

public sealed partial class DisposizioniWriteRepository
{
    /// <summary>
    /// Builds one disposition per EVA_TEMPL_STEP_ATTIVITA row of nextStepId, taken in SEQ order. It
    /// returns the id of the first inserted row, or whatever CreateNextWorkflowDisposition returns
    /// when the template has no such rows.
    /// </summary>
    private int CreateMultipleDispositions(IDbConnection conn, IDbTransaction tx, int idEvento,
        int idTemplate, int fromStep, int resultId, int nextStepId, DateTime prevPrevista, int userId)
    {
        var nextSteps = conn.Query(@"
            SELECT ISNULL(SEQ,0) AS SEQ, ISNULL(DELAY_DAYS,0) AS DELAY_DAYS, START_TIME, END_TIME,
                   RTRIM(ISNULL(DESCRIPTION,'')) AS DESCRIPTION, ID_EXECUTOR_DIPENDENTE, RTRIM(ISNULL(IS_FUNCTION,'N')) AS IS_FUNCTION
            FROM EVA_TEMPL_STEP_ATTIVITA WHERE ID_STEP=@nextStepId AND ID_TEMPLATE_EVENTO=@idTemplate ORDER BY SEQ",
            new { nextStepId, idTemplate }, tx).Select(r => ((IDictionary<string, object?>)r).AsDict()).ToList();

        // With no template activity rows the step is created as an ordinary single disposition,
        // and nothing below runs.
        if (nextSteps.Count == 0)
        {
            return CreateNextWorkflowDisposition(conn, tx, idEvento, idTemplate, fromStep, resultId,
                nextStepId, prevPrevista, userId, single: null);
        }

        // A missing WKF_STEPS row throws InvalidOperationException inside the caller's transaction
        // before anything is inserted.
        var baseStep = ((IDictionary<string, object?>)(conn.QueryFirstOrDefault(@"SELECT RTRIM(ISNULL(s.STEP_DESCRIPTION,'')) AS DESCR, s.ID_TIPO_ATTIVITA, 
        RTRIM(ISNULL(s.NOTIFICA,'N')) AS NOTIFICA,
        RTRIM(ISNULL(s.NOTIFY_RESPONSIBLE,'N')) AS NOTIFY_RESPONSIBLE, RTRIM(ISNULL(s.NOTIFY_EXECUTOR,'N')) AS NOTIFY_EXECUTOR,
        s.NOTIFY_OTHERS, RTRIM(ISNULL(s.NOTIFY_INADVANCE,'N')) AS NOTIFY_INADVANCE, s.NOTIFY_ADVANCE_DAYS,
        RTRIM(ISNULL(s.NOTIFY_ONEXECUTION,'N')) AS NOTIFY_ONEXECUTION, RTRIM(ISNULL(s.NOTIFY_ONCLOSE,'N')) AS NOTIFY_ONCLOSE,
        RTRIM(ISNULL(s.NOTIFY_DELAYS,'N')) AS NOTIFY_DELAYS, s.NOTIFY_DELAYS_DAYS, RTRIM(ISNULL(s.NOTIFY_INS_USER,'N')) AS NOTIFY_INS_USER,
        RTRIM(ISNULL(s.NOTIFY_DELAYS_CONTINUE,'N')) AS NOTIFY_DELAYS_CONTINUE, s.NOTIFY_DELAYS_CONTINUE_DAYS,
        RTRIM(ISNULL(s.NOTIFY_PER_REFERENCE,'N')) AS NOTIFY_PER_REFERENCE, RTRIM(ISNULL(s.NOTIFY_CLIFOR_REFERENCE,'N')) AS NOTIFY_CLIFOR_REFERENCE FROM WKF_STEPS s WHERE s.ID_STEP=@nextStepId AND s.ID_TEMPLATE_EVENTO=@idTemplate",
            new { nextStepId, idTemplate }, tx)
            ?? throw new InvalidOperationException($"Next workflow step {nextStepId} not found for template {idTemplate}")))
            .AsDict();

        var baseDescr = Cols.Str(baseStep, "DESCR") ?? "";
        var baseTipo = Cols.IntOr(baseStep, "ID_TIPO_ATTIVITA");
        var notifica = Cols.Str(baseStep, "NOTIFICA") ?? "N";

        var respId = conn.ExecuteScalar<int?>("SELECT ID_UTENTE_RESP FROM EVA_TESTATA_EVENTO WHERE ID_EVENTO=@e", new { e = idEvento }, tx);
        var hasForms = conn.ExecuteScalar<int>("SELECT COUNT(*) FROM EVA_TEMPL_DOMANDE_EVENTO WHERE ID_STEP=@s AND ID_TEMPLATE_EVENTO=@t",
            new { s = nextStepId, t = idTemplate }, tx);
        // Checklist state is "A" when the step has at least one template question and "N"
        // otherwise; the same count decides whether CopyStepChecklist runs for each new row.
        var checklist = hasForms > 0 ? "A" : "N";

        // This is the transition from fromStep via resultId. A DCT of 0 counts dates from today
        // and any other value counts from prevPrevista. If no flow row exists, fromToday stays
        // false and flowDelay stays 0, so prevPrevista is used unchanged.
        var flow = conn.QueryFirstOrDefault(@"SELECT ISNULL(DATE_CALCULATION_TYPE,0) AS DCT, ISNULL(DELAY_DAYS,0) AS FLOW_DELAY FROM WKF_FLOW
            WHERE ID_STEP=@fromStep AND ID_RESULT=@resultId AND ID_TEMPLATE_EVENTO=@idTemplate",
            new { fromStep, resultId, idTemplate }, tx);
        bool fromToday = false; int flowDelay = 0;
        if (flow is not null)
        {
            var f = ((IDictionary<string, object?>)flow).AsDict();
            fromToday = Cols.IntOr(f, "DCT") == 0;
            flowDelay = Cols.IntOr(f, "FLOW_DELAY");
        }
        // Dates chain from child to child, and flowDelay is added for every child rather than
        // once. Example: base 1 March, flowDelay 2, children with DELAY_DAYS 1 and 3 give 1+1+2 =
        // 4 March, then 4+3+2 = 9 March.
        var currentPrev = fromToday ? DateTime.Today : prevPrevista;
        DateTime? prevDataPrevista = currentPrev;

        // Numbering continues from the event's current highest NRO_RIGA, or from 0 when it has
        // none, so the first new row gets 1. Rollback relies on this order when it deletes rows
        // numbered after the one it reopens.
        var nroRiga = conn.ExecuteScalar<int>("SELECT ISNULL(MAX(NRO_RIGA),0) FROM EVA_ATTIVITA WHERE ID_EVENTO=@idEvento", new { idEvento }, tx);
        int? firstId = null;
        foreach (var child in nextSteps)
        {
            var curPrev = prevDataPrevista ?? DateTime.Today;
            var dataPrevista = curPrev.AddDays(Cols.IntOr(child, "DELAY_DAYS") + flowDelay);
            prevDataPrevista = dataPrevista;
            nroRiga++;
            // An executor id of zero or below is stored as null.
            int? idResp = Cols.IntOr(child, "ID_EXECUTOR_DIPENDENTE") is > 0 and var ie ? ie : null;
            // Times count only when they come back as double. Hours are (end − start) × 24, so
            // 0.375 to 0.5 gives 3 hours. For any other type the hours are 0 and ora/fine are
            // written as 0.
            var start = child.TryGetValue("START_TIME", out var stV) && stV is double stD ? stD : (double?)null;
            var end = child.TryGetValue("END_TIME", out var endV) && endV is double endD ? endD : (double?)null;
            double ore = start.HasValue && end.HasValue ? (end.Value - start.Value) * 24.0 : 0.0;
            var descrExec = Cols.Str(child, "DESCRIPTION") ?? "";
            // The child's own text goes on a new line under the step description. With no child
            // text, the step description is used alone.
            var fullDescr = descrExec.Length > 0 ? baseDescr + "\r\n" + descrExec : baseDescr;
            // The id comes from the SeqAttivita sequence within the same transaction, so it is
            // discarded along with the insert if the transaction rolls back.
            var newId = Sequences.NextId(conn, tx, SeqAttivita);
            var isFunction = Cols.IsY(child, "IS_FUNCTION");
            conn.Execute(StepDispositionInsertSql,
                WithStepNotify(baseStep, new {
                    id = newId, idEvento, step = nextStepId, tipo = baseTipo, nro = nroRiga,
                    descr = fullDescr, data = dataPrevista, ore, statoCkl = checklist,
                    resp = idResp, idRespEvento = respId, isFunc = isFunction ? "Y" : "N",
                    ora = start ?? 0, fine = end ?? 0, notifica, userId }), tx);
            if (hasForms > 0) CopyStepChecklist(conn, tx, idEvento, nextStepId, idTemplate, newId);
            // Notifications are seeded per row from the same description, date, hours, executor
            // and times that were inserted.
            SeedDispositionNotifications(conn, tx, idTemplate, nextStepId, idEvento, newId,
                StepNotifyForm(baseStep, fullDescr, dataPrevista, ore, idResp, isFunction, start, end));
            // Only the first iteration sets firstId.
            firstId ??= newId;
        }
        return firstId ?? 0;
    }

    /// <summary>
    /// Inserts one disposition per caller-supplied row instead of per template row. Dates are not
    /// chained and no flow delay applies: each row uses its own DataPrevista, or today when it is
    /// absent. An empty list inserts nothing and returns 0, but still throws if the step is
    /// missing.
    /// </summary>
    private int CreateMultipleFromRows(IDbConnection conn, IDbTransaction tx, int idEvento,
        int idTemplate, int nextStepId, IReadOnlyList<FirmaMultipleRow> rows, int userId)
    {
        var baseStep = ((IDictionary<string, object?>)(conn.QueryFirstOrDefault(@"SELECT RTRIM(ISNULL(s.STEP_DESCRIPTION,'')) AS DESCR, s.ID_TIPO_ATTIVITA, 
        RTRIM(ISNULL(s.NOTIFICA,'N')) AS NOTIFICA,
        RTRIM(ISNULL(s.NOTIFY_RESPONSIBLE,'N')) AS NOTIFY_RESPONSIBLE, RTRIM(ISNULL(s.NOTIFY_EXECUTOR,'N')) AS NOTIFY_EXECUTOR,
        s.NOTIFY_OTHERS, RTRIM(ISNULL(s.NOTIFY_INADVANCE,'N')) AS NOTIFY_INADVANCE, s.NOTIFY_ADVANCE_DAYS,
        RTRIM(ISNULL(s.NOTIFY_ONEXECUTION,'N')) AS NOTIFY_ONEXECUTION, RTRIM(ISNULL(s.NOTIFY_ONCLOSE,'N')) AS NOTIFY_ONCLOSE,
        RTRIM(ISNULL(s.NOTIFY_DELAYS,'N')) AS NOTIFY_DELAYS, s.NOTIFY_DELAYS_DAYS, RTRIM(ISNULL(s.NOTIFY_INS_USER,'N')) AS NOTIFY_INS_USER,
        RTRIM(ISNULL(s.NOTIFY_DELAYS_CONTINUE,'N')) AS NOTIFY_DELAYS_CONTINUE, s.NOTIFY_DELAYS_CONTINUE_DAYS,
        RTRIM(ISNULL(s.NOTIFY_PER_REFERENCE,'N')) AS NOTIFY_PER_REFERENCE, RTRIM(ISNULL(s.NOTIFY_CLIFOR_REFERENCE,'N')) AS NOTIFY_CLIFOR_REFERENCE FROM WKF_STEPS s WHERE s.ID_STEP=@nextStepId AND s.ID_TEMPLATE_EVENTO=@idTemplate",
            new { nextStepId, idTemplate }, tx)
            ?? throw new InvalidOperationException($"Next workflow step {nextStepId} not found for template {idTemplate}")))
            .AsDict();
        var baseDescr = Cols.Str(baseStep, "DESCR") ?? "";
        var baseTipo = Cols.IntOr(baseStep, "ID_TIPO_ATTIVITA");
        var notifica = Cols.Str(baseStep, "NOTIFICA") ?? "N";
        var respId = conn.ExecuteScalar<int?>("SELECT ID_UTENTE_RESP FROM EVA_TESTATA_EVENTO WHERE ID_EVENTO=@e",
            new { e = idEvento }, tx);
        var hasForms = conn.ExecuteScalar<int>("SELECT COUNT(*) FROM EVA_TEMPL_DOMANDE_EVENTO WHERE ID_STEP=@s AND ID_TEMPLATE_EVENTO=@t",
            new { s = nextStepId, t = idTemplate }, tx);
        var checklist = hasForms > 0 ? "A" : "N";

        var nroRiga = conn.ExecuteScalar<int>("SELECT ISNULL(MAX(NRO_RIGA),0) FROM EVA_ATTIVITA WHERE ID_EVENTO=@idEvento",
            new { idEvento }, tx);
        int? firstId = null;
        foreach (var r in rows)
        {
            // Hours need both OraPrevista and OrarioFine; if either is absent the hours are 0.
            double ore = (r.OraPrevista.HasValue && r.OrarioFine.HasValue)
                ? (r.OrarioFine.Value - r.OraPrevista.Value) * 24.0 : 0.0;
            var descrExec = (r.Descr ?? "").Trim();
            // Unlike the template version, input is trimmed, and an empty step description yields
            // the row text alone, with no leading line break.
            var fullDescr = descrExec.Length == 0 ? baseDescr
                          : baseDescr.Length == 0 ? descrExec
                          : baseDescr + "\r\n" + descrExec;
            var dataPrevista = r.DataPrevista ?? DateTime.Today;
            nroRiga++;
            var newId = Sequences.NextId(conn, tx, SeqAttivita);
            conn.Execute(StepDispositionInsertSql,
                WithStepNotify(baseStep, new {
                    id = newId, idEvento, step = nextStepId, tipo = baseTipo, nro = nroRiga,
                    descr = fullDescr, data = dataPrevista, ore, statoCkl = checklist,
                    resp = r.IdResp, idRespEvento = respId, isFunc = r.IsFunction ? "Y" : "N",
                    ora = r.OraPrevista ?? 0, fine = r.OrarioFine ?? 0, notifica, userId }), tx);
            if (hasForms > 0) CopyStepChecklist(conn, tx, idEvento, nextStepId, idTemplate, newId);
            SeedDispositionNotifications(conn, tx, idTemplate, nextStepId, idEvento, newId,
                StepNotifyForm(baseStep, fullDescr, dataPrevista, ore, r.IdResp, r.IsFunction, r.OraPrevista, r.OrarioFine));
            firstId ??= newId;
        }
        return firstId ?? 0;
    }

    /// <summary>
    /// Returns 0 and rolls back when the event, or a closed step disposition of that event, is not
    /// found. Returns 1 after committing.
    /// </summary>
    public int Rollback(int idEvento, int idAttivita, int userId, bool isEventiAdmin)
    {
        using var db = _db.Create();
        db.Open();
        using var tx = db.BeginTransaction();
        // UPDLOCK holds the event header until the transaction ends, so concurrent changes to the
        // same event wait for this one.
        var rowEv = db.QueryFirstOrDefault(@"
            SELECT WORKFLOW_TYPE, ID_STATO_EVENTO, ID_UTENTE_RESP FROM EVA_TESTATA_EVENTO WITH (UPDLOCK)
            WHERE ID_EVENTO=@idEvento", new { idEvento }, tx);
        if (rowEv is null) { tx.Rollback(); return 0; }
        var ev = ((IDictionary<string, object?>)rowEv).AsDict();
        // The reopen ban is read from the first EVA_PARAMETRI row, defaulting to 'N' when the
        // column is null.
        var banReopen = EventoReopenRule.IsForbidden(
            db.ExecuteScalar<string?>("SELECT TOP 1 RTRIM(ISNULL(IMPEDISCI_RIAPERTURA,'N')) FROM EVA_PARAMETRI", null, tx));
        // The caller counts as the event's responsible when ID_UTENTE_RESP equals userId. The
        // check runs before any row is changed.
        RollbackRule.Ensure(Cols.Str(ev, "WORKFLOW_TYPE"), Cols.IntOr(ev, "ID_STATO_EVENTO"),
            isEventiAdmin, Cols.IntOr(ev, "ID_UTENTE_RESP") == userId, banReopen);

        // Only a disposition tied to a workflow step (ID_STEP set) and already closed
        // (DATA_EFFETTIVA set) can be reopened.
        var rowDisp = db.QueryFirstOrDefault(@"
            SELECT NRO_RIGA FROM EVA_ATTIVITA
            WHERE ID_ATTIVITA=@idAttivita AND ID_EVENTO=@idEvento AND ID_STEP IS NOT NULL AND DATA_EFFETTIVA IS NOT NULL",
            new { idAttivita, idEvento }, tx);
        if (rowDisp is null) { tx.Rollback(); return 0; }
        var disp = ((IDictionary<string, object?>)rowDisp).AsDict();
        int nroRigaRef = Cols.IntOr(disp, "NRO_RIGA");

        // Questions and notifications are deleted before the activities, because their subqueries
        // find activities by NRO_RIGA and would match nothing once those rows are gone. Example:
        // reopening row 5 removes the data of rows 6, 7 and any later rows.
        db.Execute(@"DELETE FROM EVA_DOMANDE_EVENTO WHERE ID_ATTIVITA IN
                         (SELECT ID_ATTIVITA FROM EVA_ATTIVITA WHERE ID_EVENTO=@idEvento AND NRO_RIGA > @nro)",
                   new { idEvento, nro = nroRigaRef }, tx);
        DeleteDispositionNotifications(db, tx,
            "(SELECT ID_ATTIVITA FROM EVA_ATTIVITA WHERE ID_EVENTO=@idEvento AND NRO_RIGA > @nro)",
            new { idEvento, nro = nroRigaRef });
        db.Execute("DELETE FROM EVA_ATTIVITA WHERE ID_EVENTO=@idEvento AND NRO_RIGA > @nro",
                   new { idEvento, nro = nroRigaRef }, tx);
        // Clearing the closing fields makes the chosen row open again, and it becomes the event's
        // last row.
        db.Execute(@"UPDATE EVA_ATTIVITA
                         SET ESITO=NULL, DATA_EFFETTIVA=NULL, ID_RESULT=NULL, ID_UTENTE_CHIUSURA=NULL, NOTE_CHIUSURA=NULL
                       WHERE ID_ATTIVITA=@idAttivita AND ID_EVENTO=@idEvento",
                   new { idAttivita, idEvento }, tx);
        // The event goes back to state 3 with its closing data cleared, and RecomputeStatus then
        // recalculates status within the same transaction.
        db.Execute(@"UPDATE EVA_TESTATA_EVENTO
                         SET ID_GRAVITA=NULL, DATA_CHIUSURA=NULL, ID_UTENTE_CHIUS=NULL, ID_STATO_EVENTO=3
                       WHERE ID_EVENTO=@idEvento", new { idEvento }, tx);
        RecomputeStatus(db, tx, idEvento);
        // Nothing above is persisted until this commit, and every early return rolls back
        // explicitly.
        tx.Commit();
        return 1;
    }
}
