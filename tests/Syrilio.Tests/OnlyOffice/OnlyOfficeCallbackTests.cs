/*
 * Tests OnlyOffice save callbacks with OnlyOfficeStub, which serves files and checks the "segreto"
 * secret. The request token t is signed over an OnlyOfficeFileToken payload. Each callback body is
 * signed into its own "token" field. A ready status downloads the edited file from the stub's url
 * and writes it to the store. The attachment test uses a factory that throws on open to count
 * store attempts. The document test uses a FakeDb to check the bound file id and bytes.
 */
using System.Data;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using Syrilio.Api.Documenti.OnlyOffice;
using Syrilio.Config;
using Syrilio.Documenti;
using Syrilio.Documenti.Archivio;
using Syrilio.Documenti.OnlyOffice;
using Syrilio.Stubs.OnlyOffice;
using Syrilio.Tests.Support;
using Xunit;

namespace Syrilio.Tests.OnlyOffice;

public class OnlyOfficeCallbackTests
{
    sealed class Clients : IHttpClientFactory
    {
        /// <summary>
        /// A plain HttpClient, so the callback really downloads from the stub server.
        /// </summary>
        public HttpClient CreateClient(string name) => new();
    }

    // No SQL Server here: the store is reached and fails at the connection.
    sealed class NoDb : IDbConnectionFactory
    {
        /// <summary>
        /// Counts store attempts; each one fails at Create.
        /// </summary>
        public int Opened;
        public IDbConnection Create() { Opened++; throw new InvalidOperationException("no database"); }
    }

    /// <summary>
    /// Points the controllers at the stub, with the same secret it checks and editing enabled.
    /// </summary>
    static IConfiguration Settings(OnlyOfficeStub server) => new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
    {
        ["OnlyOffice:DocumentServerUrl"] = server.Url, ["OnlyOffice:Secret"] = "segreto", ["OnlyOffice:EditEnabled"] = "true",
    }).Build();

    [Fact]
    public async Task An_attachment_save_is_stored_only_for_a_signed_ready_callback()
    {
        using var server = new OnlyOfficeStub("segreto");
        var cfg = Settings(server);
        var db = new NoDb();
        var controller = new DocAltriFileOnlyOfficeController(new DocumentiRepository(db), cfg, new Clients(),
            NullLogger<DocAltriFileOnlyOfficeController>.Instance, new OnlyOfficeEditLease(TimeProvider.System));
        var file = new OnlyOfficeFileToken(0, 0, 42, ".docx", 3, true, DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeSeconds());
        var t = OnlyOfficeJwt.Sign(file.ToPayload(), "segreto");
        // The stub hosts the bytes 1, 2, 3 and returns their download url.
        var url = server.Put("files/edited.docx", [1, 2, 3]);

        async Task<int> Post(int status, string secret)
        {
            var body = new Dictionary<string, object> { ["key"] = "k42", ["status"] = status, ["url"] = url };
            // The body is copied before signing, so the signed payload excludes the token field
            // itself.
            body["token"] = OnlyOfficeJwt.Sign(new Dictionary<string, object>(body), secret);
            var result = (OkObjectResult)await controller.Callback(t, JsonSerializer.SerializeToElement(body), default);
            return JsonSerializer.SerializeToElement(result.Value).GetProperty("error").GetInt32();
        }

        // Status 1 is acknowledged with error 0 and stores nothing.
        Assert.Equal(0, await Post(1, "segreto"));        // still editing: acknowledged, nothing stored
        // A body signed with another secret is answered with error 1 and never reaches the store.
        Assert.Equal(1, await Post(2, "altro"));          // body signed by someone else
        Assert.Equal(0, db.Opened);
        // Status 2 with a valid signature downloads the file and opens the store once. The open
        // fails, so error 1 is returned.
        Assert.Equal(1, await Post(2, "segreto"));        // ready: downloaded and stored, the store fails here
        Assert.Equal(1, db.Opened);
    }

    [Fact]
    public async Task An_edit_opened_from_a_document_saves_the_edited_file()
    {
        using var server = new OnlyOfficeStub("segreto");
        var cfg = Settings(server);
        // The first answer is the current file's size and compression flag. The 1 answers the
        // following write.
        var db = new FakeDb().Then(FakeDb.Rows("FileSize,IsCompressed", [3, "N"]), 1);
        var controller = new DocOnlyOfficeController(new DocArchivioRepository(db), Http.Current(Http.Context()), cfg, new Clients(), null!, null!,
            NullLogger<DocOnlyOfficeController>.Instance, new OnlyOfficeEditLease(TimeProvider.System), null!);
        var t = OnlyOfficeJwt.Sign(new OnlyOfficeFileToken(8, 0, 56, "docx", 5, true, DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeSeconds()).ToPayload(), "segreto");
        var body = new Dictionary<string, object> { ["key"] = "k56", ["status"] = 2, ["url"] = server.Put("files/edited.docx", [1, 2, 3]) };
        body["token"] = OnlyOfficeJwt.Sign(new Dictionary<string, object>(body), "segreto");
        var result = (OkObjectResult)await controller.Callback(t, JsonSerializer.SerializeToElement(body), default);
        Assert.Equal(0, JsonSerializer.SerializeToElement(result.Value).GetProperty("error").GetInt32());
        // The write is bound to file 56 from the token, with the downloaded bytes as doc.
        Assert.Equal(56, db.Log[1].Args["idFile"]);
        Assert.Equal([1, 2, 3], (byte[])db.Log[1].Args["doc"]!);
    }
}
