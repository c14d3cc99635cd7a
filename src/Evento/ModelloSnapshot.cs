using System.Security.Cryptography;
using System.Text;

namespace Syrilio.Evento;

/// <summary>
/// Snapshot del Modello a inizio wizard (invariante 9): hash SHA-256 dei campi
/// editabili in ordine della chiave, separatori espliciti. Calcolo puro e testabile;
/// nessuna persistenza.
/// </summary>
public static class ModelloSnapshot
{
    public static string Hash(IDictionary<string, object?> editable)
    {
        var sb = new StringBuilder();
        // Ordinal key order makes the hash independent of dictionary insertion order.
        foreach (var k in editable.Keys.OrderBy(k => k, StringComparer.Ordinal))
            sb.Append(k)
              .Append('=')
              .Append(editable[k] is null ? "" : editable[k]!.ToString())
              .Append('\n');
        // Each entry ends with a newline and uses "=" as separator, so a key or value containing
        // either can collide with a different set of fields.
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(sb.ToString()));
        var hex = new StringBuilder(bytes.Length * 2);
        foreach (var b in bytes)
        {
            // Lowercase hex, high nibble first, gives 64 characters for the 32-byte digest.
            hex.Append("0123456789abcdef"[b >> 4]);
            hex.Append("0123456789abcdef"[b & 0xF]);
        }
        return hex.ToString();
    }
}
