/*
 * Renders customer sheets to DOCX and PDF and inspects the output. For DOCX it reads
 * word/document.xml for the chosen sections; for PDF it uses the PdfPages helpers to read image
 * bottoms, text baselines and the content stream. Data builds one customer with an HTML note and
 * empty lists, WithNote replaces only the note body, and Options fixes the format, style and the
 * anagrafica section.
 */
using System.IO.Compression;
using System.Text;
using Microsoft.AspNetCore.Http;
using Syrilio.Cdata;
using Syrilio.Clifor;
using Syrilio.Collegamenti;
using Syrilio.Contatti;
using Syrilio.Printing;
using Syrilio.Tests.Support;
using Xunit;
using static Syrilio.Tests.Signed;

namespace Syrilio.Tests.Clifor;

public class CliforPrintTests
{
    [Fact]
    public void The_word_sheet_holds_the_requested_sections_only()
    {
        var detail = CliforDetail.FromRow(new Dictionary<string, object?> { ["ID_CONTO"] = 10, ["RAGIONE_SOCIALE"] = "ACME Srl", ["TELEFONO"] = "021234" });
        var contact = CliforContatto.FromRow(new Dictionary<string, object> { ["ID_CONTATTO"] = 4, ["COGNOME"] = "Verdi", ["NOME"] = "Anna" });
        var address = CliforIndirizzo.FromRow(new Dictionary<string, object?> { ["ID_INDIRIZZO"] = 5, ["DESCR_INDIRIZZO"] = "Magazzino Nord" });
        // " Anagrafica " with spaces and a capital still selects its section, so section names are
        // matched after trimming and regardless of case.
        var options = new RecordPrintOptions("DOCX", "portrait", "", false, false, false, false, [" Anagrafica ", "contatti"], "compact", false, false, false);
        var docx = CliforDocxRenderer.Render(options, new CliforPrintData(detail, [contact], [address], [], []));
        using var zip = new ZipArchive(new MemoryStream(docx));
        var xml = new StreamReader(zip.GetEntry("word/document.xml")!.Open()).ReadToEnd();
        Assert.Contains("ACME Srl", xml);
        Assert.Contains("Verdi - Anna", xml);
        Assert.Contains("021234", xml);
        Assert.DoesNotContain("Magazzino Nord", xml);   // addresses were not asked for
    }

    /// <summary>
    /// The FormFile length, not its 10-byte stream, decides the size check: 9 MB fails on file.
    /// </summary>
    [Theory]
    [InlineData("E", 10, "403")]
    [InlineData("EU", 9 * 1024 * 1024, "file")]
    [InlineData("EU", 10, "sql")]
    public void Photo_upload_checks_grant_and_size(string grants, int length, string outcome) =>
        Outcome(outcome, () => new CliforFotoController(new CliforWriteRepository(new FakeDb(), null!), As(5, grants))
            .Upload(3, new FormFile(new MemoryStream(new byte[10]), 0, length, "file", "f.png")));

    static CliforPrintData Data() => new(
        CliforDetail.FromRow(new Dictionary<string, object?>
        {
            ["ID_CONTO"] = 5, ["COD_CONTO"] = "C005", ["RAGIONE_SOCIALE"] = "Rossi Spa", ["DESCR_TIPO_CONTO"] = "Cliente",
            ["PARTITA_IVA"] = "01234567890", ["COMUNE"] = "Milano", ["STATO_CONTO"] = "A", ["TIPO_PERSONA"] = "G",
            ["NOTE_HTML"] = "<html><body><p>Nota <b>importante</b></p></body></html>",
        }),
        [], [], [], [], "Azienda Srl");

    static RecordPrintOptions Options(string format, string style) =>
        new(format, "portrait", style, true, true, false, true, ["anagrafica"], "compact", false, false, false);

    [Theory]
    [InlineData("executive")]
    [InlineData("candido")]   // white header band with its accent rule
    public void The_client_sheet_prints_as_a_real_pdf(string style)
    {
        // Both styles must produce bytes that begin with the PDF signature.
        var bytes = CliforPdfRenderer.Render(Options("pdf", style), Data());
        Assert.Equal("%PDF", Encoding.ASCII.GetString(bytes, 0, 4));
    }

    static CliforPrintData WithNote(string note) => Data() with { Detail = Data().Detail with { NoteBodyHtml = note } };

    [Theory]
    [InlineData("portrait", 842)]
    [InlineData("landscape", 595)]
    public void A_tall_note_image_ends_above_the_footer(string orientation, int pageHeight)
    {
        var pdf = CliforPdfRenderer.Render(Options("pdf", "executive") with { Orientation = orientation }, WithNote(PdfPages.NoteWithTallImage()));
        Assert.InRange(Assert.Single(PdfPages.ImageBottoms(pdf)), pageHeight - 60, pageHeight - 42);
    }

    [Theory]
    [InlineData("anagrafica")]
    [InlineData("dati-personalizzati")]
    [InlineData("collegamenti")]
    public void A_text_longer_than_a_page_flows_onto_more_pages(string section)
    {
        // A hundred lines go into the note, a memo custom field and a link description, and only
        // the chosen section is printed.
        var text = string.Join("\n", Enumerable.Range(1, 100).Select(i => $"Riga{i}"));
        var data = WithNote(text) with
        {
            CustomData = [new CdataSection(1, "Qualifica", [new CdataField(1, "Storia", "memo", null, null, null, false, false, false, null, text, null, null)])],
            Links = new CollegamentiView([new CollegamentiGruppo(1, 14, "Eventi", "Reclami",
                [new("N", "Numero", "string", false), new("T", "Titolo", "string", false), new("D", "Descrizione", "string", false)],
                [new CollegamentoRow(1, 9, new Dictionary<string, object?> { ["N"] = "9", ["T"] = "Reso", ["D"] = text })])]),
        };
        var baselines = PdfPages.TextBaselines(CliforPdfRenderer.Render(Options("pdf", "executive") with { Sections = [section] }, data));
        // Every baseline lies at 800 or below, or exactly at 819 where the footer sits. More than
        // 100 baselines shows that the lines continue onto further pages.
        Assert.All(baselines, y => Assert.True(y <= 800 || y == 819, $"text at {y}"));   // 819 is the footer
        Assert.True(baselines.Length > 100);
    }

    [Theory]
    [InlineData("rgba(0, 0, 0, 0)", false)]
    [InlineData("rgb(0, 0, 0)", true)]
    public void A_transparent_note_background_is_not_painted_black(string background, bool black)
    {
        // "0 0 0 rg" is the PDF operator that sets black fill. A fully transparent rgba background
        // must not emit it, while rgb(0, 0, 0) must.
        var pdf = CliforPdfRenderer.Render(Options("pdf", "executive"), WithNote($"<span style=\"background-color: {background}\">Nota</span>"));
        Assert.Equal(black, PdfPages.Content(pdf).Contains("0 0 0 rg"));
    }
}
