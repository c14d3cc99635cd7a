/*
 * Turns HTML into a small RTF document in one pass over tokens. Each text run is HTML-decoded and
 * then RTF-escaped. Each tag is matched by name to RTF control words, with opening emphasis tags
 * opening a group and closing tags closing it. The result is wrapped in an RTF header with a
 * single font and a final brace.
 */
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace Syrilio.Messaggi;

/// <summary>
/// Converts HTML into a minimal RTF document: emphasis, headings, paragraphs, line breaks,
/// list items, table rows and cells and horizontal rules are kept; all other tags are
/// dropped and the text is escaped for RTF.
/// </summary>
internal static class HtmlToLegacyRtf
{
    /// <summary>
    /// A '&lt;' with no later '&gt;' matches neither alternative and is dropped, while the text
    /// after it is still kept.
    /// </summary>
    private static readonly Regex Tokens = new("<[^>]*>|[^<]+", RegexOptions.Compiled);
    /// <summary>
    /// Comments and doctype declarations fail this pattern and are skipped.
    /// </summary>
    private static readonly Regex TagName = new(@"^<\s*(?<close>/)?\s*(?<name>[a-z0-9]+)", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// For example, "&lt;p&gt;x" counts as HTML, while "a &lt; b" does not, because no letter
    /// follows the '&lt;'.
    /// </summary>
    public static bool LooksLikeHtml(string? value)
        => !string.IsNullOrWhiteSpace(value) && Regex.IsMatch(value, @"<\/?[a-z][a-z0-9]*([\s/][\s\S]*)?>", RegexOptions.IgnoreCase);

    public static string Convert(string? html)
    {
        var output = new StringBuilder("{\\rtf1\\ansi\\deff0{\\fonttbl{\\f0 Segoe UI;}}\\viewkind4\\uc1\\f0 ");
        foreach (Match token in Tokens.Matches(html ?? ""))
        {
            // Decoding comes before escaping, so "&lt;b&gt;" becomes literal text rather than
            // bold.
            if (!token.Value.StartsWith('<')) { AppendText(output, WebUtility.HtmlDecode(token.Value)); continue; }
            var tag = TagName.Match(token.Value); if (!tag.Success) continue;
            var name = tag.Groups["name"].Value.ToLowerInvariant(); var close = tag.Groups["close"].Success;
            switch (name)
            {
                // RTF groups balance only when the HTML open and close tags are paired.
                case "strong" or "b": output.Append(close ? "}" : "{\\b "); break;
                case "em" or "i": output.Append(close ? "}" : "{\\i "); break;
                case "u": output.Append(close ? "}" : "{\\ul "); break;
                case "strike" or "s": output.Append(close ? "}" : "{\\strike "); break;
                // \pard resets paragraph formatting before a bold heading, and the closing tag
                // ends both the group and the paragraph.
                case "h1" or "h2" or "h3" or "h4" or "h5" or "h6": output.Append(close ? "}\\par " : "\\pard {\\b "); break;
                case "div" or "p": if (close) output.Append("\\par "); break;
                case "br": output.Append("\\line "); break;
                case "li": if (!close) output.Append("\\par \\bullet\\tab "); break;
                case "tr" or "ul" or "ol": if (close) output.Append("\\par "); break;
                case "td" or "th": if (close) output.Append("\\tab "); break;
                case "hr": output.Append("\\par ----------------------------------------\\par "); break;
            }
        }
        output.Append('}');
        return output.ToString();
    }

    private static void AppendText(StringBuilder output, string text)
    {
        foreach (var ch in text)
        {
            switch (ch)
            {
                case '\\': output.Append("\\\\"); break;
                case '{': output.Append("\\{"); break;
                case '}': output.Append("\\}"); break;
                // Carriage returns are dropped, so "\r\n" produces a single \line.
                case '\r': break;
                case '\n': output.Append("\\line "); break;
                case '\t': output.Append("\\tab "); break;
                default:
                    if (ch <= 127) output.Append(ch); else output.Append("\\u").Append((short)ch).Append('?');
                    break;
            }
        }
    }
}
