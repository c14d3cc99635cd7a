/*
 * Tests for the user avatar and the legacy event link. The avatar test feeds the employee photo
 * through a fake database and checks three cases: a wide PNG comes back as a 128×128 square,
 * unreadable bytes are sent unchanged, and an empty photo gives 404. The legacy-link test starts a
 * small test host that maps only that link and checks where the redirect points, with and without
 * a proxy prefix header.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Infrastructure;
using Microsoft.Extensions.Hosting;
using SkiaSharp;
using Syrilio.Evento;
using Syrilio.Tests.Support;
using Syrilio.User;
using Xunit;

namespace Syrilio.Tests.Common;

public class UserAndLegacyLinkTests
{
    /// <summary>
    /// Builds a solid-colour PNG of the given size with SkiaSharp, used as a decodable photo.
    /// </summary>
    static byte[] Png(int w, int h)
    {
        using var bmp = new SKBitmap(w, h);
        bmp.Erase(SKColors.Teal);
        return SKImage.FromBitmap(bmp).Encode(SKEncodedImageFormat.Png, 100).ToArray();
    }

    [Theory]
    [InlineData("wide", 200)]
    [InlineData("junk", 200)]      // bytes no decoder reads are sent as they are
    [InlineData("empty", 404)]
    public void Avatar_is_the_employee_photo_made_square(string photo, int status)
    {
        // A 300×200 PNG, three bytes no image decoder reads, or an empty array.
        byte[]? bytes = photo switch { "wide" => Png(300, 200), "junk" => [1, 2, 3], _ => [] };
        var db = new FakeDb().Then(FakeDb.Rows("FOTO", [bytes]));
        var controller = new UserController(new UtenteRepository(db), Signed.As(1, "E")) { ControllerContext = new() { HttpContext = Http.Context() } };
        var result = controller.Avatar(5);
        // A FileContentResult has no status code of its own, so a missing one counts as 200.
        Assert.Equal(status, (result as IStatusCodeActionResult)?.StatusCode ?? 200);
        if (photo == "junk") Assert.Equal(bytes, Assert.IsType<FileContentResult>(result).FileContents);
        if (photo == "wide")
        {
            using var square = SKBitmap.Decode(Assert.IsType<FileContentResult>(result).FileContents);
            // The wide 300×200 photo is turned into a 128×128 square.
            Assert.Equal((128, 128), (square.Width, square.Height));
        }
    }

    [Theory]
    [InlineData("", "?ID=7", "/?ID=7")]
    [InlineData("/ext/", "", "/ext/")]
    public async Task Legacy_event_link_redirects_to_the_application_root_behind_the_proxy_prefix(string prefix, string query, string location)
    {
        var (host, client) = await TestApp.Start(_ => { }, app => app.UseRouting().UseEndpoints(e => e.MapLegacyEventLink()));
        using (host)
        {
            var req = new HttpRequestMessage(HttpMethod.Get, "/Syrilio.htm" + query);
            // The prefix header is sent only when a prefix is given.
            if (prefix != "") req.Headers.Add("X-Forwarded-Prefix", prefix);
            var res = await client.SendAsync(req);
            Assert.Equal(System.Net.HttpStatusCode.Redirect, res.StatusCode);
            // With no prefix, the query "?ID=7" is kept on "/"; with "/ext/" and no query, the
            // redirect goes to "/ext/".
            Assert.Equal(location, res.Headers.Location!.OriginalString);
        }
    }
}
