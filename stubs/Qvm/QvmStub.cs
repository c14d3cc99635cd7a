// Plain stand-in for the QVM backend manager (the server that runs the QApp machines), as
// QvmUserController (TAB_PARAMETRI_1.QVM_BASE_URL + /Syrilio/QappCore/QvmBackendManager) and
// QvmCommandRunner (setting Qvm:CommandUrl) call it. It listens on loopback on a free port (BaseUrl) and
// keeps one on/off state per area: a GET ?area=X answers {"ok":true,"response":"X=on|off"}; a POST
// {"area":"X","enabled":true|false} sets it and answers the same. A request without a Basic
// "token:..." authorization gets 401.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace Syrilio.Stubs.Qvm;

public sealed class QvmStub : IDisposable
{
    public const string Path = "Syrilio/QappCore/QvmBackendManager";

    private readonly HttpListener _listener = new();
    private readonly Dictionary<string, bool> _areas = new();

    public QvmStub(bool requireToken = true)
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        BaseUrl = $"http://127.0.0.1:{port}";
        RequireToken = requireToken;
        _listener.Prefixes.Add($"{BaseUrl}/{Path}/");
        _listener.Start();
        _ = Loop();
    }

    public string BaseUrl { get; }
    public string CommandUrl => $"{BaseUrl}/{Path}";
    public bool RequireToken { get; }

    private async Task Loop()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch { return; }
            var request = context.Request;
            string? area = request.QueryString["area"];
            var auth = request.Headers["Authorization"] ?? "";
            var authorised = !RequireToken || (auth.StartsWith("Basic ") &&
                Encoding.UTF8.GetString(Convert.FromBase64String(auth[6..])).StartsWith("token:"));
            if (authorised && request.HttpMethod == "POST")
            {
                using var body = await JsonDocument.ParseAsync(request.InputStream);
                area = body.RootElement.GetProperty("area").GetString();
                lock (_areas) _areas[area!] = body.RootElement.GetProperty("enabled").GetBoolean();
            }
            bool on;
            lock (_areas) on = area is not null && _areas.GetValueOrDefault(area);
            context.Response.StatusCode = !authorised ? 401 : area is null ? 400 : 200;
            var bytes = Encoding.UTF8.GetBytes(context.Response.StatusCode == 200
                ? JsonSerializer.Serialize(new { ok = true, response = $"{area}={(on ? "on" : "off")}" }) : "");
            await context.Response.OutputStream.WriteAsync(bytes);
            context.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();
}
