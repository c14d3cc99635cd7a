/*
 * Tests the registry print renderers. It checks that checklists and registry data come out as real
 * PDFs and as Word packages. Blank fields and rich HTML are handled, and tall images fit inside
 * the page. Word documents are checked by unzipping them and reading word/document.xml decoded.
 * PDFs are checked through their header bytes, their page objects or PdfPages.ImageBottoms. The
 * RegistryPrintService and RichPrint.Parse tests cover an event description image and unclosed
 * table tags.
 */
using System.IO.Compression;
using System.Text;
using Syrilio.Checklist;
using Syrilio.Common;
using Syrilio.Company;
using Syrilio.Printing;
using Syrilio.Riferimenti;
using Syrilio.Tests.Support;
using Xunit;

namespace Syrilio.Tests.Printing;

public class RegistryPrintRendererTests
{
    /// <summary>
    /// When no sections are given, the list falls back to "checklist". The other arguments stay
    /// fixed for every test.
    /// </summary>
    static RecordPrintOptions Options(string format = "pdf", string orientation = "portrait", params string[] sections) =>
        new(format, orientation, "executive", true, true, true, true, sections.Length > 0 ? sections : ["checklist"],
            "expanded", true, false, false);

    static readonly ChecklistDetail Checklist = new(1, "Controllo impianto", "P",
    [
        new ChecklistDomanda(1, "Rif. 1", "Il quadro elettrico è chiuso?"),
        new ChecklistDomanda(2, null, "<p>Le <b>protezioni</b> sono integre?</p>"),
    ]);

    /// <summary>
    /// The parse throws if the XML is not well-formed. It runs before decoding because decoding can
    /// break the markup.
    /// </summary>
    static string DocumentXml(byte[] docx)
    {
        using var zip = new ZipArchive(new MemoryStream(docx));
        using var reader = new StreamReader(zip.GetEntry("word/document.xml")!.Open(), Encoding.UTF8);
        var xml = reader.ReadToEnd();
        System.Xml.Linq.XDocument.Parse(xml);   // well-formed
        // Text is written with numeric character references; the checks read it decoded.
        return System.Net.WebUtility.HtmlDecode(xml);
    }

    [Theory]
    [InlineData(false, "portrait")]
    [InlineData(true, "landscape")]
    public void A_checklist_prints_as_a_real_pdf(bool fillable, string orientation)
    {
        // Both portrait and landscape must start with the PDF header.
        var bytes = ChecklistPrintRenderer.Pdf(Options("pdf", orientation), Checklist, fillable, "Azienda Srl", null);
        Assert.Equal("%PDF", Encoding.ASCII.GetString(bytes, 0, 4));
    }

    [Fact]
    public void The_fillable_word_checklist_holds_the_questions_and_blank_outcomes()
    {
        // With fillable true, the header reads "CHECK LIST COMPILABILE · " followed by the
        // checklist's third constructor value, "P".
        var xml = DocumentXml(ChecklistPrintRenderer.Docx(Options("docx"), Checklist, true, "Azienda Srl", null));
        Assert.Contains("Controllo impianto", xml);
        Assert.Contains("CHECK LIST COMPILABILE · P", xml);
        Assert.Contains("Il quadro elettrico è chiuso?", xml);
        // HTML questions keep their bold run.
        Assert.Contains("<w:b/>", xml);
        Assert.Contains("protezioni", xml);
        Assert.Contains("Esito", xml);
    }

    [Fact]
    public void Blank_fields_and_empty_sections_are_left_out_of_the_word_document()
    {
        // Only section "a" is requested. The "Vuoto" value is only spaces, so it must not print.
        var data = new RegistryPrintData("Scheda", null, null, null,
        [
            new RegistryPrintSection("a", "Anagrafica", [new RegistryPrintBlock("", [new("Codice", "C1"), new("Vuoto", "  ")])]),
            new RegistryPrintSection("documenti", "Documenti", []),
        ]);
        var xml = DocumentXml(RegistryPrintRenderer.Docx(Options("docx", sections: "a"), data));
        Assert.Contains("Codice", xml);
        Assert.DoesNotContain("Vuoto", xml);
        Assert.DoesNotContain("Documenti", xml);
    }

