using Syrilio.Common;
using Syrilio.Upgrade;
using System.Net;
using System.Text.RegularExpressions;

namespace Syrilio.Progetti;

/// <summary>One REQUISITI-analysis line of a project's AllegatiProgetto tab (VEDI_REQUISITI).
/// DESCR is delivered as RTF by the DB (UPGRADE StripRTF + the datagrid's Rich2Text), flattened here
/// to plain text the way the SPA's List.fromRows does (Rich2Text's semantic core: RTF → body → strip).
/// JSON names are the VB/C# field names.</summary>
public sealed record ProgettoRequisito(int IdRequisito, int IdTipoRequisito, int Sequenza,
    string DescrTipoRequisito, string DescrRequisito)
{
    public string? Version { get; init; }

    /// <summary>row (v_AllegatiProgetto drilld1.aspx.cs) — ID_REQUISITO, ID_TIPO_REQUISITO, SEQUENZA, DESCR_TIPO_REQUISITO, DESCR_REQUISITO</summary>
    public static ProgettoRequisito FromRow(IDictionary<string, object?> r, IRtfToHtmlConverter rtf) => new(
        Cols.IntOr(r, "ID_REQUISITO", 0), Cols.IntOr(r, "ID_TIPO_REQUISITO", 0), Cols.IntOr(r, "SEQUENZA", 0),
        Cols.Str(r, "DESCR_TIPO_REQUISITO"), DescrPlain(r.TryGetValue("DESCR_REQUISITO", out var d) ? d as string : null, rtf));

    /// <summary>RTF descriptions → plain text: an RTF DESCR (Rich2Text) → body HTML → tags stripped → entities decoded.</summary>
    internal static string DescrPlain(string? raw, IRtfToHtmlConverter rtf)
    {
        // Null and empty both yield "", so the record never carries a null description.
        if (string.IsNullOrEmpty(raw)) return "";
        // Non-RTF text is returned untouched: no trimming, decoding or whitespace collapsing.
        if (!rtf.LooksLikeRtf(raw)) return raw; // defensive: not RTF → show as-is
        // Block-closing tags become newlines before tags are stripped, so paragraphs, list items
        // and line breaks survive as separate lines rather than running together.
        var html = BlockBreaks.Replace(rtf.ToHtmlBody(raw), "\n");
        html = Tags.Replace(html, "");
        // Decoding comes after tag stripping, so an encoded "&lt;" becomes a literal "<" that is
        // kept instead of being removed as a tag; only spaces and tabs are collapsed, so newlines
        // stay.
        return SpacesTabs.Replace(WebUtility.HtmlDecode(html), " ").Trim();
    }

    /// <summary>
    /// Matched case-insensitively, so "&lt;BR/&gt;", "&lt;br &gt;" and "&lt;/P&gt;" all count as
    /// breaks.
    /// </summary>
    private static readonly Regex BlockBreaks = new("(?i)<br\\s*/?>|</p>|</div>|</li>", RegexOptions.Compiled);
    private static readonly Regex Tags = new("<[^>]+>", RegexOptions.Compiled);
    private static readonly Regex SpacesTabs = new("[ \\t]+", RegexOptions.Compiled);
}
