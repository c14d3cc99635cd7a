using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Syrilio.Mfa;

/// <summary>
/// TOTP (RFC 6238) sul profilo che le app accettano: HMAC-SHA1 su contatore di 8 byte,
/// troncamento dinamico di 4 byte, 6 cifre, passo di 30 secondi. Segreto da 20 byte.
/// </summary>
public static class Totp
{
    /// <summary>Ampiezza del passo: il parametro che le app assumono senza scriverselo.</summary>
    public const int StepSeconds = 30;

    /// <summary>Cifre del codice mostrato.</summary>
    public const int Digits = 6;

    /// <summary>
    /// Finestra di accettazione: il passo corrente ± 1. Copre l'orologio del telefono
    /// leggermente fuori fase e il secondo in cui il codice cambia.
    /// </summary>
    public const int Window = 1;

    /// <summary>20 byte = 160 bit, l'ampiezza dell'output di HMAC-SHA1 e quella consigliata dalla RFC.</summary>
    public const int SecretBytes = 20;

    public static byte[] NewSecret() => RandomNumberGenerator.GetBytes(SecretBytes);

    /// <summary>
    /// Integer division gives the step index: 59 s is step 1 and 60 s is step 2.
    /// </summary>
    public static long StepAt(DateTimeOffset now) => now.ToUnixTimeSeconds() / StepSeconds;

    /// <summary>Codice numerico per un dato contatore, come prescrive la RFC 4226 (dynamic truncation).</summary>
    public static string Compute(byte[] secret, long step, int digits = Digits)
    {
        Span<byte> counter = stackalloc byte[8];
        // The counter is written big-endian, most significant byte first, as the HMAC input
        // requires.
        for (var i = 7; i >= 0; i--)
        {
            counter[i] = (byte)(step & 0xFF);
            step >>= 8;
        }

        var hash = HMACSHA1.HashData(secret, counter);

        // Offset dal nibble basso dell'ultimo byte; da lì 4 byte, col bit più alto azzerato (31 bit).
        var offset = hash[^1] & 0x0F;
        // The mask clears the sign bit, so the value is a non-negative int up to 2^31 − 1.
        var truncated = ((hash[offset] & 0x7F) << 24)
            | (hash[offset + 1] << 16)
            | (hash[offset + 2] << 8)
            | hash[offset + 3];

        // With 6 digits the modulo is 1,000,000; a remainder of 42 becomes "000042".
        var modulo = (int)Math.Pow(10, digits);
        return (truncated % modulo).ToString(CultureInfo.InvariantCulture)
            .PadLeft(digits, '0');
    }

    /// <summary>
    /// Verifica il codice sulla finestra dei passi, in ordine crescente, saltando quelli già
    /// usati. Restituisce il passo accettato (da memorizzare contro l'antireplay), null se il
    /// codice non corrisponde.
    /// </summary>
    public static long? Verify(byte[] secret, string code, DateTimeOffset now, long? lastUsedStep = null)
    {
        var expected = Normalize(code);
        if (expected is null) return null;

        var current = StepAt(now);
        // Steps are tried in ascending order, so the oldest match wins and is the one recorded
        // against replay.
        for (var step = current - Window; step <= current + Window; step++)
        {
            // Steps at or before the last used one are skipped: a code, once accepted, never
            // passes again.
            if (lastUsedStep is { } last && step <= last) continue;
            if (FixedTimeEquals(Compute(secret, step), expected)) return step;
        }

        return null;
    }

    /// <summary>
    /// Forma digits-only a 6 cifre. I separatori lasciati per leggibilità (123 456) vengono
    /// tolti prima del controllo; qualsiasi altro carattere riporta null senza alcun accesso
    /// al segreto.
    /// </summary>
    public static string? Normalize(string? code)
    {
        if (code is null) return null;

        // Only spaces are removed; dashes or other separators make the length or digit check fail.
        var chars = code.Replace(" ", "", StringComparison.Ordinal).Trim();
        if (chars.Length != Digits) return null;

        foreach (var c in chars)
            if (c is < '0' or > '9') return null;

        return chars;
    }

    /// <summary>
    /// URI dell'enrollment per l'app autenticatore, da mostrare come QR e come testo.
    /// </summary>
    public static string OtpAuthUri(byte[] secret, string issuer, string account)
    {
        // Issuer and account are escaped separately so that the colon remains the only separator
        // in the label.
        var label = Uri.EscapeDataString(issuer) + ":" + Uri.EscapeDataString(account);
        return $"otpauth://totp/{label}?secret={Base32.Encode(secret)}&issuer={Uri.EscapeDataString(issuer)}"
            + $"&algorithm=SHA1&digits={Digits}&period={StepSeconds}";
    }

    /// <summary>Confronto a tempo costante sulla forma a 6 cifre: niente uscita anticipata su prefisso corretto.</summary>
    private static bool FixedTimeEquals(string a, string b)
        => CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(a), Encoding.ASCII.GetBytes(b));
}
