/*
 * Moves diagram layout stored as XML on a template row into the template's step and flow rows.
 * CountPending and FetchPendingTemplateIds select templates of workflow type 'C' whose XML column
 * is non-empty. FetchPendingTemplateIds pages by id: the caller passes the last id it saw as
 * afterId. Migrate parses the XML through the injected migrator, then writes every step and flow
 * of the template and sets the XML to NULL in one transaction. Once that commits, the template no
 * longer counts as pending.
 */
using System.Data;
using Dapper;
using Syrilio.Config;

namespace Syrilio.Upgrade;

public sealed class DiagramUpgradeRepository
{
    /// <summary>
    /// Written as both X and Y of a step that has no matching Block, with width and height 1.
    /// </summary>
    public const double Sentinel = 0.502;

    private readonly IDbConnectionFactory _db;
    private readonly IDiagramXmlMigrator _migrator;

    public DiagramUpgradeRepository(IDbConnectionFactory db, IDiagramXmlMigrator migrator)
    {
        _db = db;
        _migrator = migrator;
    }

    public int CountPending()
    {
        using IDbConnection conn = _db.Create();
        return conn.ExecuteScalar<int>(
            "SELECT COUNT(*) FROM EVA_TEMPL_TESTATA WHERE WORKFLOW_TYPE='C' AND DATALENGTH(CUSTOM_EXPORTED_DIAGRAM_XML)>0");
    }

    public System.Collections.Generic.List<int> FetchPendingTemplateIds(int size, int afterId)
    {
        using IDbConnection conn = _db.Create();
        return conn.Query<int>(
            "SELECT TOP (@size) ID_TEMPLATE_EVENTO FROM EVA_TEMPL_TESTATA " +
            "WHERE WORKFLOW_TYPE='C' AND DATALENGTH(CUSTOM_EXPORTED_DIAGRAM_XML)>0 AND ID_TEMPLATE_EVENTO > @afterId " +
            "ORDER BY ID_TEMPLATE_EVENTO",
            new { size, afterId }).ToList();
    }

    public void Migrate(int idTemplate)
    {
        using IDbConnection conn = _db.Create();
        // BeginTransaction needs an open connection, so the connection is opened explicitly here.
        conn.Open();

        string? xml = conn.ExecuteScalar<string>(
            "SELECT CUSTOM_EXPORTED_DIAGRAM_XML FROM EVA_TEMPL_TESTATA WHERE ID_TEMPLATE_EVENTO=@id",
            new { id = idTemplate });

        // A NULL column or a missing row becomes an empty string. The migrator then returns empty
        // lists, so every step gets the sentinel fallback and every flow gets 0/0.
        DiagramPositions positions = _migrator.Parse(xml ?? "");

        // A duplicate IdStep or IdFlow keeps its first entry, and every Block or Line without a
        // parsable id gets 0.
        System.Collections.Generic.Dictionary<int, StepPosition> stepMap = positions.Steps.GroupBy(s => s.IdStep).ToDictionary(g => g.Key, g => g.First());
        System.Collections.Generic.Dictionary<int, FlowDirection> flowMap = positions.Flows.GroupBy(f => f.IdFlow).ToDictionary(g => g.Key, g => g.First());

        // The step and flow ids are read before the transaction starts. Only rows that exist in
        // the tables are updated; entries parsed from the XML with no matching row are ignored.
        System.Collections.Generic.List<int> stepIds = conn.Query<int>(
            "SELECT ID_STEP FROM WKF_STEPS WHERE ID_TEMPLATE_EVENTO=@id", new { id = idTemplate }).ToList();
        System.Collections.Generic.List<int> flowIds = conn.Query<int>(
            "SELECT ID_FLOW FROM WKF_FLOW WHERE ID_TEMPLATE_EVENTO=@id", new { id = idTemplate }).ToList();

        using IDbTransaction tx = conn.BeginTransaction();
        foreach (int sid in stepIds)
        {
            StepPosition p = stepMap.TryGetValue(sid, out StepPosition? sp) ? sp : new StepPosition(sid, Sentinel, Sentinel, 1, 1);
            conn.Execute(
                "UPDATE WKF_STEPS SET X=@x, Y=@y, WIDTH=@w, HEIGHT=@h WHERE ID_STEP=@sid",
                new { x = p.X, y = p.Y, w = p.Width, h = p.Height, sid }, tx);
        }
        foreach (int fid in flowIds)
        {
            // DirectionToIndex only returns values from 1 to 4, so 0/0 marks a flow that had no
            // matching Line.
            FlowDirection d = flowMap.TryGetValue(fid, out FlowDirection? fl) ? fl : new FlowDirection(fid, 0, 0);
            conn.Execute(
                "UPDATE WKF_FLOW SET FROM_POINT_INDEX=@from, TO_POINT_INDEX=@to WHERE ID_FLOW=@fid",
                new { from = d.FromPointIndex, to = d.ToPointIndex, fid }, tx);
        }
        // This runs in the same transaction as the updates. If any statement throws, the
        // transaction is disposed without a commit and the XML stays, so the template remains
        // pending.
        conn.Execute(
            "UPDATE EVA_TEMPL_TESTATA SET CUSTOM_EXPORTED_DIAGRAM_XML=NULL WHERE ID_TEMPLATE_EVENTO=@id",
            new { id = idTemplate }, tx);
        tx.Commit();
    }
}
