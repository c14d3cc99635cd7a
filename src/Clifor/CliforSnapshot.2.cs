using System.Security.Cryptography;
using System.Text;

namespace Syrilio.Clifor;

/// <summary>
/// Order-independent content fingerprint (SHA-256, lowercase hex) for stale-tab detection.
/// Pure: same content in, same hash out, regardless of key order.
/// </summary>
public static class CliforSnapshot
{
    public static string Hash(IDictionary<string, object?> editable)
    {
        var sb = new StringBuilder();
        // Keys are sorted ordinally, so the hash ignores dictionary order and culture. A null
        // value and an empty string hash the same.
        foreach (var k in editable.Keys.OrderBy(k => k, StringComparer.Ordinal))
            sb.Append(k).Append('=').Append(editable[k]?.ToString() ?? "").Append('\n');
        var bytes = Encoding.UTF8.GetBytes(sb.ToString());
        var hash = SHA256.HashData(bytes);
        var hex = new StringBuilder(hash.Length * 2);
        // Each byte gives two lowercase digits, high nibble first: 0x3A gives "3a". The 32 bytes
        // give 64 characters.
        foreach (var b in hash) hex.Append("0123456789abcdef"[b >> 4]).Append("0123456789abcdef"[b & 15]);
        return hex.ToString();
    }
}
