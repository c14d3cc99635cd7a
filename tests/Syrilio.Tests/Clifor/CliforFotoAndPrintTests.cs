/*
 * Covers the customer photo controller, the rights needed to print a customer, and the right
 * needed to list a private person's documents. Foto builds the photo controller for kord 5 with a
 * grant string and a test HTTP context, and File makes a zero-filled upload of a given length.
 * Outcomes are written as a status code, a field name or 204.
 */
using System.Net;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Syrilio.Clifor;
using Syrilio.Documenti;
using Syrilio.Privati;
using Syrilio.Tests.Support;
using Xunit;

namespace Syrilio.Tests.Clifor;

public class CliforFotoAndPrintTests
{
    static CliforFotoController Foto(FakeDb db, string grants) =>
        new(new CliforWriteRepository(db, null!), Signed.As(5, grants)) { ControllerContext = new() { HttpContext = Http.Context() } };

    static IFormFile File(int length) => new FormFile(new MemoryStream(new byte[length]), 0, length, "file", "f.png");

    /// <summary>
    /// Grant E alone is 403 before any statement. Empty or oversized files fail on field file. A
    /// reply of 0 rows gives 404, and 1 row gives 204. Only the last two log one statement.
    /// </summary>
    [Theory]
    [InlineData("E", 10, 1, "403")]                       // uploading needs update
    [InlineData("EU", 0, 1, "file")]
    [InlineData("EU", 8 * 1024 * 1024 + 1, 1, "file")]    // over 8 MB
    [InlineData("EU", 10, 0, "404")]                      // no such customer
    [InlineData("EU", 10, 1, "204")]
    public void Photo_upload_checks_rights_size_and_the_record(string grants, int length, int rows, string outcome)
    {
        var db = new FakeDb().Then(rows);
        var controller = Foto(db, grants);
        if (outcome == "204") Assert.IsType<NoContentResult>(controller.Upload(9, File(length)));
        else
        {
            var e = Signed.Fails(() => controller.Upload(9, File(length)));
            Assert.Equal(outcome, outcome is "403" or "404" ? ((int)e.Status).ToString() : e.Field);
        }
        Assert.Equal(outcome == "204" || outcome == "404" ? 1 : 0, db.Log.Count);
    }

    /// <summary>
    /// A stored FOTO holding zero bytes yields NotFoundResult.
    /// </summary>
    [Fact]
    public void An_empty_stored_photo_is_not_found()
        => Assert.IsType<NotFoundResult>(Foto(new FakeDb().Then(FakeDb.Rows("FOTO", [Array.Empty<byte>()])), "E").Get(9));

    /// <summary>
    /// Either flag alone is refused under kord 5; printing needs both.
    /// </summary>
    [Theory]
    [InlineData(new[] { "EXECUTE" }, "403")]             // printing needs the print flag
    [InlineData(new[] { "PRINT" }, "403")]
    public void Customer_prints_need_execute_and_print(string[] flags, string outcome)
    {
        var controller = new CliforPrintController(null!, null!, Http.Current(Http.Context(Http.Rossi), new Privs().Grant(5, flags)));
        Signed.Outcome(outcome, () => controller.Catalog(9));
    }

    /// <summary>
    /// An empty grant string is refused with 403, while grant E gets past the right check.
    /// </summary>
    [Theory]
    [InlineData("", "403")]
    [InlineData("E", "sql")]
    public void Private_person_documents_are_listed_behind_the_private_persons_right(string grants, string outcome)
    {
        var controller = new PrivatoDocumentiController(new DocumentiRepository(new FakeDb()), null!, Signed.As(46, grants), null!, null!);
        Signed.Outcome(outcome, () => controller.List(9));
    }
}
