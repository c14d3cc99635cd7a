/*
 * Reports whether a column exists, querying INFORMATION_SCHEMA once per database, table and column
 * and caching the answer for the process lifetime.
 */
using System.Collections.Concurrent;
using Dapper;

namespace Syrilio.Config;

public static class SchemaColumns
{
    private static readonly ConcurrentDictionary<string, bool> _cache = new();

    /// Controlla se una colonna esiste nell'ambiente corrente (cache per Database+Table+Column).
    public static bool Has(System.Data.IDbConnection conn, string table, string column,
        System.Data.IDbTransaction? tx = null)
    {
        var key = $"{conn.Database}\x01{table}\x01{column}";
        // A false result is cached too, so a column added later stays unseen until restart; the
        // table name matches in any schema.
        return _cache.GetOrAdd(key, _ =>
        {
            var count = conn.ExecuteScalar<int>(
                "SELECT COUNT(*) FROM INFORMATION_SCHEMA.COLUMNS " +
                "WHERE TABLE_NAME = @table AND COLUMN_NAME = @column",
                new { table, column }, tx);
            return count > 0;
        });
    }
}
