/*
 * Exposes the document-archive HTTP API under api/documenti: the folder tree and folder mutations,
 * document and revision creation, checkout and checkin, the verification and approval workflow,
 * distributions, messages, zip exports and print data. Each action begins with
 * RequireDocArchivio(Perm.Execute). It then usually resolves the caller with RequireUser and
 * passes the user Id and IsDocArchivioAdmin() to DocArchivioRepository, which answers with a
 * status enum that a switch turns into an HTTP result or a thrown ApiException. Reads that feed
 * editable forms publish a data version through DataVersionHttp, and the matching saves send the
 * client's version back so the repository can reject stale writes. Uploads are size-checked and
 * buffered in memory before any repository call, legacy .doc/.xls files are upgraded through
 * OnlyOfficeConverter after successful writes, and approvals can attach an automatic public PDF
 * either before or after the workflow write.
 */
using System.Globalization;
using Microsoft.AspNetCore.Mvc;
using Syrilio.Auth;
using Syrilio.Common;
using Syrilio.Documenti.Archivio;
using Syrilio.Documenti.Import;
using Syrilio.Documenti.OnlyOffice;
using Syrilio.Api.Documenti.OnlyOffice;

namespace Syrilio.Documenti;

[ApiController]
[Route("api/documenti")]
public sealed class DocArchivioController : ControllerBase
{
    /// <summary>
    /// Passed unchanged as the profile argument to FolderTree, Search and Registro; no action lets
    /// the caller supply a different value.
    /// </summary>
    private const int ProfId = 0;
    /// <summary>
    /// Shared 403 text for the read gates done through CanViewRevisioni,
    /// CanViewRevisioniByRevision, CanViewDistribuzione and CanViewDistribuzioneEvent.
    /// </summary>
    private const string NoRoleMessage = "Non si possiede il ruolo per visualizzare queste informazioni";
    /// <summary>
    /// Holds most archive reads and writes; its mutations return status values rather than
    /// throwing, and the calling action owns the mapping of each status to an HTTP code.
    /// </summary>
    private readonly DocArchivioRepository _repo;
    /// <summary>
    /// Used only by Importa, which hands it the buffered files and the import options.
    /// </summary>
    private readonly DocImportRepository _import;
    private readonly CurrentUser _current;
    /// <summary>
    /// Used for legacy-to-OOXML upgrades and for PDF conversion of stored files; both calls receive
    /// OnlyOfficeSettings freshly loaded from configuration.
    /// </summary>
    private readonly OnlyOfficeConverter _converter;
    /// <summary>
    /// Regenerates and previews substitutions; its Enabled flag also takes part in planning the
    /// automatic public PDF during approval.
    /// </summary>
    private readonly DocSubstitutionService _subst;
    /// <summary>
    /// Read on each request through OnlyOfficeSettings.Load, so a configuration change is seen on
    /// the next call rather than fixed at construction.
    /// </summary>
    private readonly Microsoft.Extensions.Configuration.IConfiguration _cfg;
    /// <summary>
    /// The HTTP client factory and the memory cache serve only the Document Server health probe in
    /// OnlyOfficeReachableAsync.
    /// </summary>
    private readonly System.Net.Http.IHttpClientFactory _httpFactory;
    private readonly Microsoft.Extensions.Caching.Memory.IMemoryCache _cache;
    /// <summary>
    /// Supplies MaxAllowedBytes, the upload limit applied by EnsureDocSize and by the
    /// DocUploadSize.Effective reads in Checkin and ReadOptionalFile.
    /// </summary>
    private readonly DocumentiRepository _docs;
    /// <summary>
    /// A new visibility context is created per call and passed to the distribution endpoints, which
    /// filter internal recipients with it.
    /// </summary>
    private readonly VisibilityContextFactory _visibility;
    /// <summary>
    /// The logger parameter defaults to null, and each use of _log goes through the ?. operator, so
    /// it is only used when one is injected.
    /// </summary>
    private readonly ILogger<DocArchivioController> _log;

    /// <summary>Rejects over-limit files before import/extraction work starts.</summary>
    private void EnsureDocSize(params Microsoft.AspNetCore.Http.IFormFile?[] files)
        => DocUploadSize.Ensure(_docs.MaxAllowedBytes(), files
            .Where(f => f is not null && f.Length > 0)
            .Select(f => (Name: f!.FileName, Len: f.Length)));

    /// <summary>
    /// Only stores the injected services; no validation or I/O happens during construction.
    /// </summary>
    public DocArchivioController(DocArchivioRepository repo, DocImportRepository import, CurrentUser current, OnlyOfficeConverter converter, DocSubstitutionService subst, Microsoft.Extensions.Configuration.IConfiguration cfg, System.Net.Http.IHttpClientFactory httpFactory, Microsoft.Extensions.Caching.Memory.IMemoryCache cache, DocumentiRepository docs, VisibilityContextFactory visibility, ILogger<DocArchivioController>? log = null)
    {
        _log = log!;
        _docs = docs;
        _visibility = visibility;
        _repo = repo; _import = import; _current = current; _converter = converter; _subst = subst; _cfg = cfg; _httpFactory = httpFactory; _cache = cache;
    }

    /// <summary>
    /// Builds the folder tree the user may see for the requested source and template, then
    /// WithLivelloPrincipale post-processes it with the same source and admin flag. Source defaults
    /// to DocMng when the query omits it.
    /// </summary>
    [HttpGet("cartelle")]
    public List<DocFolder> Cartelle([FromQuery] DocArchiveSource source = DocArchiveSource.DocMng, [FromQuery] string? template = null)
    {
        _current.RequireDocArchivio(Perm.Execute);
        var isAdmin = _current.IsDocArchivioAdmin();
        var tree = _repo.FolderTree(_current.RequireUser().Id, isAdmin, ProfId, source, template);
        return DocArchivioRepository.WithLivelloPrincipale(tree, source, isAdmin);
    }

    /// <summary>
    /// Crea una nuova cartella figlia di idPadre.
    /// 200 = creata (restituisce la nuova cartella), 403 = senza ruolo di amministrazione,
    /// 404 = padre inesistente, 422 = nome non valido.
    /// </summary>
    [HttpPost("cartelle/{idPadre:int}")]
    public ActionResult<DocFolderMutationResult> CreateCartella(int idPadre, [FromBody] CreateFolderRequest request)
    {
        // Folder creation checks module access first, then validates the name locally, and only
        // then reaches the repository, so an invalid name never costs a database round trip.
        _current.RequireDocArchivio(Perm.Execute);
        // A null Descr becomes an empty string, so a missing name fails the same 422 as a blank
        // one. Trimming happens before the length test: "  abc  " counts as 3 characters and is
        // stored as "abc".
        var descr = (request.Descr ?? "").Trim();
        if (descr.Length == 0)
            throw ApiException.Validation("descr", "Il nome della cartella è obbligatorio");
        // The 80-character cap is enforced here and repeated verbatim in RenameCartella; changing
        // the limit means editing both actions.
        if (descr.Length > 80)
            throw ApiException.Validation("descr", "Il nome della cartella può contenere al massimo 80 caratteri");
        var user = _current.RequireUser();
        // The admin flag is forwarded and the repository decides whether the caller administers
        // the parent folder; NotAdmin comes back as a status, not an exception.
        var result = _repo.CreateFolder(idPadre, descr, user.Id, _current.IsDocArchivioAdmin());
        // Ok returns the mutation result as the body, NotAdmin throws 403, and every other status
        // falls to the default arm and becomes 404.
        return result.Status switch
        {
            DocFolderMutationStatus.Ok => Ok(result),
            DocFolderMutationStatus.NotAdmin => throw ApiException.Forbidden(
                "Non si possiede il ruolo di amministrazione sulla cartella padre"),
            _ => NotFound(),
        };
    }

    /// <summary>
    /// Elimina definitivamente una cartella vuota. 204 OK, 403 senza amministrazione,
    /// 404 cartella inesistente, 409 cartella non vuota.
    /// </summary>
    [HttpDelete("cartelle/{idCartella:int}")]
    public IActionResult DeleteCartella(int idCartella)
    {
        _current.RequireDocArchivio(Perm.Execute);
        var user = _current.RequireUser();
        // Deletes only empty folders: NotEmpty maps to 409, and a folder holding documents or
        // subfolders has to go through the elimina-struttura endpoints instead.
        var result = _repo.DeleteEmptyFolder(idCartella, user.Id, _current.IsDocArchivioAdmin());
        return result.Status switch
        {
            DocFolderMutationStatus.Ok => NoContent(),
            DocFolderMutationStatus.NotAdmin => throw ApiException.Forbidden(
                "Non si possiede il ruolo di amministrazione sulla cartella"),
            DocFolderMutationStatus.NotEmpty => throw ApiException.Conflict(
                "La cartella contiene documenti o sottocartelle e non può essere eliminata con questa funzione"),
            _ => NotFound(),
        };
    }

    /// <summary>
    /// Anteprima dell'eliminazione definitiva di una struttura.
    /// </summary>
    [HttpGet("cartelle/{idCartella:int}/elimina-struttura")]
    public ActionResult<DocFolderDeletePreview> PreviewDeleteCartellaTree(int idCartella)
    {
        _current.RequireDocArchivio(Perm.Execute);
        var user = _current.RequireUser();
        // A null preview, for whatever reason the repository returns it, becomes 404; otherwise
        // the preview is returned without further checks.
        var preview = _repo.PreviewDeleteFolderTree(idCartella, user.Id, _current.IsDocArchivioAdmin());
        return preview is null ? NotFound() : Ok(preview);
    }

    /// <summary>
    /// Elimina definitivamente la struttura, spostando eventuali documenti collegati nella cartella di destinazione.
    /// </summary>
    [HttpPost("cartelle/{idCartella:int}/elimina-struttura")]
    public IActionResult DeleteCartellaTree(int idCartella, [FromBody] DeleteFolderTreeRequest request)
    {
        _current.RequireDocArchivio(Perm.Execute);
        var user = _current.RequireUser();
        // DestinationFolderId is nullable in DeleteFolderTreeRequest and is forwarded as received.
        // ActiveConflict (documents checked out) becomes 409, and ProtectedTarget becomes a 422
        // keyed on destinationFolderId so the client can highlight the destination picker.
        var result = _repo.DeleteFolderTree(idCartella, request.DestinationFolderId, user.Id, _current.IsDocArchivioAdmin());
        return result.Status switch
        {
            DocFolderMutationStatus.Ok => NoContent(),
            DocFolderMutationStatus.NotAdmin => throw ApiException.Forbidden(
                "Non si possiede il ruolo di amministrazione sulla cartella"),
            DocFolderMutationStatus.ActiveConflict => throw ApiException.Conflict(
                "Uno o più documenti da eliminare risultano estratti in modifica"),
            DocFolderMutationStatus.ProtectedTarget => throw ApiException.Validation(
                "destinationFolderId", "Selezionare una cartella di destinazione valida per i documenti collegati"),
            _ => NotFound(),
        };
    }

    /// <summary>Rinomina una cartella (204/403/404/422).</summary>
    [HttpPut("cartelle/{idCartella:int}")]
    public IActionResult RenameCartella(int idCartella, [FromBody] RenameFolderRequest request)
    {
        _current.RequireDocArchivio(Perm.Execute);
        // Same trim, empty and 80-character rules as CreateCartella, so a name accepted at
        // creation is also accepted on rename.
        var descr = (request.Descr ?? "").Trim();
        if (descr.Length == 0)
            throw ApiException.Validation("descr", "Il nome della cartella è obbligatorio");
        if (descr.Length > 80)
            throw ApiException.Validation("descr", "Il nome della cartella può contenere al massimo 80 caratteri");
        var user = _current.RequireUser();
        // Rename returns 204 on success, not the mutation result that creation returns.
        var result = _repo.RenameFolder(idCartella, descr, user.Id, _current.IsDocArchivioAdmin());
        return result.Status switch
        {
            DocFolderMutationStatus.Ok => NoContent(),
            DocFolderMutationStatus.NotAdmin => throw ApiException.Forbidden(
                "Non si possiede il ruolo di amministrazione sulla cartella"),
            _ => NotFound(),
        };
    }

    /// <summary>
    /// Copia una struttura in un'altra cartella (200/403/404/409).
    /// </summary>
    [HttpPost("cartelle/{idCartella:int}/copia-struttura")]
    public ActionResult<DocFolderMutationResult> CopyCartellaTree(int idCartella, [FromBody] CopyFolderTreeRequest request)
    {
        _current.RequireDocArchivio(Perm.Execute);
        var user = _current.RequireUser();
        // Copy checks admin rights on both source and destination inside the repository; copying a
        // tree into itself or its descendants is reported as CircularDestination and mapped to
        // 409.
        var result = _repo.CopyFolderTree(idCartella, request.DestinationFolderId, user.Id, _current.IsDocArchivioAdmin());
        return result.Status switch
        {
            DocFolderMutationStatus.Ok => Ok(result),
            DocFolderMutationStatus.NotAdmin => throw ApiException.Forbidden(
                "Non si possiede il ruolo di amministrazione sulla cartella sorgente o destinazione"),
            DocFolderMutationStatus.CircularDestination => throw ApiException.Conflict(
                "Non è possibile copiare una struttura dentro sé stessa"),
            _ => NotFound(),
        };
    }

    /// <summary>
    /// Sposta una struttura in un'altra cartella (200/403/404/409).
    /// </summary>
    [HttpPost("cartelle/{idCartella:int}/sposta-struttura")]
    public ActionResult<DocFolderMutationResult> MoveCartellaTree(int idCartella, [FromBody] MoveFolderTreeRequest request)
    {
        _current.RequireDocArchivio(Perm.Execute);
        var user = _current.RequireUser();
        // Move mirrors CopyCartellaTree status by status; only the repository call and the 409
        // message differ.
        var result = _repo.MoveFolderTree(idCartella, request.DestinationFolderId, user.Id, _current.IsDocArchivioAdmin());
        return result.Status switch
        {
            DocFolderMutationStatus.Ok => Ok(result),
            DocFolderMutationStatus.NotAdmin => throw ApiException.Forbidden(
                "Non si possiede il ruolo di amministrazione sulla cartella sorgente o destinazione"),
            DocFolderMutationStatus.CircularDestination => throw ApiException.Conflict(
                "Non è possibile spostare una struttura dentro sé stessa"),
            _ => NotFound(),
        };
    }

    /// <summary>
    /// Folder request bodies. CopyFolderTreeRequest and MoveFolderTreeRequest take a non-nullable
    /// int, so an absent destination binds as 0; only DeleteFolderTreeRequest allows null.
    /// </summary>
    public sealed record CreateFolderRequest(string Descr);
    public sealed record RenameFolderRequest(string Descr);
    public sealed record CopyFolderTreeRequest(int DestinationFolderId);
    public sealed record MoveFolderTreeRequest(int DestinationFolderId);
    public sealed record DeleteFolderTreeRequest(int? DestinationFolderId);

    /// <summary>
    /// Template disponibili per l'utente corrente.
    /// </summary>
    [HttpGet("templates")]
    public List<string> Templates()
    {
        _current.RequireDocArchivio(Perm.Execute);
        var user = _current.RequireUser();
        // The template list depends on the user and the admin flag; no folder or source filter is
        // applied here.
        return _repo.Templates(user.Id, _current.IsDocArchivioAdmin());
    }