    [Fact]
    public void Reference_categories_print_their_table_in_both_formats()
    {
        // The field is typed "float" with raw value "12.5". The row pairs the contact "Rossi Spa"
        // with "Mario Rossi".
        var category = new RefCategory(7, "Fornitori", DestinationKind.Contact, false, 1,
            [new RefField(11, "Importo", 2, "float", false, false, null, null, "", 10, 1)],
            [new RefRow(1, 3, "Rossi Spa", 4, "Mario Rossi", new Dictionary<int, string?> { [11] = "12.5" })]);
        var data = new RegistryPrintData("Scheda", "Sub", "Azienda", null,
            [ReferencePrint.Section(new RiferimentiView([category], [], []))]);
        var options = Options("docx", sections: "riferimenti");
        var xml = DocumentXml(RegistryPrintRenderer.Docx(options, data));
        Assert.Contains("Rossi Spa - Mario Rossi", xml);
        // The float prints with a decimal comma.
        Assert.Contains("12,5", xml);
        // The same data and options are rendered again as PDF by switching only the format.
        var pdf = RegistryPrintRenderer.Pdf(options with { Format = "pdf" }, data);
        Assert.Equal("%PDF", Encoding.ASCII.GetString(pdf, 0, 4));
    }

    [Fact]
    public void A_value_longer_than_a_page_flows_onto_more_pages()
    {
        // Two hundred lines of note text cannot fit on one page.
        var note = string.Join("\n", Enumerable.Range(1, 200).Select(i => $"Riga {i} della nota"));
        var data = new RegistryPrintData("Scheda", null, null, null,
            [new RegistryPrintSection("note", "Note", [new RegistryPrintBlock("", [new("Note", note, true)])])]);
        var pdf = Encoding.Latin1.GetString(RegistryPrintRenderer.Pdf(Options(sections: "note"), data));
        // The \b stops "/Type /Pages" from counting, so only page objects are counted and there
        // must be at least three.
        Assert.True(System.Text.RegularExpressions.Regex.Matches(pdf, @"/Type\s*/Page\b").Count >= 3);
    }

    static RegistryPrintData TallImageNote() => new("Scheda", null, null, null,
        [new RegistryPrintSection("note", "Note", [new RegistryPrintBlock("", [new("Note", PdfPages.NoteWithTallImage())])])]);

    /// <summary>
    /// The page height is 842 points in portrait and 595 in landscape. The image bottom must land
    /// 42 to 60 points below it, for example between 782 and 800 in portrait.
    /// </summary>
    [Theory]
    [InlineData("portrait", 842)]
    [InlineData("landscape", 595)]
    public void A_tall_note_image_ends_above_the_pdf_footer(string orientation, int pageHeight)
    {
        var pdf = RegistryPrintRenderer.Pdf(Options("pdf", orientation, "note"), TallImageNote());
        Assert.InRange(Assert.Single(PdfPages.ImageBottoms(pdf)), pageHeight - 60, pageHeight - 42);
    }

    /// <summary>
    /// One twip is 635 EMU. cy fills the usable height and cx is a third of it. For portrait that
    /// is cy 9777730 and cx 3259243 after integer division.
    /// </summary>
    [Theory]
    [InlineData("portrait", 15398)]
    [InlineData("landscape", 10466)]
    public void A_tall_note_image_fits_the_word_page_in_proportion(string orientation, long usableTwips)
    {
        var xml = DocumentXml(RegistryPrintRenderer.Docx(Options("docx", orientation, "note"), TallImageNote()));
        Assert.Contains($"<wp:extent cx=\"{usableTwips * 635 / 3}\" cy=\"{usableTwips * 635}\"/>", xml);
    }

