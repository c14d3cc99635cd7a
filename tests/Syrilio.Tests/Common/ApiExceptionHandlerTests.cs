/*
 * Tests for ApiExceptionHandler. Handle runs the handler on a context that has a request path, a
 * UsageMetrics instance among its services and an in-memory response body. It then returns the
 * status, the parsed JSON body and the metrics. ApiException errors keep their status and fields
 * and are not counted as server errors, while any other exception becomes a fixed 500 recorded
 * with its path.
 */
using System.Net;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Syrilio.Auth;
using Syrilio.Common;
using Syrilio.Ops;
using Syrilio.Tests.Support;
using Xunit;

namespace Syrilio.Tests.Common;

public class ApiExceptionHandlerTests
{
    private static async Task<(int Status, JsonElement Body, UsageMetrics Metrics)> Handle(Exception ex)
    {
        var metrics = new UsageMetrics(new WebUserPresence());
        var ctx = Http.Context(path: "/api/eventi/3");
        // The handler gets the metrics from RequestServices, so registering this instance lets the
        // test read what was recorded.
        ctx.RequestServices = new ServiceCollection().AddSingleton(metrics).BuildServiceProvider();
        // The memory stream lets the written JSON be read back after the handler returns.
        ctx.Response.Body = new MemoryStream();
        Assert.True(await new ApiExceptionHandler(NullLogger<ApiExceptionHandler>.Instance).TryHandleAsync(ctx, ex, default));
        return (ctx.Response.StatusCode, JsonDocument.Parse(((MemoryStream)ctx.Response.Body).ToArray()).RootElement, metrics);
    }

    [Fact]
    public async Task Api_errors_keep_their_status_and_fields()
    {
        var (status, body, metrics) = await Handle(ApiException.ValidationMany([("a", "uno"), ("b", "due")]));
        Assert.Equal(400, status);
        // With two errors, the message lists both as "- uno\n- due", field is the first one ("a"),
        // and fields and errors each hold both entries.
        Assert.Equal("VALIDATION|- uno\n- due|a|2|due", string.Join("|", body.GetProperty("code"), body.GetProperty("message"),
            body.GetProperty("field"), body.GetProperty("fields").GetArrayLength(), body.GetProperty("errors")[1].GetProperty("message")));
        Assert.Equal(0, metrics.Snapshot().ServerErrors24h);
        // An exception with a single error carries no errors array.
        Assert.False((await Handle(ApiException.NotFound("x"))).Body.TryGetProperty("errors", out _));
    }

    [Fact]
    public async Task Other_errors_are_a_fixed_500_counted_in_the_metrics()
    {
        var (status, body, metrics) = await Handle(new InvalidOperationException("secret detail"));
        Assert.Equal((500, "INTERNAL"), (status, body.GetProperty("code").GetString()));
        // The exception's own message does not reach the response body.
        Assert.DoesNotContain("secret", body.ToString());
        Assert.Equal("/api/eventi/3", metrics.Snapshot().LastServerError!.Path);
    }

    [Fact]
    public async Task A_body_over_the_limit_is_a_413()
    {
        // A BadHttpRequestException carrying 413 keeps that status and gets its own code.
        var (status, body, _) = await Handle(new BadHttpRequestException("Request body too large.", 413));
        Assert.Equal((413, RequestTooLargeResponse.Code), (status, body.GetProperty("code").GetString()));
    }
}
