/*
 * Converts an HTML fragment into a minimal RTF document. Convert splits the input into tags and
 * text runs with the Tokens regex, maps known tags to RTF control words or groups, and passes
 * decoded text through AppendText for escaping. Unknown tags are dropped but their inner text is
 * kept. LooksLikeHtml is a separate test for tag-shaped content.
 */
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace Syrilio.Messaggi;

internal static class HtmlToLegacyRtf
{
    /// <summary>
    /// Needs a letter right after '&lt;' or '&lt;/', so "a &lt; b" is false while "&lt;br/&gt;" is
    /// true.
    /// </summary>
    public static bool LooksLikeHtml(string? value)
        => !string.IsNullOrWhiteSpace(value)
            && Regex.IsMatch(value, @"<\/?[a-z][a-z0-9]*([\s/][\s\S]*)?>", RegexOptions.IgnoreCase);

    public static string Convert(string? html)
    {
        var output = new StringBuilder(@"{\rtf1\ansi\deff0{\fonttbl{\f0 Segoe UI;}}\viewkind4\uc1\f0 ");
        // A '<' with no later '>' matches neither alternative and is skipped, while the text after
        // it still forms text tokens.
        foreach (Match token in Tokens.Matches(html ?? ""))
        {
            if (!token.Value.StartsWith('<'))
            {
                AppendText(output, WebUtility.HtmlDecode(token.Value));
                continue;
            }

            var match = TagName.Match(token.Value);
            // Tokens such as "<!-- x -->" or "<!DOCTYPE html>" have no name after '<' and are
            // dropped.
            if (!match.Success) continue;
            var name = match.Groups["name"].Value.ToLowerInvariant();
            var closing = match.Groups["close"].Success;
            switch (name)
            {
                case "strong" or "b":
                    // The opening tag starts an RTF group and the closing tag ends it, so nested
                    // formatting follows the HTML nesting.
                    output.Append(closing ? "}" : @"{\b ");
                    break;
                case "em" or "i":
                    output.Append(closing ? "}" : @"{\i ");
                    break;
                case "u":
                    output.Append(closing ? "}" : @"{\ul ");
                    break;
                case "strike" or "s":
                    output.Append(closing ? "}" : @"{\strike ");
                    break;
                case "h1" or "h2" or "h3" or "h4" or "h5" or "h6":
                    output.Append(closing ? @"}\par " : @"\pard {\b ");
                    break;
                // Opening div, p, tr, ul and ol match no case and emit nothing; only their closing
                // tag ends a paragraph.
                case "div" or "p" when closing:
                case "tr" or "ul" or "ol" when closing:
                    output.Append(@"\par ");
                    break;
                case "br":
                    output.Append(@"\line ");
                    break;
                case "li" when !closing:
                    output.Append(@"\par \bullet\tab ");
                    break;
                // Each closed cell adds a tab, and the closing tr then ends the row with \par.
                case "td" or "th" when closing:
                    output.Append(@"\tab ");
                    break;
                case "hr":
                    output.Append(@"\par ----------------------------------------\par ");
                    break;
            }
        }
        // Closes the \rtf1 group opened in the header.
        output.Append('}');
        return output.ToString();
    }

    private static void AppendText(StringBuilder output, string text)
    {
        foreach (var c in text)
        {
            switch (c)
            {
                case '\r':
                    break;
                case '\\':
                    output.Append(@"\\");
                    break;
                case '{':
                    output.Append(@"\{");
                    break;
                case '}':
                    output.Append(@"\}");
                    break;
                case '\n':
                    output.Append(@"\line ");
                    break;
                case '\t':
                    output.Append(@"\tab ");
                    break;
                default:
                    if (c <= 127) output.Append(c);
                    else output.Append(@"\u").Append((short)c).Append('?');
                    break;
            }
        }
    }

    private static readonly Regex Tokens = new(@"<[^>]*>|[^<]+", RegexOptions.Compiled);

    private static readonly Regex TagName = new(@"^<\s*(?<close>/)?\s*(?<name>[a-z0-9]+)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
}