    /// <summary>
    /// Capabilities server-side per la shell documenti, valutate per l'utente corrente.
    /// </summary>
    [HttpGet("capabilities")]
    public async Task<DocCapabilities> Capabilities()
    {
        // Collects ten values from the user's privileges, repository settings and the editor probe
        // and passes them positionally, so their order must match DocCapabilities' constructor
        // parameters.
        _current.RequireDocArchivio(Perm.Execute);
        // Settings are loaded per request; the reachability probe below receives them and decides
        // from them whether to probe at all.
        var oo = OnlyOffice.OnlyOfficeSettings.Load(_cfg);
        var export = _current.CanExportDocuments();
        var admin = _current.IsDocArchivioAdmin();
        var note = _repo.DefaultRevisionNote();
        var del = _repo.DeletionEnabled();
        var lockDate = _repo.LockDateOnApproval();
        var unap = _repo.UnapprovalEnabled();
        var print = _current.CanPrintDocuments();
        var scope = _repo.ScopeBasedVisibility();
        var noFile = _repo.AllowRevisionsWithoutFile();
        // Probe the Document Server from the server (GET /healthcheck); the result is cached.
        var editorAvail = await OnlyOfficeReachableAsync(oo);
        return new DocCapabilities(export, admin, note, del, lockDate, unap, print, scope, noFile, editorAvail);
    }

    /// <summary>Server-side Document Server reachability probe, memoised. Only runs when the editor is
    /// configured on; failure/timeout=down, success=up. Cached 10s down / 30s up to avoid probe storms.</summary>
    private async Task<bool> OnlyOfficeReachableAsync(OnlyOfficeSettings oo)
    {
        // Returns false without any network call when the editor or editing is disabled, so
        // disabled setups never contact the Document Server.
        if (!oo.IsEnabled || !oo.EditEnabled) return false;
        // The cache key includes the Document Server URL, so pointing the configuration at another
        // server starts with its own cache entry instead of reusing the old result.
        var key = "doc-oo-health:" + oo.DocumentServerUrl;
        // A cached false is returned just like a cached true, so a down server is not probed again
        // until its entry expires.
        if (_cache.TryGetValue(key, out bool cached)) return cached;
        bool up;
        try
        {
            // The 2.5-second timeout bounds how long a capabilities request can wait on the probe;
            // a timeout surfaces as an exception and is handled by the catch below.
            using var http = _httpFactory.CreateClient();
            http.Timeout = TimeSpan.FromSeconds(2.5);
            // TrimEnd('/') keeps a configured URL ending in a slash from producing
            // "//healthcheck".
            using var r = await http.GetAsync(oo.DocumentServerUrl.TrimEnd('/') + "/healthcheck");
            // Any non-2xx answer counts as down; only a success status marks the editor available.
            up = r.IsSuccessStatusCode;
        }
        catch
        {
            // Every exception, including timeouts and connection failures, is treated as the
            // server being down, and that result is cached like any other.
            up = false;
        }

        // Down results expire after 10 seconds and up results after 30, so recovery is noticed
        // quickly while a healthy server is probed at most twice a minute per URL.
        _cache.Set(key, up, TimeSpan.FromSeconds(up ? 30 : 10));
        return up;
    }

    /// <summary>Tipo documento predefinito derivato dall'estensione del file (Tipi documenti).</summary>
    [HttpGet("tipo-da-estensione")]
    public DocTipoDaEstensione TipoDaEstensione([FromQuery] string ext)
    {
        _current.RequireDocArchivio(Perm.Execute);
        // A missing ext parameter is forwarded as an empty string rather than null.
        return _repo.TipoDaEstensione(ext ?? "");
    }

    /// <summary>Download del file principale di un documento.</summary>
    [HttpGet("{idDocumento:int}/file")]
    public IActionResult DownloadDocumentoFile(int idDocumento, [FromQuery] bool inline = false)
    {
        _current.RequireDocArchivio(Perm.Execute);
        var user = _current.RequireUser();
        // Obsolete-document visibility is part of the lookup, so a document the user may not see
        // returns null here and ends as 404.
        var blob = _repo.DownloadDocumentoFile(idDocumento, user.Id, _current.IsDocArchivioAdmin(), _current.CanSeeObsoleteDocs());
        if (blob is null) return NotFound();

        // Inline preview of a browser-previewable type is allowed to anyone with the module;
        // every other download requires the export privilege.
        if (!(inline && DocContentType.IsBrowserPreviewable(blob.FileName)) && !_current.CanExportDocuments())
            throw ApiException.Forbidden("Non si possiede il privilegio per esportare documenti");
        // The export check above runs before FileResponse, which decides the final disposition
        // from the same inline flag and file name.
        return FileResponse(blob, inline);
    }

    /// <summary>
    /// Attachment download, or inline display when requested and the type is browser-previewable.
    /// </summary>
    private IActionResult FileResponse(DocFileBlob blob, bool inline)
    {
        // The content type comes from the file name alone and is used for both attachment and
        // inline responses.
        var ct = DocContentType.ForFileName(blob.FileName);
        // Falls back to an attachment when inline is not requested or the type cannot be
        // previewed, so inline=true for a non-previewable file still downloads.
        if (!inline || !DocContentType.IsBrowserPreviewable(blob.FileName))
            return new FileContentResult(blob.Bytes, ct) { FileDownloadName = blob.FileName };
        // For inline display the Content-Disposition header is set by hand with FileNameStar,
        // which writes the encoded filename* parameter so non-ASCII names survive;
        // FileDownloadName is left unset because it would force an attachment.
        Response.Headers.ContentDisposition = new Microsoft.Net.Http.Headers.ContentDispositionHeaderValue("inline")
        {
            FileNameStar = blob.FileName
        }.ToString();
        return new FileContentResult(blob.Bytes, ct);
    }

    /// <summary>Ruoli proprietari della cartella richiesta.</summary>
    [HttpGet("cartelle/{idCartella:int}/ruoli")]
    public ActionResult<DocCartellaRuoliProprieta> Ruoli(int idCartella)
    {
        _current.RequireDocArchivio(Perm.Execute);
        var user = _current.RequireUser();
        // The version is read before the roles themselves, so a save by someone else between the
        // two reads makes the client's next save fail the version check rather than silently
        // overwrite.
        var version = _repo.RuoliVersion(idCartella);
        var result = _repo.RuoliProprieta(idCartella, user.Id, _current.IsDocArchivioAdmin());
        // On 404 no version is published, because the version is published only after the folder
        // has been found.
        if (result is null) return NotFound();
        DataVersionHttp.PublishVersion(this, version);
        return Ok(result);
    }

    /// <summary>Ruoli candidati per la cartella.</summary>
    [HttpGet("cartelle/{idCartella:int}/ruoli/candidati")]
    public ActionResult<List<DocCartellaRuoloCandidato>> RuoliCandidati(int idCartella)
    {
        _current.RequireDocArchivio(Perm.Execute);
        var user = _current.RequireUser();
        // Candidate roles carry no version; null from the repository, meaning no folder or no
        // access, becomes 404.
        var result = _repo.RuoliCandidati(idCartella, user.Id, _current.IsDocArchivioAdmin());
        return result is null ? NotFound() : Ok(result);
    }

    /// <summary>Ruoli ereditabili dalla cartella padre.</summary>
    [HttpGet("cartelle/{idCartella:int}/ruoli-padre")]
    public ActionResult<List<DocCartellaRuolo>> RuoliDaPadre(int idCartella)
    {
        _current.RequireDocArchivio(Perm.Execute);
        var user = _current.RequireUser();
        var result = _repo.RuoliDaPadre(idCartella, user.Id, _current.IsDocArchivioAdmin());
        return result is null ? NotFound() : Ok(result);
    }

    /// <summary>Salva i ruoli proprietari della cartella richiesta.</summary>
    [HttpPost("cartelle/{idCartella:int}/ruoli")]
    public ActionResult<DocRuoliUpdateResult> SalvaRuoli(int idCartella, [FromBody] DocRuoliUpdateInput request)
    {
        _current.RequireDocArchivio(Perm.Execute);
        var user = _current.RequireUser();
        // A null body is replaced by an input with an empty role list, so the repository always
        // receives a list; whether an empty list clears the roles is decided there.
        var result = _repo.UpdateRuoli(
            idCartella,
            request ?? new DocRuoliUpdateInput(new List<DocRuoloInput>()),
            user.Id,
            _current.IsDocArchivioAdmin(),
            DataVersionHttp.SentVersion(this));
        // The version is published for every status, unlike SalvaNotaRevisione and SalvaProprieta,
        // which publish only on Ok.
        DataVersionHttp.PublishVersion(this, result.Version);
        return result.Status switch
        {
            DocRuoliUpdateStatus.Ok => Ok(result),
            DocRuoliUpdateStatus.NotAdmin => throw ApiException.Forbidden(
                "Non si possiede il ruolo di amministrazione sulla cartella"),
            _ => NotFound(),
        };
    }

    /// <summary>Importa documenti nella cartella selezionata.</summary>
    [HttpPost("cartelle/{idCartella:int}/importa")]
    [RequestSizeLimit(512L * 1024 * 1024)]
    public async Task<ActionResult<DocImportResult>> Importa(int idCartella, [FromForm] DocImportForm form)
    {
        // Import accepts requests up to 512 MiB (536,870,912 bytes) and validates the form before
        // reading any file content.
        _current.RequireDocArchivio(Perm.Execute);
        var user = _current.RequireUser();
        // An empty selection is rejected before the size check, so EnsureDocSize only ever sees a
        // non-empty file list here.
        if (form.Files is null || form.Files.Count == 0)
            throw ApiException.Validation("files", "Nessun file selezionato");
        // A default document type is mandatory; zero or a negative id fails with 422 on
        // idTipoDefault.
        if (form.IdTipoDefault <= 0)
            throw ApiException.Validation("idTipoDefault", "Selezionare il tipo documento predefinito");

        // All files are size-checked together before any is copied into memory, so one oversized
        // file rejects the whole import.
        EnsureDocSize(form.Files.ToArray());

        var files = new List<DocImportFile>();
        for (var idx = 0; idx < form.Files.Count; idx++)
        {
            var file = form.Files[idx];
            // Each file is fully buffered, so memory use grows with the total size of the upload.
            using var ms = new MemoryStream();
            await file.CopyToAsync(ms);
            // Paths is matched to Files by index; a missing, short or blank entry falls back to
            // the upload's FileName. With three files and one path, the second and third files use
            // their own names.
            var path = idx < form.Paths.Count && !string.IsNullOrWhiteSpace(form.Paths[idx])
                ? form.Paths[idx]!
                : file.FileName;
            files.Add(new DocImportFile(path, ms.ToArray()));
        }

        // The options are positional and must follow DocImportOptions' parameter order: default
        // type, type from extension, description start, code creation and length, then the
        // revision and code ranges.
        var options = new DocImportOptions(
            form.IdTipoDefault,
            form.UsaTipiDaEstensione,
            form.IniziaDescrizioneAlCarattere,
            form.CreaCodice,
            form.LunghezzaCodice,
            form.ImportaRevisione,
            form.InizioRevisione,
            form.FineRevisione,
            form.ImportaCodice,
            form.InizioCodice,
            form.FineCodice);

        // Import reports access through Gate rather than Status; Ok returns the full import result
        // and any gate other than NotAdmin becomes 404.
        var result = _import.ImportDocuments(idCartella, files, options, user.Id, _current.IsDocArchivioAdmin());
        return result.Gate switch
        {
            DocImportGate.Ok => Ok(result),
            DocImportGate.NotAdmin => throw ApiException.Forbidden("Non si possiede il ruolo di amministrazione sulla cartella"),
            _ => NotFound(),
        };
    }

    /// <summary>
    /// Crea un documento: testata + file opzionale o documento sorgente, con eventuale verifica/approvazione.
    /// </summary>
    [HttpPost("cartelle/{idCartella:int}/documenti")]
    [RequestSizeLimit(512L * 1024 * 1024)]
    public async Task<IActionResult> CreaDocumento(int idCartella, [FromForm] DocCreateForm form, CancellationToken ct = default)
    {
        // Document creation reads the form, optionally buffers one file, and sends everything to
        // CreateDocument in one call.
        _current.RequireDocArchivio(Perm.Execute);
        var user = _current.RequireUser();
        // The type is required only when no file is sent; with a file and a type of 0 the request
        // passes here and CreateDocument decides, answering TypeInvalid if it rejects it.
        if (form.IdTipoDocumento <= 0 && form.File is null)
            throw ApiException.Validation("idTipoDocumento", "Selezionare il tipo documento");
        // EnsureDocSize skips a null file, so the size check is a no-op when only a source
        // document is given.
        EnsureDocSize(form.File);
        DocCreateFileSource? fileSrc = null;
        // A zero-length file is treated as no file at all, so fileSrc stays null.
        if (form.File is { Length: > 0 })
        {
            using var ms = new MemoryStream();
            await form.File.CopyToAsync(ms);
            // The extension keeps its dot and original case, for example ".DOC"; the upgrade step
            // later normalises case on its own.
            fileSrc = new DocCreateFileSource(ms.ToArray(), Path.GetExtension(form.File.FileName) ?? "");
        }
        // The repository input is positional, in the order of DocCreateInput's parameters; an
        // absent description becomes an empty string so CreateDocument can report
        // DescriptionRequired.
        var input = new DocCreateInput(
            idCartella, form.IdTipoDocumento, form.Codice, form.Descrizione ?? "", form.ContenutoSintetico,
            form.NoteRevisione, form.NroRevisione, fileSrc, form.IdDocumentoSorgente,
            form.Approva, form.Verifica, form.InviaMessaggio, form.RequireImportRoles);
        var result = _repo.CreateDocument(input, user.Id, _current.IsDocArchivioAdmin());
        // The legacy upgrade runs only after a successful create, and only when the result carries
        // a revision id; otherwise conv stays null.
        if (result.Status == DocCreateStatus.Ok)
        {
            // Upgrade-on-write: a legacy .doc/.xls just stored is converted to its .docx/.xlsx counterpart.
            var conv = result.IdRevisione is { } newRev
                ? await UpgradeLegacyToOoxmlAsync(newRev, user.Id, ct) : null;
            // The response always includes conv (null when no upgrade applied); emailDraft is
            // withheld from users without the email privilege.
            return Ok(new { result.IdDocumento, result.IdRevisione, conv,
                emailDraft = _current.CanEmailDocuments() ? result.EmailDraft : null });
        }
        // Failures map to 403, 404 or field-keyed 422s; a DuplicateCode error names the folder
        // that already holds the code.
        return result.Status switch
        {
            DocCreateStatus.NotAdmin => throw ApiException.Forbidden("Non si possiede il ruolo per inserire documenti in questa cartella"),
            DocCreateStatus.FolderNotFound => NotFound(),
            DocCreateStatus.SourceNotFound => throw ApiException.Validation("idRevisioneSorgente", "Documento sorgente non trovato"),
            DocCreateStatus.TypeInvalid => throw ApiException.Validation("idTipoDocumento", "Tipo documento non valido"),
            DocCreateStatus.DuplicateCode => throw ApiException.Validation("codice", "Codice già presente nella cartella «" + result.DuplicateFolder + "»"),
            DocCreateStatus.CodeRequired => throw ApiException.Validation("codice", "Il codice è obbligatorio per questo tipo di documento"),
            DocCreateStatus.DescriptionRequired => throw ApiException.Validation("descrizione", "La descrizione è obbligatoria"),
            DocCreateStatus.FileRequired => throw ApiException.Validation("file", "Indicare un file o un documento sorgente"),
            _ => NotFound(),
        };
    }

