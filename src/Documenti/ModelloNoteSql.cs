namespace Syrilio.Documenti;

/// <summary>
/// The note (and event description) expression of the template queries. When the table has the
/// HTML column (ModelloNoteSchema), the HTML text is taken and the legacy column fills the rows
/// without it; otherwise the legacy column alone. Both are cast to NVARCHAR(MAX), so the loader
/// flags them as memo and the substitution turns RTF or HTML into plain text.
/// </summary>
internal static class ModelloNoteSql
{
    public static string Note(string alias, bool hasHtml) => Column(alias, "NOTE", "NOTE_HTML", hasHtml);

    public static string DescrEvento(string alias, bool hasHtml) => Column(alias, "DESCR_EVENTO", "DESCR_EVENTO_HTML", hasHtml);

    private static string Column(string alias, string legacy, string html, bool hasHtml) =>
        hasHtml
            ? $"COALESCE(CAST({alias}.{html} AS NVARCHAR(MAX)), CAST({alias}.{legacy} AS NVARCHAR(MAX)))"
            : $"CAST({alias}.{legacy} AS NVARCHAR(MAX))";
}
