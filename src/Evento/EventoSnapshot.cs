/*
 * Turns the editable field map into a lowercase hex SHA-256 fingerprint, so maps with equal keys
 * and values give the same string whatever their order.
 */
using System.Security.Cryptography;
using System.Text;

namespace Syrilio.Evento;

/// Fingerprint dell'anagrafica esposta in UI (concorrenza ottimistica).
public static class EventoSnapshot
{
    public static string Hash(IDictionary<string, object?> editable)
    {
        var sb = new StringBuilder();
        foreach (var k in editable.Keys.OrderBy(k => k, StringComparer.Ordinal))
            sb.Append(k).Append('=').Append(editable[k] ?? "").Append('\n');
        byte[] h = SHA256.HashData(Encoding.UTF8.GetBytes(sb.ToString()));
        var s = new StringBuilder(h.Length * 2);
        foreach (byte b in h) s.Append("0123456789abcdef"[b >> 4]).Append("0123456789abcdef"[b & 15]);
        return s.ToString();
    }
}
