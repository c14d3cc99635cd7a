/*
 * Persists the workflow editor's graph for one event template: steps, results, flows, step
 * checklists and step activities. SaveGraph owns the connection and the transaction, while
 * SaveGraphCore runs on a transaction the caller provides. SaveGraphCore checks that the template
 * exists and, outside create mode, that the posted version matches the stored one. It then maps
 * node keys to database ids and deletes the dependent rows and any steps or results that were not
 * posted. Next it upserts steps and results, reinserts checklists and activities, and finally
 * inserts flows by resolving the edge keys. WorkflowWriteService runs the structural and field
 * rules before it writes.
 */
using System.Data;
using Dapper;
using Syrilio.Common;
using Syrilio.Config;

namespace Syrilio.Evento;

/// <summary>
/// Writes the workflow graph of a template (WKF_STEPS, WKF_RESULTS, WKF_FLOW, the step checklist
/// and the step activities), the tables the workflow editor reads.
/// </summary>
public sealed class WorkflowWriteRepository : IWorkflowWriteRepository
{
    private readonly IDbConnectionFactory _db;

    public WorkflowWriteRepository(IDbConnectionFactory db) => _db = db;

    public WorkflowSaveResult SaveGraph(int templateId, WorkflowGraphForm form)
    {
        using var conn = _db.Create();
        // All writes share one transaction, so an exception before Commit leaves nothing
        // committed.
        conn.Open();
        using var tx = conn.BeginTransaction();
        var res = SaveGraphCore(conn, tx, templateId, form, createMode: false)
            ?? throw ApiException.NotFound($"Modello {templateId} inesistente");
        tx.Commit();
        return res;
    }

