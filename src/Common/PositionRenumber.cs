using System.Data;
using Dapper;

namespace Syrilio.Common;

/// <summary>Position column rewriting for a known-row save.</summary>
public static class PositionRenumber
{
    /// <summary>
    /// <paramref name="where"/> names the scope — the owning record plus any grouping fields — and must compare
    /// through its parameter, which is <paramref name="param"/>, the same object the caller's statements use.
    /// <paramref name="idColumn"/> breaks ties among rows that share the scope's current numbering, so rows with
    /// the same position keep a stable order across saves.
    /// </summary>
    public static void Run(IDbConnection conn, IDbTransaction? tx, string table, string positionColumn, string idColumn, string where, object param) =>
        conn.Execute(
            $"WITH R AS (SELECT {positionColumn}, ROW_NUMBER() OVER (ORDER BY {positionColumn}, {idColumn}) AS N\r\n                FROM {table} WHERE {where})\r\n            UPDATE R SET {positionColumn} = N WHERE ISNULL({positionColumn}, -1) <> N",
            param, tx);
}