    /// <summary>
    /// Crea una nuova revisione dal file caricato, da un documento sorgente o dalla revisione precedente.
    /// </summary>
    [HttpPost("{idDocumento:int}/revisioni")]
    [RequestSizeLimit(512L * 1024 * 1024)]
    public async Task<IActionResult> CreaRevisione(int idDocumento, [FromForm] NuovaRevisioneForm form, CancellationToken ct = default)
    {
        // A new revision can come from an uploaded file, from another document, or from the
        // previous revision, chosen by the Origine form field.
        _current.RequireDocArchivio(Perm.Execute);
        var user = _current.RequireUser();
        // Origine is trimmed and lowercased before matching, so " File " selects FileImport;
        // unknown values, including the form default "normale", select Normal.
        var origine = (form.Origine ?? "").Trim().ToLowerInvariant() switch
        {
            "file" => DocRevisionOrigine.FileImport,
            "doc" => DocRevisionOrigine.Document,
            "precedente" => DocRevisionOrigine.Precedente,
            _ => DocRevisionOrigine.Normal,
        };

        // The size check runs before the copy; a null or empty file passes and leaves fileSrc
        // null.
        EnsureDocSize(form.File);
        // The upload is copied to memory before the repository call.
        DocCreateFileSource? fileSrc = null;
        if (form.File is { Length: > 0 })
        {
            using var ms = new MemoryStream();
            await form.File.CopyToAsync(ms, ct);
            fileSrc = new DocCreateFileSource(ms.ToArray(), Path.GetExtension(form.File.FileName) ?? "");
        }
        // The source document id is forwarded even when origine is not "doc"; the repository
        // decides whether to use it.
        var input = new DocCreateRevisioneInput(idDocumento, origine, fileSrc, form.IdDocumentoSorgente);
        var result = _repo.CreateRevision(input, user.Id, _current.IsDocArchivioAdmin());
        if (result.Status == DocCreateStatus.Ok)
        {
            // Upgrade-on-write: same as CreaDocumento, a fresh revision stored a legacy .doc/.xls.
            var conv = result.IdRevisione is { } newRev
                ? await UpgradeLegacyToOoxmlAsync(newRev, user.Id, ct) : null;
            // Unlike CreaDocumento, the response carries no email draft.
            return Ok(new { result.IdDocumento, result.IdRevisione, conv });
        }
        return RevisioneCreateError(result);
    }

    /// <summary>
    /// Aggiunge un file a una revisione esistente che non ne ha ancora.
    /// </summary>
    [HttpPost("revisioni/{idRevisione:int}/inserisci-file")]
    [RequestSizeLimit(512L * 1024 * 1024)]
    public async Task<IActionResult> InserisciFileRevisione(int idRevisione, IFormFile file, CancellationToken ct = default)
    {
        // Adds a first file to an existing revision, then upgrades it if it is a legacy format.
        _current.RequireDocArchivio(Perm.Execute);
        var user = _current.RequireUser();
        // The file is mandatory here, so a null or empty upload fails with 422 before the size
        // check.
        if (file is null || file.Length <= 0)
            throw ApiException.Validation("file", "Selezionare un file");
        EnsureDocSize(file);
        using var ms = new MemoryStream();
        await file.CopyToAsync(ms, ct);
        var src = new DocCreateFileSource(ms.ToArray(), Path.GetExtension(file.FileName) ?? "");
        var result = _repo.InsertRevisionFile(idRevisione, src, user.Id, _current.IsDocArchivioAdmin());
        if (result.Status == DocCreateStatus.Ok)
        {
            // The upgrade targets the same revision id the file was inserted into, since no new
            // revision is created.
            var conv = await UpgradeLegacyToOoxmlAsync(idRevisione, user.Id, ct);
            return Ok(new { idRevisione, conv });
        }
        return RevisioneCreateError(result);
    }

    /// <summary>
    /// Shared failure mapper for CreaRevisione, InserisciFileRevisione and InserisciFilePubblico;
    /// callers only pass non-Ok results, and any status it does not list becomes 404.
    /// </summary>
    private IActionResult RevisioneCreateError(DocCreateResult result) => result.Status switch
    {
        DocCreateStatus.NotAdmin => throw ApiException.Forbidden("Non si possiede il ruolo per creare revisioni in questa cartella"),
        DocCreateStatus.SourceNotFound => throw ApiException.Validation("idDocumento", "Documento o revisione sorgente non trovato"),
        DocCreateStatus.TypeInvalid => throw ApiException.Validation("tipo", "Tipo documento non valido"),
        DocCreateStatus.FileRequired => throw ApiException.Validation("file", "Indicare un file o un documento sorgente"),
        DocCreateStatus.WrongState => throw ApiException.Validation("revisione", "Operazione non ammessa sullo stato attuale della revisione"),
        _ => NotFound(),
    };

    /// <summary>
    /// Elimina una revisione con i suoi ruoli di stato e il suo file.
    /// </summary>
    [HttpDelete("revisioni/{idRevisione:int}")]
    public IActionResult EliminaRevisione(int idRevisione)
    {
        _current.RequireDocArchivio(Perm.Execute);
        var user = _current.RequireUser();
        // Deleting a revision and deleting only its file share RevisioneDeleteResult, so both
        // report the same status meanings.
        return RevisioneDeleteResult(_repo.DeleteRevision(idRevisione, user.Id, _current.IsDocArchivioAdmin()));
    }

    /// <summary>
    /// Elimina il file di una revisione mantenendo la revisione.
    /// </summary>
    [HttpDelete("revisioni/{idRevisione:int}/file")]
    public IActionResult EliminaFileRevisione(int idRevisione)
    {
        _current.RequireDocArchivio(Perm.Execute);
        var user = _current.RequireUser();
        return RevisioneDeleteResult(_repo.DeleteRevisionFile(idRevisione, user.Id, _current.IsDocArchivioAdmin()));
    }

    /// <summary>
    /// Aggiunge o sostituisce il PDF pubblico per consultazione; non modifica il master.
    /// </summary>
    [HttpPost("revisioni/{idRevisione:int}/file-pubblico")]
    [RequestSizeLimit(512L * 1024 * 1024)]
    public async Task<IActionResult> InserisciFilePubblico(int idRevisione, IFormFile file, CancellationToken ct = default)
    {
        _current.RequireDocArchivio(Perm.Execute);
        var user = _current.RequireUser();
        if (file is null || file.Length <= 0) throw ApiException.Validation("file", "Selezionare un file");
        EnsureDocSize(file);
        using var ms = new MemoryStream();
        await file.CopyToAsync(ms, ct);
        var src = new DocCreateFileSource(ms.ToArray(), Path.GetExtension(file.FileName) ?? "");
        var result = _repo.InsertRevisionPublicFile(idRevisione, src, user.Id, _current.IsDocArchivioAdmin());
        // The public file is stored as sent; unlike the main-file endpoints, no OOXML upgrade is
        // attempted.
        return result.Status == DocCreateStatus.Ok ? Ok(new { idRevisione }) : RevisioneCreateError(result);
    }

    /// <summary>
    /// Elimina il solo PDF pubblico, lasciando intatto il master della stessa revisione.
    /// </summary>
    [HttpDelete("revisioni/{idRevisione:int}/file-pubblico")]
    public IActionResult EliminaFilePubblico(int idRevisione)
    {
        _current.RequireDocArchivio(Perm.Execute);
        var user = _current.RequireUser();
        return RevisioneDeleteResult(_repo.DeleteRevisionPublicFile(idRevisione, user.Id, _current.IsDocArchivioAdmin()));
    }

    /// <summary>
    /// Ok returns 200 with {ok: true} instead of 204. Checkout and link conflicts map to 409 or 422
    /// as listed, and NoFile and FileRequired are keyed on the file field.
    /// </summary>
    private IActionResult RevisioneDeleteResult(DocRevisionDeleteStatus status) => status switch
    {
        DocRevisionDeleteStatus.Ok => Ok(new { ok = true }),
        DocRevisionDeleteStatus.NotFound => NotFound(),
        DocRevisionDeleteStatus.NotAdmin => throw ApiException.Forbidden("Non si possiede il ruolo per eliminare questa revisione"),
        DocRevisionDeleteStatus.NotEditable => throw ApiException.Validation("revisione", "Solo una revisione in redazione può essere eliminata"),
        DocRevisionDeleteStatus.WrongState => throw ApiException.Validation("revisione", "Operazione non ammessa sullo stato attuale della revisione"),
        DocRevisionDeleteStatus.CheckedOut => throw ApiException.Conflict("La revisione è estratta in modifica e non può essere eliminata"),
        DocRevisionDeleteStatus.Linked => throw ApiException.Validation("revisione", "La revisione è collegata ad altri documenti e non può essere eliminata"),
        DocRevisionDeleteStatus.ChecklistLinked => throw ApiException.Validation("revisione", "La revisione è presente in una checklist materiali e non può essere eliminata"),
        DocRevisionDeleteStatus.NoFile => throw ApiException.Validation("file", "La revisione non ha un file da eliminare"),
        DocRevisionDeleteStatus.FileRequired => throw ApiException.Validation("file", "Non è consentito lasciare una revisione senza file"),
        _ => NotFound(),
    };

    /// <summary>Tab Validità: imposta la data di validità di una revisione. 200/404/403/409.</summary>
    [HttpPut("revisioni/{idRevisione:int}/validita")]
    public IActionResult SaveRevisionValidity(int idRevisione, [FromBody] RevisionValidityRequest request)
    {
        _current.RequireDocArchivio(Perm.Execute);
        // Both the new date and the date the client originally loaded are sent, so the repository
        // can compare against what the client saw. Any status other than Ok, NotFound and NotAdmin
        // falls to the default and becomes the 409 for an approved revision.
        var status = _repo.SaveRevisionValidity(idRevisione, request.DataValidita, request.OriginalDataValidita, _current.RequireUser().Id, _current.IsDocArchivioAdmin());
        return status switch
        {
            DocWorkflowStatus.Ok => Ok(new { dataValidita = request.DataValidita?.Date }),
            DocWorkflowStatus.NotFound => NotFound(),
            DocWorkflowStatus.NotAdmin => throw ApiException.Forbidden("Non si possiede il ruolo per modificare la revisione"),
            _ => throw ApiException.Conflict("La revisione è approvata: la data di validità non è modificabile"),
        };
    }

    /// <summary>
    /// JsonRequired makes both properties mandatory in the JSON even though they are nullable; a
    /// client clearing the date must send null explicitly, and an absent property fails binding.
    /// </summary>
    public sealed record RevisionValidityRequest(
        [property: System.Text.Json.Serialization.JsonRequired] DateTime? DataValidita,
        [property: System.Text.Json.Serialization.JsonRequired] DateTime? OriginalDataValidita);
    /// <summary>
    /// Both location ids are required, so the repository always gets the new value together with
    /// the value the client started from.
    /// </summary>
    public sealed record RevisionUbicazioneRequest(
        [property: System.Text.Json.Serialization.JsonRequired] int IdUbicazione,
        [property: System.Text.Json.Serialization.JsonRequired] int OriginalIdUbicazione);
    public sealed record IncollaDocumentoRequest(int IdDocumentoSorgente);
    public sealed record SpostaDocumentoRequest(int IdDocumento);
    /// <summary>
    /// Confirm is false on the first call; a NeedsDistribConfirm answer asks the client to repeat
    /// the request with true.
    /// </summary>
    public sealed record AnnullaApprovazioneRequest(bool Confirm);
    public sealed record AnnullaApprovazioneResult(bool NeedsDistribConfirm);
    public sealed record EsportaDocumentiRequest(List<int> IdDocumenti);

    /// <summary>
    /// Multipart form for CreaRevisione. With no Origine field the default "normale" applies, which
    /// maps to the Normal origin.
    /// </summary>
    public sealed class NuovaRevisioneForm
    {
        public IFormFile? File { get; set; }
        public int? IdDocumentoSorgente { get; set; }
        public string? Origine { get; set; } = "normale";
    }

    /// <summary>Catalogo ubicazioni originali.</summary>
    [HttpGet("ubicazioni")]
    public List<DocUbicazione> Ubicazioni()
    {
        _current.RequireDocArchivio(Perm.Execute);
        // The location catalog needs only module access; no user or folder filter is applied.
        return _repo.Ubicazioni();
    }

    /// <summary>Aggiorna l'ubicazione originale di una revisione non approvata.</summary>
    [HttpPut("revisioni/{idRevisione:int}/ubicazione")]
    public IActionResult SaveRevisionUbicazione(int idRevisione, [FromBody] RevisionUbicazioneRequest request)
    {
        _current.RequireDocArchivio(Perm.Execute);
        // The new and the original location ids go together, and any status other than Ok,
        // NotFound and NotAdmin becomes the 409 for an approved revision or one with file
        // management.
        var status = _repo.SaveRevisionUbicazione(
            idRevisione,
            request.IdUbicazione,
            request.OriginalIdUbicazione,
            _current.RequireUser().Id,
            _current.IsDocArchivioAdmin());
        return status switch
        {
            DocWorkflowStatus.Ok => Ok(new { idUbicazione = request.IdUbicazione }),
            DocWorkflowStatus.NotFound => NotFound(),
            DocWorkflowStatus.NotAdmin => throw ApiException.Forbidden("Non si possiede il ruolo per modificare la revisione"),
            _ => throw ApiException.Conflict("L'ubicazione originale è modificabile solo su una revisione non approvata e senza gestione file"),
        };
    }

    public sealed record ChangeRevNumberRequest(int Numero);

    /// <summary>Tab Validità: imposta il numero di una revisione in redazione. 200/404/403/409/422.</summary>
    [HttpPut("revisioni/{idRevisione:int}/numero")]
    public IActionResult ModificaNumeroRevisione(int idRevisione, [FromBody] ChangeRevNumberRequest req)
    {
        _current.RequireDocArchivio(Perm.Execute);
        var user = _current.RequireUser();
        // Renumbering returns the repository status directly to the switch; NumeroInvalido means
        // the number is not greater than those of earlier revisions.
        return _repo.ChangeRevisionNumber(idRevisione, req.Numero, user.Id, _current.IsDocArchivioAdmin()) switch
        {
            DocRevisionRenumberStatus.Ok => Ok(new { ok = true }),
            DocRevisionRenumberStatus.NotFound => NotFound(),
            DocRevisionRenumberStatus.NotAdmin => throw ApiException.Forbidden("Non si possiede il ruolo per modificare il numero di revisione"),
            DocRevisionRenumberStatus.NotEditable => throw ApiException.Validation("revisione", "Solo una revisione in redazione può essere rinumerata"),
            DocRevisionRenumberStatus.CheckedOut => throw ApiException.Conflict("La revisione è estratta in modifica"),
            DocRevisionRenumberStatus.NumeroInvalido => throw ApiException.Validation("numero", "Numero di revisione non valido: dev'essere maggiore delle revisioni precedenti"),
            _ => NotFound(),
        };
    }

