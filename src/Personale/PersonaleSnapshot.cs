/*
 * Builds a lowercase hex SHA-256 digest of a name-to-value map, writing sorted key=value lines so
 * the map's insertion order never changes the result.
 */
using System.Security.Cryptography;
using System.Text;

namespace Syrilio.Personale;

public static class PersonaleSnapshot
{
    public static string Hash(IDictionary<string, object?> editable)
    {
        var sb = new StringBuilder();
        foreach (var k in editable.Keys.OrderBy(k => k, StringComparer.Ordinal))
            sb.Append(k).Append('=').Append(editable[k]?.ToString() ?? "").Append('\n');
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(sb.ToString()));
        var hex = new StringBuilder(bytes.Length * 2);
        foreach (var b in bytes) { hex.Append("0123456789abcdef"[b >> 4 & 0xF]); hex.Append("0123456789abcdef"[b & 0xF]); }
        return hex.ToString();
    }
}
