using System.Data.Common;
using Dapper;

namespace Syrilio.Config;

public static class DapperExtensions
{
    /// <summary>
    /// Converts a Dapper row into a string-keyed dictionary, mapping <see cref="DBNull"/> to
    /// <c>null</c>.
    /// </summary>
    public static Dictionary<string, object?> AsDict(this IDictionary<string, object?> row)
    {
        // Keys compare case-sensitively, so callers must use the column names exactly as the query
        // returns them.
        var result = new Dictionary<string, object?>(row.Count, StringComparer.Ordinal);
        foreach (var (key, value) in row)
        {
            result[key] = value is DBNull ? null : value;
        }

        return result;
    }
}
