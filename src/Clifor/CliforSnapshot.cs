/*
 * Produces a lowercase hex SHA-256 fingerprint of an editable field map, serialised as sorted
 * key=value lines, so that two states can be compared for unsaved edits.
 */
using System.Security.Cryptography;
using System.Text;

namespace Syrilio.Clifor;

// InternalAppState.ComputeHash analog: edit/discard sentinel over the editable control state only.
// Hook/security notifications fire on read, so comparing the provider state would cry wolf.
public static class CliforSnapshot
{
    public static string Hash(IDictionary<string, object?> editable)
    {
        var sb = new StringBuilder();
        // Ordinal key sorting makes the hash independent of dictionary order; a null value and an
        // empty string hash the same.
        foreach (var k in editable.Keys.OrderBy(k => k, StringComparer.Ordinal))
            sb.Append(k).Append('=').Append(editable[k]?.ToString() ?? "").Append('\n');
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(sb.ToString()));
        var hex = new StringBuilder(bytes.Length * 2);
        // Two hex characters per byte, 64 in all.
        foreach (var b in bytes) { hex.Append("0123456789abcdef"[b >> 4 & 15]); hex.Append("0123456789abcdef"[b & 15]); }
        return hex.ToString();
    }
}
