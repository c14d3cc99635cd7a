namespace Syrilio.Qvm;

using System.Net;
using System.Net.Sockets;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;

/// <summary>
/// The port the API also listens on for direct connections from the local network (setting
/// Qvm:LanPort, production only). A request that arrives on that port is served only when it comes
/// from a loopback or private (LAN) address, judged on the raw connection address.
/// </summary>
public static class QvmLanEndpoint {
    public const string PortSetting = "Qvm:LanPort";

    /// <summary>Adds the LAN port to the addresses Kestrel listens on; nothing when the setting is absent.</summary>
    public static void ExposeConfiguredPortOnLan(IWebHostBuilder host) =>
        host.ConfigureKestrel((context, options) => {
            if (LanPort(context.Configuration) is int port) {
                foreach (var url in (context.Configuration["Urls"] ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries))
                    if (BindingAddress.Parse(url) is { } b) options.Listen(b.Host is "*" or "+" ? IPAddress.Any : IPAddress.TryParse(b.Host, out var ip) ? ip : IPAddress.Loopback, b.Port);
                options.ListenAnyIP(port);
            }
        });

    public static Task RestrictDirectLanRequests(HttpContext ctx, Func<Task> next) {
        var port = LanPort(ctx.RequestServices.GetRequiredService<IConfiguration>());
        if (port is not null && ctx.Connection.LocalPort == port && !IsLan(ctx.Connection.RemoteIpAddress)) {
            ctx.Response.StatusCode = StatusCodes.Status403Forbidden;
            return Task.CompletedTask;
        }
        return next();
    }

    static int? LanPort(IConfiguration cfg) => int.TryParse(cfg[PortSetting], out var p) && p > 0 ? p : null;

    /// <summary>Loopback, 10/8, 172.16/12, 192.168/16, link-local, and IPv6 unique-local/link-local.</summary>
    public static bool IsLan(IPAddress? address) {
        if (address is null) return false;
        if (address.IsIPv4MappedToIPv6) address = address.MapToIPv4();
        if (IPAddress.IsLoopback(address)) return true;
        if (address.AddressFamily == AddressFamily.InterNetworkV6)
            return address.IsIPv6LinkLocal || address.IsIPv6UniqueLocal || address.IsIPv6SiteLocal;
        var b = address.GetAddressBytes();
        return b[0] == 10 || (b[0] == 172 && b[1] >= 16 && b[1] <= 31) || (b[0] == 192 && b[1] == 168) || (b[0] == 169 && b[1] == 254);
    }
}
