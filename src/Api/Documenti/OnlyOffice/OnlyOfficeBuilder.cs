// Esegue uno script sul servizio docbuilder di OnlyOffice e scarica il file prodotto.

using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Syrilio.Documenti.OnlyOffice;

namespace Syrilio.Api.Documenti.OnlyOffice;

/// <summary>
/// Posts a script URL to the document server's /docbuilder endpoint in synchronous mode and
/// downloads the first output file. Every failure is logged and returned as null, so callers treat
/// null as "no output".
/// </summary>
public sealed class OnlyOfficeBuilder {
    private readonly IHttpClientFactory _httpFactory;
    private readonly ILogger<OnlyOfficeBuilder> _log;

    public OnlyOfficeBuilder(IHttpClientFactory httpFactory, ILogger<OnlyOfficeBuilder> log) {
        _httpFactory = httpFactory;
        _log = log;
    }

    public async Task<byte[]?> RunAsync(OnlyOfficeSettings oo, string scriptUrl, CancellationToken ct) {
        if (!oo.IsEnabled) return null;
        try {
            var body = new {
                async = false,
                url = scriptUrl
            };
            var json = JsonSerializer.Serialize(body);

            // When JWT is on, the token signs the body without a token field. The JSON is then
            // rebuilt with the token added, and the same token also goes in the Bearer header.
            string? tok = oo.JwtEnabled ? OnlyOfficeJwt.Sign(body, oo.Secret) : null;
            if (tok is not null) json = JsonSerializer.Serialize(new { async = false, url = scriptUrl, token = tok });

            var url = oo.DocumentServerUrl.TrimEnd('/') + "/docbuilder";
            using var http = _httpFactory.CreateClient();
            // The timeout is set on each new client, so it covers the synchronous build call.
            http.Timeout = TimeSpan.FromSeconds(90);

            using var req = new HttpRequestMessage(HttpMethod.Post, url) {
                Content = new StringContent(json, global::System.Text.Encoding.UTF8, "application/json")
            };
            req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            if (tok is not null) req.Headers.Authorization =
                new AuthenticationHeaderValue("Bearer", tok);

            using var resp = await http.SendAsync(req, ct).ConfigureAwait(false);
            // A non-2xx status throws here and is caught below, which returns null.
            resp.EnsureSuccessStatusCode();
            var raw = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

            using var doc = JsonDocument.Parse(raw);
            var root = doc.RootElement;
            // Only a numeric, non-zero error counts as failure; a missing or non-numeric error
            // falls through to the urls check.
            if (root.TryGetProperty("error", out var e) && e.ValueKind == JsonValueKind.Number
                && e.GetInt32() != 0) {
                _log.LogWarning("OnlyOffice docbuilder returned error {Error}", e.GetInt32());
                return null;
            }
            if (!root.TryGetProperty("urls", out var urls)
                || urls.ValueKind != JsonValueKind.Object) {
                _log.LogWarning("OnlyOffice docbuilder returned no output urls: {Json}", raw);
                return null;
            }
            // Si usa il primo file di output restituito.
            string? pickedUrl = null;
            // Takes the value of the first property in JSON order, whatever its key, and stops.
            foreach (var prop in urls.EnumerateObject()) {
                pickedUrl = prop.Value.GetString();
                break;
            }
            if (string.IsNullOrEmpty(pickedUrl)) return null;

            // The download reuses the same client, so the 90-second timeout applies here too.
            return await http.GetByteArrayAsync(pickedUrl, ct).ConfigureAwait(false);
        } catch (Exception ex) {
            _log.LogWarning(ex, "OnlyOffice docbuilder run failed");
            return null;
        }
    }
}
