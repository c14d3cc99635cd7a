/*
 * Holds the print choices for a record. Normalize turns raw request values into a checked copy: it
 * trims and lowercases the text choices and rejects any value outside its fixed lists with a
 * validation error that names the field. It also limits the number of chart pages.
 */
using Syrilio.Common;

namespace Syrilio.Printing;

public sealed record RecordPrintOptions(
    string Format,
    string Orientation,
    string Style,
    bool IncludeDateTime,
    bool IncludeCompany,
    bool IncludeLogo,
    bool IncludePageNumbers,
    IReadOnlyList<string> Sections,
    string ReferenceLayout,
    bool IncludeReferenceCustomData,
    bool IncludeLinkedDocuments,
    bool IncludeCommunicationDocuments,
    int ChartPages = 1)
{
    /// <summary>Cap sulle pagine del report grafico.</summary>
    public const int MaxChartPages = 8;

    /// <summary>
    /// Returns a copy and leaves the include flags unchanged. The checks run in a fixed order, so
    /// only the first invalid field is reported.
    /// </summary>
    public RecordPrintOptions Normalize()
    {
        var format = (Format ?? "").Trim().ToLowerInvariant();
        var orientation = (Orientation ?? "").Trim().ToLowerInvariant();
        // Only style has a default; a blank format, orientation or layout fails validation.
        var style = string.IsNullOrWhiteSpace(Style) ? "executive" : Style.Trim().ToLowerInvariant();
        var reference = (ReferenceLayout ?? "").Trim().ToLowerInvariant();
        if (format is not ("pdf" or "docx")) throw ApiException.Validation("format", "Formato di stampa non valido.");
        if (orientation is not ("portrait" or "landscape")) throw ApiException.Validation("orientation", "Orientamento di stampa non valido.");
        if (style is not ("executive" or "midnight" or "aurora" or "candido")) throw ApiException.Validation("style", "Stile di stampa non valido.");
        if (reference is not ("expanded" or "compact" or "minimal")) throw ApiException.Validation("referenceLayout", "Layout dei riferimenti non valido.");
        // Blank entries are dropped and duplicates are removed in first-seen order, so " Notes"
        // and "notes" become one entry. Section names are not checked against a list.
        var sections = (Sections ?? Array.Empty<string>()).Select(value => value.Trim().ToLowerInvariant()).Where(value => value.Length > 0).Distinct().ToArray();
        if (sections.Length == 0) throw ApiException.Validation("sections", "Selezionare almeno un contenuto da stampare.");
        // A ChartPages value of 0 becomes 1, and 12 becomes 8.
        return this with { Format = format, Orientation = orientation, Style = style, ReferenceLayout = reference, Sections = sections, ChartPages = Math.Clamp(ChartPages, 1, MaxChartPages) };
    }
}

public sealed record ReferencePrintCell(
    string Text,
    int Span = 1,
    string? Html = null);

public sealed record ReferencePrintRow(
    IReadOnlyList<ReferencePrintCell> Cells,
    bool Header = false,
    bool KeepNext = false,
    bool Bold = false);

public sealed record ReferencePrintTable(
    string Title,
    IReadOnlyList<float> Weights,
    IReadOnlyList<ReferencePrintRow> Rows,
    bool Minimal = false);
