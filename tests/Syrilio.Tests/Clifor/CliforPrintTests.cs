using System.IO.Compression;
using System.Text;
using Syrilio.Clifor;
using Syrilio.Printing;
using Xunit;

namespace Syrilio.Tests.Clifor;

public class CliforPrintTests
{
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

    [Fact]
    public void The_client_sheet_in_word_holds_the_master_data()
    {
        using var zip = new ZipArchive(new MemoryStream(CliforDocxRenderer.Render(Options("docx", "aurora"), Data())));
        using var reader = new StreamReader(zip.GetEntry("word/document.xml")!.Open());
        var xml = System.Net.WebUtility.HtmlDecode(reader.ReadToEnd());
        Assert.Contains("Rossi Spa", xml);
        Assert.Contains("01234567890", xml);
        Assert.Contains("importante", xml);
    }
}
