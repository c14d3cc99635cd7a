using System.Data;
using System.Net;
using System.Text.RegularExpressions;
using Dapper;
using Syrilio.Config;

namespace Syrilio.Common;

/// <summary>
/// Notes are stored twice: NOTE_HTML holds a whole HTML document, NOTE_TXT its plain text. The
/// editors work on the body fragment only.
/// </summary>
public static class NoteHtml
{
    private static readonly Regex Body = new(@"<body[^>]*>(.*)</body>", RegexOptions.IgnoreCase | RegexOptions.Singleline);

    /// <summary>The body fragment as a stored document; an empty fragment stores null.</summary>
    public static string? Wrap(string? bodyHtml) =>
        string.IsNullOrWhiteSpace(bodyHtml) ? null : $"<html><body>{bodyHtml}</body></html>";

    /// <summary>The inner body of a stored document (the whole text when it has no body tag); empty when there is none.</summary>
    public static string UnwrapBody(string? html)
    {
        if (string.IsNullOrWhiteSpace(html)) return "";
        var m = Body.Match(html);
        return (m.Success ? m.Groups[1].Value : html).Trim();
    }

    /// <summary>Plain text of an HTML fragment: breaks and block ends become new lines, tags are dropped, entities decoded; null when empty.</summary>
    public static string? ToPlainText(string? html)
    {
        if (string.IsNullOrWhiteSpace(html)) return null;
        var t = Regex.Replace(html, @"(?i)<br\s*/?>|</p>|</div>|</li>", "\r\n");
        t = WebUtility.HtmlDecode(Regex.Replace(t, "<[^>]+>", ""));
        t = Regex.Replace(t, @"[ \t]+", " ").Trim();
        return t.Length == 0 ? null : t;
    }

    /// <summary>The plain note of a row that has no HTML note: the form does not show it, so a save without a note keeps it.</summary>
    public static string? PlainOnly(IDbConnection conn, string table, string keyColumn, int id) =>
        conn.ExecuteScalar<string?>($"SELECT NOTE_TXT FROM {table} WHERE {keyColumn} = @id"
            + (SchemaColumns.Has(conn, table, "NOTE_HTML") ? " AND NOTE_HTML IS NULL" : ""), new { id });
}
