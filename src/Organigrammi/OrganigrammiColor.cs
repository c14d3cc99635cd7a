/*
 * Converts between an int colour with red in the low byte and blue in bits 16–23 and a "#RRGGBB"
 * string, swapping the byte order each way.
 */
using System.Globalization;
using Syrilio.Common;

namespace Syrilio.Organigrammi;

/// <summary>
/// Conversioni del colore DIS_EXT_COLOR. Il legacy lo salva come `colorref`
/// 0x00BBGGRR; la UI parla in `#RRGGBB`.
/// </summary>
public static class OrganigrammiColor
{
    public const int White = 0xFFFFFF;

    public static string ToHex(int colore)
    {
        // Any nonzero top byte yields white instead of a colour.
        if ((colore & unchecked((int)0xFF000000)) != 0) return "#FFFFFF";
        var r = colore & 0xFF;
        var g = (colore >> 8) & 0xFF;
        var b = (colore >> 16) & 0xFF;
        return string.Format(CultureInfo.InvariantCulture, "#{0:X2}{1:X2}{2:X2}", r, g, b);
    }

    public static int FromHex(string? hex)
    {
        // Null or blank input falls back to White rather than failing.
        if (string.IsNullOrWhiteSpace(hex)) return White;
        var s = hex.Trim().TrimStart('#');
        if (s.Length != 6 || !int.TryParse(s, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var rgb))
            throw ApiException.Validation("color", "Colore non valido (atteso #RRGGBB)");
        var r = (rgb >> 16) & 0xFF;
        var g = (rgb >> 8) & 0xFF;
        var b = rgb & 0xFF;
        // For "#112233", rgb is 0x112233, which is stored as 0x332211.
        return r | (g << 8) | (b << 16);
    }
}
