/*
 * Opens archived documents, revisions, distributed copies and substitution previews in the online
 * office editor. The config endpoints check archive permission and visibility, resolve the file,
 * log the opening and compute an obsolescence warning. They then return an editor config carrying
 * a signed, time-limited file token. The file, script and preview endpoints receive that token
 * back as query parameter t and take the file, revision and user only from it, never from other
 * client parameters. Edit sessions stay alive through KeepAlive touching a lease, and Callback
 * saves only while that lease accepts the token.
 */
using System.Net.Http;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Syrilio.Api.Documenti.OnlyOffice;
using Syrilio.Auth;
using Syrilio.Common;
using Syrilio.Documenti.Archivio;
using Syrilio.Documenti.OnlyOffice;
using Syrilio.Messaggi;
using Syrilio.User;

namespace Syrilio.Documenti;

[ApiController]
[Route("api/documenti")]
public sealed class DocOnlyOfficeController : ControllerBase
{
    private readonly DocArchivioRepository _repo;
    private readonly CurrentUser _current;
    /// <summary>
    /// Read from configuration once per controller instance; gates every endpoint (IsEnabled,
    /// EditEnabled, JwtEnabled) and holds the signing secret and public URLs.
    /// </summary>
    private readonly OnlyOffice.OnlyOfficeSettings _oo;
    private readonly IHttpClientFactory _httpFactory;
    private readonly DocSubstitutionService _subst;
    private readonly IMemoryCache _cache;
    private readonly ILogger<DocOnlyOfficeController> _log;
    /// <summary>
    /// Shared by KeepAlive, which refreshes it, and Callback, which asks it through AcceptsSave
    /// before any save.
    /// </summary>
    private readonly OnlyOfficeEditLease _lease;
    /// <summary>
    /// Written only through OpenGranted, and only when the editor integration is enabled.
    /// </summary>
    private readonly MessageDocumentReadLog _openLog;

    public DocOnlyOfficeController(
        DocArchivioRepository repo,
        CurrentUser current,
        IConfiguration cfg,
        IHttpClientFactory httpFactory,
        DocSubstitutionService subst,
        IMemoryCache cache,
        ILogger<DocOnlyOfficeController> log,
        OnlyOfficeEditLease lease,
        MessageDocumentReadLog openLog)
    {
        _openLog = openLog;
        _repo = repo;
        _current = current;
        _oo = OnlyOffice.OnlyOfficeSettings.Load(cfg);
        _httpFactory = httpFactory;
        _subst = subst;
        _cache = cache;
        _log = log;
        _lease = lease;
    }

    /// <summary>Rinnovo del lease edit del browser per il file indicato dal token.</summary>
    /// <remarks>
    /// Endpoint separato dal callback di OnlyOffice. Richiede l'utente autenticato e verifica che
    /// il token sia valido, di edit e intestato allo stesso utente.
    /// </remarks>
    [HttpPost("onlyoffice/keepalive")]
    public IActionResult KeepAlive([FromQuery(Name = "t")] string? t)
    {
        // Presents the same 404 whether the token is missing, forged, view-only or issued to
        // another user, so the response tells the caller nothing about which check failed.
        var user = _current.RequireUser();
        if (!_oo.IsEnabled || !OnlyOfficeTokens.TryReadSigned(t, _oo.Secret, out var tok)
            || !tok.Edit || tok.UserId != user.Id)
        {
            // Nessuna informazione utile: token assente/alterato, non in edit o non del chiamante.
            return NotFound();
        }

        // Refreshes the lease for this token; without these calls Callback's AcceptsSave check
        // governs whether a later save is still taken.
        _lease.Touch(tok);
        return NoContent();
    }

    /// <summary>
    /// Keys the preview bytes by revision and user, so one user's preview is never returned for
    /// another; revision 42 and user 7 give "subst-preview:42:7". Written by
    /// ConfigAnteprimaSostituzione and read by SubstPreviewFile with the values taken from the
    /// token.
    /// </summary>
    private static string PreviewCacheKey(int idRevisione, int userId) =>
        $"subst-preview:{idRevisione}:{userId}";

