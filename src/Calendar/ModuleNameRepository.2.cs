/*
 * Maps each KORD_APP to its application description, skipping rows where either value is NULL.
 */
using System.Data;
using Dapper;

namespace Syrilio.Calendar;

/// <summary>Nome in chiaro di ogni modulo generatore di impegni.</summary>
public class ModuleNameRepository
{
    /// <summary>
    /// Grouping keeps ToDictionary from failing on repeated KORD_APP values. The first row returned
    /// wins, and no ORDER BY fixes which row that is.
    /// </summary>
    public virtual IReadOnlyDictionary<int, string> ByKord(IDbConnection conn) =>
        conn.Query("""
            SELECT NA.KORD_APP, NA.DESCR_APPLICAZIONE
            FROM NGT_APPLICAZIONI NA
            WHERE NA.KORD_APP IS NOT NULL AND NA.DESCR_APPLICAZIONE IS NOT NULL
            """)
            .Select(r => (IDictionary<string, object>)r)
            .GroupBy(r => (int)r["KORD_APP"])
            .ToDictionary(g => g.Key, g => (string)g.First()["DESCR_APPLICAZIONE"]);
}
