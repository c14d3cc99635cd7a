using Syrilio.Common;
using SkiaSharp;

namespace Syrilio.Printing;
/// <summary>
/// The DM Sans TrueType faces the print renderers use.
/// Embedded in the assembly as ".../Fonts/DMSans-*.ttf", so glyph widths and the
/// line-fit word wrap are measured against the same faces everywhere — there is no hinting-dependent
/// system-font substitution. If the bundled faces are absent, fall back to the
/// system "Segoe UI" family so local runs keep working.
/// </summary>
public static class PrintFonts
{
    /// <summary>
    /// Loaded once on first use of the class and kept for the process lifetime; these shared faces
    /// must not be disposed by callers.
    /// </summary>
    public static SKTypeface Regular { get; } = Load("DMSans-Regular.ttf", SKFontStyle.Normal);
    public static SKTypeface Bold { get; } = Load("DMSans-Bold.ttf", SKFontStyle.Bold);

    /// <summary>Regular or bold face for the PDF body text.</summary>
    public static SKTypeface For(bool bold) => bold ? Bold : Regular;

    private static SKTypeface Load(string fileName, SKFontStyle devFallbackStyle)
    {
        var asm = typeof(PrintFonts).Assembly;
        // Matched by suffix because the manifest name carries the assembly namespace and folder
        // prefix.
        var res = System.Linq.Enumerable.FirstOrDefault(asm.GetManifestResourceNames(),
            n => n.EndsWith(fileName, StringComparison.OrdinalIgnoreCase));
        if (res is not null)
        {
            using var s = asm.GetManifestResourceStream(res);
            // A stream that SkiaSharp cannot parse as a font drops through to the system fallback.
            if (s is not null && SKTypeface.FromStream(s) is { } tf) return tf;
        }
        // The style argument only matters on fallback; if Segoe UI is unavailable the Skia default
        // face is used, so the result is never null.
        return SKTypeface.FromFamilyName("Segoe UI", devFallbackStyle) ?? SKTypeface.Default;
    }
}
