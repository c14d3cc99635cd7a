/*
 * Converts HTML fragments into what a SkiaSharp printer can use: flat plain text, a list of styled
 * text runs, and decoded inline images. Plain strips markup with a fixed sequence of regex
 * replacements, so line structure survives before the remaining tags are dropped. Rich walks tags
 * and text in order and keeps a stack of saved styles, so each closing tag restores the style that
 * was in force before its opener. StyleOf, ApplyCss, Attribute and NormalizeFontFamily build each
 * run's style from the tag name and its style, color and face attributes. Color parses CSS color
 * text into SKColor values, and Hex writes one back as six hex digits.
 */
using System.Net;
using System.Text.RegularExpressions;
using SkiaSharp;

namespace Syrilio.Printing;

/// <summary>
/// Small shared text helpers for browser-compatible printing formats.
/// </summary>
public static class PrintText
{
    /// <summary>
    /// Removes script and style elements together with their content. The backreference \1 requires
    /// the closing tag to name the same element, and the lazy body stops at the first such closer.
    /// Both Plain and Rich apply it before anything else.
    /// </summary>
    private static readonly Regex HiddenHtml = new(@"<(script|style)\b[^>]*>[\s\S]*?</\1\s*>", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex BreakHtml = new(@"<\s*br\s*/?\s*>", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex BlockEndHtml = new(@"<\s*/\s*(p|div|h[1-6]|tr|table|ul|ol|blockquote)\s*>", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex ListItemHtml = new(@"<\s*li\b[^>]*>", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex ListItemEndHtml = new(@"<\s*/\s*li\s*>", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex RemainingHtml = new("<[^>]+>", RegexOptions.Compiled);
    /// <summary>
    /// Matches runs of whitespace other than CR and LF, so spaces and tabs collapse while line
    /// breaks survive.
    /// </summary>
    private static readonly Regex HorizontalWhitespace = new(@"[^\S\r\n]+", RegexOptions.Compiled);
    /// <summary>
    /// Matches three or more line breaks separated only by spaces or tabs. Plain reduces each match
    /// to one blank line, so "a\n\n\nb" becomes "a\n\nb".
    /// </summary>
    private static readonly Regex ExcessiveBlankLines = new(@"\n[ \t]*\n(?:[ \t]*\n)+", RegexOptions.Compiled);
    /// <summary>
    /// Groups 1 to 3 hold the channel digits. The optional group 4 holds alpha and is read only to
    /// detect full transparency.
    /// </summary>
    private static readonly Regex RgbColor = new(@"rgba?\s*\(\s*(\d+)\s*,\s*(\d+)\s*,\s*(\d+)\s*(?:,\s*([\d.]+)\s*)?\)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Accepts only #rgb or #rrggbb, so Color passes just these two forms on to SKColor.TryParse.
    /// </summary>
    private static readonly Regex HexColor = new("^#([0-9a-f]{3}|[0-9a-f]{6})$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Dictionary<string, SKColor> NamedColors = new(StringComparer.OrdinalIgnoreCase)
    {
        ["black"] = SKColors.Black,
        ["white"] = SKColors.White,
        ["red"] = SKColors.Red,
        ["green"] = new SKColor(0, 128, 0),
        ["blue"] = SKColors.Blue,
        ["yellow"] = SKColors.Yellow,
        ["orange"] = SKColors.Orange,
        ["gray"] = SKColors.Gray,
        ["grey"] = SKColors.Gray,
        ["silver"] = SKColors.Silver,
        ["navy"] = SKColors.Navy,
        ["maroon"] = SKColors.Maroon,
        ["purple"] = SKColors.Purple,
        ["teal"] = SKColors.Teal,
        ["olive"] = SKColors.Olive,
        ["lime"] = SKColors.Lime,
        ["aqua"] = SKColors.Aqua,
        ["cyan"] = SKColors.Cyan,
        ["fuchsia"] = SKColors.Fuchsia,
        ["magenta"] = SKColors.Magenta
    };

    /// <summary>
    /// Returns true when the text contains anything shaped like an opening or closing tag whose
    /// name starts with a letter. For example, "x &lt;b&gt;y" gives true, while "3 &lt; 4" gives
    /// false because no '&gt;' follows.
    /// </summary>
    public static bool IsHtml(string value) =>
        !string.IsNullOrWhiteSpace(value)
        && Regex.IsMatch(value, @"<\s*/?\s*[a-z][^>]*>", RegexOptions.IgnoreCase);

    /// <summary>
    /// Converts email-style HTML to readable plain text.
    /// </summary>
    public static string Plain(string? value)
    {
        // Null, empty or whitespace-only input yields an empty string, never null.
        if (string.IsNullOrWhiteSpace(value)) return string.Empty;

        string text = HiddenHtml.Replace(value, string.Empty);
        // The order matters. Breaks and block ends become newlines and list items get bullets
        // before RemainingHtml drops every other tag; stripping tags first would lose the line
        // structure.
        text = BreakHtml.Replace(text, "\n");
        text = BlockEndHtml.Replace(text, "\n");
        text = ListItemHtml.Replace(text, "• ");
        text = ListItemEndHtml.Replace(text, "\n");
        text = RemainingHtml.Replace(text, string.Empty);
        // Entities are decoded only after the tags are stripped, so an encoded "&lt;b&gt;" comes
        // out as literal text rather than being removed as a tag.
        text = WebUtility.HtmlDecode(text).Replace("\r\n", "\n").Replace('\r', '\n');
        // Whitespace is collapsed, then each line is trimmed, then blank lines are limited. For
        // example, "<p> a  b </p><p>c</p>" ends as "a b\nc".
        text = HorizontalWhitespace.Replace(text, " ");
        text = string.Join("\n", text.Split('\n').Select(line => line.Trim()));
        return ExcessiveBlankLines.Replace(text, "\n\n").Trim();
    }

    /// <summary>
    /// A run of text with its style. FontSize defaults to 8, and Color, Background and FontFamily
    /// stay as raw strings that are null when unset.
    /// </summary>
    public sealed record Span(string Text, bool Bold = false, bool Italic = false, bool Underline = false, float FontSize = 8, string? Color = null, string? Background = null, string? FontFamily = null);

    /// <summary>Parses inline HTML into backend-neutral styled runs.</summary>
    public static IReadOnlyList<Span> Rich(string? html, float defaultFontSize = 8)
    {
        if (string.IsNullOrWhiteSpace(html)) return [];

        var spans = new List<Span>();
        // Each entry pairs an opening tag name with the style that was in force before that tag.
        var styles = new Stack<(string Tag, Span Style)>();
        var current = new Span(string.Empty, FontSize: defaultFontSize);
        // The pattern splits the input into whole tags and runs of text. A '<' that starts no
        // complete tag matches neither alternative and is skipped.
        foreach (Match match in Regex.Matches(HiddenHtml.Replace(html, string.Empty), @"<[^>]+>|[^<]+"))
        {
            string token = match.Value;
            if (!token.StartsWith('<'))
            {
                // Unlike in Plain, text keeps its whitespace here; only line endings are
                // normalized to \n.
                string text = WebUtility.HtmlDecode(token).Replace("\r\n", "\n").Replace('\r', '\n');
                if (text.Length != 0) spans.Add(current with { Text = text });
                continue;
            }

            // Reads the optional slash and the tag name. Comments and doctype declarations fail
            // this match and are ignored.
            Match tag = Regex.Match(token, @"^<\s*(/?)\s*([a-z0-9]+)", RegexOptions.IgnoreCase);
            if (!tag.Success) continue;
            bool closing = tag.Groups[1].Length != 0;
            string name = tag.Groups[2].Value.ToLowerInvariant();
            if (name == "br")
            {
                spans.Add(current with { Text = "\n" });
                continue;
            }
            if (closing)
            {
                // The newline run is added before the pop, so it carries the style still in force
                // inside the block.
                if (name is "p" or "div" or "li" or "h1" or "h2" or "h3" or "h4" or "h5" or "h6") spans.Add(current with { Text = "\n" });
                // A closing tag pops saved styles until it finds its own opener. A closing tag
                // with no open match leaves the stack and the current style as they are.
                while (styles.Count > 0 && styles.Any(entry => entry.Tag == name))
                {
                    // Unmatched inner tags are popped too. For example, "<b><i>x</b>" pops the i
                    // entry and then the b entry, leaving neither bold nor italic.
                    var restored = styles.Pop();
                    current = restored.Style;
                    if (restored.Tag == name) break;
                }
                continue;
            }

            // The bullet run is added with the style from before the li, and li is also a block
            // tag, so it is pushed below.
            if (name == "li") spans.Add(current with { Text = "• " });
            // Only these tags save and change style. Other opening tags, such as a or table, leave
            // the stack untouched.
            if (name is "span" or "font" or "strong" or "em" or "b" or "i" or "u" || IsBlockTag(name))
            {
                styles.Push((name, current));
                current = StyleOf(token, name, current);
            }
        }

        while (spans.Count > 0 && string.IsNullOrWhiteSpace(spans[^1].Text)) spans.RemoveAt(spans.Count - 1);
        // Runs are not merged, so adjacent runs can share one style.
        return spans;
    }

    /// <summary>
    /// Holds the decoded image bytes and the MIME type from the data URI, such as image/png.
    /// </summary>
    public sealed record EmbeddedImage(byte[] Bytes, string MimeType);

    /// <summary>Extracts inline base64 images so renderer-specific printers can lay them out directly.</summary>
    public static IReadOnlyList<EmbeddedImage> Images(string? html)
    {
        if (string.IsNullOrWhiteSpace(html)) return [];
        var images = new List<EmbeddedImage>();
        // Matches only quoted src data URIs marked base64. \1 requires the closing quote to equal
        // the opening one, and Singleline lets the data span line breaks.
        foreach (Match match in Regex.Matches(html, @"<img\b[^>]*\bsrc\s*=\s*(['""])data:(?<mime>image/[^;,]+);base64,(?<data>.*?)\1", RegexOptions.IgnoreCase | RegexOptions.Singleline))
        {
            try
            {
                // Entities are decoded and whitespace removed before base64 decoding. A payload
                // that still fails to decode is skipped, and the remaining images are still
                // collected.
                string encoded = WebUtility.HtmlDecode(match.Groups["data"].Value);
                images.Add(new EmbeddedImage(Convert.FromBase64String(Regex.Replace(encoded, @"\s+", string.Empty)), match.Groups["mime"].Value));
            }
            catch (FormatException) { }
        }
        return images;
    }

    /// <summary>
    /// blockquote counts as a block for style saving, but Rich adds no newline on its closing tag.
    /// </summary>
    internal static bool IsBlockTag(string tag) => tag is "p" or "div" or "li" or "h1" or "h2" or "h3" or "h4" or "h5" or "h6" or "blockquote";

    internal static Span StyleOf(string token, string tag, Span current)
    {
        // Styles only accumulate, so an inner tag never clears bold, italic or underline inherited
        // from current. Headings h1 to h3 become bold; h4 to h6 do not.
        var span = current with
        {
            Bold = current.Bold || tag is "b" or "strong" or "h1" or "h2" or "h3",
            Italic = current.Italic || tag is "i" or "em",
            Underline = current.Underline || tag == "u"
        };

        // The style attribute is applied first, so color and face attributes on the same tag
        // override the CSS color and font-family.
        span = ApplyCss(span, Attribute(token, "style") ?? string.Empty);
        string? color = Attribute(token, "color");
        if (!string.IsNullOrWhiteSpace(color)) span = span with { Color = color };
        string? face = Attribute(token, "face");
        if (!string.IsNullOrWhiteSpace(face)) span = span with { FontFamily = NormalizeFontFamily(face) };
        return span;
    }

    internal static string? Attribute(string tag, string name)
    {
        // The value may be double-quoted (group 1), single-quoted (group 2), or bare up to
        // whitespace or '>' (group 3). Only the first match is used, and its value is
        // entity-decoded.
        var match = Regex.Match(tag, @"\b" + name + @"\s*=\s*(?:""([^""]*)""|'([^']*)'|([^\s>]+))", RegexOptions.IgnoreCase);
        return match.Success ? WebUtility.HtmlDecode(match.Groups[1].Success ? match.Groups[1].Value : match.Groups[2].Success ? match.Groups[2].Value : match.Groups[3].Value) : null;
    }

    internal static string? Css(string css, string property)
    {
        // Returns the trimmed, lower-cased value of the first declaration whose property matches.
        // For example, Css("Color: Red; x:y", "color") gives "red"; the result is null when css is
        // blank or no declaration matches.
        return string.IsNullOrWhiteSpace(css) ? null : css.Split(';').Select(declaration => declaration.Split(':', 2)).Where(pair => pair.Length == 2 && pair[0].Trim().Equals(property, StringComparison.OrdinalIgnoreCase)).Select(pair => pair[1].Trim().ToLowerInvariant()).FirstOrDefault();
    }

    internal static SKColor? Color(string? css)
    {
        if (string.IsNullOrWhiteSpace(css)) return null;
        string value = css.Trim();
        var match = RgbColor.Match(value);
        if (match.Success)
        {
            // An alpha of exactly 0 yields null. Any other alpha is dropped, so rgba colors come
            // out opaque.
            if (match.Groups[4].Success && float.TryParse(match.Groups[4].Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float alpha) && alpha == 0) return null;
            // Channels above 255 clamp to 255, so rgb(300,0,0) gives a red channel of 255. Digits
            // that overflow int also give 255.
            static byte Channel(string digits) => int.TryParse(digits, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out int number) ? (byte)Math.Min(255, number) : (byte)255;
            return new SKColor(Channel(match.Groups[1].Value), Channel(match.Groups[2].Value), Channel(match.Groups[3].Value));
        }

        // Only the first space-separated word is used, so "red !important" resolves to red.
        string keyword = value.Split(' ', StringSplitOptions.RemoveEmptyEntries)[0];
        if (NamedColors.TryGetValue(keyword, out SKColor named)) return named;
        return HexColor.IsMatch(keyword) && SKColor.TryParse(keyword, out SKColor hex) ? hex : null;
    }

    /// <summary>Draws one line of plain text at the baseline y with the given alignment.</summary>
    public static void Draw(SKCanvas canvas, string text, float x, float y, SKTextAlign align, SKFont font, SKPaint paint) =>
        canvas.DrawText(text ?? string.Empty, x, y, align, font, paint);

    /// <summary>
    /// Produces six uppercase hex digits with no '#' and no alpha. For example, (255,128,0) gives
    /// "FF8000".
    /// </summary>
    internal static string Hex(SKColor color) => $"{color.Red:X2}{color.Green:X2}{color.Blue:X2}";

    private static Span ApplyCss(Span span, string css)
    {
        // Declarations without a colon are skipped. A later declaration of the same property
        // overrides an earlier one.
        foreach (string declaration in css.Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            string[] pair = declaration.Split(':', 2);
            if (pair.Length != 2) continue;
            string property = pair[0].Trim().ToLowerInvariant();
            string value = pair[1].Trim();
            // A numeric weight of 600 or more counts as bold, so "700" qualifies and "500" does
            // not.
            if (property == "font-weight" && (value.Contains("bold", StringComparison.OrdinalIgnoreCase) || (int.TryParse(value, out int weight) && weight >= 600)))
                span = span with { Bold = true };
            else if (property == "font-style" && value.Contains("italic", StringComparison.OrdinalIgnoreCase))
                span = span with { Italic = true };
            else if (property == "text-decoration" && value.Contains("underline", StringComparison.OrdinalIgnoreCase))
                span = span with { Underline = true };
            else if (property == "color")
                span = span with { Color = value };
            else if (property is "background" or "background-color")
                span = span with { Background = value };
            else if (property == "font-family")
                span = span with { FontFamily = NormalizeFontFamily(value) };
            else if (property == "font-size")
            {
                // Takes the first run of digits and dots. Pixel values are scaled by 0.75 into
                // points, and other units are used as they are, then the result is clamped to 5 to
                // 28. For example, "16px" gives 12, "40pt" gives 28, and "1.5em" gives 5.
                string number = Regex.Match(value, @"[\d.]+").Value;
                if (float.TryParse(number, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float size))
                    span = span with { FontSize = Math.Clamp(value.Contains("px", StringComparison.OrdinalIgnoreCase) ? size * .75f : size, 5, 28) };
            }
        }
        return span;
    }

    /// <summary>
    /// Keeps only the first family in a comma list and strips surrounding quotes. For example,
    /// "'Times New Roman', serif" gives Times New Roman; the result is null when nothing remains.
    /// </summary>
    private static string? NormalizeFontFamily(string value)
        => WebUtility.HtmlDecode(value).Split(',', 2)[0].Trim().Trim('\'', '"') is var family && !string.IsNullOrWhiteSpace(family) ? family : null;
}
