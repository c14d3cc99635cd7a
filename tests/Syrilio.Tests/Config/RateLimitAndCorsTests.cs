/*
 * Tests for rate limiting and CORS. A test host maps one endpoint under the MFA policy and one
 * under the login policy. It uses up the MFA window, then checks the JSON 429 and that login still
 * passes. LoginAttemptLimiter is tested directly for per-address, per-user caps.
 * CorsSetup.IsAllowed is checked against origins one by one, and a second host checks that a
 * preflight echoes an allowed origin and sends nothing for a refused one.
 */
using System.Net;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Syrilio.Config;
using Syrilio.Tests.Support;
using Xunit;

namespace Syrilio.Tests.Config;

public class RateLimitAndCorsTests
{
    [Fact]
    public async Task Mfa_calls_past_the_window_cap_get_a_json_429_with_retry_after_and_login_keeps_its_own_bucket()
    {
        // Only the rate limiter services are registered, and each endpoint is bound to its own
        // policy.
        var (host, client) = await TestApp.Start(s => s.AddSyrilioRateLimiter(), app =>
        {
            app.UseRouting();
            app.UseRateLimiter();
            app.UseEndpoints(e =>
            {
                e.MapPost("/mfa", () => "ok").RequireRateLimiting(RateLimitSetup.MfaPolicy);
                e.MapPost("/login", () => "ok").RequireRateLimiting(RateLimitSetup.LoginPolicy);
            });
        });
        using var _ = host;
        // Every permit in the MFA window is used, so the next call is the first one over the cap.
        for (var i = 0; i < RateLimitSetup.MfaPermitsPerWindow; i++)
            Assert.Equal(HttpStatusCode.OK, (await client.PostAsync("/mfa", null)).StatusCode);
        var refused = await client.PostAsync("/mfa", null);
        Assert.Equal(HttpStatusCode.TooManyRequests, refused.StatusCode);
        // The refusal says to retry after 60 seconds and carries the limiter's JSON code.
        Assert.Equal("60", refused.Headers.RetryAfter!.ToString());
        Assert.Equal(RateLimitSetup.RejectedCode, JsonDocument.Parse(await refused.Content.ReadAsStringAsync()).RootElement.GetProperty("code").GetString());
        // Login is still served after the MFA bucket is empty, so the two policies do not share a
        // count.
        Assert.Equal(HttpStatusCode.OK, (await client.PostAsync("/login", null)).StatusCode);
    }

    [Fact]
    public void Login_attempts_are_capped_per_address_and_user_whatever_the_case_of_the_name()
    {
        // The limiter is disposable, so it is released at the end of the test.
        using var limiter = new LoginAttemptLimiter();
        var ip = IPAddress.Parse("10.0.0.1");
        for (var i = 0; i < RateLimitSetup.PermitsPerUserPerWindow; i++)
            Assert.True(limiter.TryAcquire(ip, i % 2 == 0 ? " bob" : "BOB"));
        Assert.False(limiter.TryAcquire(ip, "Bob"));
        // The cap is per address and user: another name on the same address, or the same name from
        // another address, still passes.
        Assert.True(limiter.TryAcquire(ip, "alice"));
        Assert.True(limiter.TryAcquire(IPAddress.Parse("10.0.0.2"), "bob"));
    }

    /// <summary>
    /// A subdomain of webclient.example passes only over https, and localhost:5173 only over http.
    /// The bare domain and a lookalike name without the dot are refused.
    /// </summary>
    [Theory]
    [InlineData("http://localhost:5173", true)]
    [InlineData("https://acme.webclient.example", true)]
    [InlineData("https://webclient.example", false)]
    [InlineData("https://evilwebclient.example", false)]
    [InlineData("http://acme.webclient.example", false)]
    [InlineData("https://localhost:5173", false)]
    public void Cors_allows_local_dev_and_client_subdomains_only(string origin, bool allowed) =>
        Assert.Equal(allowed, CorsSetup.IsAllowed(origin));

    [Fact]
    public async Task Cors_preflight_echoes_an_allowed_origin_with_credentials()
    {
        var (host, client) = await TestApp.Start(s => s.AddSyrilioCors(), app =>
        {
            app.UseRouting();
            // The named CORS policy is applied to the routed endpoint.
            app.UseCors(CorsSetup.Policy);
            app.UseEndpoints(e => e.MapGet("/api/x", () => "ok"));
        });
        using var _ = host;
        async Task<HttpResponseMessage> Preflight(string origin)
        {
            var req = new HttpRequestMessage(HttpMethod.Options, "/api/x");
            req.Headers.Add("Origin", origin);
            // Asking for PUT makes the OPTIONS request a CORS preflight.
            req.Headers.Add("Access-Control-Request-Method", "PUT");
            return await client.SendAsync(req);
        }
        var ok = await Preflight("https://acme.webclient.example");
        Assert.Equal("https://acme.webclient.example", ok.Headers.GetValues("Access-Control-Allow-Origin").Single());
        Assert.Equal("true", ok.Headers.GetValues("Access-Control-Allow-Credentials").Single());
        // A refused origin gets no Access-Control-Allow-Origin header at all.
        Assert.False((await Preflight("https://other.example")).Headers.Contains("Access-Control-Allow-Origin"));
    }
}
