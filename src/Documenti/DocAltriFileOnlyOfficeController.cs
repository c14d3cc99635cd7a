/*
 * Receives ONLYOFFICE Document Server save callbacks for attachment files and writes the edited
 * bytes back. The signed query token t carries the file id, extension, user and edit flag, and the
 * edit lease must still accept it. When JWT is enabled, the body token must also decode with the
 * same secret. Only statuses 2 and 6, with editing enabled, lead to a download from the callback
 * url and a save through the repository. Every reply is HTTP 200 with error 0 or 1 in the body.
 */
using Microsoft.AspNetCore.Mvc;
using Syrilio.Api.Documenti.OnlyOffice;
using Syrilio.Documenti.OnlyOffice;
using System.Threading.Tasks;

namespace Syrilio.Documenti;

/// <summary>
/// Callback OnlyOffice per <c>DOCALTRIFILE</c> (qualsiasi modulo con UploadArea <c>*-attachments</c>).
/// Separato da <c>/api/documenti/onlyoffice/callback</c>, che usa il DataKey del modulo principale.
/// </summary>
[ApiController]
[Route("api/comunicazioni")]
public sealed class DocAltriFileOnlyOfficeController : ControllerBase
{
    private readonly DocumentiRepository _repo;
    private readonly OnlyOfficeSettings _oo;
    private readonly IHttpClientFactory _httpFactory;
    private readonly ILogger<DocAltriFileOnlyOfficeController> _log;
    private readonly OnlyOfficeEditLease _lease;

    public DocAltriFileOnlyOfficeController(
        DocumentiRepository repo,
        IConfiguration cfg,
        IHttpClientFactory httpFactory,
        ILogger<DocAltriFileOnlyOfficeController> log,
        OnlyOfficeEditLease lease)
    {
        _repo = repo;
        // Settings are read from configuration once for each controller instance.
        _oo = OnlyOfficeSettings.Load(cfg);
        _httpFactory = httpFactory;
        _log = log;
        _lease = lease;
    }

    [HttpPost("onlyoffice/callback")]
    public async Task<IActionResult> Callback([FromQuery(Name = "t")] string? t, [FromBody] System.Text.Json.JsonElement body, CancellationToken ct)
    {
        if (!_oo.IsEnabled)
            return Ok(new { error = 1 });

        if (!OnlyOfficeTokens.TryReadSigned(t, _oo.Secret, out var token) || !_lease.AcceptsSave(token))
            return Ok(new { error = 1 });

        if (!token.Edit)
            return Ok(new { error = 1 });

        if (_oo.JwtEnabled)
        {
            var raw = body.TryGetProperty("token", out var tk) ? tk.GetString() : null;
            // Status and url are then read from the decoded payload, not from the unsigned body.
            if (!OnlyOfficeJwt.TryDecode(raw, _oo.Secret, out var payload))
                return Ok(new { error = 1 });
            body = payload;
        }

        // A missing or non-numeric status counts as 0 and falls into the acknowledge branch.
        var st = body.TryGetProperty("status", out var s) && s.ValueKind == System.Text.Json.JsonValueKind.Number ? s.GetInt32() : 0;
        // In the callback protocol, 2 means the document is ready for saving and 6 means a forced
        // save. Other statuses are acknowledged with error 0, and nothing is stored.
        if (st is not (2 or 6))
            return Ok(new { error = 0 });

        if (!_oo.EditEnabled)
            return Ok(new { error = 0 });

        var url = body.TryGetProperty("url", out var u) ? u.GetString() : null;
        if (string.IsNullOrWhiteSpace(url))
            return Ok(new { error = 1 });

        try
        {
            using var http = _httpFactory.CreateClient();
            var bytes = await http.GetByteArrayAsync(url, ct);
            // The token's file id and extension choose the target, not values from the body.
            var affected = _repo.SaveCheckedOutBlob(token.FileId, token.Extension, bytes, token.UserId);
            // Zero affected rows only logs a warning, and the editor still receives error 0.
            if (affected == 0)
                _log.LogWarning("OnlyOffice comunicazione save affected 0 rows for file {FileId}", token.FileId);
            return Ok(new { error = 0 });
        }
        catch (Exception ex)
        {
            // Failures in the download or the save are logged and reported as error 1.
            _log.LogError(ex, "OnlyOffice comunicazione save failed for file {FileId}", token.FileId);
            return Ok(new { error = 1 });
        }
    }
}
