/*
 * Loads a workflow template's definition in three queries over steps, flow links and results, all
 * filtered by template ID and run on the caller's connection and optional transaction. Step and
 * flow rows are limited to those with no ID_EVENTO. Each row is turned into a dictionary and read
 * through Cols helpers. Missing or non-positive IDs become null.
 */
using System.Collections.Generic;
using System.Data;
using Dapper;
using Syrilio.Common;
using Syrilio.Config;

namespace Syrilio.Evento.Workflow;

/// <summary>Carica la template-flow di un modello WKF in memoria (template-only, ricca).</summary>
public static class WfDefinitionLoader
{
    public static WfDefinition Load(IDbConnection conn, IDbTransaction? tx, int idTemplate)
    {
        // ISNULL and RTRIM give defaults in SQL, so a NULL BLOCKTYPE arrives as "A" and a NULL
        // IS_FUNCTION or MULTIPLE as "N".
        var steps = conn.Query(@"
            SELECT ID_STEP, RTRIM(ISNULL(BLOCKTYPE,'A')) AS BLOCKTYPE, RTRIM(ISNULL(EXECUTOR_TYPE,'')) AS EXECUTOR_TYPE,
                   ID_DIPENDENTE, RTRIM(ISNULL(IS_FUNCTION,'N')) AS IS_FUNCTION, RTRIM(ISNULL(MULTIPLE,'N')) AS MULTIPLE
            FROM WKF_STEPS WHERE ID_TEMPLATE_EVENTO = @idTemplate AND ID_EVENTO IS NULL", new { idTemplate }, tx)
            .Select(r => ((IDictionary<string, object>)r).AsDict()).Select(d =>
            {
                var bt = Cols.Str(d, "BLOCKTYPE") ?? "A";
                var exec = Cols.Str(d, "EXECUTOR_TYPE") ?? "";
                // A NULL or 0 ID_DIPENDENTE reads as 0 and is stored as null, so no step points to
                // employee 0.
                var dip = Cols.IntOr(d, "ID_DIPENDENTE", 0);
                return new WfStep(Cols.IntOr(d, "ID_STEP", 0), bt, exec, dip > 0 ? dip : null,
                    Cols.IsY(d, "IS_FUNCTION"), 0, null, false, Cols.IsY(d, "MULTIPLE"));
            }).ToList();

        var flow = conn.Query(@"
            SELECT ID_STEP, ID_RESULT, ID_NEXT_STEP, RTRIM(ISNULL(IS_STOP,'N')) AS IS_STOP,
                   RTRIM(ISNULL(IS_START,'N')) AS IS_START, ISNULL(DELAY_DAYS,0) AS DELAY_DAYS, ID_GRAVITA,
                   ISNULL(PUBLIC_STATUS_SELECTION_TYPE,0) AS PS_SEL, ID_EVA_PUBLIC_STATUS
            FROM WKF_FLOW WHERE ID_TEMPLATE_EVENTO = @idTemplate AND ID_EVENTO IS NULL", new { idTemplate }, tx)
            .Select(r => ((IDictionary<string, object>)r).AsDict()).Select(d =>
            {
                // Next step, gravity and public status all map 0 to null. A flow row with
                // ID_NEXT_STEP 0 then has a null next step, which WorkflowAdvancer.Decide treats
                // as the end of the flow.
                var nx = Cols.IntOr(d, "ID_NEXT_STEP", 0);
                var g = Cols.IntOr(d, "ID_GRAVITA", 0);
                var ps = Cols.IntOr(d, "ID_EVA_PUBLIC_STATUS", 0);
                return new WfFlow(Cols.IntOr(d, "ID_STEP", 0), Cols.IntOr(d, "ID_RESULT", 0), nx > 0 ? nx : null,
                    Cols.IsY(d, "IS_STOP"), Cols.IsY(d, "IS_START"), Cols.IntOr(d, "DELAY_DAYS", 0),
                    g > 0 ? g : null, Cols.IntOr(d, "PS_SEL", 0), ps > 0 ? ps : null);
            }).ToList();

        // Results are read for the whole template with no ID_EVENTO condition.
        var results = conn.Query(@"
            SELECT ID_RESULT, ID_STEP, RTRIM(ISNULL(RESULT_DESCRIPTION,'')) AS RESULT_DESCRIPTION
            FROM WKF_RESULTS WHERE ID_TEMPLATE_EVENTO = @idTemplate", new { idTemplate }, tx)
            .Select(r => ((IDictionary<string, object>)r).AsDict()).Select(d => new WfResult(Cols.IntOr(d, "ID_RESULT", 0), Cols.IntOr(d, "ID_STEP", 0),
                Cols.Str(d, "RESULT_DESCRIPTION") ?? "", false)).ToList();

        return new WfDefinition(steps, flow, results);
    }
}