    /// <summary>Note della revisione corrente: lettura con versione, scrittura con controllo di versione.</summary>
    [HttpGet("revisioni/{idRevisione:int}/nota")]
    public ActionResult<DocRevisioneNota> NotaRevisione(int idRevisione)
    {
        _current.RequireDocArchivio(Perm.Execute);
        var user = _current.RequireUser();
        // The view check runs before the version and note reads, so a caller without the role gets
        // 403 and no version header.
        if (!_repo.CanViewRevisioniByRevision(idRevisione, user.Id, _current.IsDocArchivioAdmin()))
            throw ApiException.Forbidden(NoRoleMessage);
        // Read the version BEFORE the content, so a concurrent note edit makes the viewer's
        // save fail the version check instead of silently overwriting.
        var version = _repo.RevisioneNotaVersion(idRevisione);
        var r = _repo.RevisioneNotaRead(idRevisione);
        // A missing note returns 404 before any version is published.
        if (r is null) return NotFound();
        DataVersionHttp.PublishVersion(this, version);
        return Ok(r);
    }

    /// <summary>Salva le note della revisione corrente.</summary>
    [HttpPut("revisioni/{idRevisione:int}/nota")]
    public IActionResult SalvaNotaRevisione(int idRevisione, [FromBody] DocRevisioneNotaInput input)
    {
        _current.RequireDocArchivio(Perm.Execute);
        var user = _current.RequireUser();
        // A null body forwards a null note; the repository then sees the same input as an explicit
        // null.
        var result = _repo.SaveRevisioneNota(idRevisione, input?.Note, user.Id, _current.IsDocArchivioAdmin(),
            DataVersionHttp.SentVersion(this));
        // The version is published only on success, so a failed save leaves the client's copy
        // marked stale.
        if (result.Status == DocRevisioneNotaStatus.Ok)
            DataVersionHttp.PublishVersion(this, result.Version);
        return result.Status switch
        {
            DocRevisioneNotaStatus.Ok => NoContent(),
            DocRevisioneNotaStatus.NotAdmin => throw ApiException.Forbidden("Non si possiede il permesso di modifica su questo documento"),
            DocRevisioneNotaStatus.Approved => throw ApiException.Validation("note", "La revisione è approvata: le note non sono più modificabili"),
            _ => NotFound(),
        };
    }

    /// <summary>
    /// Incolla un documento sorgente nella cartella target come nuovo documento.
    /// </summary>
    [HttpPost("cartelle/{idCartella:int}/incolla-documento")]
    public IActionResult IncollaDocumento(int idCartella, [FromBody] IncollaDocumentoRequest request)
    {
        _current.RequireDocArchivio(Perm.Execute);
        var user = _current.RequireUser();
        // A missing body or a non-positive source id fails with 422 before the repository is
        // called.
        if (request is null || request.IdDocumentoSorgente <= 0)
            throw ApiException.Validation("idDocumentoSorgente", "Documento sorgente non valido");
        // Paste reuses the DocCreateStatus values of creation, so its failures read like those of
        // CreaDocumento.
        var result = _repo.PasteDocument(idCartella, request.IdDocumentoSorgente, user.Id, _current.IsDocArchivioAdmin());
        return result.Status switch
        {
            DocCreateStatus.Ok => Ok(new { result.IdDocumento, result.IdRevisione }),
            DocCreateStatus.NotAdmin => throw ApiException.Forbidden("Non si possiede il ruolo per inserire documenti in questa cartella"),
            DocCreateStatus.FolderNotFound => NotFound(),
            DocCreateStatus.SourceNotFound => throw ApiException.Validation("idDocumentoSorgente", "Documento sorgente non trovato"),
            DocCreateStatus.TypeInvalid => throw ApiException.Validation("idTipoDocumento", "Tipo documento non valido"),
            DocCreateStatus.DuplicateCode => throw ApiException.Validation("codice", "Codice già presente nella cartella «" + result.DuplicateFolder + "»"),
            DocCreateStatus.CodeRequired => throw ApiException.Validation("codice", "Il codice è obbligatorio per questo tipo di documento"),
            DocCreateStatus.DescriptionRequired => throw ApiException.Validation("descrizione", "La descrizione è obbligatoria"),
            DocCreateStatus.FileRequired => throw ApiException.Validation("file", "Indicare un file o un documento sorgente"),
            _ => NotFound(),
        };
    }

    /// <summary>
    /// Elimina definitivamente un documento senza revisioni.
    /// </summary>
    [HttpDelete("{idDocumento:int}")]
    public IActionResult EliminaDocumento(int idDocumento)
    {
        _current.RequireDocArchivio(Perm.Execute);
        var user = _current.RequireUser();
        // Removes only the document header; a document with revisions is rejected as HasRevisions,
        // and EliminazioneTotale is the route for those.
        return MapDelete(_repo.DeleteDocumentHeader(idDocumento, user.Id, _current.IsDocArchivioAdmin()));
    }

    /// <summary>
    /// Verifica l'eliminazione totale: 200 {canDelete, reason, requireTypeConfirm}; il reason
    /// viene da DeleteReasonMessage.
    /// </summary>
    [HttpGet("{idDocumento:int}/eliminazione-totale/verifica")]
    public IActionResult VerificaEliminazioneTotale(int idDocumento)
    {
        _current.RequireDocArchivio(Perm.Execute);
        var user = _current.RequireUser();
        // Always answers 200, even when deletion is not possible; CanDelete and the translated
        // reason tell the client what to show.
        var p = _repo.PreviewDeleteTotale(idDocumento, user.Id, _current.IsDocArchivioAdmin());
        return Ok(new { p.CanDelete, reason = DeleteReasonMessage(p.Reason), p.RequireTypeConfirm });
    }

    /// <summary>
    /// Eliminazione totale di un documento in qualsiasi stato.
    /// </summary>
    [HttpDelete("{idDocumento:int}/eliminazione-totale")]
    public IActionResult EliminazioneTotale(int idDocumento)
    {
        _current.RequireDocArchivio(Perm.Execute);
        var user = _current.RequireUser();
        // Total deletion shares MapDelete with the header delete, so both report identical codes
        // for the same status.
        return MapDelete(_repo.DeleteDocumentTotale(idDocumento, user.Id, _current.IsDocArchivioAdmin()));
    }

    /// <summary>
    /// Disabled and NotAdmin both give 403 with different texts; Linked and CheckedOut give 409,
    /// and HasRevisions gives 422.
    /// </summary>
    private IActionResult MapDelete(DocDeleteResult res) => res.Status switch
    {
        DocDeleteStatus.Ok => NoContent(),
        DocDeleteStatus.NotFound => NotFound(),
        DocDeleteStatus.NotAdmin => throw ApiException.Forbidden("Non si possiede il ruolo per eliminare questo documento"),
        DocDeleteStatus.Disabled => throw ApiException.Forbidden("L'eliminazione dei documenti è disabilitata"),
        DocDeleteStatus.HasRevisions => throw ApiException.Validation("documento", "Il documento ha delle revisioni e non può essere eliminato con «Elimina»"),
        DocDeleteStatus.Linked => throw ApiException.Conflict("Il documento è collegato o referenziato da altri documenti/moduli e non può essere eliminato"),
        DocDeleteStatus.CheckedOut => throw ApiException.Conflict("Il documento è estratto in modifica e non può essere eliminato"),
        _ => NotFound(),
    };

    /// <summary>
    /// Turns a preview reason into user text; null stays null. Statuses not listed, such as
    /// HasRevisions, get the generic "Impossibile eliminare il documento".
    /// </summary>
    private static string? DeleteReasonMessage(DocDeleteStatus? reason) => reason switch
    {
        null => null,
        DocDeleteStatus.Disabled => "L'eliminazione dei documenti è disabilitata",
        DocDeleteStatus.NotAdmin => "Non si possiede il ruolo per eliminare questo documento",
        DocDeleteStatus.NotFound => "Documento non trovato",
        DocDeleteStatus.Linked => "Il documento è collegato o referenziato da altri documenti/moduli e non può essere eliminato",
        DocDeleteStatus.CheckedOut => "Il documento è estratto in modifica e non può essere eliminato",
        _ => "Impossibile eliminare il documento",
    };

    /// <summary>
    /// Sposta un documento in un'altra cartella.
    /// 204 OK, 404 (documento/cartella non trovati o non spostabile), 403 (senza amministrazione).
    /// </summary>
    [HttpPost("cartelle/{idCartella:int}/sposta-documento")]
    public IActionResult SpostaDocumento(int idCartella, [FromBody] SpostaDocumentoRequest request)
    {
        _current.RequireDocArchivio(Perm.Execute);
        var user = _current.RequireUser();
        if (request is null || request.IdDocumento <= 0)
            throw ApiException.Validation("idDocumento", "Documento non valido");
        // NotMovable is reported as 404, the same as a missing document or folder, so the client
        // cannot tell the two apart.
        var result = _repo.MoveDocument(request.IdDocumento, idCartella, user.Id, _current.IsDocArchivioAdmin());
        return result.Status switch
        {
            DocMoveStatus.Ok => NoContent(),
            DocMoveStatus.NotFound => NotFound(),
            DocMoveStatus.NotMovable => NotFound(),
            DocMoveStatus.NotAdmin => throw ApiException.Forbidden("Non si possiede il ruolo di amministrazione sulla cartella di origine o di destinazione"),
            _ => NotFound(),
        };
    }

    /// <summary>
    /// Verifica un codice documento per il tipo: restituisce la cartella del duplicato, se esiste.
    /// </summary>
    [HttpGet("cartelle/{idCartella:int}/check-codice")]
    public IActionResult CheckCodice(int idCartella, [FromQuery] string codice, [FromQuery] int idTipo)
    {
        _current.RequireDocArchivio(Perm.Execute);
        // The duplicate lookup uses the code and the type only and always answers 200; the client
        // reads duplicateFolder from the body.
        var dup = _repo.CheckDuplicateCode(codice, idTipo);
        return Ok(new { duplicateFolder = dup });
    }

    /// <summary>
    /// Crea un documento senza file (sola testata). Da completare con la prima revisione.
    /// </summary>
    [HttpPost("cartelle/{idCartella:int}/documenti-testata")]
    public IActionResult CreaDocumentoTestata(int idCartella, [FromBody] DocCreateTestataBody body)
    {
        _current.RequireDocArchivio(Perm.Execute);
        var user = _current.RequireUser();
        // A header-only document still needs a type; the code, the description and the note go to
        // the repository, which enforces what the type requires.
        if (body.IdTipoDocumento <= 0)
            throw ApiException.Validation("idTipoDocumento", "Selezionare il tipo documento");
        // A null description becomes an empty string so the repository can report
        // DescriptionRequired.
        var input = new DocCreateHeaderInput(idCartella, body.IdTipoDocumento, body.Codice, body.Descrizione ?? "", body.Note);
        var result = _repo.CreateDocumentHeader(input, user.Id, _current.IsDocArchivioAdmin());
        return result.Status switch
        {
            DocCreateStatus.Ok => Ok(new { result.IdDocumento }),
            DocCreateStatus.NotAdmin => throw ApiException.Forbidden("Non si possiede il ruolo per inserire documenti in questa cartella"),
            DocCreateStatus.FolderNotFound => NotFound(),
            DocCreateStatus.TypeInvalid => throw ApiException.Validation("idTipoDocumento", "Tipo documento non valido"),
            DocCreateStatus.DuplicateCode => throw ApiException.Validation("codice", "Codice già presente nella cartella «" + result.DuplicateFolder + "»"),
            DocCreateStatus.CodeRequired => throw ApiException.Validation("codice", "Il codice è obbligatorio per questo tipo di documento"),
            DocCreateStatus.DescriptionRequired => throw ApiException.Validation("descrizione", "La descrizione è obbligatoria"),
            _ => NotFound(),
        };
    }

    /// <summary>Documenti presenti nella cartella selezionata, con query opzionale.</summary>
    [HttpGet("cartelle/{idCartella:int}/documenti")]
    public List<DocListItem> Documenti(int idCartella, [FromQuery] string? q, [FromQuery] bool soloAttivi = false)
    {
        _current.RequireDocArchivio(Perm.Execute);
        var user = _current.RequireUser();
        // The listing depends on the user, the admin flag, the employee id and the
        // obsolete-document privilege; soloAttivi defaults to false, so inactive documents are
        // included unless asked otherwise.
        return _repo.DocumentsInFolder(user.Id, _current.IsDocArchivioAdmin(), idCartella, q, soloAttivi,
                                       _current.CanSeeObsoleteDocs(), user.IdDipendente);
    }

    /// <summary>Ricerca documenti per codice/descrizione.</summary>
    [HttpGet("cerca")]
    public List<DocSearchItem> Cerca([FromQuery] string? q, [FromQuery] bool soloAttivi = false, [FromQuery] DocArchiveSource source = DocArchiveSource.DocMng, [FromQuery] string? template = null, [FromQuery] bool soloModelli = false, [FromQuery] bool soloElettronici = false)
    {
        _current.RequireDocArchivio(Perm.Execute);
        var user = _current.RequireUser();
        // Search arguments are positional and must follow Search's parameter order; the source
        // defaults to DocMng, as in Cartelle.
        return _repo.Search(
            user.Id,
            _current.IsDocArchivioAdmin(),
            ProfId,
            q,
            soloAttivi,
            user.IdDipendente,
            source,
            template,
            soloModelli,
            soloElettronici);
    }

    /// <summary>Revisioni del documento.</summary>
    [HttpGet("{idDocumento:int}/revisioni")]
    public List<DocRevisione> Revisioni(int idDocumento)
    {
        _current.RequireDocArchivio(Perm.Execute);
        var user = _current.RequireUser();
        var isAdmin = _current.IsDocArchivioAdmin();
        // The view check comes first; without it Revisioni is not called and the caller gets 403.
        if (!_repo.CanViewRevisioni(idDocumento, user.Id, isAdmin))
            throw ApiException.Forbidden(NoRoleMessage);
        return _repo.Revisioni(idDocumento, user.Id, isAdmin, user.IdDipendente);
    }

    /// <summary>Verifiche di una revisione.</summary>
    [HttpGet("revisioni/{idRevisione:int}/verifiche")]
    public List<DocVerifica> Verifiche(int idRevisione)
    {
        _current.RequireDocArchivio(Perm.Execute);
        var user = _current.RequireUser();
        var isAdmin = _current.IsDocArchivioAdmin();
        // Verifications of a revision require the same view right as its revision list.
        if (!_repo.CanViewRevisioniByRevision(idRevisione, user.Id, isAdmin))
            throw ApiException.Forbidden(NoRoleMessage);
        return _repo.Verifiche(idRevisione, user.Id, isAdmin);
    }

