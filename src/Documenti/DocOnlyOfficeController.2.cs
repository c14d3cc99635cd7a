/*
 * Serves the OnlyOffice editor integration for archived documents. The config endpoints check
 * permissions, resolve the file and sign a short-lived token with document, revision, file, user
 * and edit flag. They then return an editor config whose URLs carry that token, and the config is
 * itself signed when JWT is enabled. The document server later calls the token-protected endpoints
 * without a user session: the file and script endpoints serve content, and Callback saves edits,
 * gated by the shared edit lease that KeepAlive renews. The substitution preview is cached per
 * revision and user, so its config call must precede its file download.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Syrilio.Api.Documenti.OnlyOffice;
using Syrilio.Auth;
using Syrilio.Common;
using Syrilio.Documenti.Archivio;
using Syrilio.Documenti.OnlyOffice;
using Syrilio.User;

namespace Syrilio.Documenti;

/// <summary>
/// Integrazione OnlyOffice per l'archivio documenti: configurazione editor,
/// download file tramite token firmato, script di sostituzione, anteprime e callback di salvataggio.
/// </summary>
[ApiController]
[Route("api/documenti")]
public sealed class DocOnlyOfficeController : ControllerBase
{
    private readonly DocArchivioRepository _repo;
    private readonly CurrentUser _current;
    private readonly OnlyOfficeSettings _oo;
    private readonly IHttpClientFactory _httpFactory;
    private readonly DocSubstitutionService _subst;
    private readonly IMemoryCache _cache;
    private readonly ILogger<DocOnlyOfficeController> _log;
    /// <summary>
    /// Shared between KeepAlive, which renews it for an edit token, and Callback, which refuses
    /// saves the lease does not accept.
    /// </summary>
    private readonly OnlyOfficeEditLease _lease;

    public DocOnlyOfficeController(
        DocArchivioRepository repo,
        CurrentUser current,
        IConfiguration cfg,
        IHttpClientFactory httpFactory,
        DocSubstitutionService subst,
        IMemoryCache cache,
        ILogger<DocOnlyOfficeController> log,
        OnlyOfficeEditLease lease)
    {
        _repo = repo;
        _current = current;
        // Settings are read from configuration each time the controller is constructed.
        _oo = OnlyOfficeSettings.Load(cfg);
        _httpFactory = httpFactory;
        _subst = subst;
        _cache = cache;
        _log = log;
        _lease = lease;
    }

    /// <summary>Rinnova il lease di modifica per la sessione editor corrente.</summary>
    [HttpPost("onlyoffice/keepalive")]
    public IActionResult KeepAlive([FromQuery(Name = "t")] string t)
    {
        // The token must be a valid edit token belonging to the logged-in user; any mismatch
        // answers 404 rather than a permission error.
        var user = _current.RequireUser();
        if (!_oo.IsEnabled
            || !OnlyOfficeTokens.TryReadSigned(t, _oo.Secret, out var token)
            || !token.Edit
            || token.UserId != user.Id)
            return NotFound();

        _lease.Touch(token);
        return NoContent();
    }

    /// <summary>
    /// Pairs revision with user so one user's cached preview is never served for another, e.g.
    /// revision 42 and user 7 give subst-preview:42:7.
    /// </summary>
    private static string PreviewCacheKey(int idRevisione, int userId) =>
        $"subst-preview:{idRevisione}:{userId}";

    [HttpGet("{idDocumento:int}/onlyoffice")]
    public IActionResult Config(int idDocumento, [FromQuery] string mode = "view", [FromQuery] bool embedded = false)
    {
        _current.RequireDocArchivio(Perm.Execute);
        var user = _current.RequireUser();
        if (!_oo.IsEnabled)
            return Ok(new { enabled = false });

        var isAdmin = _current.IsDocArchivioAdmin();
        // Any mode other than "edit", compared case-insensitively, means view.
        var wantEdit = string.Equals(mode, "edit", StringComparison.OrdinalIgnoreCase);
        if (wantEdit && !_repo.CanEditDocumentFile(idDocumento, user.Id, isAdmin))
            throw ApiException.Forbidden("Non si possiede il ruolo per modificare questo documento");

        // The edit permission is checked on the request even when editing is globally off; the
        // document then opens read-only and the response reports editDisabled.
        var effectiveEdit = wantEdit && _oo.EditEnabled;
        var file = _repo.ResolveOnlyOfficeFile(idDocumento, user.Id, isAdmin, _current.CanSeeObsoleteDocs(), effectiveEdit);
        if (file is null)
            return NotFound();

        // Revision id 0 marks a document-level token.
        return ConfigResponse(file, idDocumento, 0, effectiveEdit, wantEdit, embedded, user);
    }

    [HttpGet("revisioni/{idRevisione:int}/onlyoffice")]
    public IActionResult ConfigRevisione(
        int idRevisione,
        [FromQuery] bool pubblico = false,
        [FromQuery] bool embedded = false,
        [FromQuery] string mode = "view")
    {
        _current.RequireDocArchivio(Perm.Execute);
        var user = _current.RequireUser();
        if (!_oo.IsEnabled)
            return Ok(new { enabled = false });

        var isAdmin = _current.IsDocArchivioAdmin();
        if (!_repo.CanViewRevisioniByRevision(idRevisione, user.Id, isAdmin))
            throw ApiException.Forbidden("Non si possiede il ruolo per visualizzare queste informazioni");

        var wantEdit = string.Equals(mode, "edit", StringComparison.OrdinalIgnoreCase);
        // Editing is always refused for the published copy; otherwise the revision must be checked
        // out by this user.
        if (wantEdit && (pubblico || !_repo.CanEditCheckedOutRevision(idRevisione, user.Id)))
            throw ApiException.Forbidden("La revisione non risulta estratta in modifica da questo utente");

        var effectiveEdit = wantEdit && _oo.EditEnabled;
        // Edit selects the checked-out file, otherwise pubblico picks the published file over the
        // normal view file.
        var kind = effectiveEdit
            ? DocArchivioRepository.OnlyOfficeFileKind.CheckedOut
            : pubblico
                ? DocArchivioRepository.OnlyOfficeFileKind.Published
                : DocArchivioRepository.OnlyOfficeFileKind.View;
        var file = _repo.ResolveOnlyOfficeFileForRevision(idRevisione, user.Id, isAdmin, _current.CanSeeObsoleteDocs(), kind);
        if (file is null)
            return NotFound();

        // Document id 0 marks a revision-level token.
        return ConfigResponse(file, 0, idRevisione, effectiveEdit, wantEdit, embedded, user);
    }

    private IActionResult ConfigResponse(
        OnlyOfficeFileInfo file,
        int idDocumento,
        int idRevisione,
        bool effectiveEdit,
        bool wantEdit,
        bool embedded,
        Utente user)
    {
        // An extension the editor cannot open yields a normal response flagged unsupported instead
        // of an error.
        if (!OnlyOfficeConfigBuilder.IsOpenable(file.Extension))
            return Ok(new { enabled = false, unsupported = true });

        // Expiry is in Unix seconds, TokenTtlMinutes from now.
        var expires = DateTimeOffset.UtcNow.AddMinutes(_oo.TokenTtlMinutes).ToUnixTimeSeconds();
        var token = new OnlyOfficeFileToken(idDocumento, idRevisione, file.FileId, file.Extension, user.Id, effectiveEdit, expires);
        var signed = OnlyOfficeJwt.Sign(token.ToPayload(), _oo.Secret);
        var backend = _oo.BackendPublicUrl.TrimEnd('/');
        // The same signed token protects both the file and callback URLs; it is escaped because it
        // travels in the query string.
        var fileUrl = backend + "/api/documenti/onlyoffice/file?t=" + Uri.EscapeDataString(signed);
        // View sessions get no callback URL, so they have no save target.
        var callbackUrl = effectiveEdit
            ? backend + "/api/documenti/onlyoffice/callback?t=" + Uri.EscapeDataString(signed)
            : null;
        var userName = user.DescrUtente ?? user.CodUtente ?? "utente";

        var config = OnlyOfficeConfigBuilder.BuildConfig(
            file, fileUrl, callbackUrl, effectiveEdit, user.Id, userName, embedded, _current.CanExportDocuments());
        // The whole config is signed with the shared secret when JWT is enabled, otherwise the
        // token field is null.
        var configToken = _oo.JwtEnabled ? OnlyOfficeJwt.Sign(config, _oo.Secret) : null;

        // editDisabled tells the client that edit was requested but the server has editing
        // switched off.
        return Ok(new
        {
            enabled = true,
            docsApiUrl = _oo.DocsApiUrl,
            mode = effectiveEdit ? "edit" : "view",
            requestedEdit = wantEdit,
            editDisabled = wantEdit && !_oo.EditEnabled,
            config,
            token = configToken,
        });
    }

    [HttpGet("onlyoffice/file")]
    public IActionResult File([FromQuery(Name = "t")] string t)
    {
        if (!_oo.IsEnabled)
            return NotFound();
        // The token is checked against the secret and the current time; an invalid token answers
        // 404.
        if (!TryReadToken(t, out var token))
            return NotFound();

        // File id and extension come from the signed token, not from the query string.
        var bytes = _repo.LoadOnlyOfficeFileBytes(token.FileId, token.Extension);
        if (bytes is null)
            return NotFound();

        return new FileContentResult(bytes.Bytes, "application/octet-stream")
        {
            FileDownloadName = bytes.FileName,
        };
    }

    [HttpGet("onlyoffice/subst-script")]
    public IActionResult SubstScript([FromQuery(Name = "t")] string t)
    {
        if (!_oo.IsEnabled)
            return NotFound();
        if (!TryReadToken(t, out var token))
            return NotFound();

        // The script is built from the revision and user carried in the token; no script means
        // 404.
        var script = _subst.BuildScript(token.IdRevisione, token.UserId);
        if (script is null)
            return NotFound();

        return Content(script, "application/javascript");
    }

    [HttpGet("onlyoffice/modello-script")]
    public IActionResult ModelloScript([FromQuery(Name = "t")] string t, [FromServices] ModelloSubstitutionService modello)
    {
        if (!_oo.IsEnabled)
            return NotFound();
        if (!TryReadToken(t, out var token))
            return NotFound();

        // Looked up by the token's file id and user; a null result falls through to 404.
        var script = modello.TakeScript(token.FileId, token.UserId);
        if (script is not null)
            return Content(script, "application/javascript");

        return NotFound();
    }

    /// <summary>Genera l'anteprima della sostituzione e restituisce la configurazione editor in sola lettura.</summary>
    [HttpGet("revisioni/{idRevisione:int}/anteprima-sostituzione/onlyoffice")]
    public async Task<IActionResult> ConfigAnteprimaSostituzione(int idRevisione, [FromQuery] bool embedded, CancellationToken ct)
    {
        _current.RequireDocArchivio(Perm.Execute);
        var user = _current.RequireUser();
        if (!_oo.IsEnabled)
            return Ok(new { enabled = false });

        if (!_repo.CanViewRevisioniByRevision(idRevisione, user.Id, _current.IsDocArchivioAdmin()))
            throw ApiException.Forbidden("Non si possiede il ruolo per visualizzare queste informazioni");

        DocSubstitutionData data = _repo.LoadSubstitutionData(idRevisione);
        // Revisions that cannot be substituted return the same unsupported shape as
        // ConfigResponse.
        if (!DocSubstitutionService.CanSubstitute(data))
            return Ok(new { enabled = false, unsupported = true });

        var preview = await _subst.GeneratePreviewAsync(idRevisione, user.Id, ct);
        // A null or empty preview is treated as unsupported rather than cached.
        if (preview is null || preview.Length == 0)
            return Ok(new { enabled = false, unsupported = true });

        // Cached for 15 minutes under the per-user key; if the document server fetches after that,
        // SubstPreviewFile answers 404.
        _cache.Set(PreviewCacheKey(idRevisione, user.Id), preview, TimeSpan.FromMinutes(15));

        var expires = DateTimeOffset.UtcNow.AddMinutes(_oo.TokenTtlMinutes).ToUnixTimeSeconds();
        // File id 0 and edit false: the preview download uses only the revision and user from this
        // token, and no callback is ever issued.
        var token = new OnlyOfficeFileToken(data.IdDocumento, idRevisione, 0, "docx", user.Id, false, expires);
        var signed = OnlyOfficeJwt.Sign(token.ToPayload(), _oo.Secret);
        var fileUrl = _oo.BackendPublicUrl.TrimEnd('/')
                      + "/api/documenti/onlyoffice/subst-preview-file?t=" + Uri.EscapeDataString(signed);
        // The last argument combines revision and expiry, e.g. prev:42:<expiry seconds>, so
        // previews of the same revision generated at different seconds get different values.
        var file = new OnlyOfficeFileInfo(0, "docx", "Anteprima sostituzione", false, $"prev:{idRevisione}:{expires}");
        var userName = user.DescrUtente ?? user.CodUtente ?? "utente";

        var config = OnlyOfficeConfigBuilder.BuildConfig(
            file, fileUrl, null, false, user.Id, userName, embedded, _current.CanExportDocuments());
        var configToken = _oo.JwtEnabled ? OnlyOfficeJwt.Sign(config, _oo.Secret) : null;

        return Ok(new
        {
            enabled = true,
            docsApiUrl = _oo.DocsApiUrl,
            mode = "view",
            config,
            token = configToken,
        });
    }

    [HttpGet("onlyoffice/subst-preview-file")]
    public IActionResult SubstPreviewFile([FromQuery(Name = "t")] string t)
    {
        if (!_oo.IsEnabled)
            return NotFound();
        if (!TryReadToken(t, out var token))
            return NotFound();

        // A missing or expired cache entry, or a null value, answers 404.
        if (!_cache.TryGetValue<byte[]>(PreviewCacheKey(token.IdRevisione, token.UserId), out var bytes) || bytes is null)
            return NotFound();

        return new FileContentResult(bytes, "application/octet-stream")
        {
            FileDownloadName = "anteprima-sostituzione.docx",
        };
    }

    /// <summary>Callback di salvataggio dell'editor: risponde sempre con { error = 0|1 }.</summary>
    [HttpPost("onlyoffice/callback")]
    public async Task<IActionResult> Callback([FromQuery(Name = "t")] string t, [FromBody] JsonElement body, CancellationToken ct)
    {
        // Every path replies 200 with an error flag, because the document server reads the body;
        // error 1 reports failure.
        if (!_oo.IsEnabled)
            return Ok(new { error = 1 });

        // The lease must still accept a save for this token.
        if (!OnlyOfficeTokens.TryReadSigned(t, _oo.Secret, out var tok) || !_lease.AcceptsSave(tok))
            return Ok(new { error = 1 });

        if (!tok.Edit)
            return Ok(new { error = 1 });

        if (_oo.JwtEnabled)
        {
            // With JWT enabled the body must carry a token decodable with the shared secret; its
            // payload is not used further.
            var jwt = body.TryGetProperty("token", out var tokenProp) ? tokenProp.GetString() : null;
            if (!OnlyOfficeJwt.TryDecode(jwt, _oo.Secret, out _))
                return Ok(new { error = 1 });
        }

        // A missing or non-numeric status becomes 0, which is acknowledged below without saving.
        var status = body.TryGetProperty("status", out var statusProp) && statusProp.ValueKind == JsonValueKind.Number
            ? statusProp.GetInt32()
            : 0;
        // In the OnlyOffice callback protocol 2 means the document is ready to save and 6 a forced
        // save; other statuses are acknowledged with error 0.
        if (status is not (2 or 6))
            return Ok(new { error = 0 });

        // If editing was switched off after the session opened, the save is dropped but
        // acknowledged so the editor shows no error.
        if (!_oo.EditEnabled)
        {
            _log.LogInformation("OnlyOffice save ignored (EditEnabled=false) for file {FileId}", tok.FileId);
            return Ok(new { error = 0 });
        }

        var url = body.TryGetProperty("url", out var urlProp) ? urlProp.GetString() : null;
        // The download must be an absolute http or https URL on the same host as DocsApiUrl;
        // relative URLs, other schemes or other hosts get error 1, as do all saves if DocsApiUrl
        // is not absolute.
        if (string.IsNullOrWhiteSpace(url)
            || !Uri.TryCreate(url, UriKind.Absolute, out var downloadUri)
            || !Uri.TryCreate(_oo.DocsApiUrl, UriKind.Absolute, out var docsUri)
            || (downloadUri.Scheme != Uri.UriSchemeHttp && downloadUri.Scheme != Uri.UriSchemeHttps)
            || !string.Equals(downloadUri.Host, docsUri.Host, StringComparison.OrdinalIgnoreCase))
            return Ok(new { error = 1 });

        try
        {
            using var http = _httpFactory.CreateClient();
            var bytes = await http.GetByteArrayAsync(downloadUri, ct);
            // Writes into the checked-out revision named by the token; zero affected rows is only
            // logged and still acknowledged with error 0.
            var affected = _repo.SaveCheckedOutOnlyOfficeFile(tok.IdRevisione, tok.FileId, tok.Extension, bytes, tok.UserId);
            if (affected == 0)
                _log.LogWarning("OnlyOffice save affected 0 rows for file {FileId}", tok.FileId);
            return Ok(new { error = 0 });
        }
        catch (Exception ex)
        {
            // Any download or save failure is logged and reported to the editor as error 1.
            _log.LogError(ex, "OnlyOffice save failed for file {FileId}", tok.FileId);
            return Ok(new { error = 1 });
        }
    }

    /// <summary>
    /// Shared validity check for the file and script endpoints, using the current UTC time.
    /// </summary>
    private bool TryReadToken(string t, out OnlyOfficeFileToken tok) =>
        OnlyOfficeTokens.TryReadValid(t, _oo.Secret, DateTimeOffset.UtcNow, out tok);
}
