using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Syrilio.Calendar;

/// <summary>
/// Etag di concorrenza ottimistica per le modifiche dei singoli
/// impegni dell'agenda: impronta stabile di un insieme di valori.
/// Base64 in forma sicura per URL, 12 caratteri.
/// </summary>
public static class ImpegnoEtag
{
    private const char Separator = '|';
    /// <summary>
    /// The leading '\0' makes a null part hash differently from the literal text "null".
    /// </summary>
    private const string NullMarker = "\0null";

    public static string Of(params object?[] parts)
    {
        var sb = new StringBuilder();
        foreach (var part in parts)
        {
            sb.Append(part switch
            {
                null => NullMarker,
                DateTime d => d.ToString("O", CultureInfo.InvariantCulture),
                double d => d.ToString("R", CultureInfo.InvariantCulture),
                float f => f.ToString("R", CultureInfo.InvariantCulture),
                IFormattable fmt => fmt.ToString(null, CultureInfo.InvariantCulture),
                _ => part.ToString()
            });
            sb.Append(Separator);
        }
        byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(sb.ToString()));
        // 9 bytes encode to exactly 12 Base64 characters with no '=' padding. '+' and '/' are
        // swapped for URL-safe characters.
        return Convert.ToBase64String(hash, 0, 9).Replace('+', '-').Replace('/', '_');
    }
}