    /// <summary>Verificatori attesi che non hanno ancora verificato la revisione.</summary>
    [HttpGet("revisioni/{idRevisione:int}/verificatori-rimanenti")]
    public List<DocVerificatoreAtteso> VerificatoriRimanenti(int idRevisione)
    {
        _current.RequireDocArchivio(Perm.Execute);
        var user = _current.RequireUser();
        if (!_repo.CanViewRevisioniByRevision(idRevisione, user.Id, _current.IsDocArchivioAdmin()))
            throw ApiException.Forbidden(NoRoleMessage);
        // The admin flag is read again for the repository call; it is the same value used in the
        // view check.
        return _repo.VerificatoriAttesiRimanenti(idRevisione, user.Id, _current.IsDocArchivioAdmin());
    }

    /// <summary>Download del file principale (o del PDF pubblico) di una revisione.</summary>
    [HttpGet("revisioni/{idRevisione:int}/file")]
    public IActionResult DownloadRevisioneFile(int idRevisione, [FromQuery] bool inline = false, [FromQuery] bool pubblico = false)
    {
        _current.RequireDocArchivio(Perm.Execute);
        var user = _current.RequireUser();
        var isAdmin = _current.IsDocArchivioAdmin();
        // The view check on the revision comes before the download, and the export privilege is
        // checked afterwards, once the file name is known.
        if (!_repo.CanViewRevisioniByRevision(idRevisione, user.Id, isAdmin))
            throw ApiException.Forbidden(NoRoleMessage);
        // pubblico selects the public PDF kind instead of the main file; both kinds honour the
        // obsolete-document privilege.
        var blob = _repo.DownloadRevisioneFile(idRevisione,
                                               user.Id,
                                               isAdmin,
                                               _current.CanSeeObsoleteDocs(),
                                               pubblico ? DocArchivioRepository.OnlyOfficeFileKind.Pdf : DocArchivioRepository.OnlyOfficeFileKind.Main);
        if (blob is null) return NotFound();
        // Inline preview of a browser-previewable type is allowed to anyone with the module;
        // every other download requires the export privilege.
        if (!(inline && DocContentType.IsBrowserPreviewable(blob.FileName)) && !_current.CanExportDocuments())
            throw ApiException.Forbidden("Non si possiede il privilegio per esportare documenti");
        return FileResponse(blob, inline);
    }

    /// <summary>Apertura in modifica di una revisione nell'editor web.</summary>
    [HttpPost("revisioni/{idRevisione:int}/checkout")]
    public async Task<IActionResult> Checkout(int idRevisione, CancellationToken ct)
    {
        // Opens a revision for web editing: checkout first, then a possible legacy upgrade, and
        // the result tells the client whether to open the editor.
        _current.RequireDocArchivio(Perm.Execute);
        var user = _current.RequireUser();
        // The "web" tag marks this checkout as an editor session, as opposed to "web-dl" used by
        // CheckoutDownload.
        var result = _repo.CheckoutRevisionForDownload(idRevisione, user.Id, _current.IsDocArchivioAdmin(), "web");
        switch (result.Status)
        {
            case DocCheckoutStatus.Ok:
                // Opening for edit also upgrades a legacy .doc/.xls to .docx/.xlsx; a failed conversion
                // undoes the checkout and the editor is not opened.
                var conv = await UpgradeLegacyToOoxmlAsync(idRevisione, user.Id, ct);
                // A failed conversion undoes the checkout just taken, with false in the admin
                // position, and still answers 200 with openEditor=false so the client can show the
                // conversion outcome.
                if (conv is not null && conv.Fallita)
                {
                    _repo.UndoRevisionCheckout(idRevisione, user.Id, false);
                    return Ok(new { conv, openEditor = false });
                }
                // conv is null when no upgrade applied (not a legacy file, no file, or the editor
                // disabled); the editor opens in that case too.
                return Ok(new { conv, openEditor = true });
            case DocCheckoutStatus.AlreadyCheckedOut:
                throw ApiException.Conflict("Il documento è già estratto in modifica da un altro utente o client");
            case DocCheckoutStatus.FileUnavailable:
                throw ApiException.Validation("file", "Il file del documento non è valido");
            // Any other status, including unknown ones, becomes 403.
            default:
                throw ApiException.Forbidden("Non si possiede il ruolo per estrarre questa revisione");
        }
    }

    /// <summary>Upgrade-on-write: converts a legacy .doc/.xls main file to its .docx/.xlsx counterpart
    /// and replaces the stored main file. Returns null when not applicable (no file, non-legacy
    /// extension, editor disabled).</summary>
    private async Task<DocConversionResult?> UpgradeLegacyToOoxmlAsync(int idRevisione, int userId, CancellationToken ct)
    {
        // GetAutoPdfSource supplies the main file's id, extension, size and title; its admin flag
        // is read again from the current user.
        var src = _repo.GetAutoPdfSource(idRevisione, userId, _current.IsDocArchivioAdmin());
        // No source or a non-positive file id means the revision has no main file, and null is
        // returned.
        if (src is null || src.MainFileId <= 0) return null;
        // LegacyToOoxml returns the target extension for a legacy type or null, so non-legacy
        // files exit here with null.
        var target = OnlyOfficeConvert.LegacyToOoxml(src.MainExt);
        if (target is null) return null;
        var oo = OnlyOfficeSettings.Load(_cfg);
        // Only IsEnabled is checked, not EditEnabled, so upgrades still run when editing is off
        // but the Document Server is configured.
        if (!oo.IsEnabled) return null;
        // Normalises the reported source extension: " .DOC " becomes "doc".
        var fromExt = src.MainExt.Trim().TrimStart('.').ToLowerInvariant();
        // The size is formatted with the invariant culture so the string does not depend on the
        // server locale.
        var converted = await _converter.ConvertStoredFileAsync(oo, src.MainFileId, src.MainExt, target, src.Title, src.MainSize.ToString(CultureInfo.InvariantCulture), userId, ct);
        // A null conversion is reported as failed (Fallita=true) and the stored main file is left
        // untouched.
        if (converted is null) return new DocConversionResult(fromExt, target, src.Title, true);
        // On success the main file is replaced and its extension becomes "." + target, for example
        // ".docx".
        _repo.ReplaceMainFile(idRevisione, src.MainFileId, converted, "." + target);
        return new DocConversionResult(fromExt, target, src.Title, false);
    }

    /// <summary>
    /// Estrae in modifica una revisione e ne restituisce il file come download.
    /// </summary>
    [HttpPost("revisioni/{idRevisione:int}/checkout-download")]
    public IActionResult CheckoutDownload(int idRevisione)
    {
        _current.RequireDocArchivio(Perm.Execute);
        var user = _current.RequireUser();
        // Takes a "web-dl" checkout and returns the file as an attachment in the same response.
        var result = _repo.CheckoutRevisionForDownload(idRevisione, user.Id, _current.IsDocArchivioAdmin(), "web-dl");
        switch (result.Status)
        {
            // The guard means an Ok without a file falls to the default arm and returns 403.
            case DocCheckoutStatus.Ok when result.File is not null:
                return FileResponse(result.File, inline: false);
            case DocCheckoutStatus.AlreadyCheckedOut:
                throw ApiException.Conflict("Il documento è già estratto in modifica da un altro utente o client");
            case DocCheckoutStatus.FileUnavailable:
                throw ApiException.Validation("file", "Il file del documento non è valido");
            default:
                throw ApiException.Forbidden("Non è possibile estrarre questa revisione");
        }
    }

    /// <summary>Passa un'estrazione dell'utente a estrazione per download e restituisce il file.</summary>
    [HttpPost("revisioni/{idRevisione:int}/checkout-downgrade")]
    public IActionResult CheckoutDowngrade(int idRevisione)
    {
        _current.RequireDocArchivio(Perm.Execute);
        var user = _current.RequireUser();
        // Downgrade works only on the caller's own checkout; any status other than an Ok with a
        // file or FileUnavailable becomes 403.
        var result = _repo.DowngradeCheckoutToDownload(idRevisione, user.Id, _current.IsDocArchivioAdmin());
        return result.Status switch
        {
            DocCheckoutStatus.Ok when result.File is not null => FileResponse(result.File, inline: false),
            DocCheckoutStatus.FileUnavailable => throw ApiException.Validation("file", "Il file del documento non è valido"),
            _ => throw ApiException.Forbidden("Questa revisione non risulta estratta in modifica da te"),
        };
    }

    /// <summary>Archivia il file modificato di una revisione estratta.</summary>
    [HttpPost("revisioni/{idRevisione:int}/checkin")]
    [RequestSizeLimit(512L * 1024 * 1024)]
    public IActionResult Checkin(int idRevisione, IFormFile file, [FromQuery] bool allowExtensionChange = false)
    {
        _current.RequireDocArchivio(Perm.Execute);
        // The upload is read with DocUploadSize.Effective applied to MaxAllowedBytes rather than
        // EnsureDocSize, before the user is resolved.
        var body = DocumentiController.ReadFile(file, DocUploadSize.Effective(_docs.MaxAllowedBytes()));
        // The extension is passed without its dot, for example "docx", so the repository compares
        // it with the stored extension.
        var fileExt = Path.GetExtension(file.FileName).TrimStart('.');
        var user = _current.RequireUser();
        // allowExtensionChange lets the repository accept a different extension; when it is false
        // a mismatch comes back as ExtensionChanged and a 422.
        var status = _repo.CheckinRevision(idRevisione, user.Id, _current.IsDocArchivioAdmin(), fileExt, body, allowExtensionChange);
        // Any status other than Ok and ExtensionChanged is treated as the revision not being
        // checked out by this user in the browser and becomes 409.
        return status switch
        {
            DocCheckoutStatus.Ok => NoContent(),
            DocCheckoutStatus.ExtensionChanged => throw ApiException.Validation(
                "file", "Il file da archiviare deve mantenere la stessa estensione"),
            _ => throw ApiException.Conflict("La revisione non risulta estratta da questo utente nel browser"),
        };
    }

    /// <summary>Annulla un'estrazione dell'utente corrente.</summary>
    [HttpDelete("revisioni/{idRevisione:int}/checkout")]
    public IActionResult UndoCheckout(int idRevisione)
    {
        _current.RequireDocArchivio(Perm.Execute);
        var user = _current.RequireUser();
        // Any non-Ok status becomes 409; the message covers both a checkout owned by someone else
        // and one that is no longer active.
        var status = _repo.UndoRevisionCheckout(idRevisione, user.Id, _current.IsDocArchivioAdmin());
        if (status != DocCheckoutStatus.Ok)
            throw ApiException.Conflict("L'estrazione non appartiene a questo utente o non è più attiva");
        return NoContent();
    }

    /// <summary>Termina l'estrazione OnlyOffice dell'utente corrente.</summary>
    [HttpPost("revisioni/{idRevisione:int}/archive")]
    public IActionResult ArchiveOnlyOffice(int idRevisione)
    {
        _current.RequireDocArchivio(Perm.Execute);
        var user = _current.RequireUser();
        // Completion receives only the revision and the user id; no admin flag is passed, so it is
        // limited to the caller's own checkout.
        var status = _repo.CompleteRevisionCheckout(idRevisione, user.Id);
        if (status != DocCheckoutStatus.Ok)
            throw ApiException.Conflict("La revisione non risulta estratta da questo utente nel browser");
        return NoContent();
    }

    /// <summary>Verifica di una revisione, con eventuale approvazione.</summary>
    [HttpPost("revisioni/{idRevisione:int}/verifica")]
    [RequestSizeLimit(100L * 1024 * 1024)] // includes optional public PDF
    public async Task<IActionResult> Verifica(int idRevisione, [FromForm] string? note, [FromForm] string? dataValidita, [FromForm] string? dataApprovazione, [FromForm] List<int>? idVerificatoriAttesi, IFormFile? filePubblico, CancellationToken ct)
    {
        // Verification requests are capped at 100 MiB. requireAlsoApprove=true tells the auto-PDF
        // planning that this verification may also approve the revision.
        _current.RequireDocArchivio(Perm.Execute);
        var user = _current.RequireUser();
        // The dates are parsed inside the lambda, so an invalid date surfaces only when the
        // workflow write is attempted, after any inline PDF conversion has already run.
        return await ApproveAndCompleteAsync(idRevisione, user.Id, filePubblico, requireAlsoApprove: true,
            (pub, ext, deferred) => _repo.VerificaConAutoDistribuzione(idRevisione, user.Id, _current.IsDocArchivioAdmin(), note, ParseIsoDate(dataValidita), ParseIsoDate(dataApprovazione), pub, ext, idVerificatoriAttesi, deferred), ct);
    }

    /// <summary>Approvazione diretta di una revisione.</summary>
    [HttpPost("revisioni/{idRevisione:int}/approva")]
    [RequestSizeLimit(100L * 1024 * 1024)] // includes optional public PDF
    public async Task<IActionResult> Approva(int idRevisione, [FromForm] string? dataValidita, [FromForm] string? dataApprovazione, IFormFile? filePubblico, CancellationToken ct)
    {
        // Direct approval shares ApproveAndCompleteAsync with Verifica, differing in
        // requireAlsoApprove=false and in having no note or expected verifiers.
        _current.RequireDocArchivio(Perm.Execute);
        var user = _current.RequireUser();
        return await ApproveAndCompleteAsync(idRevisione, user.Id, filePubblico, requireAlsoApprove: false,
            (pub, ext, deferred) => _repo.ApprovaConAutoDistribuzione(idRevisione, user.Id, _current.IsDocArchivioAdmin(), ParseIsoDate(dataValidita), ParseIsoDate(dataApprovazione), pub, ext, deferred), ct);
    }

    /// <summary>Regenerates and stores the substitutions of a revision. 200 {updated}.</summary>
    [HttpPost("revisioni/{idRevisione:int}/genera-sostituzione")]
    public async Task<IActionResult> GeneraSostituzione(int idRevisione, CancellationToken ct)
    {
        _current.RequireDocArchivio(Perm.Execute);
        var user = _current.RequireUser();
        // Regeneration needs only the view right on the revision; updated is returned as produced
        // by GenerateAndStoreAsync.
        if (!_repo.CanViewRevisioniByRevision(idRevisione, user.Id, _current.IsDocArchivioAdmin()))
            throw ApiException.Forbidden(NoRoleMessage);
        var updated = await _subst.GenerateAndStoreAsync(idRevisione, user.Id, ct);
        return Ok(new { updated });
    }

    /// <summary>Read-only substitution preview as .docx, not persisted. 200 docx / 422 when unavailable.</summary>
    [HttpGet("revisioni/{idRevisione:int}/anteprima-sostituzione")]
    public async Task<IActionResult> AnteprimaSostituzione(int idRevisione, CancellationToken ct)
    {
        _current.RequireDocArchivio(Perm.Execute);
        var user = _current.RequireUser();
        if (!_repo.CanViewRevisioniByRevision(idRevisione, user.Id, _current.IsDocArchivioAdmin()))
            throw ApiException.Forbidden(NoRoleMessage);
        // A null preview becomes a 422 on revisione; the docx is returned as a download and
        // nothing is stored.
        var docx = await _subst.GeneratePreviewAsync(idRevisione, user.Id, ct);
        if (docx is null) throw ApiException.Validation("revisione", "Anteprima sostituzione non disponibile per questa revisione");
        return File(docx,
            "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
            "anteprima-sostituzione.docx");
    }

