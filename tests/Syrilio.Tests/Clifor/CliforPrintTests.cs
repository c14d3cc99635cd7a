using System.IO.Compression;
using System.Text;
using Microsoft.AspNetCore.Http;
using Syrilio.Clifor;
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
        var options = new RecordPrintOptions("DOCX", "portrait", "", false, false, false, false, [" Anagrafica ", "contatti"], "compact", false, false, false);
        var docx = CliforDocxRenderer.Render(options, new CliforPrintData(detail, [contact], [address], [], []));
        using var zip = new ZipArchive(new MemoryStream(docx));
        var xml = new StreamReader(zip.GetEntry("word/document.xml")!.Open()).ReadToEnd();
        Assert.Contains("ACME Srl", xml);
        Assert.Contains("Verdi - Anna", xml);
        Assert.Contains("021234", xml);
        Assert.DoesNotContain("Magazzino Nord", xml);   // addresses were not asked for
    }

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
        var bytes = CliforPdfRenderer.Render(Options("pdf", style), Data());
        Assert.Equal("%PDF", Encoding.ASCII.GetString(bytes, 0, 4));
    }
}