    /// <summary>Configurazione editor per un <c>id_documento</c> (archivio interno).</summary>
    [HttpGet("{idDocumento:int}/onlyoffice")]
    public IActionResult Config(
        int idDocumento,
        [FromQuery] string mode = "view",
        [FromQuery] bool embedded = false)
    {
        _current.RequireDocArchivio(Perm.Execute);
        var user = _current.RequireUser();
        var isAdmin = _current.IsDocArchivioAdmin();

        // Il ruolo di modifica si decide sul profilo del documento, non sul parametro del client:
        // l'URL passa dalla barra degli indirizzi, quindi "mode=edit" si scrive a mano.
        var wantEdit = string.Equals(mode, "edit", StringComparison.OrdinalIgnoreCase);
        // The role check runs before EditEnabled is consulted, so a user without the edit role
        // gets 403 even when editing is switched off in configuration.
        if (wantEdit && !_repo.CanEditDocumentFile(idDocumento, user.Id, isAdmin))
        {
            throw ApiException.Forbidden(
                "Non si possiede il ruolo per modificare questo documento");
        }
        // With editing disabled in configuration the editor opens read-only; wantEdit still
        // reaches the client as editRequested and editDisabled.
        var effectiveEdit = wantEdit && _oo.EditEnabled;
        var info = _repo.ResolveOnlyOfficeFile(idDocumento, user.Id, isAdmin, canOpenObsolete: true, edit: effectiveEdit);
        if (info is null)
        {
            return NotFound();
        }

        // Runs before the IsEnabled check, so the obsolescence warning is returned even when the
        // editor integration is off.
        var avviso = OpenGranted(_repo.IsDocumentoObsoleto(idDocumento), info, effectiveEdit, user);
        if (!_oo.IsEnabled)
        {
            return Ok(new { enabled = false, avviso });
        }

        // idRevisione 0 marks a token built from a document rather than a revision.
        return ConfigResponse(info, idDocumento, 0, effectiveEdit, wantEdit, embedded, user, avviso);
    }

    /// <summary>Configurazione editor per revisione specifica (chiave archivio documentale).</summary>
    [HttpGet("revisioni/{idRevisione:int}/onlyoffice")]
    public IActionResult ConfigRevisione(
        int idRevisione,
        [FromQuery] bool pubblico = false,
        [FromQuery] bool embedded = false,
        [FromQuery] string mode = "view")
    {
        _current.RequireDocArchivio(Perm.Execute);
        var user = _current.RequireUser();
        var isAdmin = _current.IsDocArchivioAdmin();
        if (!_repo.CanViewRevisioniByRevision(idRevisione, user.Id, isAdmin))
        {
            throw ApiException.Forbidden(
                "Non si possiede il ruolo per visualizzare queste informazioni");
        }

        var wantEdit = string.Equals(mode, "edit", StringComparison.OrdinalIgnoreCase);
        if (wantEdit)
        {
            // Public copies are never editable, and editing needs the revision to be checked out
            // by this same user.
            if (pubblico || !_repo.CanEditCheckedOutRevision(idRevisione, user.Id))
            {
                throw ApiException.Forbidden(
                    "La revisione non risulta estratta in modifica da questo utente");
            }
        }

        var effectiveEdit = wantEdit && _oo.EditEnabled;
        // Chooses the file source: an effective edit opens the checked-out file; otherwise
        // pubblico picks the public copy, else the revision file. With mode=edit, pubblico=false
        // and EditEnabled off, the Good (revision) kind is used.
        var kind = effectiveEdit
            ? DocArchivioRepository.OnlyOfficeFileKind.Main
            : pubblico
                ? DocArchivioRepository.OnlyOfficeFileKind.Public
                : DocArchivioRepository.OnlyOfficeFileKind.Good;

        var info = _repo.ResolveOnlyOfficeFileForRevision(
            idRevisione, user.Id, isAdmin, canOpenObsolete: true, kind: kind);
        if (info is null)
        {
            return NotFound();
        }

        var avviso = OpenGranted(_repo.IsRevisioneDocumentoObsoleto(idRevisione), info, effectiveEdit, user);
        if (!_oo.IsEnabled)
        {
            return Ok(new { enabled = false, avviso });
        }

        return ConfigResponse(info, 0, idRevisione, effectiveEdit, wantEdit, embedded, user, avviso);
    }

    /// <summary>
    /// Calcola l'avviso di obsolescenza e, se OnlyOffice e' attivo, registra l'apertura del
    /// documento appena risolto.
    /// </summary>
    private string? OpenGranted(bool obsoleto, OnlyOfficeFileInfo file, bool edit, global::Syrilio.User.Utente user)
    {
        var avviso = ObsoleteWarning(obsoleto);
        if (_oo.IsEnabled)
        {
            // readOnly is the negation of the effective edit flag, so an edit requested but
            // disabled in configuration is logged as view-only.
            _openLog.RecordOpen(file.FileId, user, readOnly: !edit);
        }

        return avviso;
    }

