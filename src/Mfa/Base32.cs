/*
 * Encodes bytes as unpadded RFC 4648 base32, five bits per character.
 */
using System.Text;

namespace Syrilio.Mfa;

/// <summary>
/// RFC 4648 base32 without padding – the form authenticator apps expect for the TOTP
/// secret (manual entry and the "secret" parameter of otpauth:// URIs).
/// </summary>
public static class Base32
{
    private const string Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

    public static string Encode(byte[] data)
    {
        var sb = new StringBuilder((data.Length * 8 + 4) / 5);
        var buffer = 0; var bits = 0;
        foreach (var b in data)
        {
            buffer = (buffer << 8) | b;
            bits += 8;
            while (bits >= 5)
            {
                sb.Append(Alphabet[(buffer >> (bits - 5)) & 0x1f]);
                bits -= 5;
            }
        }
        // Pads leftover bits with zeros on the right; a 20-byte secret is exactly 160 bits, so it
        // gives 32 characters with nothing left over.
        if (bits > 0) sb.Append(Alphabet[(buffer << (5 - bits)) & 0x1f]);
        return sb.ToString();
    }
}
