using System.Security.Cryptography;
using System.Text;

namespace Syrilio.Mfa;

/// <summary>
/// Single-use codes for the second factor when the authenticator device is lost. Only the hash is
/// kept; the raw codes are shown once.
/// </summary>
public static class RecoveryCodes
{
    public const int Count = 10;
    /// <summary>
    /// The alphabet leaves out I, L, O, 0 and 1, characters easily confused when typed.
    /// </summary>
    private const string Alphabet = "ABCDEFGHJKMNPQRSTUVWXYZ23456789";

    public static IReadOnlyList<string> Generate()
    {
        var codes = new List<string>(Count);
        for (var i = 0; i < Count; i++)
        {
            // Eight characters from 31 symbols, drawn with a cryptographic generator, shown as two
            // groups of four.
            var chars = new char[8];
            for (var j = 0; j < chars.Length; j++)
                chars[j] = Alphabet[RandomNumberGenerator.GetInt32(Alphabet.Length)];
            codes.Add(new string(chars, 0, 4) + "-" + new string(chars, 4, 4));
        }
        return codes;
    }

    /// <summary>Uppercased and stripped of separators; null when the shape isn't recognisable, which
    /// the caller treats the same as a wrong code.</summary>
    public static string? Normalize(string? code)
    {
        if (code is null) return null;
        var sb = new StringBuilder();
        // Only spaces and hyphens are removed, so "abcd-efgh" and "ABCD EFGH" both become
        // "ABCDEFGH".
        foreach (var c in code)
            if (c != ' ' && c != '-') sb.Append(char.ToUpperInvariant(c));
        return sb.Length == 8 ? sb.ToString() : null;
    }

    /// <summary>
    /// Hashing ASCII is safe only on normalized input; other characters would be replaced before
    /// hashing.
    /// </summary>
    public static byte[] Hash(string normalized) => SHA256.HashData(Encoding.ASCII.GetBytes(normalized));
}
