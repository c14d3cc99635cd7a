namespace Syrilio.Config;

public static class CorsSetup
{
    public const string Policy = "syrilio";

    /// <summary>
    /// Credentials are allowed, so the origin check must echo a specific origin rather than a
    /// wildcard; X-Data-Version is exposed so scripts can read it.
    /// </summary>
    public static IServiceCollection AddSyrilioCors(this IServiceCollection services) =>
        services.AddCors(o => o.AddPolicy(Policy, p =>
            p.SetIsOriginAllowed(IsAllowed)
             .WithMethods("GET", "POST", "PUT", "DELETE", "PATCH", "OPTIONS")
             .AllowAnyHeader()
             .WithExposedHeaders("Content-Disposition", "X-Data-Version")
             .AllowCredentials()));

    /// <summary>True for any local dev origin (any http://localhost:PORT) and for any https subdomain
    /// of the client domain (so each client gets their own front-end URL without editing CORS).
    /// Scheme + host only, so a different client's port works too.</summary>
    internal static bool IsAllowed(string? origin)
    {
        // A null, relative or malformed origin is rejected.
        if (!Uri.TryCreate(origin, UriKind.Absolute, out var u)) return false;
        // IsLoopback covers localhost and loopback IPs on any port; only plain http is let through
        // here.
        if (u.Scheme == "http" && u.IsLoopback) return true;                                  // http://localhost:PORT (any)
        // The leading dot means the bare domain itself and look-alike names ending in the same
        // text without a dot boundary do not match.
        if (u.Scheme == "https" && u.Host.EndsWith(".webclient.example")) return true;        // any client subdomain
        return false;
    }
}
