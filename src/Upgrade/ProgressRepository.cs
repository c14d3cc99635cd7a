/*
 * Persists per-label conversion progress in NGT_ONE_WAY_UPGRADER_PROGRESS so that any API instance
 * can report it. Upsert records counts and running or completed state, MarkFailed stamps an error,
 * and AnyInProgress and ForLabels read the rows back for a set of labels. Each call opens its own
 * connection from the factory and disposes of it before returning, and no state is kept between
 * calls.
 */
namespace Syrilio.Upgrade;

using Dapper;
using Syrilio.Common;
using Syrilio.Config;

/// <summary>
/// Stato di avanzamento persistito di fase 4 e 5. Sostituisce i callback in memoria:
/// con più istanze dell'API (o un riavvio) il browser può leggere lo stato da un'istanza
/// diversa da quella che esegue la conversione. Riga per etichetta.
/// </summary>
public sealed class ProgressRepository
{
    /// <summary>
    /// Updates the label's row first and inserts only when no row matched, so CREATED_ON is written
    /// once, on the first insert, and later calls keep it.
    /// </summary>
    private const string UpsertSql = @"
        UPDATE NGT_ONE_WAY_UPGRADER_PROGRESS
           SET DONE_COUNT=@done, TOTAL_COUNT=@total, STATUS_CODE=@status, CONVERSION_INFO=@info, COMPLETED_ON=@completedOn
         WHERE TABLE_FIELD_INFO=@label;
        IF @@ROWCOUNT = 0
          INSERT INTO NGT_ONE_WAY_UPGRADER_PROGRESS
                 (TABLE_FIELD_INFO, DONE_COUNT, TOTAL_COUNT, STATUS_CODE, CONVERSION_INFO, CREATED_ON, COMPLETED_ON)
          VALUES (@label, @done, @total, @status, @info, SYSDATETIME(), @completedOn);";

    /// <summary>
    /// On an existing row only status, info and COMPLETED_ON change, so the last counts stay; a
    /// label with no row yet gets one with both counts at 0.
    /// </summary>
    private const string MarkFailedSql = @"
        UPDATE NGT_ONE_WAY_UPGRADER_PROGRESS
           SET STATUS_CODE=@failed, CONVERSION_INFO=@info, COMPLETED_ON=SYSDATETIME()
         WHERE TABLE_FIELD_INFO=@label;
        IF @@ROWCOUNT = 0
          INSERT INTO NGT_ONE_WAY_UPGRADER_PROGRESS
                 (TABLE_FIELD_INFO, DONE_COUNT, TOTAL_COUNT, STATUS_CODE, CONVERSION_INFO, CREATED_ON, COMPLETED_ON)
          VALUES (@label, 0, 0, @failed, @info, SYSDATETIME(), SYSDATETIME());";

    // CONVERSION_INFO è nvarchar(1000).
    private const int MaxInfoLength = 1000;

    private const string AllSql = @"
        SELECT TABLE_FIELD_INFO, DONE_COUNT, TOTAL_COUNT, STATUS_CODE, CONVERSION_INFO, COMPLETED_ON
        FROM NGT_ONE_WAY_UPGRADER_PROGRESS WHERE TABLE_FIELD_INFO IN @labels";

    /// <summary>
    /// Yields 1 or 0, which AnyInProgress compares with 1.
    /// </summary>
    private const string AnyInProgressSql = @"
        SELECT CASE WHEN EXISTS (
            SELECT 1 FROM NGT_ONE_WAY_UPGRADER_PROGRESS
            WHERE TABLE_FIELD_INFO IN @labels AND STATUS_CODE = @running
        ) THEN 1 ELSE 0 END";

    private readonly IDbConnectionFactory _db;

    public ProgressRepository(IDbConnectionFactory db) => _db = db;

    /// <summary>
    /// True se almeno una delle fasi indicate ha ancora una conversione in corso.
    /// </summary>
    public bool AnyInProgress(IEnumerable<string> labels)
    {
        var list = labels.ToArray();
        // An empty label set returns false without opening a connection.
        if (list.Length == 0) return false;
        using var cx = _db.Create();
        return cx.ExecuteScalar<int>(AnyInProgressSql,
            new { labels = list, running = UpgradeProgressRow.StatusRunning }) == 1;
    }

    /// <summary>
    /// When completed is false, the status goes back to running and COMPLETED_ON is set to null,
    /// which clears any earlier completion time. The completion time comes from the application
    /// clock, while CREATED_ON uses the database's SYSDATETIME.
    /// </summary>
    public void Upsert(string label, int done, int total, bool completed, string? info = null)
    {
        using var cx = _db.Create();
        cx.Execute(UpsertSql, new
        {
            label,
            done,
            total,
            info,
            status = completed ? UpgradeProgressRow.StatusCompleted : UpgradeProgressRow.StatusRunning,
            completedOn = completed ? DateTime.Now : (DateTime?)null,
        });
    }

    /// <summary>Registra un errore su una fase in esecuzione, così il polling lo vede.</summary>
    public void MarkFailed(string label, string message)
    {
        using var cx = _db.Create();
        // Keeps the text within the column limit: a 1500-character message is cut to its first
        // 1000 characters, and a shorter one passes unchanged.
        var info = message.Length > MaxInfoLength ? message[..MaxInfoLength] : message;
        cx.Execute(MarkFailedSql, new { label, info, failed = UpgradeProgressRow.StatusFailed });
    }

    public List<UpgradeProgressRow> ForLabels(IEnumerable<string> labels)
    {
        using var cx = _db.Create();
        return cx.Query(AllSql, new { labels = labels.ToArray() }).Select(r =>
        {
            var d = DapperExtensions.AsDict((IDictionary<string, object>)r);
            var total = Cols.IntOr(d, "TOTAL_COUNT", 0);
            var done = Cols.IntOr(d, "DONE_COUNT", 0);
            var label = Cols.Str(d, "TABLE_FIELD_INFO") ?? "";
            // The completed flag comes from COMPLETED_ON being present and non-null, not from
            // STATUS_CODE, so a row stamped by MarkFailed also reads as completed.
            return new UpgradeProgressRow(label, done, total, d.TryGetValue("COMPLETED_ON", out var c) && c != null,
                // STATUS_CODE è l'enum persistente.
                Cols.IntOr(d, "STATUS_CODE", 0),
                Cols.Str(d, "CONVERSION_INFO"));
        }).ToList();
    }
}