    /// <summary>Testo di avviso per l'apertura di un documento obsoleto.</summary>
    private string? ObsoleteWarning(bool obsoleto) =>
        MessaggiPolicy.ObsoleteOpenWarning(obsoleto, () => _current.PersForKordApp(12).Pers2);

    [HttpGet("{idDocumento:int}/onlyoffice/avviso")]
    public IActionResult Avviso(int idDocumento)
    {
        _current.RequireDocArchivio(Perm.Execute);
        var user = _current.RequireUser();
        // Same readability check as Config but always as a view and without logging an opening; it
        // only returns the warning.
        if (_repo.ResolveOnlyOfficeFile(idDocumento, user.Id, _current.IsDocArchivioAdmin(),
                canOpenObsolete: true, edit: false) is null)
        {
            return NotFound();
        }

        return Ok(new { avviso = ObsoleteWarning(_repo.IsDocumentoObsoleto(idDocumento)) });
    }

    [HttpGet("revisioni/{idRevisione:int}/onlyoffice/avviso")]
    public IActionResult AvvisoRevisione(int idRevisione, [FromQuery] bool pubblico = false)
    {
        _current.RequireDocArchivio(Perm.Execute);
        var user = _current.RequireUser();
        var isAdmin = _current.IsDocArchivioAdmin();
        if (!_repo.CanViewRevisioniByRevision(idRevisione, user.Id, isAdmin))
        {
            throw ApiException.Forbidden(
                "Non si possiede il ruolo per visualizzare queste informazioni");
        }

        // Only view kinds apply here, since this endpoint never opens the checked-out file.
        var kind = pubblico
            ? DocArchivioRepository.OnlyOfficeFileKind.Public
            : DocArchivioRepository.OnlyOfficeFileKind.Good;

        if (_repo.ResolveOnlyOfficeFileForRevision(
                idRevisione, user.Id, isAdmin, canOpenObsolete: true, kind: kind) is null)
        {
            return NotFound();
        }

        return Ok(new { avviso = ObsoleteWarning(_repo.IsRevisioneDocumentoObsoleto(idRevisione)) });
    }

    /// <summary>
    /// Autorizzazione all'apertura di una revisione distribuita: <c>Perm.Execute</c> DocArchivio,
    /// utente autenticato e revisione distribuita all'utente secondo
    /// <c>CanOpenDistributedRevision</c>.
    /// </summary>
    internal static global::Syrilio.User.Utente RequireDistributedRevision(
        CurrentUser current, DocArchivioRepository repo, int idRevisione)
    {
        // Order matters: archive permission first, then an authenticated user, then distribution
        // to that user. The user is returned so callers can log the opening under it.
        current.RequireDocArchivio(Perm.Execute);
        var user = current.RequireUser();
        if (!repo.CanOpenDistributedRevision(idRevisione, user.Id, current.IsDocArchivioAdmin()))
        {
            throw ApiException.Forbidden(DistribuitaNegata);
        }
        return user;
    }

    internal const string DistribuitaNegata =
        "Il documento non risulta distribuito all'utente e non si possiede il ruolo per visualizzarlo";

    /// <summary>
    /// Apre in sola visione la revisione di un documento distribuito all'utente: edit = false.
    /// </summary>
    [HttpGet("distribuiti/revisioni/{idRevisione:int}/onlyoffice")]
    public IActionResult ConfigDistribuita(int idRevisione, [FromQuery] bool embedded = false)
    {
        var user = RequireDistributedRevision(_current, _repo, idRevisione);
        // Takes no user or admin arguments; authorization has already been settled by
        // RequireDistributedRevision.
        var info = _repo.ResolveOnlyOfficeFileForGrantedRevision(idRevisione);
        if (info is null)
        {
            return NotFound();
        }

        var avviso = OpenGranted(_repo.IsRevisioneDocumentoObsoleto(idRevisione), info, edit: false, user);
        if (!_oo.IsEnabled)
        {
            return Ok(new { enabled = false, avviso });
        }

        // Distributed copies are always view-only: no edit token and no callback URL.
        return ConfigResponse(info, idDocumento: 0, idRevisione, effectiveEdit: false,
            wantEdit: false, embedded, user, avviso);
    }

