using System.Net;
using System.Threading.RateLimiting;
using Microsoft.AspNetCore.RateLimiting;
using Syrilio.Common;

namespace Syrilio.Config;

public static class RateLimitSetup
{
    public const string LoginPolicy = "login";
    public const string MfaPolicy = "mfa";
    public const int PermitsPerWindow = 60;
    /// <summary>Per-(IP+username) cap on a single login attempt.</summary>
    public const int PermitsPerUserPerWindow = 10;
    /// <summary>The second factor proves possession of a TOTP/email-OTP, so one number must not be guessable
    /// with practically unlimited tries (a 6-digit code is 10^6 even though the OTP itself expires quickly).</summary>
    public const int MfaPermitsPerWindow = 30;
    public const string RejectedCode = "TOO_MANY_REQUESTS";
    public const string RejectedMessage = "Troppe richieste in poco tempo: riprova tra un minuto.";

    /// <summary>The fixed window shared by every limiter.</summary>
    public static readonly TimeSpan Window = TimeSpan.FromMinutes(1);

    /// <summary>The rejection payload, shared by the middleware limiter and the in-handler per-user limiter
    /// so both return the identical envelope.</summary>
    public static ApiException Rejected() =>
        new(System.Net.HttpStatusCode.TooManyRequests, RejectedCode, RejectedMessage);

    /// <summary>Sets Retry-After to one window (seconds). Every 429 (middleware limiter and in-handler
    /// per-user limiter alike) should carry it so well-behaved clients back off instead of immediately
    /// retrying into another rejection.</summary>
    public static void SetRetryAfter(Microsoft.AspNetCore.Http.HttpResponse response)
    {
        // One window of one minute gives "60".
        response.Headers.RetryAfter =
            ((int)Window.TotalSeconds).ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>The fixed-window settings shared by every limiter (middleware and per-user), so the minute
    /// window and permit count are defined once rather than duplicated per construction site.</summary>
    internal static FixedWindowRateLimiterOptions Options(int permits) => new()
    {
        PermitLimit = permits,
        Window = Window,
        QueueLimit = 0,
    };

    /// <summary>Partition key = the remote IP, "unknown" if unavailable.</summary>
    internal static string PartitionKey(IPAddress? ip)
    {
        // A null address, for example on some test servers, falls back to the key "unknown", so
        // all such requests share one bucket.
        string? raw = ip?.ToString();
        return raw ?? "unknown";
    }

    /// <summary>
    /// Username is trimmed and upper-cased so " Bob" and "BOB" from one IP share a bucket; a null
    /// username maps to "IP|".
    /// </summary>
    internal static string UserPartitionKey(IPAddress? ip, string? username) =>
        PartitionKey(ip) + "|" + (username ?? "").Trim().ToUpperInvariant();

    public static IServiceCollection AddSyrilioRateLimiter(this IServiceCollection services)
    {
        // Per-(IP+username), fixed minute: stops one account being brute-forced from a single source without
        // punishing anyone else.
        services.AddSingleton<LoginAttemptLimiter>();
        return services.AddRateLimiter(o =>
        {
            o.RejectionStatusCode = StatusCodes.Status429TooManyRequests;
            // Same JSON envelope + Retry-After as the in-handler limiter: clients and tests can rely on a
            // single rejection shape regardless of which layer tripped.
            o.OnRejected = async (ctx, ct) =>
            {
                // Header is set before the body is written, since headers cannot change after the
                // response starts.
                SetRetryAfter(ctx.HttpContext.Response);
                await ctx.HttpContext.Response.WriteAsJsonAsync(ApiExceptionHandler.Map(Rejected()).payload, ct);
            };
            // Per-IP limit of 60 per minute for login; the per-user limit of 10 is applied
            // separately inside the handler.
            o.AddPolicy(LoginPolicy, ctx => PerAddress(ctx, PermitsPerWindow));
            // MFA gets its own 30-per-minute bucket per IP, separate from login, so login traffic
            // does not use up MFA permits.
            o.AddPolicy(MfaPolicy, ctx => PerAddress(ctx, MfaPermitsPerWindow));
        });
    }

    private static RateLimitPartition<string> PerAddress(HttpContext ctx, int permits) =>
        RateLimitPartition.GetFixedWindowLimiter(PartitionKey(ctx.Connection.RemoteIpAddress), _ => Options(permits));
}

/// <summary>Per-(IP + username) fixed-window cap on login attempts. Pairing IP with username confines the
/// penalty to that pair.</summary>
public sealed class LoginAttemptLimiter : IDisposable
{
    /// <summary>
    /// Each distinct key gets its own fixed window of 10 permits per minute, independent of the
    /// 60-per-IP middleware policy.
    /// </summary>
    private readonly PartitionedRateLimiter<string> _limiter =
        PartitionedRateLimiter.Create<string, string>(key =>
            RateLimitPartition.GetFixedWindowLimiter(key, _ => RateLimitSetup.Options(RateLimitSetup.PermitsPerUserPerWindow)));

    /// <summary>Attempts to acquire a permit for this (IP, username); false once the window cap is reached.</summary>
    public bool TryAcquire(IPAddress? ip, string? username)
    {
        // The lease is disposed at once; fixed-window permits are not returned on dispose, so each
        // call still counts against the window.
        using var lease = _limiter.AttemptAcquire(RateLimitSetup.UserPartitionKey(ip, username));
        return lease.IsAcquired;
    }

    public void Dispose() => _limiter.Dispose();
}
