/*
 * Reads and writes the RTF-to-HTML upgrade columns that an UpgradeCategory describes, through
 * Dapper against SQL Server. IsApplicable checks that the category's columns exist. CountPending
 * and FetchBatch select rows whose source is non-empty and whose destination is still NULL, and
 * WriteHtml fills that destination. Each query method opens and disposes its own connection from
 * the factory. Table and column names are put straight into the SQL text from the category, while
 * data values go in as parameters.
 */
using System.Data;
using Syrilio.Common;
using Syrilio.Config;
using Dapper;

namespace Syrilio.Upgrade;

public sealed class RtfUpgradeRepository
{
    private readonly IDbConnectionFactory _db;
    public RtfUpgradeRepository(IDbConnectionFactory db) => _db = db;

    /// <summary>Check if both source and dest columns exist in the catalog.</summary>
    public bool IsApplicable(UpgradeCategory c)
    {
        using var con = _db.Create();
        // OBJECT_ID gives NULL for a missing table, so the count is 0. Both names must match for
        // the result to be true.
        return con.ExecuteScalar<int>(
            @"SELECT COUNT(*) FROM sys.columns
              WHERE object_id = OBJECT_ID(@table) AND name IN (@source, @dest)",
            new { table = c.Table, source = c.SourceCol, dest = c.DestCol }) == 2;
    }

    public int CountPending(UpgradeCategory c)
    {
        using var con = _db.Create();
        return con.ExecuteScalar<int>(
            $"SELECT COUNT(*) FROM {c.Table} WHERE DATALENGTH({c.SourceCol})>0 AND {c.DestCol} IS NULL");
    }

    /// <summary>
    /// The default int.MinValue lets the first page start at the lowest key. To get the next page,
    /// pass the last Pk that was returned.
    /// </summary>
    public List<(int Pk, string Rtf)> FetchBatch(UpgradeCategory c, int size, int afterPk = int.MinValue)
    {
        using var con = _db.Create();
        return con.Query(FetchBatchSql(c), new { size, afterPk })
            .Select(r => { var row = ((IDictionary<string, object?>)r).AsDict();
                return (Pk: Cols.IntOr(row, "Pk", 0), Rtf: SourceOf(row)); })
            .ToList();
    }

    internal static string FetchBatchSql(UpgradeCategory c)
    {
        // Singleton tables have no primary key; their single row is addressed by a predicate only.
        if (!c.Singleton)
            return $"SELECT TOP (@size) {c.Pk} AS Pk, {c.SourceCol} AS Src "
                + $"FROM {c.Table} WHERE DATALENGTH({c.SourceCol})>0 AND {c.DestCol} IS NULL "
                + $"AND {c.Pk} > @afterPk ORDER BY {c.Pk}";
        // Paging works here because the constant Pk is 0. The first call (afterPk int.MinValue)
        // returns the row, and a follow-up call with afterPk 0 fails "@afterPk < 0" and returns
        // nothing.
        return $"SELECT TOP (@size) 0 AS Pk, {c.SourceCol} AS Src "
            + $"FROM {c.Table} WHERE DATALENGTH({c.SourceCol})>0 AND {c.DestCol} IS NULL AND @afterPk < 0";
    }

    // A source value that is not a string yields an empty payload.
    internal static string SourceOf(IDictionary<string, object?> row) =>
        row.TryGetValue("Src", out var v) && v is string s ? s : "";

    public bool WriteHtml(UpgradeCategory c, int pk, string html, string? source = null)
    {
        using var con = _db.Create();
        // When NullSourceAfter is set, the RTF column is cleared in the same statement that writes
        // the HTML.
        string nullStmt = c.NullSourceAfter ? ", " + c.SourceCol + "=NULL" : "";
        string where = c.Singleton ? "1=1" : $"{c.Pk}=@pk";
        // "DestCol IS NULL" means a row that is already converted is never overwritten. When
        // source is given, a byte-wise comparison skips rows whose RTF changed after it was
        // fetched. For singletons, "1=1" targets every row that passes these guards.
        int n = con.Execute(
            $"UPDATE {c.Table} SET {c.DestCol}=@html{nullStmt} WHERE {where} AND {c.DestCol} IS NULL "
            + $"AND (@source IS NULL OR CONVERT(varbinary(max), {c.SourceCol})=CONVERT(varbinary(max), @source))",
            new { html, pk, source });
        // False means no row matched, because it was already converted, its source changed, or the
        // key is absent.
        return n > 0;
    }
}
