/*
 * Drives the OnlyOffice converter and builder against an `OnlyOfficeStub` that checks signed
 * requests with its own secret. `Template` builds a minimal .docx whose text is split over two
 * runs, and `DocumentXml` reads the body back out of a returned package. The first test converts a
 * stored file to PDF and then repeats the call with a secret the server does not share. The second
 * test has `DocSubstitutionScript.Build` write a script for a split tag, serves the script, and
 * checks the document that `OnlyOfficeBuilder.RunAsync` returns.
 */
using System.IO.Compression;
using System.Text;
using Microsoft.Extensions.Logging.Abstractions;
using Syrilio.Api.Documenti.OnlyOffice;
using Syrilio.Documenti;
using Syrilio.Documenti.OnlyOffice;
using Syrilio.Stubs.OnlyOffice;
using Xunit;

namespace Syrilio.Tests.OnlyOffice;

public class OnlyOfficeServerTests
{
    /// <summary>
    /// Every name gets a new plain `HttpClient`, so the converter and builder talk to the stub's
    /// URL with no configured handlers.
    /// </summary>
    sealed class Clients : IHttpClientFactory
    {
        public HttpClient CreateClient(string name) => new();
    }

    /// <summary>
    /// The document server and the backend share one URL here, so signed file links point back at
    /// the stub. JWT is on, so requests are signed with `secret`.
    /// </summary>
    static OnlyOfficeSettings Settings(OnlyOfficeStub server, string secret) => new()
    {
        DocumentServerUrl = server.Url,
        Secret = secret,
        JwtEnabled = true,
        BackendPublicUrl = server.Url,
        EditEnabled = true,
    };

    // A Word document whose tag is split across two runs, as editors often save it.
    static byte[] Template(string firstRun, string secondRun)
    {
        using var ms = new MemoryStream();
        // `leaveOpen` is true so the stream outlives the archive. The archive must be disposed at
        // the end of this block, which writes its central directory, before `ToArray` can return a
        // valid package.
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
        {
            using var w = new StreamWriter(zip.CreateEntry("word/document.xml").Open());
            // The runs are inserted without escaping, so callers pass markup that is already
            // escaped, such as `&lt;` for a literal `<`.
            w.Write("<w:document xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"><w:body><w:p>"
                + $"<w:r><w:t>{firstRun}</w:t></w:r><w:r><w:t>{secondRun}</w:t></w:r></w:p></w:body></w:document>");
        }
        return ms.ToArray();
    }

    /// <summary>
    /// Reads `word/document.xml` from a returned package. The `!` makes a missing entry throw
    /// rather than yield null.
    /// </summary>
    static string DocumentXml(byte[] docx)
    {
        using var zip = new ZipArchive(new MemoryStream(docx));
        using var r = new StreamReader(zip.GetEntry("word/document.xml")!.Open());
        return r.ReadToEnd();
    }

    [Fact]
    public async Task A_stored_document_is_converted_to_pdf_and_a_server_with_another_secret_refuses_it()
    {
        using var server = new OnlyOfficeStub("segreto");
        // The converter hands the server the backend's signed file URL; here the stand-in serves it.
        server.Put("api/documenti/onlyoffice/file", Template("Verbale ", "di riunione"));
        var converter = new OnlyOfficeConverter(new Clients(), NullLogger<OnlyOfficeConverter>.Instance);

        // The first four bytes of a PDF are `%PDF`, which proves a real conversion came back.
        var pdf = await converter.ConvertStoredFileAsync(Settings(server, "segreto"), 7, ".docx", "pdf", "Verbale", "1234", 1, default);
        Assert.Equal("%PDF", Encoding.ASCII.GetString(pdf!, 0, 4));

        // The stub was created with "segreto", so a request signed with "altro" is refused, and
        // the converter reports that as null instead of throwing.
        Assert.Null(await converter.ConvertStoredFileAsync(Settings(server, "altro"), 7, ".docx", "pdf", "Verbale", "1234", 1, default));
    }

    [Fact]
    public async Task The_builder_script_replaces_the_tags_of_a_template()
    {
        using var server = new OnlyOfficeStub("segreto");
        // The tag `<CLIENTE>` is escaped and cut after "CLIEN", so replacing it requires joining
        // the two runs first.
        var template = server.Put("modello.docx", Template("Spett. &lt;CLIEN", "TE&gt;, saluti"));
        var script = DocSubstitutionScript.Build(template, new Dictionary<string, string> { ["CLIENTE"] = "Rossi Srl\nUfficio acquisti" }, null);
        var scriptUrl = server.Put("script.js", Encoding.UTF8.GetBytes(script));
        var builder = new OnlyOfficeBuilder(new Clients(), NullLogger<OnlyOfficeBuilder>.Instance);

        var xml = DocumentXml((await builder.RunAsync(Settings(server, "segreto"), scriptUrl, default))!);
        Assert.Contains("Spett. Rossi Srl", xml);
        // The newline in the value is written as a Word line break, and no fragment of the old tag
        // survives the replacement.
        Assert.Contains("<w:br />", xml);
        Assert.DoesNotContain("CLIEN", xml);
    }
}
