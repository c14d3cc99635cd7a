/*
 * Turns a dictionary of editable values into a SHA-256 lowercase hex string that does not depend
 * on key insertion order, so two snapshots can be compared by hash.
 */
using System.Security.Cryptography;
using System.Text;

namespace Syrilio.Personale;

/// <summary>
/// Canonical, deterministic snapshot hash for the fingerprint anti-overwrite
/// (ordinally sorted keys, SHA-256 lowercase hex).
/// </summary>
public static class PersonaleSnapshot
{
    private const string HexChars = "0123456789abcdef";

    public static string Hash(IDictionary<string, object?> editable)
    {
        var sb = new StringBuilder();
        // The ordinal sort fixes the line order. Null and empty values both write nothing after
        // '=', so they hash alike.
        foreach (var k in editable.Keys.OrderBy(k => k, StringComparer.Ordinal))
            sb.Append(k).Append('=').Append(editable[k]?.ToString() ?? "").Append('\n');
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(sb.ToString()));
        var hex = new StringBuilder(bytes.Length * 2);
        // The high nibble is written first: byte 0xA7 becomes "a7".
        foreach (var b in bytes) hex.Append(HexChars[b >> 4 & 0x0F]).Append(HexChars[b & 0x0F]);
        return hex.ToString();
    }
}
