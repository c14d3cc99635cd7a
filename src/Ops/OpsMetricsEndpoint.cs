using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace Syrilio.Ops
{
    /// <summary>
    /// GET /ops/metrics answers the usage snapshot as JSON, to callers on this machine only: it
    /// reads the raw connection address, before forwarded headers rewrite it. Other requests pass.
    /// </summary>
    public static class OpsMetricsEndpoint
    {
        public const string Path = "/ops/metrics";

        public static async Task Invoke(HttpContext ctx, Func<Task> next)
        {
            if (!ctx.Request.Path.Equals(Path, StringComparison.OrdinalIgnoreCase))
            {
                await next();
                return;
            }
            var remote = ctx.Connection.RemoteIpAddress;
            if (remote is null || !System.Net.IPAddress.IsLoopback(remote) || !HttpMethods.IsGet(ctx.Request.Method))
            {
                ctx.Response.StatusCode = StatusCodes.Status404NotFound;
                return;
            }
            ctx.Response.Headers.CacheControl = "no-store";
            await ctx.Response.WriteAsJsonAsync(ctx.RequestServices.GetRequiredService<UsageMetrics>().Snapshot());
        }
    }
}