    [HttpGet("distribuiti/revisioni/{idRevisione:int}/onlyoffice/avviso")]
    public IActionResult AvvisoDistribuita(int idRevisione)
    {
        RequireDistributedRevision(_current, _repo, idRevisione);
        if (_repo.ResolveOnlyOfficeFileForGrantedRevision(idRevisione) is null)
        {
            return NotFound();
        }

        return Ok(new { avviso = ObsoleteWarning(_repo.IsRevisioneDocumentoObsoleto(idRevisione)) });
    }

    private IActionResult ConfigResponse(
        OnlyOfficeFileInfo file,
        int idDocumento,
        int idRevisione,
        bool effectiveEdit,
        bool wantEdit,
        bool embedded,
        global::Syrilio.User.Utente user,
        string? avviso)
    {
        // Unsupported extensions get no token at all; the caller has already logged the opening.
        if (!OnlyOfficeConfigBuilder.IsOpenable(file.Extension))
        {
            return Ok(new { enabled = false, unsupported = true, avviso });
        }

        // Expiry in Unix seconds; with TokenTtlMinutes 30 and now 10:00 UTC the token stops being
        // valid at 10:30.
        var expiryUnix = DateTimeOffset.UtcNow.AddMinutes(_oo.TokenTtlMinutes).ToUnixTimeSeconds();
        // The token binds document or revision, file, extension, user, edit flag and expiry; the
        // endpoints that receive it rely on nothing else.
        var fileTok = new OnlyOfficeFileToken(idDocumento, idRevisione, file.FileId, file.Extension,
            user.Id, effectiveEdit, expiryUnix);

        var filePayload = fileTok.ToPayload();
        var fileJwt = OnlyOfficeJwt.Sign(filePayload, _oo.Secret);

        var backend = _oo.BackendPublicUrl.TrimEnd('/');
        // Escaping keeps the query string well formed whatever characters the signed token
        // contains.
        var fileUrl = backend + "/api/documenti/onlyoffice/file?t=" + Uri.EscapeDataString(fileJwt);

        // The callback URL reuses the same token and exists only for effective edits; Callback
        // also rejects non-edit tokens.
        var callbackUrl = effectiveEdit
            ? backend + "/api/documenti/onlyoffice/callback?t=" + Uri.EscapeDataString(fileJwt)
            : null;

        var displayName = user.DescrUtente ?? user.CodUtente ?? "utente";
        var editorConfig = OnlyOfficeConfigBuilder.BuildConfig(
            file, fileUrl, callbackUrl, effectiveEdit, user.Id, displayName, embedded,
            _current.CanExportDocuments());

        // Signs the whole editor config only when JwtEnabled; in that mode Callback also requires
        // a body token that decodes with the same secret.
        var docToken = _oo.JwtEnabled ? OnlyOfficeJwt.Sign(editorConfig, _oo.Secret) : null;

        // editDisabled is true only when edit was asked for but configuration turned it off.
        return Ok(new
        {
            enabled = true,
            docsApiUrl = _oo.DocsApiUrl,
            mode = effectiveEdit ? "edit" : "view",
            editRequested = wantEdit,
            editDisabled = wantEdit && !_oo.EditEnabled,
            config = editorConfig,
            token = docToken,
            avviso
        });
    }

    /// <summary>File binario letto dalla repository.</summary>
    [HttpGet("onlyoffice/file")]
    public IActionResult File([FromQuery(Name = "t")] string? t)
    {
        if (!_oo.IsEnabled)
        {
            return NotFound();
        }

        // A token failing the signature or expiry check gets the same 404 as a missing file.
        if (!TryReadToken(t, out var tok))
        {
            return NotFound();
        }

        // File id and extension come from the token, so the caller cannot point the link at
        // another file.
        var bytes = _repo.LoadOnlyOfficeFileBytes(tok.FileId, tok.Extension);
        if (bytes is null)
        {
            return NotFound();
        }

        return new FileContentResult(bytes.Bytes, "application/octet-stream") { FileDownloadName = bytes.FileName };
    }

    /// <summary>Script di sostituzione per la pagina editor.</summary>
    [HttpGet("onlyoffice/subst-script")]
    public IActionResult SubstScript([FromQuery(Name = "t")] string? t)
    {
        if (!_oo.IsEnabled)
        {
            return NotFound();
        }

        if (!TryReadToken(t, out var tok))
        {
            return NotFound();
        }

        // Revision and user come from the token; a null script becomes 404.
        var script = _subst.BuildScript(tok.IdRevisione, tok.UserId);
        return script is null ? NotFound() : Content(script, "application/javascript");
    }

