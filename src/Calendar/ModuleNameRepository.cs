using Dapper;
using System.Data;

namespace Syrilio.Calendar;

/// <summary>Nome leggibile del modulo per KORD_APP, letto da NGT_APPLICAZIONI.</summary>
public class ModuleNameRepository
{
    /// <summary>KORD_APP → DESCR_APPLICAZIONE. Se più righe condividono il KORD_APP vale la prima.</summary>
    public virtual IReadOnlyDictionary<int, string> ByKord(IDbConnection conn) => conn.Query(
        """
        SELECT NA.KORD_APP, NA.DESCR_APPLICAZIONE
        FROM NGT_APPLICAZIONI NA
        WHERE NA.KORD_APP IS NOT NULL AND NA.DESCR_APPLICAZIONE IS NOT NULL
        """).Select(r => (IDictionary<string, object?>)r).GroupBy(r => (int)r["KORD_APP"]!).ToDictionary(g => g.Key,
        g => (string)g.First()["DESCR_APPLICAZIONE"]!);
}