    /// <summary>
    /// Saves the posted graph on the caller's transaction; null when the template does not exist.
    /// Outside create mode the posted GraphVersion must match the stored one.
    /// </summary>
    public WorkflowSaveResult? SaveGraphCore(IDbConnection conn, IDbTransaction tx, int templateId, WorkflowGraphForm form, bool createMode)
    {
        // Any template id without a header row returns null, which SaveGraph turns into a
        // not-found error.
        if (conn.ExecuteScalar<int>("SELECT COUNT(*) FROM EVA_TEMPL_TESTATA WHERE ID_TEMPLATE_EVENTO = @t", new { t = templateId }, tx) == 0)
            return null;
        // This is an optimistic check: it compares a version computed before any write with the
        // one the client loaded, and a mismatch rejects the whole save.
        if (!createMode && WorkflowVersion.Compute(conn, tx, templateId, true) != form.GraphVersion)
            throw ApiException.Conflict("Il workflow del modello è stato modificato da un altro utente: ricarica la scheda.");

        var nodeIds = new Dictionary<string, int>();
        var resultIds = new Dictionary<string, int>();
        foreach (var n in form.Nodes)
            nodeIds[n.Key] = !createMode && n.Id is > 0 ? n.Id.Value : Sequences.NextId(conn, tx, "WKFN_ID_STEP");
        var keepSteps = nodeIds.Values.ToList();

        // Flows, step checklists and step activities are rewritten from the posted graph.
        conn.Execute("DELETE FROM WKF_FLOW WHERE ID_TEMPLATE_EVENTO = @t AND ID_EVENTO IS NULL", new { t = templateId }, tx);
        // Checklists and activities are deleted for the whole template and reinserted below, so
        // their ids change on every save.
        conn.Execute("DELETE FROM EVA_TEMPL_DOMANDE_EVENTO WHERE ID_TEMPLATE_EVENTO = @t AND ID_STEP IS NOT NULL", new { t = templateId }, tx);
        conn.Execute("DELETE FROM EVA_TEMPL_STEP_ATTIVITA WHERE ID_TEMPLATE_EVENTO = @t", new { t = templateId }, tx);
        var keepResults = form.Nodes.SelectMany(n => n.Results ?? new List<WfResultForm>()).Where(r => r.Id is > 0).Select(r => r.Id!.Value).ToList();
        // DefaultIfEmpty(0) keeps the expanded list from being empty. With no kept ids, every
        // result row of the template whose id is not 0 is deleted.
        conn.Execute("DELETE FROM WKF_RESULTS WHERE ID_TEMPLATE_EVENTO = @t AND ID_RESULT NOT IN @keep", new { t = templateId, keep = keepResults.DefaultIfEmpty(0) }, tx);
        conn.Execute("DELETE FROM WKF_STEPS WHERE ID_TEMPLATE_EVENTO = @t AND ID_EVENTO IS NULL AND ID_STEP NOT IN @keep", new { t = templateId, keep = keepSteps.DefaultIfEmpty(0) }, tx);

        foreach (var n in form.Nodes)
        {
            var id = nodeIds[n.Key];
            // Without Notify settings every flag is saved as N and every day count as null.
            var nt = n.Notify;
            var p = new
            {
                id, t = templateId, bt = n.BlockType, descr = n.Description, x = n.X, y = n.Y, w = n.Width, h = n.Height,
                mult = YN(n.Multiple), et = n.ExecutorType, dip = n.ExecutorId, isf = YN(n.ExecutorIsFunction), tipo = n.IdTipoAttivita,
                oi = n.OrarioInizio, of = n.OrarioFine,
                ntf = YN(nt?.Notifica ?? false), nResp = YN(nt?.Responsible ?? false), nExec = YN(nt?.Executor ?? false),
                nIns = YN(nt?.InsUser ?? false), nPer = YN(nt?.PerReference ?? false), nClf = YN(nt?.CliforReference ?? false),
                nOth = nt?.Others, nOnEx = YN(nt?.OnExecution ?? false), nOnCl = YN(nt?.OnClose ?? false),
                nAdv = YN(nt?.InAdvance ?? false), nAdvD = nt?.InAdvanceDays, nDel = YN(nt?.Delays ?? false), nDelD = nt?.DelaysDays,
                nDelC = YN(nt?.DelaysContinue ?? false), nDelCD = nt?.DelaysContinueDays,
            };
            // The same SET list serves both the update path and the insert path, so the two stay
            // in step.
            var set = @"BLOCKTYPE=@bt, STEP_DESCRIPTION=@descr, X=@x, Y=@y, WIDTH=@w, HEIGHT=@h, MULTIPLE=@mult, EXECUTOR_TYPE=@et,
    ID_DIPENDENTE=@dip, IS_FUNCTION=@isf, ID_TIPO_ATTIVITA=@tipo, ORARIO_INIZIO=@oi, ORARIO_FINE=@of, NOTIFICA=@ntf,
    NOTIFY_RESPONSIBLE=@nResp, NOTIFY_EXECUTOR=@nExec, NOTIFY_INS_USER=@nIns, NOTIFY_PER_REFERENCE=@nPer,
    NOTIFY_CLIFOR_REFERENCE=@nClf, NOTIFY_OTHERS=@nOth, NOTIFY_ONEXECUTION=@nOnEx, NOTIFY_ONCLOSE=@nOnCl,
    NOTIFY_INADVANCE=@nAdv, NOTIFY_ADVANCE_DAYS=@nAdvD, NOTIFY_DELAYS=@nDel, NOTIFY_DELAYS_DAYS=@nDelD,
    NOTIFY_DELAYS_CONTINUE=@nDelC, NOTIFY_DELAYS_CONTINUE_DAYS=@nDelCD";
            // A step is updated first. If no row matches, for example a fresh sequence id, the key
            // row is inserted and the same SET is applied to it.
            if (conn.Execute($"UPDATE WKF_STEPS SET {set} WHERE ID_STEP=@id AND ID_TEMPLATE_EVENTO=@t AND ID_EVENTO IS NULL", p, tx) == 0)
                conn.Execute($"INSERT INTO WKF_STEPS (ID_STEP, ID_TEMPLATE_EVENTO) VALUES (@id, @t); UPDATE WKF_STEPS SET {set} WHERE ID_STEP=@id", p, tx);

            foreach (var r in n.Results ?? new List<WfResultForm>())
            {
                // Results follow the same id rule as nodes. resultIds lets edges find each result
                // by its editor Key.
                var rid = !createMode && r.Id is > 0 ? r.Id.Value : Sequences.NextId(conn, tx, "WKFN_ID_RESULT");
                resultIds[r.Key] = rid;
                var rp = new { rid, id, t = templateId, descr = r.Description };
                if (conn.Execute("UPDATE WKF_RESULTS SET ID_STEP=@id, RESULT_DESCRIPTION=@descr WHERE ID_RESULT=@rid AND ID_TEMPLATE_EVENTO=@t", rp, tx) == 0)
                    conn.Execute("INSERT INTO WKF_RESULTS (ID_RESULT, ID_STEP, ID_TEMPLATE_EVENTO, RESULT_DESCRIPTION) VALUES (@rid, @id, @t, @descr)", rp, tx);
            }

            // ++nro numbers the checklist rows 1, 2, … in posted order. seq below does the same
            // for activities.
            var nro = 0;
            foreach (var q in n.Checklist ?? new List<WfDomandaForm>())
                conn.Execute(@"INSERT INTO EVA_TEMPL_DOMANDE_EVENTO (ID_DOMANDA, ID_TEMPLATE_EVENTO, ID_STEP, NRO_RIGA, DESCR_DOMANDA, RIFERIMENTI, MANDATORY, NOTE)
VALUES (@qid, @t, @id, @nro, @descr, @rif, @mand, @note)",
                    new { qid = Sequences.NextId(conn, tx, Sequences.TemplDomanda), t = templateId, id, nro = ++nro, descr = q.Descr, rif = q.Riferimenti, mand = YN(q.Mandatory), note = q.Note }, tx);

            var seq = 0;
            foreach (var d in n.Disposizioni ?? new List<WfDisposizioneForm>())
                conn.Execute(@"INSERT INTO EVA_TEMPL_STEP_ATTIVITA (ID_EVA_TEMPL_STEP_ATTIVITA, ID_TEMPLATE_EVENTO, ID_STEP, SEQ, DESCRIPTION, ID_EXECUTOR_DIPENDENTE, IS_FUNCTION, START_TIME, END_TIME, DELAY_DAYS)
VALUES (@did, @t, @id, @seq, @descr, @exec, @isf, @st, @et, @delay)",
                    new { did = Sequences.NextId(conn, tx, "EVAN_ID_MULTI_STEPS"), t = templateId, id, seq = ++seq, descr = d.Description, exec = d.ExecutorId, isf = YN(d.ExecutorIsFunction), st = d.StartTime, et = d.EndTime, delay = d.DelayDays }, tx);
        }

        // The start and stop flags of each flow are worked out from the whole set of posted nodes,
        // keyed by Key.
        var byKey = new Dictionary<string, WorkflowRules.Node>();
        foreach (var n in form.Nodes) byKey[n.Key] = RuleNode(n);
        foreach (var e in form.Edges)
        {
            var edge = new WorkflowRules.Edge(e.FromKey, e.ToKey);
            // An edge whose FromKey is not a posted node is skipped. An unknown ToKey or ResultKey
            // is saved as NULL.
            if (!nodeIds.TryGetValue(e.FromKey, out var from)) continue;
            int? next = nodeIds.TryGetValue(e.ToKey, out var to) ? to : null;
            int? result = e.ResultKey != null && resultIds.TryGetValue(e.ResultKey, out var rid) ? rid : null;
            conn.Execute(@"INSERT INTO WKF_FLOW (ID_FLOW, ID_TEMPLATE_EVENTO, ID_STEP, ID_NEXT_STEP, ID_RESULT, DATE_CALCULATION_TYPE, CLOSURE_RESULT_TYPE, ID_GRAVITA,
    PUBLIC_STATUS_SELECTION_TYPE, ID_EVA_PUBLIC_STATUS, DELAY_DAYS, IS_DATE_EDITABLE, FROM_POINT_INDEX, TO_POINT_INDEX, POINTS, IS_START, IS_STOP)
VALUES (@fid, @t, @from, @next, @result, @dct, @crt, @grav, @psst, @ps, @delay, @ede, @fpi, @tpi, @pts, @isStart, @isStop)",
                new { fid = Sequences.NextId(conn, tx, "WKFN_ID_FLOW"), t = templateId, from, next, result, dct = e.DateCalculationType, crt = e.ClosureResultType,
                      grav = e.IdGravita, psst = e.PublicStatusSelectionType, ps = e.IdEvaPublicStatus, delay = e.DelayDays, ede = YN(e.IsDateEditable),
                      fpi = e.FromPointIndex, tpi = e.ToPointIndex, pts = e.Points,
                      isStart = YN(WorkflowRules.IsStart(edge, byKey)), isStop = YN(WorkflowRules.IsStop(edge, byKey)) }, tx);
        }

