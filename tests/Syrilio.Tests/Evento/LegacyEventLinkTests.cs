/*
 * Starts a test host that maps only the legacy event link and checks that a GET to the old page
 * path answers 302 to the application root, keeping the query string. When an X-Forwarded-Prefix
 * header is present, the redirect starts with that prefix instead of "/".
 */
using System.Net;
using Microsoft.AspNetCore.Builder;
using Syrilio.Evento;
using Syrilio.Tests.Support;
using Xunit;

namespace Syrilio.Tests.Evento;

public class LegacyEventLinkTests
{
    [Theory]
    [InlineData(null, "/?CMD=OPEN&ID=7")]
    [InlineData("/ext/", "/ext/?CMD=OPEN&ID=7")]
    public async Task Old_event_link_redirects_to_the_application_root_with_its_query(string? prefix, string location)
    {
        var (host, client) = await TestApp.Start(_ => { }, app =>
        {
            app.UseRouting();
            app.UseEndpoints(e => e.MapLegacyEventLink());
        });
        using var _ = host;
        var req = new HttpRequestMessage(HttpMethod.Get, "/Syrilio.htm?CMD=OPEN&ID=7");
        if (prefix is not null) req.Headers.Add("X-Forwarded-Prefix", prefix);
        var res = await client.SendAsync(req);
        Assert.Equal(HttpStatusCode.Redirect, res.StatusCode);
        Assert.Equal(location, res.Headers.Location!.OriginalString);
    }
}
