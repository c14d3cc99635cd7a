/*
 * Drives FoglioCalcoloController against a FakeDb by queuing the results its queries get, then
 * reads the Log to check which statements ran and with which arguments. For reading, the test
 * covers a refused module, a hidden row, and a compressed document that is served unzipped with
 * its last-change details. For saving, it covers an empty upload and a new document that is stored
 * zipped.
 */
using System.Net;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Syrilio.Common;
using Syrilio.Documenti;
using Syrilio.Evento;
using Syrilio.FoglioCalcolo;
using Syrilio.Tests.Support;
using Xunit;

namespace Syrilio.Tests.FoglioCalcolo;

public class FoglioCalcoloControllerTests
{
    /// <summary>
    /// The write service wraps the same repository, and HiddenClassGate reads the same db, so every
    /// query lands in one Log.
    /// </summary>
    private static FoglioCalcoloController Controller(FakeDb db, Privs privs)
    {
        var repo = new FoglioCalcoloRepository(db);
        return new(repo, new FoglioCalcoloWriteService(repo), Http.Current(Http.Context(Http.Rossi), privs), null!, new HiddenClassGate(db));
    }

    [Fact]
    public void A_spreadsheet_is_read_behind_the_module_right_and_the_hidden_class_and_unzipped()
    {
        // FoglioCalcoloGateTests expects IsSupported to reject module 12, and here EXECUTE on it
        // still ends in Forbidden.
        Assert.Equal(HttpStatusCode.Forbidden, Assert.Throws<ApiException>(() => Controller(new FakeDb(), new Privs().Grant(12, "EXECUTE")).Get(12, 1)).Status);
        var hidden = new FakeDb().Then(1);
        Assert.Equal(HttpStatusCode.NotFound, Assert.Throws<ApiException>(() => Controller(hidden, new Privs().Grant(14, "EXECUTE")).Xlsx(14, 3)).Status);
        // Only one query ran, so no document was read after the refusal.
        Assert.Single(hidden.Log);
        // IS_COMPRESSED arrives padded and lower case as " y ", and the bytes below still come
        // back unzipped.
        var db = new FakeDb().Then(FakeDb.Rows("DOCUMENT,IS_COMPRESSED", [DocZip.Zip([7, 8, 9], 40, ".xlsx"), " y "]),
            FakeDb.Rows("DATA_ULTIMA_MOD,MODIFICATO_DA", [new DateTime(2026, 3, 1, 9, 30, 0), "Rossi"]));
        var file = Assert.IsType<FileContentResult>(Controller(db, new Privs().Grant(5, "EXECUTE")).Xlsx(5, 3));
        Assert.Equal("foglio-3.xlsx", file.FileDownloadName);
        Assert.Equal([7, 8, 9], file.FileContents);
        var info = Assert.IsType<FoglioInfo>(Assert.IsType<OkObjectResult>(Controller(db, new Privs().Grant(5, "EXECUTE")).Get(5, 3)).Value);
        // The 9:30:00 timestamp comes back cut to minutes.
        Assert.Equal(new FoglioInfo(true, "Rossi", "2026-03-01T09:30"), info);
        Assert.Equal((5, 3), ((int)db.Log[0].Args["kord"]!, (int)db.Log[0].Args["item"]!));
    }

    [Fact]
    public void A_new_spreadsheet_is_stored_zipped_under_a_new_file_id_and_an_empty_upload_is_refused()
    {
        var c = Controller(new FakeDb(), new Privs().Grant(4, "UPDATE"));
        Assert.Equal("file", Assert.Throws<ApiException>(() => c.Save(4, 2, new FormFile(Stream.Null, 0, 0, "file", "a.xlsx"))).Field);
        // A single null answers the first query, then 41 is taken as the new file id, as the last
        // assertion shows.
        var db = new FakeDb { Transactions = true }.Then(new object?[] { null }).Then(41, 1, 1);
        Assert.IsType<NoContentResult>(Controller(db, new Privs().Grant(4, "UPDATE")).Save(4, 2, new FormFile(new MemoryStream([1, 2, 3]), 0, 3, "file", "a.xlsx")));
        Assert.Equal([1, 2, 3], DocZip.Unzip((byte[])db.Log[2].Args["zip"]!));
        Assert.Equal((41, 5), ((int)db.Log[3].Args["docId"]!, (int)db.Log[3].Args["userId"]!));
    }
}
