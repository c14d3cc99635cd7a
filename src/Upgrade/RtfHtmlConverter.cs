using System.Globalization;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using RtfPipe;

namespace Syrilio.Upgrade;

/// <summary>
/// RTF→HTML via RtfPipe.
/// </summary>
public sealed class RtfHtmlConverter : IRtfToHtmlConverter
{
    /// <summary>
    /// Registers the Windows code pages with .NET so RTF text that declares an ANSI code page can
    /// be decoded; the static constructor does this once, before the first conversion.
    /// </summary>
    static RtfHtmlConverter() =>
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);



    /// <summary>
    /// Empty or null input gives "", and input that is not RTF is treated as plain text, so the
    /// output is always HTML that can be put straight into the page.
    /// </summary>
    public string ToHtmlBody(string rtf)
    {
        if (string.IsNullOrEmpty(rtf))                                return "";
        if (!LooksLikeRtf(rtf))                                       return PlainTextToHtml(rtf);
        return ClampNegativeLeftMargins(StripMetafileImages(ToHtmlInvariant(rtf)));
    }

    // RtfPipe formats point sizes via the *thread* CurrentCulture. On a de-DE/fr host
    // that yields a decimal comma, which CSS does not accept.
    // Pin the culture around the one call that crosses into RtfPipe's generator.
    private static string ToHtmlInvariant(string rtf)
    {
        var t = System.Threading.Thread.CurrentThread;
        var previous = t.CurrentCulture;
        t.CurrentCulture = CultureInfo.InvariantCulture;
        try   { return Rtf.ToHtml(rtf); }
        finally { t.CurrentCulture = previous; }
    }

    /// <summary>
    /// Only the leading "{\rtf" marker is checked, ordinally and after leading whitespace; the body
    /// is not validated.
    /// </summary>
    public bool LooksLikeRtf(string? s) =>
        s is not null && s.TrimStart().StartsWith("{\\rtf", StringComparison.Ordinal);

    /// <summary>
    /// The text is encoded before line breaks are swapped in, so the inserted &lt;br&gt; tags are
    /// never escaped. CRLF is replaced first so that it becomes one break, not two.
    /// </summary>
    private static string PlainTextToHtml(string text) =>
        WebUtility.HtmlEncode(text)
            .Replace("\r\n", "<br>")
            .Replace("\r",   "<br>")
            .Replace("\n",   "<br>");

    // RtfPipe turns RTF metafile drawings into <img src="data:windows/metafile...">,
    // which browsers cannot display. They are removed.
    private static readonly Regex MetafileImg = new(
        @"<img[^>]*?src=""data:(?:windows/metafile|image/x-wmf|image/x-emf|image/wmf|image/emf)[^>]*?>",
        RegexOptions.IgnoreCase);

    internal static string StripMetafileImages(string? html) =>
        MetafileImg.Replace(html ?? "", "");

    // Negative left margins make some renderers clip the text; clamp them to zero.
    private static readonly Regex MarginLeftLonghand = new(
        @"(?<prefix>margin-left\s*:\s*)-[\d.]+[a-z%]*", RegexOptions.IgnoreCase);
    private static readonly Regex MarginShorthand = new(
        @"(?<prefix>margin\s*:\s*)(?<value>[^;""'>]+)", RegexOptions.IgnoreCase);

    /// <summary>
    /// The longhand pass runs first; the shorthand pass then sees the same text and only changes
    /// the left slot when it is negative.
    /// </summary>
    internal static string ClampNegativeLeftMargins(string? html)
    {
        if (string.IsNullOrEmpty(html)) return html ?? "";
        string h = MarginLeftLonghand.Replace(html, m => m.Groups["prefix"].Value + "0");
        return MarginShorthand.Replace(h, ClampShorthandLeft);
    }

    // margin: <top> [<right> [<bottom> [<left>]]] — never drop top/right/bottom, only left.
    // Trailing whitespace is preserved verbatim.
    private static string ClampShorthandLeft(Match m)
    {
        string value = m.Groups["value"].Value;
        var parts = value.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        // CSS shorthand order: 1 value sets all four sides, 2 or 3 values take left from the
        // second, and 4 take it from the fourth. For "margin: 1pt -2pt" the index is 1, so the
        // result is "margin: 1pt 0".
        int left = parts.Length switch { 0 => -1, 1 => 0, 2 or 3 => 1, _ => 3 };
        if (left < 0 || !parts[left].StartsWith('-')) return m.Value;
        parts[left] = "0";
        // Splitting drops the original spacing, so the trailing whitespace is cut from the raw
        // value and put back on the end.
        string tail = value[value.TrimEnd().Length..];
        return m.Groups["prefix"].Value + string.Join(' ', parts) + tail;
    }
}
