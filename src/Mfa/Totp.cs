/*
 * Generates and checks six-digit authenticator codes. StepAt maps a time to a 30-second counter,
 * and Compute turns a secret and counter into the HOTP digits. Verify tries the steps around now,
 * skips any step at or below the last accepted one, and returns the matching step so the caller
 * can store it as the new replay floor. Normalize is shared with MfaService, which uses it to tell
 * TOTP input from recovery codes.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Syrilio.Mfa;

/// <summary>
/// RFC 6238 TOTP (RFC 4226 HOTP) as used by Google/Microsoft Authenticator: HMAC-SHA1,
/// 6 digits, 30-second steps. No external dependency.
/// </summary>
public static class Totp
{
    public const int StepSeconds = 30;
    public const int Digits = 6;
    /// <summary>Steps accepted either side of the current one (clock skew).</summary>
    public const int Window = 1;
    /// <summary>20-byte / 160-bit secret: the original TOTP shared-secret length.</summary>
    public const int SecretBytes = 20;

    public static byte[] NewSecret() => RandomNumberGenerator.GetBytes(SecretBytes);

    public static long StepAt(DateTimeOffset now) => now.ToUnixTimeSeconds() / StepSeconds;

    /// <summary>HOTP value for a given counter (step).</summary>
    public static string Compute(byte[] secret, long step, int digits = Digits)
    {
        Span<byte> counter = stackalloc byte[8];
        // Writes the counter big-endian into 8 bytes; for example, step 1 becomes seven zero bytes
        // followed by 01.
        for (var i = 7; i >= 0; i--) { counter[i] = (byte)(step & 0xff); step >>= 8; }
        var hash = HMACSHA1.HashData(secret, counter);
        // The low 4 bits of the last byte give an offset from 0 to 15, so offset+3 always lies
        // within SHA-1's 20-byte output.
        var offset = hash[^1] & 0x0f;
        // Masking the top bit keeps the 31-bit value non-negative before the modulo.
        var binary = ((hash[offset] & 0x7f) << 24) | (hash[offset + 1] << 16)
                   | (hash[offset + 2] << 8) | hash[offset + 3];
        // For 6 digits the modulus is 1000000: a value of 1234567 yields "234567", and 42 is
        // padded to "000042".
        var mod = (int)Math.Pow(10, digits);
        return (binary % mod).ToString(CultureInfo.InvariantCulture).PadLeft(digits, '0');
    }

    /// <summary>
    /// Step the code matches (current ±<see cref="Window"/>), or null. Steps at or below
    /// <paramref name="lastUsedStep"/> are refused – replay protection. Comparison is
    /// constant-time for each candidate.
    /// </summary>
    public static long? Verify(byte[] secret, string code, DateTimeOffset now, long? lastUsedStep)
    {
        if (Normalize(code) is not { } c) return null;
        // Example: Unix time 1000000020 gives center 33333334, so with Window 1 steps 33333333 to
        // 33333335 are tried.
        var center = StepAt(now);
        for (var step = center - Window; step <= center + Window; step++)
        {
            // If the last accepted step equals center, only center+1 can still match.
            if (lastUsedStep is { } used && step <= used) continue;
            // The earliest matching step in the window is returned.
            if (FixedTimeEquals(Compute(secret, step), c)) return step;
        }
        return null;
    }

    /// <summary>Accepted format: exactly 6 digits (spaces allowed, eg. "123 456").</summary>
    public static string? Normalize(string? code)
    {
        if (code is null) return null;
        // Inner spaces are removed, so "123 456" becomes "123456". IsAsciiDigit then rejects
        // non-ASCII digits.
        var digits = code.Replace(" ", "", StringComparison.Ordinal).Trim();
        return digits.Length == Digits && digits.All(char.IsAsciiDigit) ? digits : null;
    }

    /// <summary>The otpauth:// URI the clients render as a QR code
    /// (issuer = company label, account = user code).</summary>
    public static string OtpAuthUri(byte[] secret, string issuer, string account)
    {
        // The issuer is escaped separately in the label and in the issuer parameter, while the ':'
        // between issuer and account stays literal.
        var label = Uri.EscapeDataString(issuer) + ":" + Uri.EscapeDataString(account);
        return $"otpauth://totp/{label}?secret={Base32.Encode(secret)}&issuer={Uri.EscapeDataString(issuer)}&algorithm=SHA1&digits={Digits}&period={StepSeconds}";
    }

    private static bool FixedTimeEquals(string a, string b)
        => CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(a), Encoding.ASCII.GetBytes(b));
}