    /// <summary>Script del modello di pagina per il file editato.
    ///
    /// Il riferimento al file e all'utente esce dal token HMAC: nessuna identita' del modello si
    /// accetta dal client. Lo script arriva in una chiamata dedicata, distinta dallo script di
    /// sostituzione.</summary>
    [HttpGet("onlyoffice/modello-script")]
    public IActionResult ModelloScript(
        [FromQuery(Name = "t")] string? t,
        [FromServices] ModelloSubstitutionService modello)
    {
        if (!_oo.IsEnabled)
        {
            return NotFound();
        }

        if (!TryReadToken(t, out var tok))
        {
            return NotFound();
        }

        // The model script is looked up by the file and user in the token, through a call separate
        // from the substitution script.
        var script = modello.TakeScript(tok.FileId, tok.UserId);
        return script is null ? NotFound() : Content(script, "application/javascript");
    }

    /// <summary>Config editor read-only sul DOCX di anteprima sostituzione (JWT HMAC, niente user JWT).</summary>
    [HttpGet("revisioni/{idRevisione:int}/anteprima-sostituzione/onlyoffice")]
    public async Task<IActionResult> ConfigAnteprimaSostituzione(
        int idRevisione,
        [FromQuery] bool embedded,
        CancellationToken ct)
    {
        _current.RequireDocArchivio(Perm.Execute);
        var user = _current.RequireUser();

        // Unlike the other config endpoints, the enabled check comes before the view permission
        // check.
        if (!_oo.IsEnabled)
        {
            return Ok(new { enabled = false });
        }

        if (!_repo.CanViewRevisioniByRevision(idRevisione, user.Id, _current.IsDocArchivioAdmin()))
        {
            throw ApiException.Forbidden(
                "Non si possiede il ruolo per visualizzare queste informazioni");
        }

        var data = _repo.LoadSubstitutionData(idRevisione);
        // A revision whose data cannot be substituted, or whose preview comes out null or empty,
        // yields unsupported rather than an error.
        if (!DocSubstitutionService.CanSubstitute(data))
        {
            return Ok(new { enabled = false, unsupported = true });
        }

        var bytes = await _subst.GeneratePreviewAsync(idRevisione, user.Id, ct);
        if (bytes is null || bytes.Length == 0)
        {
            return Ok(new { enabled = false, unsupported = true });
        }

        // Kept for 15 minutes regardless of TokenTtlMinutes; whichever limit runs out first ends
        // access to the preview file.
        _cache.Set(PreviewCacheKey(idRevisione, user.Id), bytes, TimeSpan.FromMinutes(15));

        var expiryUnix = DateTimeOffset.UtcNow.AddMinutes(_oo.TokenTtlMinutes).ToUnixTimeSeconds();
        // FileId 0 and Edit false: the token only reaches the cached bytes and can never pass
        // Callback.
        var fileTok = new OnlyOfficeFileToken(
            data.IdDocumento, idRevisione, FileId: 0, Extension: "docx", user.Id, Edit: false, expiryUnix);
        var fileJwt = OnlyOfficeJwt.Sign(fileTok.ToPayload(), _oo.Secret);
        var backend = _oo.BackendPublicUrl.TrimEnd('/');
        var fileUrl = backend + "/api/documenti/onlyoffice/subst-preview-file?t=" + Uri.EscapeDataString(fileJwt);

        // CacheKey varies with expiryUnix, so calls in different seconds produce different keys;
        // revision 42 with expiry 1700000000 gives "prev:42:1700000000".
        var pseudoFile = new OnlyOfficeFileInfo(
            FileId: 0,
            Extension: "docx",
            Fonte: "Anteprima sostituzione",
            Checkout: false,
            CacheKey: $"prev:{idRevisione}:{expiryUnix}");

        var displayName = user.DescrUtente ?? user.CodUtente ?? "utente";
        var editorConfig = OnlyOfficeConfigBuilder.BuildConfig(
            pseudoFile, fileUrl, callbackUrl: null, edit: false, user.Id, displayName, embedded,
            _current.CanExportDocuments());

        var docToken = _oo.JwtEnabled ? OnlyOfficeJwt.Sign(editorConfig, _oo.Secret) : null;

        return Ok(new
        {
            enabled = true,
            docsApiUrl = _oo.DocsApiUrl,
            mode = "view",
            config = editorConfig,
            token = docToken
        });
    }

