/*
 * Handles the OnlyOffice save callback for communication attachments and writes the edited file
 * back under the same file id. The signed query token "t" must be valid, be accepted by the edit
 * lease and grant editing; with JWT enabled, the body is replaced by the decoded "token" payload.
 * Only status 2 or 6, with editing enabled, leads to downloading the body's url and saving it as a
 * native blob with the token's extension and user. Every outcome answers HTTP 200, with error 0 or
 * 1 in the body.
 */
namespace Syrilio.Documenti;

using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Syrilio.Api.Documenti.OnlyOffice;
using Syrilio.Documenti.OnlyOffice;

/// <summary>
/// Callback OnlyOffice per gli allegati di una comunicazione: il
/// blob salvato è <b>nativo</b> (<c>SaveCheckedOutBlob</c>).
/// </summary>
[ApiController]
[Route("api/comunicazioni")]
public sealed class DocAltriFileOnlyOfficeController : ControllerBase
{
    private readonly DocumentiRepository _repo;
    private readonly OnlyOfficeSettings _oo;
    private readonly System.Net.Http.IHttpClientFactory _httpFactory;
    private readonly Microsoft.Extensions.Logging.ILogger<DocAltriFileOnlyOfficeController> _log;
    private readonly Syrilio.Api.Documenti.OnlyOffice.OnlyOfficeEditLease _lease;

    public DocAltriFileOnlyOfficeController(DocumentiRepository repo, Microsoft.Extensions.Configuration.IConfiguration cfg,
        System.Net.Http.IHttpClientFactory httpFactory,
        Microsoft.Extensions.Logging.ILogger<DocAltriFileOnlyOfficeController> log,
        Syrilio.Api.Documenti.OnlyOffice.OnlyOfficeEditLease lease)
    { _repo = repo; _oo = OnlyOfficeSettings.Load(cfg); _httpFactory = httpFactory; _log = log; _lease = lease; }

    /// <summary>
    /// Callback OnlyOffice allegati comunicazione: verifica il token, scarica il file finale e lo
    /// salva come <b>BLOB nativo</b> tramite <c>SaveCheckedOutBlob</c> (estensione del token, ID invariato).
    /// </summary>
    [HttpPost("onlyoffice/callback")]
    public async Task<IActionResult> Callback([FromQuery(Name = "t")] string? t, [FromBody] System.Text.Json.JsonElement body,
        CancellationToken ct)
    {
        if (!_oo.IsEnabled) return Ok(new { error = 1 });

        // A bad signature and a save the lease refuses get the same error 1 reply.
        if (!OnlyOfficeTokens.TryReadSigned(t, _oo.Secret, out OnlyOfficeFileToken tok) || !_lease.AcceptsSave(tok)) return Ok(new { error = 1 });
        if (!tok.Edit) return Ok(new { error = 1 });

        if (_oo.JwtEnabled)
        {
            string? jwt = body.TryGetProperty("token", out System.Text.Json.JsonElement tk) ? tk.GetString() : null;
            // A missing or undecodable JWT stops here, before the status is read.
            if (!OnlyOfficeJwt.TryDecode(jwt, _oo.Secret, out System.Text.Json.JsonElement payload))
                return Ok(new { error = 1 });
            body = payload;
        }

        // A missing or non-numeric status becomes 0, which then takes the ignore branch below.
        int status = body.TryGetProperty("status", out System.Text.Json.JsonElement sEl) && sEl.ValueKind == System.Text.Json.JsonValueKind.Number ? sEl.GetInt32() : 0;
        // Any other status is acknowledged with error 0 and nothing is saved.
        if (status is not (2 or 6))
            return Ok(new { error = 0 });

        // With editing switched off, a final save is still acknowledged but discarded.
        if (!_oo.EditEnabled)
            return Ok(new { error = 0 });

        string? url = body.TryGetProperty("url", out System.Text.Json.JsonElement uEl) ? uEl.GetString() : null;
        if (string.IsNullOrWhiteSpace(url)) return Ok(new { error = 1 });

        try
        {
            using System.Net.Http.HttpClient http = _httpFactory.CreateClient();
            byte[] data = await http.GetByteArrayAsync(url!, ct);
            // BLOB nativo: estensione del file = `tok.Extension` (es. ".xlsx").
            int n = _repo.SaveCheckedOutBlob(tok.FileId, tok.Extension, data, tok.UserId);
            // Zero affected rows is only logged; the callback still replies error 0.
            if (n == 0) _log.LogWarning("OnlyOffice comunicazione save affected 0 rows for file {FileId}", tok.FileId);
            return Ok(new { error = 0 });
        }
        catch (Exception ex)
        {
            // A failed download, a cancellation or a failed save is logged and reported as error
            // 1.
            _log.LogError(ex, "OnlyOffice comunicazione save failed for file {FileId}", tok.FileId);
            return Ok(new { error = 1 });
        }
    }
}