        // The version is recomputed after the writes and returned, so the client can post it with
        // its next save together with the new key-to-id maps.
        return new WorkflowSaveResult(WorkflowVersion.Compute(conn, tx, templateId, false), nodeIds, resultIds);
    }

    /// <summary>Removes the whole graph of a template (when it stops being a workflow template).</summary>
    public void ClearGraph(IDbConnection conn, IDbTransaction tx, int templateId)
    {
        // Uses the caller's transaction and skips the existence check. Unlike a save, it deletes
        // every result of the template.
        var t = new { t = templateId };
        conn.Execute("DELETE FROM WKF_FLOW WHERE ID_TEMPLATE_EVENTO = @t AND ID_EVENTO IS NULL", t, tx);
        conn.Execute("DELETE FROM EVA_TEMPL_DOMANDE_EVENTO WHERE ID_TEMPLATE_EVENTO = @t AND ID_STEP IS NOT NULL", t, tx);
        conn.Execute("DELETE FROM EVA_TEMPL_STEP_ATTIVITA WHERE ID_TEMPLATE_EVENTO = @t", t, tx);
        conn.Execute("DELETE FROM WKF_RESULTS WHERE ID_TEMPLATE_EVENTO = @t", t, tx);
        conn.Execute("DELETE FROM WKF_STEPS WHERE ID_TEMPLATE_EVENTO = @t AND ID_EVENTO IS NULL", t, tx);
    }

    private static string YN(bool b) => b ? "Y" : "N";

    /// <summary>An editor node as the workflow rules read it: the block type trimmed and upper-cased.</summary>
    internal static WorkflowRules.Node RuleNode(WfNodeForm n)
        => new(n.Key, (n.BlockType ?? "").Trim().ToUpperInvariant(), n.Multiple, n.Description);
}

/// <summary>
/// Saves a template's workflow graph from the editor: the structural and field rules first, then
/// the write.
/// </summary>
public sealed class WorkflowWriteService
{
    private readonly IWorkflowWriteRepository _repo;

    public WorkflowWriteService(IWorkflowWriteRepository repo) => _repo = repo;

    public WorkflowSaveResult SaveGraph(int templateId, WorkflowGraphForm form)
    {
        // Nodes are normalised the same way the repository builds them for the start and stop
        // flags.
        var nodes = form.Nodes.Select(WorkflowWriteRepository.RuleNode).ToList();
        var edges = form.Edges.Select(e => new WorkflowRules.Edge(e.FromKey, e.ToKey)).ToList();
        var errors = WorkflowRules.Validate(nodes, edges).Concat(WorkflowFieldRules.Validate(form.Nodes, form.Edges)).ToList();
        // Errors from both validators are reported together, separated by "; ", and nothing is
        // written when there are any.
        if (errors.Count > 0) throw ApiException.Validation("workflow", string.Join("; ", errors));
        return _repo.SaveGraph(templateId, form);
    }
}
