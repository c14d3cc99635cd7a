using System.Security.Cryptography;
using System.Text;

namespace Syrilio.Cruscotti;

/// <summary>Hash dei campi editabili di un cruscotto per il controllo di concorrenza dell'aggiornamento: SHA-256 esadecimale
/// delle coppie chiave=valore in ordine ordinale.</summary>
public static class CruscottoSnapshot
{
    public static string Hash(IDictionary<string, object?> editable)
    {
        var sb = new StringBuilder();
        // Keys are sorted ordinally and each pair ends with a newline, so the hash does not depend
        // on the dictionary's order. Null values hash the same as empty strings.
        foreach (var k in editable.Keys.OrderBy(k => k, StringComparer.Ordinal)) sb.Append(k).Append('=').Append(editable[k] ?? "").Append('\n');
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(sb.ToString()));
        // Lowercase hex, two characters per byte, so SHA-256 always gives a 64-character string.
        var h = new StringBuilder(bytes.Length * 2); foreach (var b in bytes) { h.Append("0123456789abcdef"[b >> 4 & 15]); h.Append("0123456789abcdef"[b & 15]); }
        return h.ToString();
    }
}