    /// <summary>Shared tail: automatic public PDF when needed, workflow write, then post-commit work.</summary>
    private async Task<IActionResult> ApproveAndCompleteAsync(int idRevisione, int userId, IFormFile? filePubblico, bool requireAlsoApprove,
        Func<byte[]?, string?, bool, DocWorkflowWriteResult> approve, CancellationToken ct)
    {
        // An uploaded public PDF takes precedence over the automatic one.
        var (pub, ext) = ReadOptionalFile(filePubblico);
        // Plan the automatic PDF, converting before the workflow write when it is inline.
        var autoMoment = DocAutoPdfMoment.None;
        // The automatic PDF is planned only when no public PDF was uploaded; with an upload,
        // autoMoment stays None and nothing is converted.
        if (pub is null)
        {
            // The source may be null; Decide receives it with two flags computed from its
            // extension: PDF convertibility, and whether substitution is enabled and the file can
            // be opened by the builder.
            var src = _repo.GetAutoPdfSource(idRevisione, userId, _current.IsDocArchivioAdmin());
            autoMoment = DocAutoPdfPlan.Decide(src, requireAlsoApprove,
                OnlyOfficeConverter.IsConvertibleToPdf(src?.MainExt),
                _subst.Enabled && DocSubstitutionService.IsBuilderOpenable(src?.MainExt));
            // An Inline decision means the PDF is produced now and written with the approval
            // itself.
            var autoPdf = autoMoment == DocAutoPdfMoment.Inline;
            if (autoPdf)
            {
                var auto = await ConvertStoredToPdfAsync(src!.MainFileId, src.MainExt, src.MainSize, src.Title, userId, ct);
                // A failed inline conversion leaves pub null and the approval still proceeds, just
                // without a public PDF.
                if (auto is not null) { pub = auto; ext = ".pdf"; }
            }
        }
        // For a Deferred decision the workflow write is told to expect a PDF later, and
        // CompleteDeferredApprovalAsync supplies it after the commit.
        var deferred = autoMoment == DocAutoPdfMoment.Deferred; // PDF produced after the workflow write
        // The lambda runs the actual verification or approval; its status is checked before any
        // post-commit work.
        var result = approve(pub, ext, deferred);
        // On failure the mapped exception is thrown, so substitution regeneration and the deferred
        // step never run for a rejected write.
        if (result.Status != DocWorkflowStatus.Ok) throw MapWorkflowError(result.Status);

        // Regenerate substitutions after the workflow write.
        await _subst.GenerateAndStoreAsync(idRevisione, userId, CancellationToken.None);
        // On the deferred path the email draft comes from the deferred completion, which is null
        // if that step failed; otherwise it comes from the workflow result.
        var autoDraft = deferred ? await CompleteDeferredApprovalAsync(idRevisione, userId) : result.EmailDraft;
        // The draft is sent only to users with the email privilege; others get an empty 200.
        return Ok(_current.CanEmailDocuments() ? autoDraft : null);
    }

    /// <summary>Converts a stored file to PDF with the configured Document Server.</summary>
    private Task<byte[]?> ConvertStoredToPdfAsync(int fileId, string ext, int size, string title, int userId, CancellationToken ct)
        => _converter.ConvertStoredFileAsync(OnlyOfficeSettings.Load(_cfg), fileId, ext, "pdf",
            title, size.ToString(CultureInfo.InvariantCulture), userId, ct);

    /// <summary>Completes a deferred approval: converts the snapped source to PDF, then writes the
    /// public PDF and the automatic distribution. Failures are logged; the approval is never undone.</summary>
    private async Task<DocDistribuzioneEmailDraft?> CompleteDeferredApprovalAsync(int idRevisione, int userId)
    {
        // pdf stays null when there is no snapshot, the extension is not convertible, or
        // conversion throws; the completion call below still runs with null.
        byte[]? pdf = null;
        try
        {
            // The snapshot taken at approval time, not the current main file, is what gets
            // converted.
            var snap = _repo.GetDeferredPdfSource(idRevisione);
            // The conversion uses CancellationToken.None, so it is not interrupted when the client
            // disconnects after the commit.
            if (snap is not null && OnlyOfficeConverter.IsConvertibleToPdf(snap.Ext))
                pdf = await ConvertStoredToPdfAsync(snap.FileId, snap.Ext, snap.Size, snap.Title, userId, CancellationToken.None);
        }
        catch (Exception ex) { _log?.LogWarning(ex, "Automatic public PDF skipped for approved revision {Rev}", idRevisione); }
        // Completion errors are logged and turn into a null draft; the approval already written
        // stays in place.
        try { return _repo.CompletaApprovazioneDifferita(idRevisione, userId, pdf); }
        catch (Exception ex) { _log?.LogError(ex, "Revision {Rev} is approved but its public PDF and automatic distribution were not written", idRevisione); return null; }
    }

