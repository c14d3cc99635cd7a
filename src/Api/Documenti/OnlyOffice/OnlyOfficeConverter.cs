using System.Net.Http.Headers;
using System.Text;
using Syrilio.Documenti.OnlyOffice;

namespace Syrilio.Api.Documenti.OnlyOffice;

// Converts a stored document into a target format through the OnlyOffice Document
// Server: the document file is pulled back by the Document Server (through a signed
// JWT download URL), run through the converter, and the converted bytes come back.
// Returns null when OnlyOffice is disabled or conversion fails — callers fall back
// to plain stored content.
public sealed class OnlyOfficeConverter(IHttpClientFactory httpFactory, ILogger<OnlyOfficeConverter> log)
{
    /// <summary>
    /// Preconditions: oo carries the Document Server URL, the public backend URL and the signing
    /// secret. Any failure, including cancellation, ends in null rather than an exception.
    /// </summary>
    public async Task<byte[]?> ConvertStoredFileAsync(OnlyOfficeSettings oo, int fileId, string sourceExt, string targetExt,
        string title, string contentFingerprint, int userId, CancellationToken ct)
    {
        if (!oo.IsEnabled)
            return null;
        try
        {
            // A short-lived token for the Document Server pull-back
            // (it fetches the document on our behalf).
            long exp = DateTimeOffset.UtcNow.AddMinutes(Math.Max(5, oo.TokenTtlMinutes)).ToUnixTimeSeconds();
            // The token is read-only (the false flag) and carries only the file id, extension and
            // user; the zero fields are not needed for a plain download.
            OnlyOfficeFileToken fileToken = new(0, 0, fileId, sourceExt, userId, false, exp);
            string jwt = OnlyOfficeJwt.Sign(fileToken.ToPayload(), oo.Secret);
            // The JWT is URL-escaped because base64url segments and dots go into a query string.
            string downloadUrl = oo.BackendPublicUrl.TrimEnd('/') + "/api/documenti/onlyoffice/file?t=" + Uri.EscapeDataString(jwt);

            // The content fingerprint and the target format both go into the key, so
            // each version and each target format gets its own conversion.
            string docKey = OnlyOfficeConfigBuilder.DocumentKey(fileId, contentFingerprint + ":" + targetExt);
            (string payloadJson, string? reqToken) = OnlyOfficeConvert.BuildRequest(sourceExt, targetExt, docKey, title, downloadUrl,
                oo.JwtEnabled ? oo.Secret : null);

            string endpoint = oo.DocumentServerUrl.TrimEnd('/') + "/converter";
            using HttpClient http = httpFactory.CreateClient();
            // 60 seconds per request; together with 40 polls 500 ms apart, one conversion can take
            // roughly 40 × (0.5 s + request time) before it gives up.
            http.Timeout = TimeSpan.FromSeconds(60);
            // The same payload and key are posted again each time; the Document Server reports
            // progress for that key until EndConvert.
            for (int attempt = 0; attempt < 40; attempt++)
            {
                using HttpRequestMessage req = new(HttpMethod.Post, endpoint)
                {
                    Content = new StringContent(payloadJson, Encoding.UTF8, "application/json")
                };
                req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                if (reqToken != null)
                    req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", reqToken);
                using HttpResponseMessage resp = await http.SendAsync(req, ct);
                // A non-2xx reply throws and lands in the catch below, giving null.
                resp.EnsureSuccessStatusCode();
                OnlyOfficeConvertResult result = OnlyOfficeConvert.ParseResponse(await resp.Content.ReadAsStringAsync(ct));
                // A nonzero Error from the converter is final, so polling stops at once.
                if (result.Error != 0)
                {
                    log.LogWarning("OnlyOffice conversion of file {FileId} to {Target} failed with error {Error}", fileId, targetExt, result.Error);
                    return null;
                }
                // Only a finished conversion with a result URL is downloaded; a finished reply
                // without a URL keeps polling until the attempts run out.
                if (result.EndConvert && !string.IsNullOrEmpty(result.FileUrl))
                    return await http.GetByteArrayAsync(result.FileUrl, ct);
                await Task.Delay(500, ct); // currently being converted — poll again
            }
            // Reached after 40 polls without EndConvert.
            log.LogWarning("OnlyOffice conversion of file {FileId} to {Target} timed out", fileId, targetExt);
            return null;
        }
        catch (Exception ex)
        {
            // Cancellation is also caught here, so the caller gets null instead of
            // OperationCanceledException.
            log.LogWarning(ex, "OnlyOffice conversion of file {FileId} to {Target} threw", fileId, targetExt);
            return null;
        }
    }

    // Can the Document Server convert this extension to PDF?
    public static bool IsConvertibleToPdf(string ext) => (ext ?? "").TrimStart('.').ToLowerInvariant() switch
    {
        "docx" or "docm" or "dotx" or "xlsx" or "xlsm" or "pptx" or "ppsx" or "html"
            or "doc" or "odt" or "ods" or "odp" or "rtf" or "txt" or "xls" or "csv"
            or "ppt" or "pps" or "htm" => true,
        _ => false,
    };
}