    [Fact]
    public void Word_rich_text_keeps_styles_and_line_breaks()
    {
        // The output must keep italic and the color as uppercase hex, turn <br> into a break, and
        // leave &amp; escaped in the XML text.
        var runs = RegistryPrintRenderer.WordRichText("<span style=\"color:#ff0000\"><i>a</i></span><br>b &amp; c");
        Assert.Contains("<w:i/>", runs);
        Assert.Contains("<w:color w:val=\"FF0000\"/>", runs);
        Assert.Contains("<w:br/>", runs);
        Assert.Contains("b &amp; c", runs);
    }

    [Fact]
    public void A_block_image_is_embedded_in_the_word_package()
    {
        // A 40 by 20 PNG is used as the block image.
        using var bitmap = new SkiaSharp.SKBitmap(40, 20);
        using var png = bitmap.Encode(SkiaSharp.SKEncodedImageFormat.Png, 100);
        var data = new RegistryPrintData("Organigramma", null, null, null,
            [new RegistryPrintSection("grafico", "Organigramma", [new RegistryPrintBlock("", [], png.ToArray(), true)])]);
        var docx = RegistryPrintRenderer.Docx(Options("docx", sections: "grafico"), data);
        // The document must refer to rIdImage1, and the package must hold word/media/image1.png.
        Assert.Contains("r:embed=\"rIdImage1\"", DocumentXml(docx));
        using var zip = new ZipArchive(new MemoryStream(docx));
        Assert.NotNull(zip.GetEntry("word/media/image1.png"));
        Assert.NotNull(zip.GetEntry("word/footer1.xml"));   // page numbers asked for
    }

    [Theory]
    [InlineData("Y", true)]
    [InlineData("N", false)]
    public void The_image_of_an_event_description_prints_only_with_the_description(string showDefinizione, bool printed)
    {
        using var bitmap = new SkiaSharp.SKBitmap(40, 20);
        using var png = bitmap.Encode(SkiaSharp.SKEncodedImageFormat.Png, 100);
        var html = $"<p>Perdita d'acqua</p><img src=\"data:image/png;base64,{Convert.ToBase64String(png.ToArray())}\">";
        // The first query returns the event row with an inline PNG. The second is answered with
        // null.
        var db = new FakeDb().Then(FakeDb.Rows("ID_EVENTO,DESCR_TITOLO,DESCR_EVENTO_HTML,SHOW_DEFINIZIONE", [9, "Perdita", html, showDefinizione]), null);
        var service = new RegistryPrintService(null!, null!, new CompanyRepository(db), null!, null!, null!, null!, null!, null!, null!, null!,
            null!, null!, null!, new Syrilio.Evento.EventiRepository(db), null!, null!, null!, null!, null!, null!);
        // With the logo turned off, the description image is the only possible media entry.
        var docx = service.Evento(9, Options("docx", sections: "anagrafica") with { IncludeLogo = false }, 5, false, false).Bytes;
        using var zip = new ZipArchive(new MemoryStream(docx));
        Assert.Equal(printed, zip.Entries.Any(e => e.FullName.StartsWith("word/media/", StringComparison.Ordinal)));
    }

    [Fact]
    public void Text_after_a_table_whose_last_cell_and_row_are_left_open_follows_the_table()
    {
        // The second cell and the row are left open and are closed by </table>. The paragraph
        // after it must then be outside the table.
        var blocks = RichPrint.Parse("<table><tr><td>a<td>b</table><p>dopo</p>");
        var row = blocks.OfType<RichPrint.Table>().Single().Rows.Single();
        Assert.Equal(["a", "b"], row.Select(c => string.Concat(c.Paras.SelectMany(p => p.Spans).Select(s => s.Text))));
        Assert.Contains(blocks.OfType<RichPrint.Para>(), p => p.Spans.Any(s => s.Text == "dopo"));
    }

    /// <summary>
    /// Style "neon" must be refused with an ApiException even with no sections to render.
    /// </summary>
    [Fact]
    public void Invalid_options_are_refused_before_rendering() =>
        Assert.Throws<ApiException>(() => RegistryPrintRenderer.Pdf(Options() with { Style = "neon" },
            new RegistryPrintData("x", null, null, null, [])));
}
