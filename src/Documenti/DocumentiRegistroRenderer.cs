/*
 * Maps the archive register report onto the shared registry renderer, which does the drawing and
 * writes either a PDF or a DOCX. Pdf and Docx differ only in the format string passed to Options;
 * both build the same print data. Data turns each folder group into a section and each document
 * row into a compact block.
 */
using System.Globalization;
using Syrilio.Documenti.Archivio;
using Syrilio.Printing;

namespace Syrilio.Documenti;

/// <summary>
/// The archive register ("Lista documenti con revisioni") drawn by the shared registry renderer:
/// one section per folder path, one compact block per document row. With a page per folder every
/// folder after the first starts on a new page.
/// </summary>
public static class DocumentiRegistroRenderer
{
    private const string Title = "Lista documenti con revisioni";

    public static byte[] Pdf(DocumentiRegistroPrintOptions options, DocumentiRegistroReport report) =>
        RegistryPrintRenderer.Pdf(Options(options, "pdf"), Data(options, report));

    public static byte[] Docx(DocumentiRegistroPrintOptions options, DocumentiRegistroReport report) =>
        RegistryPrintRenderer.Docx(Options(options, "docx"), Data(options, report));

    /// <summary>
    /// Fixed settings: the single "documenti" section, compact layout, and "executive" style when
    /// none is given.
    /// </summary>
    private static RecordPrintOptions Options(DocumentiRegistroPrintOptions o, string format) => new(
        format, o.Landscape ? "landscape" : "portrait", o.Style ?? "executive",
        o.IncludeDateTime, o.IncludeCompany, o.IncludeLogo, o.IncludePageNumbers,
        ["documenti"], "compact", false, false, false);

    private static RegistryPrintData Data(DocumentiRegistroPrintOptions o, DocumentiRegistroReport report)
    {
        // Section ids come from the zero-based group index, e.g. "cartella-2"; a blank path shows
        // as "<Livello principale>". Only the first row of groups 1, 2, … asks for a page break,
        // so a group with no rows adds no break.
        var sections = report.Groups.Select((g, gi) => new RegistryPrintSection(
            "cartella-" + gi.ToString(CultureInfo.InvariantCulture),
            string.IsNullOrWhiteSpace(g.Percorso) ? "<Livello principale>" : g.Percorso,
            g.Rows.Select((row, ri) => Block(row, o.PageBreakPerFolder && gi > 0 && ri == 0)).ToList())).ToList();
        // Company name and logo are passed only when their options are on, otherwise null.
        return new RegistryPrintData(Title, null, o.IncludeCompany ? report.CompanyName : null,
            o.IncludeLogo ? report.Logo : null, sections);
    }

    private static RegistryPrintBlock Block(RegistroRow r, bool pageBreakBefore)
    {
        // Code "A1" with description "Procedura" gives "A1 - Procedura"; a blank code leaves the
        // description alone.
        var title = string.IsNullOrWhiteSpace(r.Codice) ? r.Descrizione ?? "" : r.Codice + " - " + r.Descrizione;
        // Revision 3 prints as "03" and ".pdf" as "pdf"; missing values print as empty text.
        var fields = new List<RegistryPrintField>
        {
            new("Revisione", r.NroRevisione?.ToString("00", CultureInfo.InvariantCulture) ?? ""),
            new("Stato", r.Stato ?? ""),
            new("Tipo documento", r.TipoDocumento ?? ""),
            new("Estensione", (r.EstensioneFile ?? "").TrimStart('.')),
            new("Verifica", Date(r.DataVerifica)),
            new("Verificatore", r.Verificatore ?? ""),
            new("Approvazione", Date(r.DataApprovazione)),
            new("Approvatore", r.Approvatore ?? ""),
            new("Ultima modifica", Date(r.DataUltimaMod)),
            new("Modificato da", r.Modificatore ?? ""),
            new("Ubicazione", r.Ubicazione ?? ""),
            new("Note revisione", r.NoteRevisione ?? "", Wide: true),
            new("Note documento", r.NoteDocumento ?? "", Wide: true),
        };
        return new RegistryPrintBlock(title, fields, PageBreakBefore: pageBreakBefore, Compact: true);
    }

    /// <summary>
    /// Invariant dd/MM/yyyy, so 5 March prints as "05/03/…"; null gives "".
    /// </summary>
    private static string Date(DateTime? d) => d?.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture) ?? "";
}
