using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;

namespace Syrilio.Tests;

/// <summary>
/// The program as its own Program.cs builds it, in memory. The connection string points at a
/// port on this machine where no SQL Server listens, so a job that reaches SQL fails there.
/// </summary>
public class SyrilioAppFactory : WebApplicationFactory<Program>
{
    private readonly string _dataDir = Path.Combine(Path.GetTempPath(), "syrilio-tests-" + Guid.NewGuid().ToString("N"));

    /// <summary>Extra settings a test class sets before the first client is created.</summary>
    public Dictionary<string, string?> Settings { get; } = new();

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.UseEnvironment("Development");
        builder.UseSetting("ConnectionStrings:SyrilioDB",
            "Server=127.0.0.1,1;Database=Syrilio;User Id=t;Password=t;TrustServerCertificate=True;Connect Timeout=1");
        builder.UseSetting("DataProtection:KeysPath", Path.Combine(_dataDir, "keys"));
        builder.UseSetting("Session:StorePath", Path.Combine(_dataDir, "sessions"));
        builder.UseSetting("DisableOneWayUpgrader", "true");
        foreach (var (key, value) in Settings)
            builder.UseSetting(key, value);
    }
}
