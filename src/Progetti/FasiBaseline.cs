using System.Security.Cryptography;
using System.Text;

namespace Syrilio.Progetti;

// Fingerprint deterministico (SHA-256 esadecimale minuscolo, 64 caratteri)
// di una lista di token che descrivono la baseline pianificata delle fasi.
// Pura, senza I/O.
public static class FasiBaseline
{
    private const string Digits = "0123456789abcdef";

    public static string Hash(IReadOnlyList<string> tokens)
    {
        var material = new StringBuilder();
        foreach (var token in tokens)
        {
            // Every token, including the last, is followed by a newline, so ["ab"] and ["a","b"]
            // hash differently. An empty list hashes the empty input.
            material.Append(token).Append('\n');
        }

        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(material.ToString()));
        var sb = new StringBuilder(bytes.Length * 2);
        foreach (var b in bytes)
        {
            // The high nibble comes first, so byte 0x0f becomes "0f", giving 64 lowercase hex
            // characters for 32 bytes.
            sb.Append(Digits[b >> 4 & 15]);
            sb.Append(Digits[b & 15]);
        }

        return sb.ToString();
    }
}