    [HttpGet("onlyoffice/subst-preview-file")]
    public IActionResult SubstPreviewFile([FromQuery(Name = "t")] string? t)
    {
        if (!_oo.IsEnabled)
        {
            return NotFound();
        }

        if (!TryReadToken(t, out var tok))
        {
            return NotFound();
        }

        // A valid token whose cache entry has expired or was never written still gets 404.
        if (!_cache.TryGetValue(PreviewCacheKey(tok.IdRevisione, tok.UserId), out byte[]? bytes) || bytes is null)
        {
            return NotFound();
        }

        return new FileContentResult(bytes, "application/octet-stream")
        {
            FileDownloadName = "anteprima-sostituzione.docx"
        };
    }

    [HttpPost("onlyoffice/callback")]
    public async Task<IActionResult> Callback(
        [FromQuery(Name = "t")] string? t,
        [FromBody] JsonElement body,
        CancellationToken ct)
    {
        // Callback failures return HTTP 200 with error 1 in the body; error 0 acknowledges.
        if (!_oo.IsEnabled)
        {
            return Ok(new { error = 1 });
        }

        // Il salvataggio si accetta solo con token firmato e lease di edit ancora valido.
        if (!OnlyOfficeTokens.TryReadSigned(t, _oo.Secret, out var tok) || !_lease.AcceptsSave(tok))
        {
            return Ok(new { error = 1 });
        }

        // View tokens never save, even when signed and accepted by the lease.
        if (!tok.Edit)
        {
            return Ok(new { error = 1 });
        }

        // Token nel body: decodifica con la stessa chiave
        if (_oo.JwtEnabled)
        {
            // The body token must decode with the secret; status and url are then read from its decoded content.
            var bodyToken = body.TryGetProperty("token", out var tokenEl) ? tokenEl.GetString() : null;
            if (!OnlyOfficeJwt.TryDecode(bodyToken, _oo.Secret, out var bodyPayload))
            {
                return Ok(new { error = 1 });
            }
            body = JsonSerializer.SerializeToElement(bodyPayload);
        }

        // A missing or non-numeric status becomes 0 and is acknowledged without saving.
        var status = body.TryGetProperty("status", out var statusEl) && statusEl.ValueKind == JsonValueKind.Number
            ? statusEl.GetInt32()
            : 0;

        // Only statuses 2 (ready for saving) and 6 (force save) go on to download; every other
        // value is acknowledged with error 0.
        if (status is not (2 or 6))
        {
            return Ok(new { error = 0 });
        }

        // Even a valid edit token saves nothing while editing is disabled, yet the editor receives
        // error 0.
        if (!_oo.EditEnabled)
        {
            // Modifica disattivata da configurazione: non salviamo.
            _log.LogInformation("OnlyOffice save ignored (EditEnabled=false) for file {FileId}", tok.FileId);
            return Ok(new { error = 0 });
        }

        var urlOut = body.TryGetProperty("url", out var urlEl) ? urlEl.GetString() : null;
        if (string.IsNullOrWhiteSpace(urlOut))
        {
            return Ok(new { error = 1 });
        }

        try
        {
            // The download honours the request's cancellation token.
            using var http = _httpFactory.CreateClient();
            var bytes = await http.GetByteArrayAsync(urlOut, ct);
            // Revision, file, extension and user all come from the token; zero affected rows is
            // only logged and still answered with error 0. A document-level token (revision 0)
            // saves its file as is, a revision's only while this user has it checked out.
            var affected = tok.IdRevisione == 0
                ? _repo.SaveOnlyOfficeFile(tok.FileId, tok.Extension, bytes)
                : _repo.SaveCheckedOutOnlyOfficeFile(tok.IdRevisione, tok.FileId, tok.Extension, bytes, tok.UserId);
            if (affected == 0)
            {
                _log.LogWarning("OnlyOffice save affected 0 rows for file {FileId}", tok.FileId);
            }

            return Ok(new { error = 0 });
        }
        catch (Exception ex)
        {
            // Any failure in download or save is logged and reported as error 1.
            _log.LogError(ex, "OnlyOffice save failed for file {FileId}", tok.FileId);
            return Ok(new { error = 1 });
        }
    }

    /// <summary>
    /// Checks signature and expiry against the current UTC time; used by the file, script and
    /// preview endpoints, whereas KeepAlive and Callback use TryReadSigned.
    /// </summary>
    private bool TryReadToken(string? t, out OnlyOfficeFileToken tok) =>
        OnlyOfficeTokens.TryReadValid(t, _oo.Secret, DateTimeOffset.UtcNow, out tok);
}