    /// <summary>
    /// Blank input gives null. Any other text is parsed with the invariant culture, and text that
    /// does not parse fails with 422 keyed on "data", whichever field it came from.
    /// </summary>
    private static DateTime? ParseIsoDate(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return null;
        if (!DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d))
            throw ApiException.Validation("data", "Data non valida");
        return d;
    }

    // (null, null) when no file is present.
    private (byte[]?, string?) ReadOptionalFile(IFormFile? file)
        => file is null || file.Length == 0 ? (null, null) : (DocumentiController.ReadFile(file, DocUploadSize.Effective(_docs.MaxAllowedBytes())), Path.GetExtension(file.FileName));

    /// <summary>Annulla le verifiche in corso.</summary>
    [HttpPost("revisioni/{idRevisione:int}/annulla-verifiche")]
    public IActionResult AnnullaVerifiche(int idRevisione)
    {
        _current.RequireDocArchivio(Perm.Execute);
        var user = _current.RequireUser();
        // Both the verification resets and AnnullaApprovazione map failures through
        // MapWorkflowError, so the same status gives the same message.
        var status = _repo.AnnullaVerifiche(idRevisione, user.Id, _current.IsDocArchivioAdmin());
        if (status != DocWorkflowStatus.Ok) throw MapWorkflowError(status);
        return NoContent();
    }

    /// <summary>Rimuove unicamente la verifica dell'utente corrente.</summary>
    [HttpPost("revisioni/{idRevisione:int}/annulla-mia-verifica")]
    public IActionResult AnnullaMiaVerifica(int idRevisione)
    {
        _current.RequireDocArchivio(Perm.Execute);
        var user = _current.RequireUser();
        // Only the caller's own verification is removed; failures map through MapWorkflowError.
        var status = _repo.AnnullaMiaVerifica(idRevisione, user.Id, _current.IsDocArchivioAdmin());
        if (status != DocWorkflowStatus.Ok) throw MapWorkflowError(status);
        return NoContent();
    }

    /// <summary>
    /// Annulla un'approvazione non ancora distribuita. Senza conferma, se serve conferma risponde
    /// 200 needsDistribConfirm=true senza scrivere: il client ripropone con confirm=true.
    /// </summary>
    [HttpPost("revisioni/{idRevisione:int}/annulla-approvazione")]
    public IActionResult AnnullaApprovazione(int idRevisione, [FromBody] AnnullaApprovazioneRequest body)
    {
        _current.RequireDocArchivio(Perm.Execute);
        var user = _current.RequireUser();
        // A missing body means Confirm=false, so the first call without a body only asks whether
        // confirmation is needed.
        var status = _repo.AnnullaApprovazione(idRevisione, user.Id, _current.IsDocArchivioAdmin(), body?.Confirm ?? false);
        // NeedsDistribConfirm is a 200 with needsDistribConfirm=true and nothing written; Ok
        // returns false; other statuses are thrown through MapWorkflowError.
        return status switch
        {
            DocWorkflowStatus.Ok => Ok(new AnnullaApprovazioneResult(false)),
            DocWorkflowStatus.NeedsDistribConfirm => Ok(new AnnullaApprovazioneResult(true)),
            _ => throw MapWorkflowError(status),
        };
    }

    /// <summary>
    /// Returns exceptions rather than throwing them, so callers write "throw
    /// MapWorkflowError(...)". NotFound here becomes ApiException.NotFound with a message, not the
    /// bare NotFound() result the other mappers use.
    /// </summary>
    private static Exception MapWorkflowError(DocWorkflowStatus status) => status switch
    {
        DocWorkflowStatus.NotFound => ApiException.NotFound("Revisione non trovata"),
        DocWorkflowStatus.NotAdmin => ApiException.Forbidden("Non si possiede il ruolo per questa operazione"),
        DocWorkflowStatus.CheckedOut => ApiException.Conflict("La revisione è estratta in modifica"),
        DocWorkflowStatus.AlreadyVerified => ApiException.Conflict("Hai già verificato questa revisione"),
        DocWorkflowStatus.Distributed => ApiException.Conflict("Non è possibile annullare l'approvazione di una revisione distribuita"),
        _ => ApiException.Conflict("Lo stato della revisione non consente questa operazione"),
    };

    /// <summary>Esporta in un file zip tutti i documenti della cartella e delle sottocartelle.</summary>
    [HttpGet("cartelle/{idCartella:int}/esporta")]
    public IActionResult EsportaCartella(int idCartella)
    {
        // The export privilege is checked before the user is resolved and before any file is read.
        _current.RequireDocArchivio(Perm.Execute);
        if (!_current.CanExportDocuments())
            throw ApiException.Forbidden("Non si possiede il privilegio per esportare documenti");
        var user = _current.RequireUser();
        var (rootName, blobs) = _repo.ExportFolderFiles(idCartella,
                                                        user.Id,
                                                        _current.IsDocArchivioAdmin(),
                                                        _current.CanSeeObsoleteDocs());
        // An empty blob list, because the folder is missing, unreadable or empty, becomes 404
        // rather than an empty zip.
        if (blobs.Count == 0) return NotFound();

        // The whole zip is built in memory; leaveOpen keeps the stream usable after the archive is
        // disposed.
        using var ms = new MemoryStream();
        // Disposing the archive at the end of this block writes the zip directory, so ToArray must
        // be called after the block, not inside it.
        using (var zip = new System.IO.Compression.ZipArchive(ms, System.IO.Compression.ZipArchiveMode.Create, leaveOpen: true))
        {
            // Disambiguate duplicate entry names.
            var used = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var blob in blobs)
            {
                var name = blob.FileName;
                if (used.TryGetValue(name, out var n))
                {
                    // The count for the original name is bumped before the new name is built, so
                    // the suffix is the occurrence number, starting at 2.
                    used[name] = n + 1;
                    var ext = Path.GetExtension(name);
                    name = Path.GetFileNameWithoutExtension(name) + " (" + (n + 1) + ")" + ext;
                }
                else used[name] = 1;
                var entry = zip.CreateEntry(name, System.IO.Compression.CompressionLevel.Optimal);
                using var s = entry.Open();
                s.Write(blob.Bytes, 0, blob.Bytes.Length);
            }
        }

        // A blank root name gives "documenti.zip"; otherwise the name is "Documenti - " followed
        // by the root folder name.
        var zipName = string.IsNullOrWhiteSpace(rootName)
            ? "documenti.zip"
            : "Documenti - " + rootName + ".zip";

        return new FileContentResult(ms.ToArray(), "application/zip")
        {
            FileDownloadName = zipName,
        };
    }

    /// <summary>Esporta in un file zip i documenti indicati, nell'ordine selezionato.</summary>
    [HttpPost("esporta-documenti")]
    public IActionResult EsportaDocumenti([FromBody] EsportaDocumentiRequest input)
    {
        _current.RequireDocArchivio(Perm.Execute);
        if (!_current.CanExportDocuments())
            throw ApiException.Forbidden("Non si possiede il privilegio per esportare documenti");
        // A missing body, a null list and an empty list all fail with the same 422.
        if (input?.IdDocumenti is null || input.IdDocumenti.Count == 0)
            throw ApiException.Validation("idDocumenti", "Selezionare almeno un documento");
        // At most 1000 ids per request are accepted; the check runs before any repository work.
        if (input.IdDocumenti.Count > 1000)
            throw ApiException.Validation("idDocumenti", "È possibile esportare al massimo 1000 documenti alla volta");

        var user = _current.RequireUser();
        // Files come back in the selected order and are added to the zip in that order.
        var blobs = _repo.ExportSelectedDocumentFiles(input.IdDocumenti, user.Id, _current.IsDocArchivioAdmin(), _current.CanSeeObsoleteDocs());
        if (blobs.Count == 0) return NotFound();

        using var ms = new MemoryStream();
        using (var zip = new System.IO.Compression.ZipArchive(ms, System.IO.Compression.ZipArchiveMode.Create, leaveOpen: true))
        {
            // Same duplicate-name scheme as EsportaCartella; the two loops must be changed
            // together to keep entry names consistent.
            var used = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var blob in blobs)
            {
                var name = blob.FileName;
                if (used.TryGetValue(name, out var n))
                {
                    used[name] = n + 1;
                    var ext = Path.GetExtension(name);
                    name = Path.GetFileNameWithoutExtension(name) + " (" + (n + 1) + ")" + ext;
                }
                else used[name] = 1;
                var entry = zip.CreateEntry(name, System.IO.Compression.CompressionLevel.Optimal);
                using var s = entry.Open();
                s.Write(blob.Bytes, 0, blob.Bytes.Length);
            }
        }

        // The zip name is fixed, since a selection has no single root folder.
        return new FileContentResult(ms.ToArray(), "application/zip")
        {
            FileDownloadName = "Documenti selezionati.zip",
        };
    }

    /// <summary>Tipi documento disponibili.</summary>
    [HttpGet("tipi-documento")]
    public List<DocTipoDocumento> TipiDocumento()
    {
        _current.RequireDocArchivio(Perm.Execute);
        return _repo.TipiDocumento();
    }

    /// <summary>Lookup tipi documento.</summary>
    [HttpGet("tipi-documento/lookup")]
    public List<DocTipoLookup> TipiDocumentoLookup()
    {
        _current.RequireDocArchivio(Perm.Execute);
        return _repo.TipiDocumentoLookup();
    }

    /// <summary>Auto-distribution rules of a folder.</summary>
    [HttpGet("cartelle/{idCartella:int}/auto-distribuzione")]
    public ActionResult<List<DocAutoDistribRule>> AutoDistribuzione(int idCartella)
    {
        _current.RequireDocArchivio(Perm.Execute);
        var user = _current.RequireUser();
        // The version is read before the rules and published only when the folder is found,
        // matching Ruoli.
        var version = _repo.AutoDistribuzioneVersion(idCartella);
        var result = _repo.AutoDistribuzione(idCartella, user.Id, _current.IsDocArchivioAdmin());
        if (result is null) return NotFound();
        DataVersionHttp.PublishVersion(this, version);
        return Ok(result);
    }

    /// <summary>Distribution lists.</summary>
    [HttpGet("liste-distribuzione")]
    public List<DocListaLookup> ListeDistribuzione()
    {
        _current.RequireDocArchivio(Perm.Execute);
        return _repo.ListeDistribuzione();
    }

    /// <summary>Saves the auto-distribution rules of a folder. 204/403/404/422.</summary>
    [HttpPost("cartelle/{idCartella:int}/auto-distribuzione")]
    public IActionResult SalvaAutoDistribuzione(int idCartella, [FromBody] DocAutoDistribSaveInput input)
    {
        _current.RequireDocArchivio(Perm.Execute);
        var user = _current.RequireUser();
        // A null body is replaced by a default input with false, a null list id and an empty rule
        // list.
        var res = _repo.SaveAutoDistribuzione(idCartella, input ?? new(false, null, new()),
            user.Id, _current.IsDocArchivioAdmin(), DataVersionHttp.SentVersion(this));
        // The version is published whatever the outcome, so a client that hits a conflict gets the
        // current version.
        DataVersionHttp.PublishVersion(this, res.Version);
        return res.Status switch
        {
            DocAutoDistribStatus.Ok => NoContent(),
            DocAutoDistribStatus.NotAdmin => throw ApiException.Forbidden("Non si possiede il ruolo di amministrazione sulla cartella"),
            DocAutoDistribStatus.InvalidList => throw ApiException.Validation("idLista", "Selezionare una lista di distribuzione valida"),
            _ => NotFound(),
        };
    }

    /// <summary>Quick distribution users; admin-only.</summary>
    [HttpGet("distrib-rapida/utenti")]
    public List<DocDistribRapidaUser> DistribRapidaUtenti()
    {
        _current.RequireDocArchivio(Perm.Execute);
        // The admin check is done in the controller, before the repository is called.
        if (!_current.IsDocArchivioAdmin())
            throw ApiException.Forbidden("Solo l'amministratore del modulo può usare la distribuzione rapida");
        return _repo.DistribRapidaUtenti();
    }

    /// <summary>Users lookup; admin-only.</summary>
    [HttpGet("utenti")]
    public List<DocUtenteLookup> Utenti()
    {
        _current.RequireDocArchivio(Perm.Execute);
        // The users lookup is admin-only; the 403 text refers to obsolescence editing.
        if (!_current.IsDocArchivioAdmin())
            throw ApiException.Forbidden("Solo l'amministratore del modulo può modificare l'obsolescenza");
        return _repo.Utenti();
    }

    /// <summary>Quick distribution of the documents of a folder to the selected recipients.</summary>
    [HttpPost("cartelle/{idCartella:int}/distrib-rapida")]
    public IActionResult DistribuzioneRapida(int idCartella, [FromBody] DocDistribRapidaInput input)
    {
        _current.RequireDocArchivio(Perm.Execute);
        var user = _current.RequireUser();
        // A null body becomes an input with false and an empty recipient list, which the
        // repository reports as EmptySelection.
        var result = _repo.DistribuzioneRapida(idCartella, input ?? new(false, new()),
            user.Id, _current.IsDocArchivioAdmin());
        return result.Status switch
        {
            DocDistribRapidaStatus.Ok => Ok(new { destinatari = result.Destinatari, documenti = result.Documenti }),
            DocDistribRapidaStatus.NotAdmin => throw ApiException.Forbidden("Solo l'amministratore del modulo può usare la distribuzione rapida"),
            DocDistribRapidaStatus.EmptySelection => throw ApiException.Validation("idDipendenti", "Selezionare almeno un destinatario"),
            _ => NotFound(),
        };
    }

    /// <summary>Distributed documents with the selected filter (default "ame").</summary>
    [HttpGet("distribuiti")]
    public List<DocDistribuitoItem> Distribuiti([FromQuery] string filter = "ame")
    {
        _current.RequireDocArchivio(Perm.Execute);
        var user = _current.RequireUser();
        // Lowercased "dame", "tutti" and "tuttiame" pass through; "ame", any other value and a
        // null all become "ame". "TUTTI" is forwarded as "tutti".
        var f = filter?.ToLowerInvariant() switch { "dame" or "tutti" or "tuttiame" => filter.ToLowerInvariant(), "ame" => "ame", _ => "ame" };
        return _repo.DocumentiDistribuiti(f, user.Id, _current.IsDocArchivioAdmin());
    }

    /// <summary>Distributions of one revision.</summary>
    [HttpGet("revisioni/{idRevisione:int}/distribuiti")]
    public List<DocDistribuitoItem> DistribuitaRevisione(int idRevisione)
    {
        _current.RequireDocArchivio(Perm.Execute);
        var user = _current.RequireUser();
        // The distributions of a revision need only its view right; the repository call itself
        // gets no user.
        if (!_repo.CanViewRevisioniByRevision(idRevisione, user.Id, _current.IsDocArchivioAdmin()))
            throw ApiException.Forbidden(NoRoleMessage);
        return _repo.DistribuitaRevisione(idRevisione);
    }

    /// <summary>Properties of a document.</summary>
    [HttpGet("{idDocumento:int}/proprieta")]
    public ActionResult<DocProprieta> Proprieta(int idDocumento)
    {
        _current.RequireDocArchivio(Perm.Execute);
        var user = _current.RequireUser();
        // As in Ruoli, the version is read before the properties and published only when they are
        // found.
        var version = _repo.ProprietaVersion(idDocumento);
        var result = _repo.Proprieta(idDocumento, user.Id, _current.IsDocArchivioAdmin());
        if (result is null) return NotFound();
        DataVersionHttp.PublishVersion(this, version);
        return Ok(result);
    }

    /// <summary>Saves the properties of a document. 204/403/404/422.</summary>
    [HttpPut("{idDocumento:int}/proprieta")]
    public IActionResult SalvaProprieta(int idDocumento, [FromBody] DocProprietaUpdateInput input)
    {
        _current.RequireDocArchivio(Perm.Execute);
        var user = _current.RequireUser();
        // A null body is replaced by a default with eight positional values; the empty string lets
        // the repository report DescriptionRequired.
        var result = _repo.SaveProprieta(idDocumento, input ?? new(null, "", null, false, null, null, null, null),
            user.Id, _current.IsDocArchivioAdmin(), DataVersionHttp.SentVersion(this));
        if (result.Status == DocProprietaStatus.Ok)
            DataVersionHttp.PublishVersion(this, result.Version);
        return result.Status switch
        {
            DocProprietaStatus.Ok => NoContent(),
            DocProprietaStatus.NotAdmin => throw ApiException.Forbidden("Non si possiede il permesso di modifica su questo documento"),
            DocProprietaStatus.CheckedOut => throw ApiException.Validation("documento", "Il documento è estratto in modifica e non può essere modificato"),
            DocProprietaStatus.DuplicateCode => throw ApiException.Validation("codice", "Codice già usato da un documento della cartella «" + result.DuplicateFolder + "»"),
            DocProprietaStatus.TypeInvalid => throw ApiException.Validation("idTipoDocumento", "Tipo documento non valido"),
            DocProprietaStatus.DescriptionRequired => throw ApiException.Validation("descrizione", "La descrizione è obbligatoria"),
            _ => NotFound(),
        };
    }

    /// <summary>Assigned document tags.</summary>
    [HttpGet("{idDocumento:int}/tag")]
    public List<DocTag> Tag(int idDocumento)
    {
        _current.RequireDocArchivio(Perm.Execute);
        var user = _current.RequireUser();
        var admin = _current.IsDocArchivioAdmin();
        // The version is published only when the user can read the document, yet the tag list is
        // requested in every case and the repository decides what a non-reader gets.
        if (_repo.CanRead(idDocumento, user.Id, admin))
            DataVersionHttp.PublishVersion(this, _repo.TagVersion(idDocumento));
        return _repo.Tag(idDocumento, user.Id, admin);
    }

    /// <summary>Lookup of the tag types available for a document.</summary>
    [HttpGet("{idDocumento:int}/tag/tipi")]
    public List<DocTagLookup> TagTypes(int idDocumento)
    {
        _current.RequireDocArchivio(Perm.Execute);
        var user = _current.RequireUser();
        if (!_repo.CanRead(idDocumento, user.Id, _current.IsDocArchivioAdmin()))
            throw ApiException.Forbidden("Non si possiede il permesso di lettura su questo documento");
        // Tag types need read access; the version is published with them so a later save can be
        // checked.
        DataVersionHttp.PublishVersion(this, _repo.TagVersion(idDocumento));
        return _repo.TagTypes(idDocumento);
    }

    /// <summary>Saves the document tags. 204/403/404/422.</summary>
    [HttpPut("{idDocumento:int}/tag")]
    public IActionResult SalvaTag(int idDocumento, [FromBody] DocTagSaveInput input)
    {
        _current.RequireDocArchivio(Perm.Execute);
        var user = _current.RequireUser();
        // A null body becomes an empty tag list, and the version is published regardless of the
        // outcome.
        var result = _repo.SaveTag(idDocumento, input ?? new(new()),
            user.Id, _current.IsDocArchivioAdmin(), DataVersionHttp.SentVersion(this));
        DataVersionHttp.PublishVersion(this, result.Version);
        return result.Status switch
        {
            DocTagStatus.Ok => NoContent(),
            DocTagStatus.NotAdmin => throw ApiException.Forbidden("Non si possiede il permesso di modifica su questo documento"),
            DocTagStatus.InvalidTag => throw ApiException.Validation("idTipiTag", "Tag non valido"),
            _ => NotFound(),
        };
    }

    /// <summary>Linked documents.</summary>
    [HttpGet("{idDocumento:int}/collegati")]
    public List<DocCollegato> Collegati(int idDocumento)
    {
        _current.RequireDocArchivio(Perm.Execute);
        var user = _current.RequireUser();
        return _repo.Collegati(idDocumento, user.Id, _current.IsDocArchivioAdmin());
    }

    /// <summary>Adds linked documents.</summary>
    [HttpPost("{idDocumento:int}/collegati")]
    public IActionResult AddCollegati(int idDocumento, [FromBody] DocCollegatoAddInput input)
    {
        _current.RequireDocArchivio(Perm.Execute);
        var user = _current.RequireUser();
        // A null body becomes an empty id list with a null note; the number actually added is
        // returned.
        var result = _repo.AddCollegati(idDocumento, input ?? new(new(), null), user.Id, _current.IsDocArchivioAdmin());
        return result.Status switch
        {
            DocCollegatoStatus.Ok => Ok(new { added = result.Added }),
            DocCollegatoStatus.NotAdmin => throw ApiException.Forbidden(
                "Non si possiede il permesso di modifica su questo documento"),
            _ => NotFound(),
        };
    }

    /// <summary>Deletes a document link.</summary>
    [HttpDelete("{idDocumento:int}/collegati")]
    public IActionResult DeleteCollegato(int idDocumento, [FromBody] DocCollegatoDeleteInput input)
    {
        _current.RequireDocArchivio(Perm.Execute);
        var user = _current.RequireUser();
        // A null body becomes link id 0 with direction "uscente", which the repository then
        // resolves as not found.
        var result = _repo.DeleteCollegato(idDocumento,
            input ?? new(0, "uscente"), user.Id, _current.IsDocArchivioAdmin());
        return result.Status switch
        {
            DocCollegatoStatus.Ok => NoContent(),
            DocCollegatoStatus.NotAdmin => throw ApiException.Forbidden(
                "Non si possiede il permesso di modifica su questo documento"),
            _ => NotFound(),
        };
    }

    /// <summary>Revisions that reference the document (read-only).</summary>
    [HttpGet("{idDocumento:int}/collegamenti")]
    public List<DocCollegamento> Collegamenti(int idDocumento)
    {
        _current.RequireDocArchivio(Perm.Execute);
        var user = _current.RequireUser();
        return _repo.Collegamenti(idDocumento, user.Id, _current.IsDocArchivioAdmin());
    }

    /// <summary>Distributions of the document.</summary>
    [HttpGet("{idDocumento:int}/distribuzione")]
    public List<DocDistribuzione> Distribuzione(int idDocumento)
    {
        _current.RequireDocArchivio(Perm.Execute);
        var user = _current.RequireUser();
        var isAdmin = _current.IsDocArchivioAdmin();
        // The distribution list needs CanViewDistribuzione, a separate right from viewing
        // revisions.
        if (!_repo.CanViewDistribuzione(idDocumento, user.Id, isAdmin))
            throw ApiException.Forbidden(NoRoleMessage);
        return _repo.Distribuzione(idDocumento, user.Id, isAdmin);
    }

    /// <summary>Creates a free distribution of a revision.</summary>
    [HttpPost("revisioni/{idRevisione:int}/distribuzioni/libera")]
    public IActionResult CreaDistribuzioneLibera(int idRevisione,
                                                 [FromBody] DocDistribuzioneCreateInput input)
    {
        _current.RequireDocArchivio(Perm.Execute);
        var user = _current.RequireUser();
        // Internal recipients are filtered by the caller's visibility context.
        var v = _repo.CreateDistribuzioneLibera(idRevisione,
            input ?? new(null, new(), null), user.Id, _current.IsDocArchivioAdmin(), _visibility.Create());
        return v.Status switch
        {
            DocDistribuzioneWriteStatus.Ok => Ok(new { idDistribuzione = v.IdDistribuzione }),
            DocDistribuzioneWriteStatus.NotAdmin => throw ApiException.Forbidden("Non si possiede il ruolo Distribuzione sulla cartella"),
            DocDistribuzioneWriteStatus.InvalidState => throw ApiException.Conflict("La revisione deve essere approvata e non archiviata"),
            DocDistribuzioneWriteStatus.NoInternalRecipients => throw ApiException.Validation("interni", "Selezionare almeno un destinatario"),
            DocDistribuzioneWriteStatus.InvalidInternalRecipient => throw ApiException.Validation("interni", "Uno dei destinatari non è valido"),
            _ => NotFound(),
        };
    }

    /// <summary>Updates the note of a document link.</summary>
    [HttpPut("{idDocumento:int}/collegati/note")]
    public IActionResult UpdateCollegatoNote(int idDocumento, [FromBody] DocCollegatoNoteInput input)
    {
        _current.RequireDocArchivio(Perm.Execute);
        var user = _current.RequireUser();
        // The input is forwarded even when null; the repository handles that case.
        var result = _repo.UpdateCollegatoNote(idDocumento, input, user.Id, _current.IsDocArchivioAdmin());
        return result.Status switch
        {
            DocCollegatoStatus.Ok => NoContent(),
            DocCollegatoStatus.NotAdmin => throw ApiException.Forbidden(
                "Non si possiede il permesso di modifica su questo collegamento"),
            _ => NotFound(),
        };
    }

    /// <summary>Seed of the message form of a revision.</summary>
    [HttpGet("revisioni/{idRevisione:int}/messaggio")]
    public ActionResult<DocMessaggioSeed> MessaggioSeed(int idRevisione)
    {
        _current.RequireDocArchivio(Perm.Execute);
        var user = _current.RequireUser();
        // A null seed, meaning no revision or no access, becomes 404.
        var seed = _repo.MessaggioSeed(idRevisione, user.Id, _current.IsDocArchivioAdmin());
        return seed is null ? NotFound() : Ok(seed);
    }

    /// <summary>Sends a system message about a revision.</summary>
    [HttpPost("revisioni/{idRevisione:int}/messaggio")]
    public IActionResult SendMessaggio(int idRevisione, [FromBody] DocMessaggioSendInput input)
    {
        _current.RequireDocArchivio(Perm.Execute);
        var user = _current.RequireUser();
        // Any status other than Ok and EmptySelection becomes 404.
        return _repo.SendMessaggio(idRevisione, input, user.Id, _current.IsDocArchivioAdmin()) switch
        {
            DocMessaggioStatus.Ok => NoContent(),
            DocMessaggioStatus.EmptySelection => throw ApiException.Validation("idUtenti", "Selezionare almeno un destinatario valido"),
            _ => NotFound(),
        };
    }

    /// <summary>Validates a document: null = not found; non-empty message = validation error.</summary>
    [HttpGet("{idDocumento:int}/valida")]
    public IActionResult ValidateDocument(int idDocumento)
    {
        _current.RequireDocArchivio(Perm.Execute);
        var user = _current.RequireUser();
        // null means the document was not found (404), an empty string means valid (204), and any
        // other text is the 422 message.
        var reason = _repo.ValidateDocument(idDocumento, user.Id, _current.IsDocArchivioAdmin());
        if (reason is null) return NotFound();
        if (reason.Length > 0) throw ApiException.Validation("documento", reason);
        return NoContent();
    }

    /// <summary>
    /// Sends a message with uploaded attachments (max 20 MB each).
    /// </summary>
    [HttpPost("revisioni/{idRevisione:int}/messaggio-con-allegati")]
    [RequestSizeLimit(50 * 1024 * 1024)]
    public async Task<IActionResult> SendMessaggioConAllegati(int idRevisione, [FromForm] string idUtenti, [FromForm] string? oggetto, [FromForm] string? testo, [FromForm] List<IFormFile> allegati)
    {
        // The whole request is capped at 50 MiB (52,428,800 bytes), below the 512 MiB of the
        // document uploads.
        _current.RequireDocArchivio(Perm.Execute);
        var user = _current.RequireUser();
        // idUtenti is a comma list: "3, 7,x,0" gives [3, 7], since unparsable entries become 0 and
        // non-positive ids are dropped.
        var ids = idUtenti.Split(',', StringSplitOptions.RemoveEmptyEntries)
                          .Select(x => int.TryParse(x, out var v) ? v : 0).Where(x => x > 0).ToList();
        var files = new List<DocMessaggioAttachment>();
        foreach (var f in allegati ?? Enumerable.Empty<IFormFile>())
            if (f.Length > 0)
            {
                // Zero-length attachments are skipped; anything over 20 MiB (20,971,520 bytes)
                // fails with 422 naming the file.
                if (f.Length > 20 * 1024 * 1024)
                    throw ApiException.Validation("allegati", $"L'allegato {f.FileName} supera 20 MB");
                await using var ms = new MemoryStream();
                // The copy follows the request abort token, so a client disconnect stops
                // buffering.
                await f.CopyToAsync(ms, HttpContext.RequestAborted);
                // Path.GetFileName keeps only the last segment of the uploaded name, dropping any
                // client directory part.
                files.Add(new DocMessaggioAttachment(Path.GetFileName(f.FileName), ms.ToArray()));
            }
        return _repo.SendMessaggio(idRevisione, new DocMessaggioSendInput(ids, oggetto, testo), user.Id, _current.IsDocArchivioAdmin(), files) switch
        {
            DocMessaggioStatus.Ok => NoContent(),
            DocMessaggioStatus.EmptySelection => throw ApiException.Validation("idUtenti", "Selezionare almeno un destinatario valido"),
            _ => NotFound(),
        };
    }

    /// <summary>Seed of the free distribution form by origin (revisione or lista).</summary>
    [HttpGet("revisioni/{idRevisione:int}/distribuzioni/seed")]
    public ActionResult<DocDistribuzioneSeed> SeedDistribuzione(int idRevisione,
                                                                [FromQuery] string origine,
                                                                [FromQuery] int? idLista)
    {
        _current.RequireDocArchivio(Perm.Execute);
        // Internal recipients are filtered by the caller's visibility context.
        var v = _repo.DistribuzioneSeed(idRevisione, origine, idLista,
            _current.RequireUser().Id, _current.IsDocArchivioAdmin(), _visibility.Create());
        return v.Status switch
        {
            DocDistribuzioneWriteStatus.Ok => Ok(v.Seed),
            DocDistribuzioneWriteStatus.NotAdmin => throw ApiException.Forbidden("Non si possiede il ruolo Distribuzione sulla cartella"),
            DocDistribuzioneWriteStatus.InvalidState => throw ApiException.Conflict("La revisione deve essere approvata e non archiviata"),
            _ => NotFound(),
        };
    }

    /// <summary>Editable distribution draft.</summary>
    [HttpGet("distribuzioni/{idDistribuzione:int}/bozza")]
    public ActionResult<DocDistribuzioneSeed> BozzaDistribuzione(int idDistribuzione)
    {
        _current.RequireDocArchivio(Perm.Execute);
        // The version is read before the draft and published only when the draft is returned, so
        // other statuses leave no version header.
        var version = _repo.DistribuzioneDraftVersion(idDistribuzione);
        var v = _repo.DistribuzioneDraft(idDistribuzione, _current.RequireUser().Id, _current.IsDocArchivioAdmin());
        if (v.Status == DocDistribuzioneWriteStatus.Ok)
            DataVersionHttp.PublishVersion(this, version);
        return v.Status switch
        {
            DocDistribuzioneWriteStatus.Ok => Ok(v.Seed),
            DocDistribuzioneWriteStatus.NotAdmin => throw ApiException.Forbidden("Non si possiede il ruolo Distribuzione sulla cartella"),
            DocDistribuzioneWriteStatus.InvalidState => throw ApiException.Conflict("È possibile modificare soltanto una distribuzione non inviata"),
            _ => NotFound(),
        };
    }

    /// <summary>Saves an editable distribution draft using the same payload as creation.</summary>
    [HttpPut("distribuzioni/{idDistribuzione:int}/bozza")]
    public IActionResult SalvaBozzaDistribuzione(int idDistribuzione, [FromBody] DocDistribuzioneCreateInput input)
    {
        _current.RequireDocArchivio(Perm.Execute);
        // Internal recipients are filtered by the caller's visibility context on save too.
        var v = _repo.UpdateDistribuzioneDraft(idDistribuzione,
            input ?? new(null, new(), null), _current.RequireUser().Id, _current.IsDocArchivioAdmin(),
            _visibility.Create(), DataVersionHttp.SentVersion(this));
        DataVersionHttp.PublishVersion(this, v.Version);
        return v.Status switch
        {
            DocDistribuzioneWriteStatus.Ok => NoContent(),
            DocDistribuzioneWriteStatus.NotAdmin => throw ApiException.Forbidden("Non si possiede il ruolo Distribuzione sulla cartella"),
            DocDistribuzioneWriteStatus.InvalidState => throw ApiException.Conflict("La distribuzione è già stata inviata oppure la revisione è archiviata"),
            DocDistribuzioneWriteStatus.NoInternalRecipients => throw ApiException.Validation("interni", "Selezionare almeno un destinatario"),
            DocDistribuzioneWriteStatus.InvalidInternalRecipient => throw ApiException.Validation("interni", "Uno dei destinatari non è valido"),
            _ => NotFound(),
        };
    }

    /// <summary>Internal distribution recipients, filtered by the caller's visibility context.</summary>
    [HttpGet("distribuzioni/destinatari-interni")]
    public List<DocDistribRapidaUser> DestinatariInterniDistribuzione([FromQuery] int idRevisione)
    {
        _current.RequireDocArchivio(Perm.Execute);
        var user = _current.RequireUser();
        // Listing recipients requires the right to send the revision; the list itself depends only
        // on the visibility context.
        if (!_repo.CanSendRevision(idRevisione, user.Id, _current.IsDocArchivioAdmin()))
            throw ApiException.Forbidden("Non si possiede il ruolo Distribuzione sulla cartella");
        return _repo.DistribuzioneUtenti(_visibility.Create());
    }

    /// <summary>External distribution recipients.</summary>
    [HttpGet("distribuzioni/destinatari-esterni")]
    public List<DocDistribuzioneEsternoLookup> DestinatariEsterniDistribuzione(
        [FromQuery] int idRevisione)
    {
        _current.RequireDocArchivio(Perm.Execute);
        var user = _current.RequireUser();
        if (!_repo.CanSendRevision(idRevisione, user.Id, _current.IsDocArchivioAdmin()))
            throw ApiException.Forbidden("Non si possiede il ruolo Distribuzione sulla cartella");
        // External recipients depend on the user and on HasCliforPers1, not on the revision.
        return _repo.DistribuzioneDestinatariEsterni(user.Id, _current.HasCliforPers1());
    }

    /// <summary>Invia la distribuzione richiesta alla data indicata.</summary>
    [HttpPost("distribuzioni/{idDistribuzione:int}/distribuisci")]
    public IActionResult Distribuisci(int idDistribuzione, [FromBody] DocDistribuzioneSendInput input)
    {
        _current.RequireDocArchivio(Perm.Execute);
        // A missing body or a date before 1 January 1753 fails with 422 before any repository
        // call.
        if (input is null || input.DataDistribuzione < new DateTime(1753, 1, 1))
            throw ApiException.Validation("dataDistribuzione", "La data di distribuzione non è valida");
        var user = _current.RequireUser();
        var admin = _current.IsDocArchivioAdmin();
        var status = _repo.SendDistribuzione(idDistribuzione, input.DataDistribuzione, user.Id, admin);
        if (status != DocDistribuzioneWriteStatus.Ok) return DistribuzioneStateResult(status);
        // The email draft is fetched only after a successful send and only for users with the
        // email privilege; others get an empty 200.
        return Ok(_current.CanEmailDocuments() ? _repo.DistribuzioneEmailDraft(idDistribuzione, user.Id, admin) : null);
    }

    /// <summary>Email draft of a distribution.</summary>
    [HttpGet("distribuzioni/{idDistribuzione:int}/email")]
    public IActionResult DistribuzioneEmail(int idDistribuzione)
    {
        _current.RequireDocArchivio(Perm.Execute);
        // The email privilege is checked first, so users without it get 403 even for a missing
        // distribution.
        if (!_current.CanEmailDocuments())
            throw ApiException.Forbidden("Permesso negato: EMAIL");
        var user = _current.RequireUser();
        var draft = _repo.DistribuzioneEmailDraft(idDistribuzione, user.Id, _current.IsDocArchivioAdmin());
        return draft is null ? NotFound() : Ok(draft);
    }

    /// <summary>Annulla la distribuzione senza cancellarla.</summary>
    [HttpPost("distribuzioni/{idDistribuzione:int}/annulla")]
    public IActionResult AnnullaDistribuzione(int idDistribuzione)
    {
        _current.RequireDocArchivio(Perm.Execute);
        var user = _current.RequireUser();
        return DistribuzioneStateResult(_repo.CancelDistribuzione(idDistribuzione, user.Id, _current.IsDocArchivioAdmin()));
    }

    /// <summary>Definitively deletes a distribution.</summary>
    [HttpDelete("distribuzioni/{idDistribuzione:int}")]
    public IActionResult EliminaDistribuzione(int idDistribuzione)
    {
        _current.RequireDocArchivio(Perm.Execute);
        var user = _current.RequireUser();
        return DistribuzioneStateResult(_repo.DeleteDistribuzione(idDistribuzione, user.Id, _current.IsDocArchivioAdmin()));
    }

    /// <summary>
    /// Shared by Distribuisci's failure path and by the cancel and delete actions; Ok becomes 204
    /// and unknown statuses become 404.
    /// </summary>
    private IActionResult DistribuzioneStateResult(DocDistribuzioneWriteStatus status) => status switch
    {
        DocDistribuzioneWriteStatus.Ok => NoContent(),
        DocDistribuzioneWriteStatus.NotAdmin => throw ApiException.Forbidden("Non si possiede il ruolo Distribuzione sulla cartella"),
        DocDistribuzioneWriteStatus.InvalidState => throw ApiException.Conflict("La distribuzione è stata modificata oppure non è nello stato richiesto"),
        _ => NotFound(),
    };

    /// <summary>Mail sent for a document.</summary>
    [HttpGet("{idDocumento:int}/mail")]
    public DocMail Mail(int idDocumento)
    {
        _current.RequireDocArchivio(Perm.Execute);
        var user = _current.RequireUser();
        // The mail record is returned as the repository gives it; there is no separate 404 path.
        return _repo.Mail(idDocumento, user.Id, _current.IsDocArchivioAdmin());
    }

    /// <summary>Recipients of a distribution.</summary>
    [HttpGet("distribuzioni/{idDistribuzione:int}/destinatari")]
    public DocDistribDestinatari Destinatari(int idDistribuzione)
    {
        _current.RequireDocArchivio(Perm.Execute);
        var user = _current.RequireUser();
        var isAdmin = _current.IsDocArchivioAdmin();
        // The recipient list requires the view right on the distribution event.
        if (!_repo.CanViewDistribuzioneEvent(idDistribuzione, user.Id, isAdmin))
            throw ApiException.Forbidden(NoRoleMessage);
        return _repo.Destinatari(idDistribuzione, user.Id, isAdmin);
    }

    /// <summary>Stampa registro dei documenti per la cartella selezionata.</summary>
    [HttpGet("stampe/registro")]
    public List<RegistroRow> StampaRegistro(
        [FromQuery] int? idCartella,
        [FromQuery] int[]? idCartelle,
        [FromQuery] bool tutteRevisioni = false,
        [FromQuery] bool soloAttivi = true)
    {
        // The print privilege is checked before the user is resolved; both a single idCartella and
        // an idCartelle list go to the repository, with soloAttivi defaulting to true.
        _current.RequireDocArchivio(Perm.Execute);
        // Print pages are gated by the print privilege.
        if (!_current.CanPrintDocuments())
            throw ApiException.Forbidden("Non si possiede il privilegio per stampare documenti");
        var user = _current.RequireUser();
        return _repo.Registro(user.Id, _current.IsDocArchivioAdmin(), ProfId, idCartella, tutteRevisioni, soloAttivi, idCartelle);
    }

    /// <summary>Stampa del foglio di distribuzione.</summary>
    [HttpGet("stampe/foglio-distribuzione/{idDistribuzione:int}")]
    public ActionResult<FoglioDistribuzione> StampaFoglioDistribuzione(int idDistribuzione)
    {
        _current.RequireDocArchivio(Perm.Execute);
        if (!_current.CanPrintDocuments())
            throw ApiException.Forbidden("Non si possiede il privilegio per stampare documenti");
        var user = _current.RequireUser();
        var isAdmin = _current.IsDocArchivioAdmin();
        // The distribution sheet needs both the print privilege and the view right on the event; a
        // null sheet becomes 404.
        if (!_repo.CanViewDistribuzioneEvent(idDistribuzione, user.Id, isAdmin))
            throw ApiException.Forbidden(NoRoleMessage);
        var foglio = _repo.Foglio(idDistribuzione, user.Id, isAdmin);
        return foglio is null ? NotFound() : Ok(foglio);
    }
}
