using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Syrilio.Articoli;

/// <summary>Snapshot-hash for write conflicts/idempotency of the Articoli module (like
/// RilieviSnapshot).</summary>
public static class ArticoloSnapshot {
    /// <summary>Canonical hash of the editable article fields (key=value lines, sorted keys).
    /// Deterministic both client- and server-side.</summary>
    public static string Hash(IDictionary<string, object?> editable) {
        var sb = new StringBuilder();
        // Ordinal key order keeps the text independent of dictionary order and culture, so both
        // sides hash the same input; a null value hashes the same as an empty string.
        foreach (var k in editable.Keys.OrderBy(k => k, StringComparer.Ordinal))
            sb.Append(k).Append('=').Append(editable[k]?.ToString() ?? "").Append('\n');
        byte[] h = SHA256.HashData(Encoding.UTF8.GetBytes(sb.ToString()));
        var hex = new StringBuilder(h.Length * 2);
        // Each byte becomes two lowercase hex digits, so the 32-byte SHA-256 always gives a
        // 64-character string.
        foreach (byte b in h) { hex.Append("0123456789abcdef"[b >> 4]); hex.Append("0123456789abcdef"[b & 15]); }
        return hex.ToString();
    }
}
