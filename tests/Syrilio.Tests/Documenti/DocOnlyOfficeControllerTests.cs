/*
 * Tests the archive's browser-editor routes, where a signed token names the file, the user and
 * whether editing is allowed. The controller reads the editor server address and the signing
 * secret from in-memory configuration. An edit lease records which user holds an editor open on
 * which file, and FakeDb answers the file and role reads. The tokens are signed with the
 * configured secret, so the claims inside them decide each outcome.
 */
using System.Net;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using Syrilio.Api.Documenti.OnlyOffice;
using Syrilio.Common;
using Syrilio.Documenti;
using Syrilio.Documenti.Archivio;
using Syrilio.Documenti.OnlyOffice;
using Syrilio.Tests.Support;
using Xunit;

namespace Syrilio.Tests.Documenti;

/// <summary>The archive's OnlyOffice routes: the signed token decides the file, the user and the edit right.</summary>
public class DocOnlyOfficeControllerTests
{
    /// <summary>
    /// Used both to sign the test tokens and in the configuration, so the controller accepts them.
    /// </summary>
    private const string Secret = "s3cret";

    /// <summary>
    /// The user defaults to the test user, whose id 5 matches the tokens that pass.
    /// </summary>
    private static DocOnlyOfficeController Controller(FakeDb db, OnlyOfficeEditLease lease, string secret = Secret, Syrilio.User.Utente? user = null, Privs? privs = null) => new(
        new DocArchivioRepository(db), Http.Current(Http.Context(user ?? Http.Rossi), privs),
        new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?> { ["OnlyOffice:DocumentServerUrl"] = "http://127.0.0.1:9", ["OnlyOffice:Secret"] = secret }).Build(),
        null!, null!, null!, NullLogger<DocOnlyOfficeController>.Instance, lease, null!);

    /// <summary>
    /// Token for file 56, docx, with the given user and edit flag, valid for thirty minutes; 12 and
    /// 34 pass through as they stand.
    /// </summary>
    private static string Token(int user, bool edit) =>
        OnlyOfficeJwt.Sign(new OnlyOfficeFileToken(12, 34, 56, "docx", user, edit, DateTimeOffset.UtcNow.AddMinutes(30).ToUnixTimeSeconds()).ToPayload(), Secret);

    [Fact]
    public void Keepalive_holds_the_lease_only_for_the_callers_own_edit_token()
    {
        var lease = new OnlyOfficeEditLease(TimeProvider.System);
        var c = Controller(new FakeDb(), lease);
        // A token for another user, a view-only token and a string that is no signed token all get
        // NotFound and leave the lease untouched.
        Assert.IsType<NotFoundResult>(c.KeepAlive(Token(6, true)));
        Assert.IsType<NotFoundResult>(c.KeepAlive(Token(5, false)));
        Assert.IsType<NotFoundResult>(c.KeepAlive("x.y.z"));
        Assert.False(lease.IsEditorOpen(56, 5));
        // Only user 5's own edit token takes the lease on file 56.
        Assert.IsType<NoContentResult>(c.KeepAlive(Token(5, true)));
        Assert.True(lease.IsEditorOpen(56, 5));
    }

    [Fact]
    public void The_file_route_serves_the_tokens_file_only_with_the_integration_on()
    {
        var lease = new OnlyOfficeEditLease(TimeProvider.System);
        // With the secret configured as empty, the route answers NotFound even for a valid token.
        Assert.IsType<NotFoundResult>(Controller(new FakeDb(), lease, secret: "").File(Token(5, false)));
        // The blob is stored zipped and marked IsCompressed Y, so the route must unzip it to
        // return 4, 2.
        var db = new FakeDb().Then(FakeDb.Rows("DOCUMENT,IsCompressed", [DocZip.Zip([4, 2], 56, ".docx"), "Y"]));
        // A null user falls back to the default test user.
        var file = Assert.IsType<FileContentResult>(Controller(db, lease, user: null).File(Token(5, false)));
        // The download name comes from the token's file id and extension, and the blob is read by
        // that id.
        Assert.Equal(("56.docx", 56), (file.FileDownloadName, (int)db.Log[0].Args["idFile"]!));
        Assert.Equal([4, 2], file.FileContents);
    }

    [Fact]
    public void Editing_a_document_needs_a_role_on_its_folder()
    {
        var db = new FakeDb().Then(0);
        // With only EXECUTE on privilege 12 and a role answer of 0, asking for the config in EDIT
        // mode is refused.
        var ex = Assert.Throws<ApiException>(() => Controller(db, new OnlyOfficeEditLease(TimeProvider.System), privs: new Privs().Grant(12, "EXECUTE")).Config(8, "EDIT"));
        Assert.Equal(HttpStatusCode.Forbidden, ex.Status);
        // Exactly one statement runs, binding document 8 and user 5.
        Assert.Equal((8, 5), ((int)db.Log.Single().Args["idDocumento"]!, (int)db.Log[0].Args["userId"]!));
    }
}
