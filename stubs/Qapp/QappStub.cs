// Stand-in for a QApp web application (NGT_APPLICAZIONI.WEBURL) as QappHttpClient calls it: a GET on
// WEBURL?CMD=LOGIN&TKN=..&QAPP_CMD=..&MAIN_ID=..&mode=.. (QappEndpoint.HandlerUri). It listens on
// loopback on a free port (Url) and answers: mode P "Pong"; mode A {"response":"Proceed"}, or
// {"response":"Stop","message":"..."} for the command "refuse"; mode N {"response":"Proceed",
// "message":"<command> <MAIN_ID>"}; mode D {"message":"deletion completed"}.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace Syrilio.Stubs.Qapp;

public sealed class QappStub : IDisposable
{
    private readonly HttpListener _listener = new();

    public QappStub()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Url = $"http://127.0.0.1:{port}/qapp/";
        _listener.Prefixes.Add(Url);
        _listener.Start();
        _ = Loop();
    }

    public string Url { get; }

    private async Task Loop()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch { return; }
            var query = context.Request.QueryString;
            var command = query["QAPP_CMD"] ?? "";
            var body = query["mode"] switch
            {
                "P" => "Pong",
                "A" when command == "refuse" => JsonSerializer.Serialize(new { response = "Stop", message = "Operazione non consentita" }),
                "A" => JsonSerializer.Serialize(new { response = "Proceed" }),
                "N" => JsonSerializer.Serialize(new { response = "Proceed", message = command + " " + query["MAIN_ID"] }),
                "D" => JsonSerializer.Serialize(new { message = "deletion completed" }),
                _ => null,
            };
            context.Response.StatusCode = body is null ? 400 : 200;
            var bytes = Encoding.UTF8.GetBytes(body ?? "");
            await context.Response.OutputStream.WriteAsync(bytes);
            context.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();
}
