using System.Security.Cryptography;
using System.Text;

namespace Syrilio.Funzioni;

/// <summary>Snapshot over the editable funzioni columns, hashed as UTF-8 SHA-256 over (key,'=',val,'\n') of those columns in ordinal key order.</summary>
public static class FunzioneSnapshot
{
    /// <summary>SHA256 of the editable dict, hex-lowercase.</summary>
    public static string Hash(IDictionary<string, object?> editable)
    {
        var sb = new StringBuilder();

        // Ordinal order makes the hash independent of dictionary order and of the current culture.
        foreach (var k in editable.Keys.OrderBy(k => k, StringComparer.Ordinal))
        {
            var v = editable[k];
            // A null value and an empty string both leave nothing after '=', so they give the same
            // hash.
            sb.Append(k).Append('=').Append(v?.ToString()).Append('\n');
        }

        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(sb.ToString()));
        var hex = new StringBuilder(bytes.Length * 2);
        // b >> 4 & 15 is read as (b >> 4) & 15, so the high nibble comes first. Example: byte 0x3A
        // gives "3a".
        foreach (var b in bytes) { hex.Append("0123456789abcdef"[b >> 4 & 15]); hex.Append("0123456789abcdef"[b & 15]); }

        return hex.ToString();
    }
}
