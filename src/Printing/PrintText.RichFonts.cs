using SkiaSharp;

namespace Syrilio.Printing;

/// <summary>Driver-side helper only — the inspection pipeline measures with the shared <see cref="PrintFonts"/> mirror
/// and never sees this. Runs after <c>BreakLine</c> ⇒ every span fits one (wrapped) line.</summary>
internal sealed class RichFonts : IDisposable
{
    // One font per distinct face (bold/italic) AND distinct scaled size — grows if
    // spans ever carry more sizes, no hard-coded pair. Keys are already the *scaled* size.
    private readonly Dictionary<(bool Bold, bool Italic, float PtSize), SKFont> _fonts = [];

    public SKFont For(PrintText.Span span)
    {
        // Worked example: FontSize 12.5 scales to 10.0, and 12.49 also rounds to 10.0, so both
        // share one cached font.
        var k = (span.Bold, span.Italic, MathF.Round(span.FontSize * 0.8f, 1)); // 1-decimal key, no float-equality/aliasing
        if (_fonts.TryGetValue(k, out var f)) return f;
        // This class owns the cached fonts, so callers must not dispose them. Dispose releases
        // them all.
        return _fonts[k] = new(PrintFonts.For(span.Bold), k.Item3) { SkewX = span.Italic ? -0.2f : 0f };
    }

    public void Dispose() { foreach (var f in _fonts.Values) f.Dispose(); _fonts.Clear(); }
}
