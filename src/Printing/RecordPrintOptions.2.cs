/*
 * Validates and normalizes the print options for a record. Normalize trims and lowercases each
 * string choice and rejects any value outside its fixed allowed set with a validation error naming
 * the field. It then returns a copy with cleaned sections and a clamped chart page count. The
 * small records at the end describe the cells, rows and weighted tables used for printed
 * references.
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
    public const int MaxChartPages = 8;

    public RecordPrintOptions Normalize()
    {
        var format = (Format ?? "").Trim().ToLowerInvariant();
        var orientation = (Orientation ?? "").Trim().ToLowerInvariant();
        // A blank or null Style falls back to "executive" instead of failing, while a blank
        // format, orientation or reference layout is rejected.
        var style = string.IsNullOrWhiteSpace(Style) ? "executive" : Style.Trim().ToLowerInvariant();
        var referenceLayout = (ReferenceLayout ?? "").Trim().ToLowerInvariant();
        if (format is not ("pdf" or "docx")) throw ApiException.Validation("format", "Formato di stampa non valido.");
        if (orientation is not ("portrait" or "landscape")) throw ApiException.Validation("orientation", "Orientamento di stampa non valido.");
        if (style is not ("executive" or "midnight" or "aurora" or "candido")) throw ApiException.Validation("style", "Stile di stampa non valido.");
        if (referenceLayout is not ("expanded" or "compact")) throw ApiException.Validation("referenceLayout", "Layout dei riferimenti non valido.");
        // " Notes" and "notes" collapse to one entry, and blank entries are dropped.
        var sections = (Sections ?? [])
            .Select(value => value.Trim().ToLowerInvariant())
            .Where(value => value.Length > 0)
            .Distinct()
            .ToArray();
        // The check runs after filtering, so a list of only blanks is rejected.
        if (sections.Length == 0) throw ApiException.Validation("sections", "Selezionare almeno un contenuto da stampare.");
        // ChartPages is clamped, so 0 becomes 1 and 12 becomes 8.
        return this with
        {
            Format = format,
            Orientation = orientation,
            Style = style,
            ReferenceLayout = referenceLayout,
            Sections = sections,
            ChartPages = Math.Clamp(ChartPages, 1, MaxChartPages)
        };
    }
}

public sealed record ReferencePrintCell(string Text, int Span = 1, string? Html = null);
public sealed record ReferencePrintRow(IReadOnlyList<ReferencePrintCell> Cells, bool Header = false, bool KeepNext = false, bool Bold = false);
public sealed record ReferencePrintTable(string Title, IReadOnlyList<float> Weights, IReadOnlyList<ReferencePrintRow> Rows);
