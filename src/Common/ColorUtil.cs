namespace Syrilio.Common;

/// <summary>Conversioni colore stile Delphi (TColor = 0x00BBGGRR) ↔ esadecimale HTML.</summary>
public static class ColorUtil
{
    public const int White = 0x00FFFFFF;
    public const int Default = 0x20000000;

    public static string DelphiIntToHex(int color)
    {
        // The low byte is red because TColor stores blue in the high byte. For example, 0x000080FF
        // gives r=FF, g=80, b=00, so "#FF8000".
        int r = color & 0xFF;
        int g = (color >> 8) & 0xFF;
        int b = (color >> 16) & 0xFF;
        return $"#{r:X2}{g:X2}{b:X2}";
    }

    public static bool IsDefaultWhite(int color) => color == White;

    /// <summary>Colore piano in esadecimale HTML; null se assente, non positivo, oltre il bianco
    /// o pari a clDefault.</summary>
    public static string? PlainRgbToHexOrNull(int? color)
    {
        if (color is null) return null;
        int v = color.Value;
        // Zero and negatives are rejected, so pure black (0) also yields null here.
        if (v <= 0 || v > White) return null;
        if (v == Default) return null;     // clDefault non è un colore reale: ignorato qui
        return DelphiIntToHex(v);
    }
}
