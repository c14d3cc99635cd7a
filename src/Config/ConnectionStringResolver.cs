using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;

namespace Syrilio.Config;

/// <summary>Resolves the per-deploy connection string from configuration (no fallback to a committed
/// literal — .NET honours env vars over appsettings*, and appsettings is gitignored).</summary>
public static class ConnectionStringResolver
{
    public const string Name = "SyrilioDB";

    public static string Resolve(IConfiguration cfg)
    {
        var cs = cfg.GetConnectionString(Name);
        // Whitespace-only counts as missing, so a blank env var overriding appsettings fails at
        // startup instead of at the first query.
        if (string.IsNullOrWhiteSpace(cs))
            throw new InvalidOperationException(
                "Connection string not configured. Set ConnectionStrings:SyrilioDB (dev: gitignored " +
                "appsettings.local.json; deploy: written by the deploy script; or env ConnectionStrings__SyrilioDB). " +
                "It is per-developer / per-deploy and not committed.");
        return cs;
    }

    /// <summary>
    /// Returns the Initial Catalog part of the string; it is empty when the string names no
    /// database.
    /// </summary>
    public static string DatabaseName(string connectionString) =>
        new SqlConnectionStringBuilder(connectionString).InitialCatalog;
}
