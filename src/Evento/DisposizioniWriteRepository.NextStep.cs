/*
 * Builds the activity that follows a workflow transition and writes it inside the caller's
 * transaction. CreateNextWorkflowDisposition reads the target step's settings from WKF_STEPS and
 * the transition's delay from WKF_FLOW, works out the due date, hours and responsible employee,
 * applies any per-call overrides, and inserts one EVA_ATTIVITA row. That insert must come first,
 * because the checklist copy and the notification seeding both attach to the new activity id it
 * returns. StepNotifyForm and WithStepNotify turn the same step row into, respectively, the
 * notification form and the extra INSERT parameters.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Text.Json;
using Syrilio.Common;
using Syrilio.Evento.Workflow;
using Syrilio.Config;
using Dapper;

namespace Syrilio.Evento;

public sealed partial class DisposizioniWriteRepository
{
        /// <summary>
        /// Returns the id of the inserted activity. When single is given, its non-null fields
        /// override the step's date, times and responsible, and its description is appended to the
        /// step description.
        /// </summary>
        private int CreateNextWorkflowDisposition(IDbConnection conn, IDbTransaction tx, int idEvento, int idTemplate, int fromStep, int resultId, int nextStepId, DateTime prevPrevista, int userId, FirmaMultipleRow? single = null)
    {
                // Throws when the step id does not belong to the template, so a mismatched pair
                // stops here before any row is written.
                var step = conn.QueryFirstOrDefault($@"
            SELECT RTRIM(ISNULL(s.STEP_DESCRIPTION,'')) AS DESCR, s.ID_TIPO_ATTIVITA,
                   RTRIM(ISNULL(s.EXECUTOR_TYPE,'')) AS EXECUTOR_TYPE, s.ID_DIPENDENTE, RTRIM(ISNULL(s.IS_FUNCTION,'N')) AS IS_FUNCTION,
                   s.ORARIO_INIZIO, s.ORARIO_FINE, RTRIM(ISNULL(s.NOTIFICA,'N')) AS NOTIFICA,
                   RTRIM(ISNULL(s.NOTIFY_RESPONSIBLE,'N')) AS NOTIFY_RESPONSIBLE, RTRIM(ISNULL(s.NOTIFY_EXECUTOR,'N')) AS NOTIFY_EXECUTOR,
                   s.NOTIFY_OTHERS, RTRIM(ISNULL(s.NOTIFY_INADVANCE,'N')) AS NOTIFY_INADVANCE, s.NOTIFY_ADVANCE_DAYS,
                   RTRIM(ISNULL(s.NOTIFY_ONEXECUTION,'N')) AS NOTIFY_ONEXECUTION, RTRIM(ISNULL(s.NOTIFY_ONCLOSE,'N')) AS NOTIFY_ONCLOSE,
                   RTRIM(ISNULL(s.NOTIFY_DELAYS,'N')) AS NOTIFY_DELAYS, s.NOTIFY_DELAYS_DAYS, RTRIM(ISNULL(s.NOTIFY_INS_USER,'N')) AS NOTIFY_INS_USER,
                   RTRIM(ISNULL(s.NOTIFY_DELAYS_CONTINUE,'N')) AS NOTIFY_DELAYS_CONTINUE, s.NOTIFY_DELAYS_CONTINUE_DAYS,
                   RTRIM(ISNULL(s.NOTIFY_PER_REFERENCE,'N')) AS NOTIFY_PER_REFERENCE, RTRIM(ISNULL(s.NOTIFY_CLIFOR_REFERENCE,'N')) AS NOTIFY_CLIFOR_REFERENCE
            FROM WKF_STEPS s WHERE s.ID_STEP = @nextStepId AND s.ID_TEMPLATE_EVENTO = @idTemplate",
            new { nextStepId, idTemplate }, tx)
            ?? throw new InvalidOperationException($"Next workflow step {nextStepId} not found for template {idTemplate}");
        var nextStep = ((IDictionary<string, object?>)step).AsDict();
        var delayDays = 0;
        var isWorkDays = false;
        // When no WKF_FLOW row matches the step/result/template triple, delayDays stays 0 and
        // isWorkDays stays false.
        var flowRaw = conn.QueryFirstOrDefault($@"
            SELECT ISNULL(DELAY_DAYS,0) AS DELAY_DAYS, ISNULL(DATE_CALCULATION_TYPE,0) AS DCT
            FROM WKF_FLOW WHERE ID_STEP=@fromStep AND ID_RESULT=@resultId AND ID_TEMPLATE_EVENTO=@idTemplate",
            new { fromStep, resultId, idTemplate }, tx);
        if (flowRaw is not null)
        {
            var flow = ((IDictionary<string, object?>)flowRaw).AsDict();
            delayDays = Cols.IntOr(flow, "DELAY_DAYS", 0);
            // Only a DATE_CALCULATION_TYPE of 0 selects work-day counting; any other value sets
            // isWorkDays to false.
            isWorkDays = Cols.IntOr(flow, "DCT", 0) == 0;
        }
        var dataPrevista = DispositionDateCalculator.Next(isWorkDays, delayDays, prevPrevista, DateTime.Today);
        // Null when the event has no row or no responsible user; the "R" case below then leaves
        // the activity without a responsible.
        var respEvento = conn.ExecuteScalar<int?>(
            "SELECT ID_UTENTE_RESP FROM EVA_TESTATA_EVENTO WHERE ID_EVENTO=@idEvento",
            new { idEvento }, tx);
        int? respAtt = null;
        var isFunc = false;
        // "M" takes the step's fixed ID_DIPENDENTE only when it is positive, and only then reads
        // IS_FUNCTION. "I" maps the acting user to an employee, and "R" maps the event's
        // responsible user. Any other code leaves respAtt null and isFunc false.
        switch (Cols.Str(nextStep, "EXECUTOR_TYPE"))
        {
            case "M":
                var deleg = Cols.IntOr(nextStep, "ID_DIPENDENTE", 0);
                if (deleg > 0) { respAtt = deleg; isFunc = Cols.IsY(nextStep, "IS_FUNCTION"); }
                break;
            case "I":
                respAtt = conn.ExecuteScalar<int?>(
                    "SELECT ID_DIPENDENTE FROM V_UTENTI_DIPENDENTI WHERE ID_UTENTE=@u",
                    new { u = userId }, tx);
                break;
            case "R":
                respAtt = respEvento.HasValue
                    ? conn.ExecuteScalar<int?>(
                        "SELECT ID_DIPENDENTE FROM V_UTENTI_DIPENDENTI WHERE ID_UTENTE=@u",
                        new { u = respEvento }, tx)
                    : null;
                break;
        }
        // Only a value already boxed as double is accepted; a null column or a value of any other
        // type yields null.
        double? oraInizio = nextStep.TryGetValue("ORARIO_INIZIO", out var oi) && oi is double oid ? oid : null;
        double? orarioFine = nextStep.TryGetValue("ORARIO_FINE", out var of) && of is double ofd ? ofd : null;
        var stepDescr = Cols.Str(nextStep, "DESCR") ?? "";
        var attDescr = stepDescr;
        if (single is not null)
        {
            // Each override applies only when its value is present, so a partly filled row keeps
            // the step's values for the rest.
            if (single.DataPrevista is DateTime ap) dataPrevista = ap;
            if (single.OraPrevista is double op) oraInizio = single.OraPrevista;
            if (single.OrarioFine is double ofn) orarioFine = single.OrarioFine;
            // isFunc is taken from the override only together with IdResp, keeping the pair
            // consistent.
            if (single.IdResp is not null) { respAtt = single.IdResp; isFunc = single.IsFunction; }
            var refDescr = (single.Descr ?? "").Trim();
            // Example: step "Verify" with reference "Doc 12" gives "Verify\r\nDoc 12". An empty
            // step description gives just "Doc 12", and a blank reference leaves the step text
            // unchanged.
            if (refDescr.Length > 0) attDescr = stepDescr.Length > 0 ? stepDescr + "\r\n" + refDescr : refDescr;
        }
        // Times are day fractions, so the hours come from the difference times 24. For example,
        // 0.375 and 0.5 give 0.125 × 24 = 3 hours. If either time is missing, the result is 0.
        var ore = oraInizio is double a && orarioFine is double b ? (b - a) * 24.0 : 0.0;
        var hasDomande = conn.ExecuteScalar<int>(
            "SELECT COUNT(*) FROM EVA_TEMPL_DOMANDE_EVENTO WHERE ID_STEP=@step AND ID_TEMPLATE_EVENTO=@tpl",
            new { step = nextStepId, tpl = idTemplate }, tx);
        // "A" marks an activity that gets a copied checklist, and "N" one without questions.
        var statoCkl = hasDomande > 0 ? "A" : "N";
        // Next row number for the event: MAX+1, or 1 for an event with no activities yet.
        var nro = conn.ExecuteScalar<int>(
            "SELECT ISNULL(MAX(NRO_RIGA),0)+1 FROM EVA_ATTIVITA WHERE ID_EVENTO=@idEvento",
            new { idEvento }, tx);
        var newAtt = Sequences.NextId(conn, tx, SeqAttivita);
        // WithStepNotify adds the step's notify_* columns to these named values. The null times
        // are stored as 0, while the responsible may stay null.
        conn.Execute(StepDispositionInsertSql, WithStepNotify(
            nextStep, new { id = newAtt, idEvento, step = nextStepId, tipo = Cols.IntOr(nextStep, "ID_TIPO_ATTIVITA", 0), nro, descr = attDescr,
            data = dataPrevista, ore, statoCkl, resp = respAtt, idRespEvento = respEvento, isFunc = isFunc ? "Y" : "N",
            ora = oraInizio ?? 0d, fine = orarioFine ?? 0d, notifica = Cols.Str(nextStep, "NOTIFICA") ?? "N", userId }), tx);
        // Runs after the insert so the copied questions can reference newAtt.
        if (hasDomande > 0)
            CopyStepChecklist(conn, tx, idEvento, nextStepId, idTemplate, newAtt);
        // The form is built from the final values, after overrides, so notifications use the same
        // date, times and responsible as the stored row.
        SeedDispositionNotifications(conn, tx, idTemplate, nextStepId, idEvento, newAtt,
            StepNotifyForm(nextStep, attDescr, dataPrevista, ore, respAtt, isFunc, oraInizio, orarioFine));
        return newAtt;
    }

    /// <summary>
    /// Maps the step's 'Y'/'N' flags to booleans and its day counts to integers, next to the
    /// computed activity values.
    /// </summary>
    private static EventoDisposizioneForm StepNotifyForm(IDictionary<string, object?> step, string descr, DateTime dataPrevista, double ore,
                                                         int? respAtt, bool isFunc, double? oraInizio, double? orarioFine) =>
        new(Cols.IntOr(step, "ID_TIPO_ATTIVITA", 0),
            descr,
            dataPrevista,
            ore,
            respAtt,
            isFunc,
            oraInizio,
            orarioFine,
            Cols.IsY(step, "NOTIFICA"),
            Cols.IsY(step, "NOTIFY_RESPONSIBLE"),
            Cols.IsY(step, "NOTIFY_EXECUTOR"),
            Cols.IsY(step, "NOTIFY_INS_USER"),
            Cols.IsY(step, "NOTIFY_PER_REFERENCE"),
            Cols.IsY(step, "NOTIFY_CLIFOR_REFERENCE"),
            Cols.Str(step, "NOTIFY_OTHERS"),
            Cols.IsY(step, "NOTIFY_INADVANCE"),
            Cols.Integer(step, "NOTIFY_ADVANCE_DAYS"),
            Cols.IsY(step, "NOTIFY_DELAYS"),
            Cols.Integer(step, "NOTIFY_DELAYS_DAYS"),
            Cols.IsY(step, "NOTIFY_DELAYS_CONTINUE"),
            Cols.Integer(step, "NOTIFY_DELAYS_CONTINUE_DAYS"),
            Cols.IsY(step, "NOTIFY_ONCLOSE"),
            Cols.IsY(step, "NOTIFY_ONEXECUTION"));

    /// <summary>Checklist di una disposizione generata dallo step.</summary>
    private static void CopyStepChecklist(IDbConnection conn, IDbTransaction tx, int idEvento, int idStep, int idTemplate, int newAtt)
    {
        // Reads the template questions in NRO_RIGA order and copies each one to the new activity
        // with the same row number.
        foreach (var raw in conn.Query(@"
            SELECT NRO_RIGA, RIFERIMENTI, DESCR_DOMANDA, NOTE, RTRIM(ISNULL(MANDATORY,'N')) AS MANDATORY
            FROM EVA_TEMPL_DOMANDE_EVENTO WHERE ID_STEP=@step AND ID_TEMPLATE_EVENTO=@tpl ORDER BY NRO_RIGA",
            new { step = idStep, tpl = idTemplate }, tx))
        {
            var row = ((IDictionary<string, object?>)raw).AsDict();
            // Each copied question gets its own id from the question sequence, drawn inside the
            // same transaction.
            var nid = Sequences.NextId(conn, tx, SeqDomanda);
            conn.Execute(@"
                INSERT INTO EVA_DOMANDE_EVENTO (ID_DOMANDA, ID_EVENTO, ID_ATTIVITA, NRO_RIGA, RIFERIMENTI, DESCR_DOMANDA, NOTE, MANDATORY)
                VALUES (@idDom, @idEvento, @att, @nro, @rif, @descr, @note, @mand)",
                new { idDom = nid, idEvento, att = newAtt, nro = Cols.IntOr(row, "NRO_RIGA", 0),
                      rif = Cols.Str(row, "RIFERIMENTI"), descr = Cols.Str(row, "DESCR_DOMANDA") ?? "",
                      note = Cols.Str(row, "NOTE"), mand = Cols.Str(row, "MANDATORY") ?? "N" }, tx);
        }
    }

    /// <summary>Parametri per l'INSERT EVA_ATTIVITA, con colonne notify_* dal passo WKF.</summary>
    private static DynamicParameters WithStepNotify(IDictionary<string, object?> step, object args)
    {
        // Starts from the anonymous object's properties and then adds the notify_* parameters.
        // Flag columns default to "N", while NOTIFY_OTHERS and the day counts may be null.
        var p = new DynamicParameters(args);
        p.Add("nR", Cols.Str(step, "NOTIFY_RESPONSIBLE") ?? "N");
        p.Add("nE", Cols.Str(step, "NOTIFY_EXECUTOR") ?? "N");
        p.Add("nO", Cols.Str(step, "NOTIFY_OTHERS"));
        p.Add("nIA", Cols.Str(step, "NOTIFY_INADVANCE") ?? "N");
        p.Add("nAD", Cols.Integer(step, "NOTIFY_ADVANCE_DAYS"));
        p.Add("nOE", Cols.Str(step, "NOTIFY_ONEXECUTION") ?? "N");
        p.Add("nOC", Cols.Str(step, "NOTIFY_ONCLOSE") ?? "N");
        p.Add("nD", Cols.Str(step, "NOTIFY_DELAYS") ?? "N");
        p.Add("nDD", Cols.Integer(step, "NOTIFY_DELAYS_DAYS"));
        p.Add("nIU", Cols.Str(step, "NOTIFY_INS_USER") ?? "N");
        p.Add("nDC", Cols.Str(step, "NOTIFY_DELAYS_CONTINUE") ?? "N");
        p.Add("nDCD", Cols.Integer(step, "NOTIFY_DELAYS_CONTINUE_DAYS"));
        p.Add("nPR", Cols.Str(step, "NOTIFY_PER_REFERENCE") ?? "N");
        p.Add("nCR", Cols.Str(step, "NOTIFY_CLIFOR_REFERENCE") ?? "N");
        return p;
    }
}
