/*
 * Serves the document archive under api/documenti: folders and their roles, documents, revisions,
 * check-out, verification and approval, distributions, messages, zip exports and register prints.
 * Every action except DownloadDistribuitaFile first passes RequireDocArchivio(Perm.Execute). Most
 * then pass the user id and the module-admin flag to DocArchivioRepository and map the returned
 * status enum to a result or a thrown ApiException. Uploads are checked for type and size and
 * buffered in memory; when a revision gains a main file, a legacy format is upgraded to OOXML
 * through ONLYOFFICE. Approval can add a public PDF before the approval write, after it, or
 * deferred past it, and several reads publish a data version that the matching saves send back.
 */
using Microsoft.AspNetCore.Mvc;
using Syrilio.Common;
using Syrilio.Auth;
using Syrilio.Documenti.Archivio;
using Syrilio.Documenti.Import;
using Syrilio.User;
using Syrilio.Api.Documenti.OnlyOffice;
using Syrilio.Documenti.OnlyOffice;
using Syrilio.Messaggi;
using Microsoft.Extensions.Caching.Memory;

namespace Syrilio.Documenti;

[ApiController]
[Route("api/documenti")]
public sealed class DocArchivioController : ControllerBase
{
    /// <summary>
    /// Passed unchanged as a fixed argument to the folder-tree, folder-mutation, search and
    /// register repository calls, so every one of those calls in this controller uses the same
    /// value.
    /// </summary>
    private const int ProfId = 0;
    /// <summary>
    /// Italian messages shown to users and reused by several actions. NoRoleMessage accompanies
    /// every refusal from a view-permission check, and NoExportMessage accompanies every download
    /// or zip export refused because the user lacks the export privilege.
    /// </summary>
    private const string NoRoleMessage = "Non si possiede il ruolo per visualizzare queste informazioni";
    private const string NoExportMessage = "Non si possiede il privilegio per esportare documenti";
    /// <summary>
    /// RevisioniObsoleto is sent as a 409 by every revision write, checkout or workflow step whose
    /// repository status says the document is obsolete. ObsoletoNonDistribuibile is sent only
    /// through ThrowDistribuzioneRefusal.
    /// </summary>
    private const string RevisioniObsoleto = "Il documento è obsoleto: le sue revisioni non si possono più modificare";
    private const string ObsoletoNonDistribuibile = "Il documento è obsoleto: non può essere distribuito";

    /// <summary>
    /// Repository behind almost every action. Its methods take the caller's user id and admin flag,
    /// decide permission themselves, and report the outcome as a status enum that this controller
    /// turns into HTTP responses.
    /// </summary>
    private readonly DocArchivioRepository _repo;
    /// <summary>
    /// Used only by Importa, which sends it the buffered batch of files together with the import
    /// options.
    /// </summary>
    private readonly DocImportRepository _import;
    private readonly CurrentUser _current;
    /// <summary>
    /// ONLYOFFICE-backed converter. It is used both for the legacy-to-OOXML upgrade after uploads
    /// and check-outs and for turning a stored main file into the public PDF during approval.
    /// </summary>
    private readonly OnlyOfficeConverter _converter;
    /// <summary>
    /// Generates the substitution document. It runs after every successful verification or
    /// approval, and also on demand through GeneraSostituzione and AnteprimaSostituzione.
    /// </summary>
    private readonly DocSubstitutionService _subst;
    private readonly IConfiguration _cfg;
    private readonly IHttpClientFactory _httpFactory;
    /// <summary>
    /// Holds only the ONLYOFFICE health-probe outcome, keyed by document-server URL, so the
    /// capabilities call does not probe the server on every request.
    /// </summary>
    private readonly Microsoft.Extensions.Caching.Memory.IMemoryCache _cache;
    /// <summary>
    /// Source of the maximum upload size and the allowed upload extensions, read again on every
    /// check rather than kept here.
    /// </summary>
    private readonly DocumentiRepository _docs;
    /// <summary>
    /// Factory for a fresh visibility context, created once per distribution call that lists or
    /// writes recipients.
    /// </summary>
    private readonly VisibilityContextFactory _visibility;
    /// <summary>
    /// Supplies the company name and print logo, read only when StampaRegistro renders a PDF or
    /// DOCX with those options on.
    /// </summary>
    private readonly Syrilio.Company.CompanyRepository _company;
    /// <summary>
    /// Nullable because the constructor parameter defaults to null; the only uses are the warning
    /// and error in CompleteDeferredApprovalAsync, both written with ?. so a missing logger just
    /// skips them.
    /// </summary>
    private readonly ILogger<DocArchivioController>? _log;

    /// <summary>
    /// Size gate for one or more uploads. Null and zero-length files are dropped first, so an empty
    /// optional file never counts; the rest go to DocUploadSize.Ensure as name/length pairs against
    /// the repository's current maximum.
    /// </summary>
    private void EnsureDocSize(params Microsoft.AspNetCore.Http.IFormFile?[] files) =>
        DocUploadSize.Ensure(_docs.MaxAllowedBytes(),
            files.Where(f => f is not null && f.Length > 0).Select(f => (f!.FileName, f.Length)));

    /// <summary>
    /// Full gate for a single optional upload: extension first, then size. A null or empty file
    /// returns without error, so callers that need a file reject that case themselves before
    /// calling.
    /// </summary>
    private void EnsureDocFile(Microsoft.AspNetCore.Http.IFormFile? file)
    {
        if (file == null || file.Length <= 0) return;
        DocFileTypes.Ensure(_docs.AllowedUploadExtensions(), [file.FileName]);
        EnsureDocSize(file);
    }

    /// <summary>
    /// All dependencies are required except the logger, which may be absent; _log is the only field
    /// that can be null.
    /// </summary>
    public DocArchivioController(DocArchivioRepository repo, DocImportRepository import, CurrentUser current, OnlyOfficeConverter converter,
        DocSubstitutionService subst, IConfiguration cfg, IHttpClientFactory httpFactory, Microsoft.Extensions.Caching.Memory.IMemoryCache cache, DocumentiRepository docs, VisibilityContextFactory visibility,
        Syrilio.Company.CompanyRepository company, ILogger<DocArchivioController>? log = null)
    {
        _log = log;
        _docs = docs;
        _visibility = visibility;
        _company = company;
        _repo = repo;
        _import = import;
        _current = current;
        _converter = converter;
        _subst = subst;
        _cfg = cfg;
        _httpFactory = httpFactory;
        _cache = cache;
    }

    [HttpGet("cartelle")]
    public List<DocFolder> Cartelle([FromQuery] DocArchiveSource source = DocArchiveSource.Company, [FromQuery] string? template = null)
    {
        // Module gate applied first in every action but one. The admin flag is read from
        // CurrentUser afresh for each call rather than stored, and it is passed to the repository
        // so that it can bypass folder roles.
        _current.RequireDocArchivio(Perm.Execute);
        var isAdmin = _current.IsDocArchivioAdmin();
        // Loads the tree the user may see; source and template pick which archive and template
        // tree, and the admin flag lets the repository skip role filtering.
        var folders = _repo.FolderTree(_current.RequireUser().Id, isAdmin, ProfId, source, template);
        // The top-level entry is added or shaped after loading, using the same source and admin
        // flag, by a static helper that needs no user id.
        return DocArchivioRepository.WithLivelloPrincipale(folders, source, isAdmin);
    }

    [HttpPost("cartelle/{idPadre:int}")]
    public ActionResult<DocFolderMutationResult> CreateCartella(int idPadre, [FromBody] CreateFolderRequest request)
    {
        _current.RequireDocArchivio(Perm.Execute);
        // The name is normalized before the user is resolved, so a name DocFolderName rejects
        // fails before the repository is touched.
        var descr = DocFolderName.Normalize(request.Descr);

        var user = _current.RequireUser();
        var result = _repo.CreateFolder(idPadre, descr, user.Id, _current.IsDocArchivioAdmin(), ProfId);
        // Only Success and Forbidden get their own responses; every other folder status, including
        // the parent not being found, becomes 404.
        return result.Status switch
        {
            DocFolderMutationStatus.Success => Ok(result),
            DocFolderMutationStatus.Forbidden => throw ApiException.Forbidden("Non si possiede il ruolo di amministrazione sulla cartella padre"),
            _ => NotFound()
        };
    }

    [HttpDelete("cartelle/{idCartella:int}")]
    public IActionResult DeleteCartella(int idCartella)
    {
        _current.RequireDocArchivio(Perm.Execute);
        var user = _current.RequireUser();
        // This path deletes a folder only when it has no documents and no subfolders; otherwise
        // the repository answers NotEmpty, which becomes a 409 that points to the tree deletion.
        var result = _repo.DeleteEmptyFolder(idCartella, user.Id, _current.IsDocArchivioAdmin(), ProfId);
        return result.Status switch
        {
            DocFolderMutationStatus.Success => NoContent(),
            DocFolderMutationStatus.Forbidden => throw ApiException.Forbidden("Non si possiede il ruolo di amministrazione sulla cartella"),
            DocFolderMutationStatus.NotEmpty => throw ApiException.Conflict("La cartella contiene documenti o sottocartelle e non può essere eliminata con questa funzione"),
            _ => NotFound()
        };
    }

    [HttpGet("cartelle/{idCartella:int}/elimina-struttura")]
    public ActionResult<DocFolderDeletePreview> PreviewDeleteCartellaTree(int idCartella)
    {
        _current.RequireDocArchivio(Perm.Execute);
        var user = _current.RequireUser();
        // Dry run of the tree deletion. A null preview means the folder is not found or not
        // visible and gives 404; otherwise the preview goes to the client as it is.
        var result = _repo.PreviewDeleteFolderTree(idCartella, user.Id, _current.IsDocArchivioAdmin(), ProfId);
        return result is null ? NotFound() : Ok(result);
    }

    [HttpPost("cartelle/{idCartella:int}/elimina-struttura")]
    public IActionResult DeleteCartellaTree(int idCartella, [FromBody] DeleteFolderTreeRequest request)
    {
        _current.RequireDocArchivio(Perm.Execute);
        var user = _current.RequireUser();
        // DestinationFolderId is nullable. The InvalidDestination arm below shows that linked
        // documents need a valid destination, and a checked-out document anywhere in the tree
        // gives Conflict.
        var result = _repo.DeleteFolderTree(idCartella, request.DestinationFolderId, user.Id, _current.IsDocArchivioAdmin(), ProfId);
        return result.Status switch
        {
            DocFolderMutationStatus.Success => NoContent(),
            DocFolderMutationStatus.Forbidden => throw ApiException.Forbidden("Non si possiede il ruolo di amministrazione sulla cartella"),
            DocFolderMutationStatus.NotEmpty => throw ApiException.Conflict("Uno o più documenti da eliminare risultano estratti in modifica"),
            DocFolderMutationStatus.InvalidDestination => throw ApiException.Validation("destinationFolderId", "Selezionare una cartella di destinazione valida per i documenti collegati"),
            _ => NotFound()
        };
    }

    [HttpPut("cartelle/{idCartella:int}")]
    public IActionResult RenameCartella(int idCartella, [FromBody] RenameFolderRequest request)
    {
        _current.RequireDocArchivio(Perm.Execute);
        // Normalized the same way as in CreateCartella, so create and rename apply the same name
        // rules.
        var descr = DocFolderName.Normalize(request.Descr);
        var user = _current.RequireUser();
        var result = _repo.RenameFolder(idCartella, descr, user.Id, _current.IsDocArchivioAdmin(), ProfId);
        return result.Status switch
        {
            DocFolderMutationStatus.Success => NoContent(),
            DocFolderMutationStatus.Forbidden => throw ApiException.Forbidden("Non si possiede il ruolo di amministrazione sulla cartella"),
            _ => NotFound()
        };
    }

    [HttpPost("cartelle/{idCartella:int}/copia-struttura")]
    public ActionResult<DocFolderMutationResult> CopyCartellaTree(int idCartella, [FromBody] CopyFolderTreeRequest request)
    {
        _current.RequireDocArchivio(Perm.Execute);
        var user = _current.RequireUser();
        // The repository reports an attempt to copy a tree into itself or its own subtree as
        // InvalidDestination, which becomes a 409 here.
        var result = _repo.CopyFolderTree(idCartella, request.DestinationFolderId, user.Id, _current.IsDocArchivioAdmin(), ProfId);
        return result.Status switch
        {
            DocFolderMutationStatus.Success => Ok(result),
            DocFolderMutationStatus.Forbidden => throw ApiException.Forbidden("Non si possiede il ruolo di amministrazione sulla cartella sorgente o destinazione"),
            DocFolderMutationStatus.InvalidDestination => throw ApiException.Conflict("Non è possibile copiare una struttura dentro sé stessa"),
            _ => NotFound()
        };
    }

    [HttpPost("cartelle/{idCartella:int}/sposta-struttura")]
    public ActionResult<DocFolderMutationResult> MoveCartellaTree(int idCartella, [FromBody] MoveFolderTreeRequest request)
    {
        _current.RequireDocArchivio(Perm.Execute);
        var user = _current.RequireUser();
        // Same status mapping as the copy, except that the tree leaves its source; a destination
        // inside the moved tree is refused as InvalidDestination.
        var result = _repo.MoveFolderTree(idCartella, request.DestinationFolderId, user.Id, _current.IsDocArchivioAdmin(), ProfId);
        return result.Status switch
        {
            DocFolderMutationStatus.Success => Ok(result),
            DocFolderMutationStatus.Forbidden => throw ApiException.Forbidden("Non si possiede il ruolo di amministrazione sulla cartella sorgente o destinazione"),
            DocFolderMutationStatus.InvalidDestination => throw ApiException.Conflict("Non è possibile spostare una struttura dentro sé stessa"),
            _ => NotFound()
        };
    }

    [HttpGet("templates")]
    public List<string> Templates()
    {
        _current.RequireDocArchivio(Perm.Execute);
        // Returns template names for the user; the admin flag lets the repository widen the list.
        return _repo.Templates(_current.RequireUser().Id, _current.IsDocArchivioAdmin());
    }

    [HttpGet("capabilities")]
    public async Task<DocCapabilities> Capabilities()
    {
        _current.RequireDocArchivio(Perm.Execute);
        // Settings are loaded from configuration on each request, so an enable or URL change takes
        // effect without a restart; the probe cache key includes the URL.
        var oo = Syrilio.Documenti.OnlyOffice.OnlyOfficeSettings.Load(_cfg);
        var canExport = _current.CanExportDocuments();
        var isAdmin = _current.IsDocArchivioAdmin();
        var noteRevisione = _repo.DefaultRevisionNote();
        var deletionEnabled = _repo.DeletionEnabled();
        var lockDate = _repo.LockDateOnApproval();
        var unapprovalEnabled = _repo.UnapprovalEnabled();
        var canPrint = _current.CanPrintDocuments();
        var scopeBasedVisibility = _repo.ScopeBasedVisibility();
        var allowRevisionsWithoutFile = _repo.AllowRevisionsWithoutFile();
        // The probe is the only awaited step. It returns at most 2.5 seconds after a cache miss,
        // and a cached answer returns at once.
        var onlyOfficeAvailable = await OnlyOfficeReachableAsync(oo);
        // The positional order of DocCapabilities arguments must match the record; swapping two
        // bool values would compile but mislabel the features.
        return new DocCapabilities(canExport, isAdmin, noteRevisione, deletionEnabled, lockDate, unapprovalEnabled, canPrint, scopeBasedVisibility, allowRevisionsWithoutFile, onlyOfficeAvailable, _current.CanSeeAllDistribuiti(), _repo.ApproveRoleRequiredToImport());
    }

    /// <summary>
    /// Answers whether the document server looks reachable. The answer is false at once when
    /// ONLYOFFICE or its editing is off; otherwise the cached result is used or /healthcheck is
    /// probed.
    /// </summary>
    private async Task<bool> OnlyOfficeReachableAsync(Syrilio.Documenti.OnlyOffice.OnlyOfficeSettings oo)
    {
        if (!oo.IsEnabled || !oo.EditEnabled) return false;
        // One cache entry per server URL, so changing the configured URL starts a new probe
        // instead of reusing the old server's answer.
        var key = "doc-oo-health:" + oo.DocumentServerUrl;
        if (_cache.TryGetValue(key, out bool ok)) return ok;
        try
        {
            using var http = _httpFactory.CreateClient();
            // Short timeout, so a hung server delays the capabilities call by at most 2.5 seconds
            // before the attempt counts as unreachable.
            http.Timeout = TimeSpan.FromSeconds(2.5);
            // Trailing slashes are trimmed so that a URL ending in / still gives a single slash
            // before healthcheck; any 2xx counts as healthy.
            using var response = await http.GetAsync(oo.DocumentServerUrl.TrimEnd('/') + "/healthcheck");
            ok = response.IsSuccessStatusCode;
        }
        catch
        {
            // Any failure, including the timeout, DNS or connection errors, is treated as
            // unreachable rather than passed to the client.
            ok = false;
        }
        // Success is remembered for 30 seconds and failure for 10, so a recovered server is
        // noticed sooner than a lost one.
        _cache.Set(key, ok, TimeSpan.FromSeconds(ok ? 30 : 10));
        return ok;
    }

    [HttpGet("tipo-da-estensione")]
    public DocTipoDaEstensione TipoDaEstensione([FromQuery] string ext)
    {
        _current.RequireDocArchivio(Perm.Execute);
        // A null query value becomes an empty string, so the repository always gets a string.
        return _repo.TipoDaEstensione(ext ?? "");
    }

    [HttpGet("{idDocumento:int}/file")]
    public IActionResult DownloadDocumentoFile(int idDocumento, [FromQuery] bool inline = false)
    {
        _current.RequireDocArchivio(Perm.Execute);
        var user = _current.RequireUser();
        // The last flag is true for every inline request and otherwise depends on
        // CanSeeObsoleteDocs, so previews can reach files of obsolete documents while downloads
        // only can for users with that right.
        var blob = _repo.DownloadDocumentoFile(idDocumento, user.Id, _current.IsDocArchivioAdmin(), inline || _current.CanSeeObsoleteDocs());
        if (blob is null) return NotFound();
        // Runs after the blob is known to exist, so a missing file gives 404 before the obsolete
        // check; only inline opens go through it.
        if (inline) RequireObsoleteOpen(_repo.IsDocumentoObsoleto(idDocumento));
        // Export privilege is needed for every attachment download and for inline requests whose
        // type the browser cannot preview, because FileResponse sends those as attachments too.
        if ((!inline || !DocContentType.IsBrowserPreviewable(blob.FileName)) && !_current.CanExportDocuments()) throw ApiException.Forbidden(NoExportMessage);
        return FileResponse(blob, inline);
    }

    /// <summary>
    /// Passes the obsolete flag to the shared policy; the second value is wrapped in a lambda, so
    /// it is read only if the policy invokes it.
    /// </summary>
    private void RequireObsoleteOpen(bool obsoleto) =>
        MessaggiPolicy.ObsoleteOpenWarning(obsoleto, () => _current.PersForKordApp(12).Pers2);

    private IActionResult FileResponse(DocFileBlob blob, bool inline)
    {
        var contentType = DocContentType.ForFileName(blob.FileName);
        if (!inline || !DocContentType.IsBrowserPreviewable(blob.FileName))
            return new FileContentResult(blob.Bytes, contentType) { FileDownloadName = blob.FileName };
        // For inline, the header is built by hand with FileNameStar, which encodes the name in the
        // RFC 5987 filename* form so non-ASCII names survive; the result then carries no download
        // name.
        Response.Headers.ContentDisposition = new Microsoft.Net.Http.Headers.ContentDispositionHeaderValue("inline") { FileNameStar = blob.FileName }.ToString();
        return new FileContentResult(blob.Bytes, contentType);
    }

    [HttpGet("cartelle/{idCartella:int}/ruoli")]
    public ActionResult<DocCartellaRuoliProprieta> Ruoli(int idCartella)
    {
        _current.RequireDocArchivio(Perm.Execute);
        var user = _current.RequireUser();
        // The version is read before the roles. If a change lands between the two reads, the
        // client holds an older version than the data it sees, and a later save is checked against
        // the newer one.
        var version = _repo.RuoliVersion(idCartella);
        var roles = _repo.RuoliProprieta(idCartella, user.Id, _current.IsDocArchivioAdmin());
        // A null result means the folder is not found or not visible; no version is published in
        // that case.
        if (roles == null) return NotFound();
        DataVersionHttp.PublishVersion(this, version);
        return Ok(roles);
    }

    [HttpGet("cartelle/{idCartella:int}/ruoli/candidati")]
    public ActionResult<List<DocCartellaRuoloCandidato>> RuoliCandidati(int idCartella)
    {
        _current.RequireDocArchivio(Perm.Execute);
        var user = _current.RequireUser();
        // Null means not found or not visible; an empty list is a valid answer and returns 200.
        var candidates = _repo.RuoliCandidati(idCartella, user.Id, _current.IsDocArchivioAdmin());
        return candidates == null ? NotFound() : Ok(candidates);
    }

    [HttpGet("cartelle/{idCartella:int}/ruoli-padre")]
    public ActionResult<List<DocCartellaRuolo>> RuoliDaPadre(int idCartella)
    {
        _current.RequireDocArchivio(Perm.Execute);
        var user = _current.RequireUser();
        // Returns the parent folder's roles, for example to copy them down; null again means not
        // found.
        var roles = _repo.RuoliDaPadre(idCartella, user.Id, _current.IsDocArchivioAdmin());
        return roles == null ? NotFound() : Ok(roles);
    }

    [HttpPost("cartelle/{idCartella:int}/ruoli")]
    public ActionResult<DocRuoliUpdateResult> SalvaRuoli(int idCartella, [FromBody] DocRuoliUpdateInput request)
    {
        _current.RequireDocArchivio(Perm.Execute);
        var user = _current.RequireUser();
        // A null body is replaced by an empty role list, so the repository receives a list; the
        // version the client last read is sent for the concurrency check.
        var result = _repo.UpdateRuoli(idCartella, request ?? new DocRuoliUpdateInput([]), user.Id, _current.IsDocArchivioAdmin(), DataVersionHttp.SentVersion(this));
        // The version is published whatever the status, so even a refused or stale save leaves the
        // client with the current version.
        DataVersionHttp.PublishVersion(this, result.Version);
        return result.Status switch
        {
            DocRuoliUpdateStatus.Success => Ok(result),
            DocRuoliUpdateStatus.Forbidden => throw ApiException.Forbidden("Non si possiede il ruolo di amministrazione sulla cartella"),
            _ => NotFound()
        };
    }

    [HttpPost("cartelle/{idCartella:int}/importa")]
    [RequestSizeLimit(536870912)]
    public async Task<ActionResult<DocImportResult>> Importa(int idCartella, [FromForm] DocImportForm form)
    {
        _current.RequireDocArchivio(Perm.Execute);
        var user = _current.RequireUser();
        // At least one file is required, and a default type must be chosen, since files whose type
        // cannot be derived from their extension need one.
        if (form.Files == null || form.Files.Count == 0) throw ApiException.Validation("files", "Nessun file selezionato");
        if (form.IdTipoDefault <= 0) throw ApiException.Validation("idTipoDefault", "Selezionare il tipo documento predefinito");
        // The size check covers all files before any is read, so one oversized file rejects the
        // whole batch without buffering the others.
        EnsureDocSize(form.Files.ToArray());

        var files = new List<DocImportFile>();
        // Each file is copied fully into memory before the import starts, so peak memory grows
        // with the total batch size.
        for (var i = 0; i < form.Files.Count; i++)
        {
            var file = form.Files[i]!;
            using var ms = new MemoryStream();
            await file.CopyToAsync(ms);
            // Paths[i] pairs with Files[i] by position; a shorter list or a blank entry falls back
            // to the bare file name. With three files and Paths ["a/x.pdf", ""], the second and
            // third use their own names.
            var path = i < form.Paths.Count && !string.IsNullOrWhiteSpace(form.Paths[i]) ? form.Paths[i]! : file.FileName;
            files.Add(new DocImportFile(path, ms.ToArray()));
        }

        var options = new DocImportOptions(form.IdTipoDefault, form.UsaTipiDaEstensione,
            form.IniziaDescrizioneAlCarattere, form.CreaCodice, form.LunghezzaCodice,
            form.ImportaRevisione, form.InizioRevisione, form.FineRevisione,
            form.ImportaCodice, form.InizioCodice, form.FineCodice, form.Approva);
        // The import runs as one synchronous call; per-item outcomes come back in result.Items,
        // and Gate tells whether the folder was usable at all.
        var result = _import.ImportDocuments(idCartella, files, options, user.Id, _current.IsDocArchivioAdmin(), ProfId);
        return result.Gate switch
        {
            DocImportGate.Ok => Ok(_current.CanEmailDocuments()
                ? result : result with { Items = result.Items.ConvertAll(i => i with { EmailDraft = null }) }),
            DocImportGate.Forbidden => throw ApiException.Forbidden("Non si possiede il ruolo di amministrazione sulla cartella"),
            _ => NotFound()
        };
    }

    [HttpPost("cartelle/{idCartella:int}/documenti")]
    [RequestSizeLimit(536870912)]
    public async Task<IActionResult> CreaDocumento(int idCartella, [FromForm] DocCreateForm form, CancellationToken ct = default)
    {
        _current.RequireDocArchivio(Perm.Execute);
        var user = _current.RequireUser();
        // The type may be zero only when a file is uploaded; with no file, a missing type is
        // rejected here before any work.
        if (form.IdTipoDocumento <= 0 && form.File == null) throw ApiException.Validation("idTipoDocumento", "Selezionare il tipo documento");
        // Type and size are checked before the upload is read into memory.
        EnsureDocFile(form.File);

        DocCreateFileSource? src = null;
        // A zero-length file is treated as no file, so src stays null and the repository relies on
        // the source document instead.
        if (form.File != null && form.File.Length > 0)
        {
            using var ms = new MemoryStream();
            await form.File.CopyToAsync(ms);
            // The extension keeps its leading dot as returned by Path.GetExtension, or is an empty
            // string when the name has none.
            src = new DocCreateFileSource(ms.ToArray(), Path.GetExtension(form.File.FileName) ?? "");
        }

        var input = new DocCreateInput(idCartella, form.IdTipoDocumento, form.Codice, form.Descrizione ?? "",
            form.ContenutoSintetico, form.NoteRevisione, form.NroRevisione, src, form.IdDocumentoSorgente, form.Approva, form.Verifica,
            form.InviaMessaggio, form.RequireImportRoles);
        var result = _repo.CreateDocument(input, user.Id, _current.IsDocArchivioAdmin());

        // On success the upgrade may convert and replace the new main file; its result, possibly
        // null when nothing needed converting, is returned as Conversione.
        if (result.Status == DocCreateStatus.Success)
        {
            // A creation with no revision id skips the upgrade, so Conversione stays null.
            var conv = result.IdRevisione is int rev ? await UpgradeLegacyToOoxmlAsync(rev, user.Id, ct) : null;
            return Ok(new
            {
                result.IdDocumento,
                result.IdRevisione,
                Conversione = conv,
                EmailDraft = _current.CanEmailDocuments() ? result.EmailDraft : null
            });
        }

        // Reached only for non-success statuses; each failure keeps its own field name so the
        // client can highlight the right input.
        return result.Status switch
        {
            DocCreateStatus.Success => Ok(new { result.IdDocumento, result.IdRevisione }),
            DocCreateStatus.Forbidden => throw ApiException.Forbidden("Non si possiede il ruolo per inserire documenti in questa cartella"),
            DocCreateStatus.FolderNotFound => NotFound(),
            DocCreateStatus.SourceNotFound => throw ApiException.Validation("idRevisioneSorgente", "Documento sorgente non trovato"),
            DocCreateStatus.TipoNotFound => throw ApiException.Validation("idTipoDocumento", "Tipo documento non valido"),
            DocCreateStatus.DuplicateCode => throw ApiException.Validation("codice", "Codice già presente nella cartella «" + result.DuplicateFolder + "»"),
            DocCreateStatus.CodeRequired => throw ApiException.Validation("codice", "Il codice è obbligatorio per questo tipo di documento"),
            DocCreateStatus.ValidationError => throw ApiException.Validation("descrizione", "La descrizione è obbligatoria"),
            DocCreateStatus.NoSource => throw ApiException.Validation("file", "Indicare un file o un documento sorgente"),
            _ => NotFound()
        };
    }

    public sealed class NuovaRevisioneForm
    {
        public Microsoft.AspNetCore.Http.IFormFile? File { get; set; }
        public int? IdDocumentoSorgente { get; set; }
        /// <summary>
        /// Anything not recognised by CreaRevisione, including this default, maps to the normal
        /// origin.
        /// </summary>
        public string Origine { get; set; } = "normale";
    }

    [HttpPost("{idDocumento:int}/revisioni")]
    [RequestSizeLimit(536870912)]
    public async Task<IActionResult> CreaRevisione(int idDocumento, [FromForm] NuovaRevisioneForm form, CancellationToken ct = default)
    {
        _current.RequireDocArchivio(Perm.Execute);
        var user = _current.RequireUser();
        // The origin is matched after trimming and lower-casing, so " FILE " selects DaFile;
        // null and unknown values fall to Normale.
        var origine = (form.Origine ?? "").Trim().ToLowerInvariant() switch
        {
            "file" => DocRevisionOrigine.DaFile,
            "doc" => DocRevisionOrigine.DaDoc,
            "precedente" => DocRevisionOrigine.DaPrecedente,
            _ => DocRevisionOrigine.Normale,
        };
        // The optional file is checked before reading; this copy honours the request's
        // cancellation token, unlike CreaDocumento's.
        EnsureDocFile(form.File);
        DocCreateFileSource? src = null;
        if (form.File != null && form.File.Length > 0)
        {
            using var ms = new MemoryStream();
            await form.File.CopyToAsync(ms, ct);
            src = new DocCreateFileSource(ms.ToArray(), Path.GetExtension(form.File.FileName) ?? "");
        }
        var input = new DocCreateRevisioneInput(idDocumento, origine, src, form.IdDocumentoSorgente);
        // The repository decides whether the chosen origin needs a file or a source document and
        // reports NoSource otherwise.
        var result = _repo.CreateRevision(input, user.Id, _current.IsDocArchivioAdmin());
        if (result.Status == DocCreateStatus.Success)
        {
            var conv = result.IdRevisione is int rev ? await UpgradeLegacyToOoxmlAsync(rev, user.Id, ct) : null;
            return Ok(new { result.IdDocumento, result.IdRevisione, Conversione = conv });
        }
        // Every non-success status goes through the shared revision error mapping.
        return RevisioneCreateError(result);
    }

    [HttpPost("revisioni/{idRevisione:int}/inserisci-file")]
    [RequestSizeLimit(536870912)]
    public async Task<IActionResult> InserisciFileRevisione(int idRevisione, Microsoft.AspNetCore.Http.IFormFile file, CancellationToken ct = default)
    {
        _current.RequireDocArchivio(Perm.Execute);
        var user = _current.RequireUser();
        // Unlike the optional uploads, a file is mandatory here, so null or empty is rejected
        // before the type and size checks.
        if (file == null || file.Length <= 0) throw ApiException.Validation("file", "Selezionare un file");
        EnsureDocFile(file);
        using var ms = new MemoryStream();
        await file.CopyToAsync(ms, ct);
        var src = new DocCreateFileSource(ms.ToArray(), Path.GetExtension(file.FileName) ?? "");
        var result = _repo.InsertRevisionFile(idRevisione, src, user.Id, _current.IsDocArchivioAdmin());
        if (result.Status == DocCreateStatus.Success)
        {
            var conv = await UpgradeLegacyToOoxmlAsync(idRevisione, user.Id, ct);
            return Ok(new { IdRevisione = idRevisione, Conversione = conv });
        }
        return RevisioneCreateError(result);
    }

    /// <summary>
    /// Shared mapping of revision-write statuses for creation and file insertion. The
    /// ValidationError status is shown as an invalid-state message under "revisione", and
    /// statuses not listed become 404.
    /// </summary>
    private IActionResult RevisioneCreateError(DocCreateResult result) => result.Status switch
    {
        DocCreateStatus.Obsolete => throw ApiException.Conflict(RevisioniObsoleto),
        DocCreateStatus.TypeNotManaged => throw ApiException.Validation("file", DocFileTypes.Message(result.UnmanagedExtension)),
        DocCreateStatus.Forbidden => throw ApiException.Forbidden("Non si possiede il ruolo per creare revisioni in questa cartella"),
        DocCreateStatus.SourceNotFound => throw ApiException.Validation("idDocumento", "Documento o revisione sorgente non trovato"),
        DocCreateStatus.TipoNotFound => throw ApiException.Validation("tipo", "Tipo documento non valido"),
        DocCreateStatus.NoSource => throw ApiException.Validation("file", "Indicare un file o un documento sorgente"),
        DocCreateStatus.ValidationError => throw ApiException.Validation("revisione", "Operazione non ammessa sullo stato attuale della revisione"),
        _ => NotFound()
    };

    [HttpDelete("revisioni/{idRevisione:int}")]
    public IActionResult EliminaRevisione(int idRevisione)
    {
        _current.RequireDocArchivio(Perm.Execute);
        var user = _current.RequireUser();
        // Deletion rules such as draft-only, not checked out and not referenced are enforced by
        // the repository; the outcome goes through RevisioneDeleteResult.
        return RevisioneDeleteResult(_repo.DeleteRevision(idRevisione, user.Id, _current.IsDocArchivioAdmin()));
    }

    [HttpDelete("revisioni/{idRevisione:int}/file")]
    public IActionResult EliminaFileRevisione(int idRevisione)
    {
        _current.RequireDocArchivio(Perm.Execute);
        var user = _current.RequireUser();
        // Removes only the revision's file; RevisionWithoutFileNotAllowed and HasNoFile come back from
        // the repository when that is not allowed.
        return RevisioneDeleteResult(_repo.DeleteRevisionFile(idRevisione, user.Id, _current.IsDocArchivioAdmin()));
    }

    [HttpPost("revisioni/{idRevisione:int}/file-pubblico")]
    [RequestSizeLimit(536870912)]
    public async Task<IActionResult> InserisciFilePubblico(int idRevisione, Microsoft.AspNetCore.Http.IFormFile file, CancellationToken ct = default)
    {
        _current.RequireDocArchivio(Perm.Execute);
        var user = _current.RequireUser();
        if (file == null || file.Length <= 0) throw ApiException.Validation("file", "Selezionare un file");
        EnsureDocFile(file);
        using var ms = new MemoryStream();
        await file.CopyToAsync(ms, ct);
        var src = new DocCreateFileSource(ms.ToArray(), Path.GetExtension(file.FileName) ?? "");
        var result = _repo.InsertRevisionPublicFile(idRevisione, src, user.Id, _current.IsDocArchivioAdmin());
        if (result.Status == DocCreateStatus.Success) return Ok(new { IdRevisione = idRevisione });
        return RevisioneCreateError(result);
    }

    [HttpDelete("revisioni/{idRevisione:int}/file-pubblico")]
    public IActionResult EliminaFilePubblico(int idRevisione)
    {
        _current.RequireDocArchivio(Perm.Execute);
        var user = _current.RequireUser();
        return RevisioneDeleteResult(_repo.DeleteRevisionPublicFile(idRevisione, user.Id, _current.IsDocArchivioAdmin()));
    }

    /// <summary>
    /// Shared mapping for the three revision-deletion actions; the same status always gives the
    /// same message, whichever action produced it.
    /// </summary>
    private IActionResult RevisioneDeleteResult(DocRevisionDeleteStatus status) => status switch
    {
        DocRevisionDeleteStatus.Success => Ok(new { Ok = true }),
        DocRevisionDeleteStatus.NotFound => NotFound(),
        DocRevisionDeleteStatus.Obsolete => throw ApiException.Conflict(RevisioniObsoleto),
        DocRevisionDeleteStatus.Forbidden => throw ApiException.Forbidden("Non si possiede il ruolo per eliminare questa revisione"),
        DocRevisionDeleteStatus.NotInRedazione => throw ApiException.Validation("revisione", "Solo una revisione in redazione può essere eliminata"),
        DocRevisionDeleteStatus.WrongState => throw ApiException.Validation("revisione", "Operazione non ammessa sullo stato attuale della revisione"),
        DocRevisionDeleteStatus.Extracted => throw ApiException.Conflict("La revisione è estratta in modifica e non può essere eliminata"),
        DocRevisionDeleteStatus.Linked => throw ApiException.Validation("revisione", "La revisione è collegata ad altri documenti e non può essere eliminata"),
        DocRevisionDeleteStatus.InCheckList => throw ApiException.Validation("revisione", "La revisione è presente in una checklist materiali e non può essere eliminata"),
        DocRevisionDeleteStatus.HasNoFile => throw ApiException.Validation("file", "La revisione non ha un file da eliminare"),
        DocRevisionDeleteStatus.RevisionWithoutFileNotAllowed => throw ApiException.Validation("file", "Non è consentito lasciare una revisione senza file"),
        _ => NotFound()
    };

    [HttpPut("revisioni/{idRevisione:int}/validita")]
    public IActionResult SaveRevisionValidity(int idRevisione, [FromBody] RevisionValidityRequest request)
    {
        _current.RequireDocArchivio(Perm.Execute);
        var user = _current.RequireUser();
        // Both properties are required in the JSON, though either may be null, so a client cannot
        // omit the original value by accident.
        var status = _repo.SaveRevisionValidity(idRevisione, request.DataValidita, request.OriginalDataValidita, user.Id, _current.IsDocArchivioAdmin());
        return status switch
        {
            DocWorkflowStatus.Success => Ok(new { DataValidita = request.DataValidita?.Date }),
            DocWorkflowStatus.NotFound => NotFound(),
            DocWorkflowStatus.Forbidden => throw ApiException.Forbidden("Non si possiede il ruolo per modificare la revisione"),
            _ => throw ApiException.Conflict("La revisione è approvata: la data di validità non è modificabile"),
        };
    }

    [HttpGet("ubicazioni")]
    public List<DocUbicazione> Ubicazioni()
    {
        _current.RequireDocArchivio(Perm.Execute);
        return _repo.Ubicazioni();
    }

    [HttpPut("revisioni/{idRevisione:int}/ubicazione")]
    public IActionResult SaveRevisionUbicazione(int idRevisione, [FromBody] RevisionUbicazioneRequest request)
    {
        _current.RequireDocArchivio(Perm.Execute);
        var user = _current.RequireUser();
        // As with validity, the current and the originally read location id are both required JSON
        // members.
        var status = _repo.SaveRevisionUbicazione(idRevisione, request.IdUbicazione, request.OriginalIdUbicazione, user.Id, _current.IsDocArchivioAdmin());
        return status switch
        {
            DocWorkflowStatus.Success => Ok(new { idUbicazione = request.IdUbicazione }),
            DocWorkflowStatus.NotFound => NotFound(),
            DocWorkflowStatus.Forbidden => throw ApiException.Forbidden("Non si possiede il ruolo per modificare la revisione"),
            _ => throw ApiException.Conflict("L'ubicazione originale è modificabile solo su una revisione non approvata e senza gestione file"),
        };
    }

    [HttpPut("revisioni/{idRevisione:int}/numero")]
    public IActionResult ModificaNumeroRevisione(int idRevisione, [FromBody] ChangeRevNumberRequest req)
    {
        _current.RequireDocArchivio(Perm.Execute);
        var user = _current.RequireUser();
        // The repository accepts only numbers higher than those of earlier revisions, on a draft
        // that is not checked out and whose document is not obsolete.
        var status = _repo.ChangeRevisionNumber(idRevisione, req.Numero, user.Id, _current.IsDocArchivioAdmin());
        return status switch
        {
            DocRevisionRenumberStatus.Success => Ok(new { Ok = true }),
            DocRevisionRenumberStatus.NotFound => NotFound(),
            DocRevisionRenumberStatus.Obsolete => throw ApiException.Conflict(RevisioniObsoleto),
            DocRevisionRenumberStatus.Forbidden => throw ApiException.Forbidden("Non si possiede il ruolo per modificare il numero di revisione"),
            DocRevisionRenumberStatus.NotInRedazione => throw ApiException.Validation("revisione", "Solo una revisione in redazione può essere rinumerata"),
            DocRevisionRenumberStatus.Extracted => throw ApiException.Conflict("La revisione è estratta in modifica"),
            DocRevisionRenumberStatus.InvalidNumber => throw ApiException.Validation("numero", "Numero di revisione non valido: dev'essere maggiore delle revisioni precedenti"),
            _ => NotFound()
        };
    }

    [HttpGet("revisioni/{idRevisione:int}/nota")]
    public ActionResult<DocRevisioneNota> NotaRevisione(int idRevisione)
    {
        _current.RequireDocArchivio(Perm.Execute);
        var user = _current.RequireUser();
        // The view check comes first, so an unauthorised user gets 403 even for a revision that
        // has no note.
        if (!_repo.CanViewRevisioniByRevision(idRevisione, user.Id, _current.IsDocArchivioAdmin()))
            throw ApiException.Forbidden(NoRoleMessage);
        // The version is read before the note, as in Ruoli, and published only when a note is
        // found.
        var version = _repo.RevisioneNotaVersion(idRevisione);
        var note = _repo.RevisioneNotaRead(idRevisione);
        if (note == null) return NotFound();
        DataVersionHttp.PublishVersion(this, version);
        return Ok(note);
    }

    [HttpPut("revisioni/{idRevisione:int}/nota")]
    public IActionResult SalvaNotaRevisione(int idRevisione, [FromBody] DocRevisioneNotaInput? input)
    {
        _current.RequireDocArchivio(Perm.Execute);
        var user = _current.RequireUser();

        // A null body or null Note passes null to the repository; the version the client last read
        // goes along for the concurrency check.
        var result = _repo.SaveRevisioneNota(idRevisione, input?.Note, user.Id, _current.IsDocArchivioAdmin(), DataVersionHttp.SentVersion(this));
        // Unlike SalvaRuoli, the version is published only on success, so a refused save leaves
        // the client's version unchanged.
        if (result.Status == DocRevisioneNotaStatus.Success) DataVersionHttp.PublishVersion(this, result.Version);
        return result.Status switch
        {
            DocRevisioneNotaStatus.Success => NoContent(),
            DocRevisioneNotaStatus.Forbidden => throw ApiException.Forbidden("Non si possiede il permesso di modifica su questo documento"),
            DocRevisioneNotaStatus.Approved => throw ApiException.Validation("note", "La revisione è approvata: le note non sono più modificabili"),
            _ => NotFound()
        };
    }

    [HttpPost("cartelle/{idCartella:int}/incolla-documento")]
    public IActionResult IncollaDocumento(int idCartella, [FromBody] IncollaDocumentoRequest request)
    {
        _current.RequireDocArchivio(Perm.Execute);
        var user = _current.RequireUser();
        // A null body or non-positive id is rejected before the repository is called.
        if (request == null || request.IdDocumentoSorgente <= 0) throw ApiException.Validation("idDocumentoSorgente", "Documento sorgente non valido");

        // Creates a copy of the source document in the target folder; the response carries the new
        // document and revision ids, and no OOXML upgrade runs.
        var result = _repo.PasteDocument(idCartella, request.IdDocumentoSorgente, user.Id, _current.IsDocArchivioAdmin());
        return result.Status switch
        {
            DocCreateStatus.Success => Ok(new { result.IdDocumento, result.IdRevisione }),
            DocCreateStatus.Forbidden => throw ApiException.Forbidden("Non si possiede il ruolo per inserire documenti in questa cartella"),
            DocCreateStatus.FolderNotFound => NotFound(),
            DocCreateStatus.SourceNotFound => throw ApiException.Validation("idDocumentoSorgente", "Documento sorgente non trovato"),
            DocCreateStatus.TipoNotFound => throw ApiException.Validation("idTipoDocumento", "Tipo documento non valido"),
            DocCreateStatus.DuplicateCode => throw ApiException.Validation("codice", "Codice già presente nella cartella «" + result.DuplicateFolder + "»"),
            DocCreateStatus.CodeRequired => throw ApiException.Validation("codice", "Il codice è obbligatorio per questo tipo di documento"),
            DocCreateStatus.ValidationError => throw ApiException.Validation("descrizione", "La descrizione è obbligatoria"),
            DocCreateStatus.NoSource => throw ApiException.Validation("file", "Indicare un file o un documento sorgente"),
            _ => NotFound()
        };
    }

    [HttpDelete("{idDocumento:int}")]
    public IActionResult EliminaDocumento(int idDocumento)
    {
        _current.RequireDocArchivio(Perm.Execute);
        var user = _current.RequireUser();
        // Deletes the document record only; a document with revisions is refused with
        // HasRevisions, which points the user to the total deletion.
        return MapDelete(_repo.DeleteDocumentHeader(idDocumento, user.Id, _current.IsDocArchivioAdmin()));
    }

    [HttpGet("{idDocumento:int}/eliminazione-totale/verifica")]
    public IActionResult VerificaEliminazioneTotale(int idDocumento)
    {
        _current.RequireDocArchivio(Perm.Execute);
        var user = _current.RequireUser();
        var preview = _repo.PreviewDeleteTotale(idDocumento, user.Id, _current.IsDocArchivioAdmin());
        // A null reason gives a null motivo, which means no obstacle.
        return Ok(new { preview.CanDelete, motivo = DeleteReasonMessage(preview.Reason), requireTypeConfirm = preview.RequireTypeConfirm });
    }

    [HttpDelete("{idDocumento:int}/eliminazione-totale")]
    public IActionResult EliminazioneTotale(int idDocumento)
    {
        _current.RequireDocArchivio(Perm.Execute);
        var user = _current.RequireUser();
        // Removes the document together with its revisions; refusals share MapDelete with the
        // header-only deletion.
        return MapDelete(_repo.DeleteDocumentTotale(idDocumento, user.Id, _current.IsDocArchivioAdmin()));
    }

    /// <summary>
    /// Shared mapping for both deletion paths; 204 on success, and every other status not listed
    /// becomes 404.
    /// </summary>
    private IActionResult MapDelete(DocDeleteResult res) => res.Status switch
    {
        DocDeleteStatus.Success => NoContent(),
        DocDeleteStatus.NotFound => NotFound(),
        DocDeleteStatus.Forbidden => throw ApiException.Forbidden("Non si possiede il ruolo per eliminare questo documento"),
        DocDeleteStatus.Disabled => throw ApiException.Forbidden("L'eliminazione dei documenti è disabilitata"),
        DocDeleteStatus.HasRevisions => throw ApiException.Validation("documento", "Il documento ha delle revisioni e non può essere eliminato con «Elimina»"),
        DocDeleteStatus.Referenced => throw ApiException.Conflict("Il documento è collegato o referenziato da altri documenti/moduli e non può essere eliminato"),
        DocDeleteStatus.Extracted => throw ApiException.Conflict("Il documento è estratto in modifica e non può essere eliminato"),
        _ => NotFound()
    };

    /// <summary>
    /// Message text for the preview. HasRevisions and other statuses not listed fall to the generic
    /// text, since this path does not report them with a message of their own.
    /// </summary>
    private static string? DeleteReasonMessage(DocDeleteStatus? reason) => reason switch
    {
        null => null,
        DocDeleteStatus.Disabled => "L'eliminazione dei documenti è disabilitata",
        DocDeleteStatus.Forbidden => "Non si possiede il ruolo per eliminare questo documento",
        DocDeleteStatus.NotFound => "Documento non trovato",
        DocDeleteStatus.Referenced => "Il documento è collegato o referenziato da altri documenti/moduli e non può essere eliminato",
        DocDeleteStatus.Extracted => "Il documento è estratto in modifica e non può essere eliminato",
        _ => "Impossibile eliminare il documento",
    };

    [HttpPost("cartelle/{idCartella:int}/sposta-documento")]
    public IActionResult SpostaDocumento(int idCartella, [FromBody] SpostaDocumentoRequest request)
    {
        _current.RequireDocArchivio(Perm.Execute);
        var user = _current.RequireUser();
        // A null body or non-positive document id is a validation error. NotFound and
        // FolderNotFound from the move both become 404, so the client cannot tell which id failed.
        if (request == null || request.IdDocumento <= 0) throw ApiException.Validation("idDocumento", "Documento non valido");
        var result = _repo.MoveDocument(request.IdDocumento, idCartella, user.Id, _current.IsDocArchivioAdmin());
        return result.Status switch
        {
            DocMoveStatus.Success => NoContent(),
            DocMoveStatus.NotFound => NotFound(),
            DocMoveStatus.FolderNotFound => NotFound(),
            DocMoveStatus.Forbidden => throw ApiException.Forbidden("Non si possiede il ruolo di amministrazione sulla cartella di origine o di destinazione"),
            _ => NotFound()
        };
    }

    [HttpGet("cartelle/{idCartella:int}/check-codice")]
    public IActionResult CheckCodice(int idCartella, [FromQuery] string codice, [FromQuery] int idTipo)
    {
        _current.RequireDocArchivio(Perm.Execute);
        // Reports the folder already holding the code for that type; duplicateFolder is whatever
        // the repository returns when there is no duplicate.
        return Ok(new { duplicateFolder = _repo.CheckDuplicateCode(codice, idTipo) });
    }

    [HttpPost("cartelle/{idCartella:int}/documenti-testata")]
    public IActionResult CreaDocumentoTestata(int idCartella, [FromBody] DocCreateTestataBody body)
    {
        _current.RequireDocArchivio(Perm.Execute);
        var user = _current.RequireUser();
        if (body.IdTipoDocumento <= 0) throw ApiException.Validation("idTipoDocumento", "Selezionare il tipo documento");
        var input = new DocCreateHeaderInput(idCartella, body.IdTipoDocumento, body.Codice, body.Descrizione ?? "", body.Note);
        var result = _repo.CreateDocumentHeader(input, user.Id, _current.IsDocArchivioAdmin());
        return result.Status switch
        {
            DocCreateStatus.Success => Ok(new { result.IdDocumento }),
            DocCreateStatus.Forbidden => throw ApiException.Forbidden("Non si possiede il ruolo per inserire documenti in questa cartella"),
            DocCreateStatus.FolderNotFound => NotFound(),
            DocCreateStatus.TipoNotFound => throw ApiException.Validation("idTipoDocumento", "Tipo documento non valido"),
            DocCreateStatus.DuplicateCode => throw ApiException.Validation("codice", "Codice già presente nella cartella «" + result.DuplicateFolder + "»"),
            DocCreateStatus.CodeRequired => throw ApiException.Validation("codice", "Il codice è obbligatorio per questo tipo di documento"),
            DocCreateStatus.ValidationError => throw ApiException.Validation("descrizione", "La descrizione è obbligatoria"),
            _ => NotFound()
        };
    }

    [HttpGet("cartelle/{idCartella:int}/documenti")]
    public List<DocListItem> Documenti(int idCartella, [FromQuery] string? q, [FromQuery] bool soloAttivi = false)
    {
        _current.RequireDocArchivio(Perm.Execute);
        var user = _current.RequireUser();
        // Lists a folder's documents. soloAttivi narrows the list, and the obsolete-docs right and
        // the user's employee id let the repository decide which ones this user sees.
        return _repo.DocumentsInFolder(user.Id, _current.IsDocArchivioAdmin(), idCartella, q, soloAttivi, _current.CanSeeObsoleteDocs(), user.IdDipendente);
    }

    [HttpGet("cerca")]
    public List<DocSearchItem> Cerca([FromQuery] string? q, [FromQuery] bool soloAttivi = false,
        [FromQuery] DocArchiveSource source = DocArchiveSource.Company, [FromQuery] string? template = null,
        [FromQuery] bool soloModelli = false, [FromQuery] bool soloElettronici = false)
    {
        _current.RequireDocArchivio(Perm.Execute);
        var user = _current.RequireUser();
        // Searches across the archive chosen by source and template; soloModelli and
        // soloElettronici are further filters passed straight through.
        return _repo.Search(user.Id, _current.IsDocArchivioAdmin(), ProfId, q, soloAttivi, user.IdDipendente, source, template, soloModelli, soloElettronici);
    }

    [HttpGet("{idDocumento:int}/revisioni")]
    public List<DocRevisione> Revisioni(int idDocumento)
    {
        _current.RequireDocArchivio(Perm.Execute);
        var user = _current.RequireUser();
        var isAdmin = _current.IsDocArchivioAdmin();
        // Listing revisions needs the view check on the document; without it the request fails
        // with 403 before any revision is read.
        if (!_repo.CanViewRevisioni(idDocumento, user.Id, isAdmin))
            throw ApiException.Forbidden(NoRoleMessage);
        return _repo.Revisioni(idDocumento, user.Id, isAdmin, user.IdDipendente);
    }

    [HttpGet("revisioni/{idRevisione:int}/verifiche")]
    public List<DocVerifica> Verifiche(int idRevisione)
    {
        _current.RequireDocArchivio(Perm.Execute);
        var user = _current.RequireUser();
        var isAdmin = _current.IsDocArchivioAdmin();
        // Each revision-scoped read below repeats this check by revision id, so the rule is the
        // same whether the caller starts from a document or a revision.
        if (!_repo.CanViewRevisioniByRevision(idRevisione, user.Id, isAdmin))
            throw ApiException.Forbidden(NoRoleMessage);
        return _repo.Verifiche(idRevisione, user.Id, isAdmin);
    }

    [HttpGet("revisioni/{idRevisione:int}/verificatori-rimanenti")]
    public List<DocVerificatoreAtteso> VerificatoriRimanenti(int idRevisione)
    {
        _current.RequireDocArchivio(Perm.Execute);
        var user = _current.RequireUser();
        if (!_repo.CanViewRevisioniByRevision(idRevisione, user.Id, _current.IsDocArchivioAdmin()))
            throw ApiException.Forbidden(NoRoleMessage);
        // Returns the verifiers still expected on the revision, after the same view check.
        return _repo.VerificatoriAttesiRimanenti(idRevisione, user.Id, _current.IsDocArchivioAdmin());
    }

    [HttpGet("revisioni/{idRevisione:int}/file")]
    public IActionResult DownloadRevisioneFile(int idRevisione, [FromQuery] bool inline = false, [FromQuery] bool pubblico = false)
    {
        _current.RequireDocArchivio(Perm.Execute);
        var user = _current.RequireUser();
        var isAdmin = _current.IsDocArchivioAdmin();
        if (!_repo.CanViewRevisioniByRevision(idRevisione, user.Id, isAdmin))
            throw ApiException.Forbidden(NoRoleMessage);
        var blob = _repo.DownloadRevisioneFile(idRevisione, user.Id, isAdmin, inline || _current.CanSeeObsoleteDocs(), pubblico ? DocArchivioRepository.OnlyOfficeFileKind.Public : DocArchivioRepository.OnlyOfficeFileKind.Good);
        if (blob is null) return NotFound();
        if (inline) RequireObsoleteOpen(_repo.IsRevisioneDocumentoObsoleto(idRevisione));
        if ((!inline || !DocContentType.IsBrowserPreviewable(blob.FileName)) && !_current.CanExportDocuments()) throw ApiException.Forbidden(NoExportMessage);
        return FileResponse(blob, inline);
    }

    [HttpGet("distribuiti/revisioni/{idRevisione:int}/file")]
    public IActionResult DownloadDistribuitaFile(int idRevisione, [FromServices] Syrilio.Messaggi.MessageDocumentReadLog openLog)
    {
        var user = DocOnlyOfficeController.RequireDistributedRevision(_current, _repo, idRevisione);
        var blob = _repo.DownloadGrantedRevisioneFile(idRevisione);
        if (blob is null) return NotFound();
        RequireObsoleteOpen(_repo.IsRevisioneDocumentoObsoleto(idRevisione));
        // Unlike the archive downloads, there is no attachment mode: every response here is
        // inline, so the export privilege is needed only for types the browser cannot preview.
        if (!DocContentType.IsBrowserPreviewable(blob.FileName) && !_current.CanExportDocuments()) throw ApiException.Forbidden(NoExportMessage);
        // The open is logged here only when ONLYOFFICE is disabled; the second RecordOpen argument
        // is passed as true.
        if (!Syrilio.Documenti.OnlyOffice.OnlyOfficeSettings.Load(_cfg).IsEnabled)
        {
            var opened = _repo.ResolveOnlyOfficeFileForGrantedRevision(idRevisione);
            if (opened != null) openLog.RecordOpen(opened.FileId, user, true);
        }
        return FileResponse(blob, inline: true);
    }

    [HttpPost("revisioni/{idRevisione:int}/checkout")]
    public async Task<IActionResult> Checkout(int idRevisione, CancellationToken ct)
    {
        _current.RequireDocArchivio(Perm.Execute);
        var user = _current.RequireUser();
        // The "web" tag identifies the browser checkout; CheckoutDownload uses "web-dl" instead.
        var result = _repo.CheckoutRevisionForDownload(idRevisione, user.Id, _current.IsDocArchivioAdmin(), "web");
        return result.Status switch
        {
            DocCheckoutStatus.AlreadyCheckedOut => throw ApiException.Conflict("Il documento è già estratto in modifica da un altro utente o client"),
            DocCheckoutStatus.InvalidFile => throw ApiException.Validation("file", "Il file del documento non è valido"),
            DocCheckoutStatus.Obsolete => throw ApiException.Conflict(RevisioniObsoleto),
            DocCheckoutStatus.NotFoundOrForbidden => throw ApiException.Forbidden("Non si possiede il ruolo per estrarre questa revisione"),

            DocCheckoutStatus.Success => await ConvertedDownloadResultAsync(idRevisione, user.Id, ct),
            _ => throw ApiException.Forbidden("Non si possiede il ruolo per estrarre questa revisione"),
        };
    }

    private async Task<IActionResult> ConvertedDownloadResultAsync(int idRevisione, int userId, CancellationToken ct)
    {
        var conv = await UpgradeLegacyToOoxmlAsync(idRevisione, userId, ct);
        // A failed conversion releases the checkout, so the user is not left holding a revision
        // whose file could not be made editable; Estratto false tells the client.
        if (conv != null && conv.Fallita)
        {
            _repo.UndoRevisionCheckout(idRevisione, userId, false);
            return Ok(new { Conversione = conv, Estratto = false });
        }
        // A null conversion means nothing needed converting, which counts as a successful checkout
        // just like a successful conversion.
        return Ok(new { Conversione = conv, Estratto = true });
    }

    /// Converts a legacy-format main file of the revision to its OOXML equivalent
    /// through OnlyOffice and stores the result in place of the original file.
    private async Task<DocConversionResult?> UpgradeLegacyToOoxmlAsync(int idRevisione, int userId, CancellationToken ct)
    {
        // Reads the main-file details through the same source used for the automatic PDF; no
        // source or no main file means there is nothing to upgrade.
        var src = _repo.GetAutoPdfSource(idRevisione, userId, _current.IsDocArchivioAdmin());
        if (src == null || src.MainFileId <= 0) return null;
        // A null target means the extension has no OOXML counterpart, so modern formats and
        // non-office files stop here without error.
        var target = OnlyOfficeConvert.LegacyToOoxml(src.MainExt);
        if (target == null) return null;
        var oo = Syrilio.Documenti.OnlyOffice.OnlyOfficeSettings.Load(_cfg);
        // With ONLYOFFICE off, the upgrade is skipped and null is returned, the same as when no
        // conversion is needed.
        if (!oo.IsEnabled) return null;
        // Normalised form of the original extension for the response: " .DOC" becomes "doc".
        var from = src.MainExt.Trim().TrimStart('.').ToLowerInvariant();
        // The file size is formatted with the invariant culture, so the text has no group
        // separators whatever the server locale.
        var bytes = await _converter.ConvertStoredFileAsync(oo, src.MainFileId, src.MainExt, target, src.Title, src.MainSize.ToString(System.Globalization.CultureInfo.InvariantCulture), userId, ct);
        // A null result marks the conversion as failed and leaves the original file in place;
        // callers decide what to do, such as releasing a checkout.
        if (bytes == null) return new DocConversionResult(from, target, src.Title, true);
        // The converted bytes replace the main file under the new extension, with a leading dot
        // added to the target.
        _repo.ReplaceMainFile(idRevisione, src.MainFileId, bytes, "." + target);
        return new DocConversionResult(from, target, src.Title, false);
    }

    [HttpPost("revisioni/{idRevisione:int}/checkout-download")]
    public IActionResult CheckoutDownload(int idRevisione)
    {
        _current.RequireDocArchivio(Perm.Execute);
        var user = _current.RequireUser();
        var result = _repo.CheckoutRevisionForDownload(idRevisione, user.Id, _current.IsDocArchivioAdmin(), "web-dl");
        switch (result.Status)
        {
            case DocCheckoutStatus.Success:
                // A success without a file falls through to the generic refusal below instead of
                // returning an empty response.
                if (result.File is not null) return FileResponse(result.File, inline: false);
                break;
            case DocCheckoutStatus.AlreadyCheckedOut:
                throw ApiException.Conflict("Il documento è già estratto in modifica da un altro utente o client");
            case DocCheckoutStatus.InvalidFile: throw ApiException.Validation("file", "Il file del documento non è valido");
            case DocCheckoutStatus.Obsolete: throw ApiException.Conflict(RevisioniObsoleto);
        }
        // Reached for Forbidden, for any status not listed, and for a success with no file.
        throw ApiException.Forbidden("Non è possibile estrarre questa revisione");
    }

    [HttpPost("revisioni/{idRevisione:int}/checkout-downgrade")]
    public IActionResult CheckoutDowngrade(int idRevisione)
    {
        _current.RequireDocArchivio(Perm.Execute);
        var user = _current.RequireUser();
        var result = _repo.DowngradeCheckoutToDownload(idRevisione, user.Id, _current.IsDocArchivioAdmin());
        if (result.Status == DocCheckoutStatus.Success && result.File is not null) return FileResponse(result.File, inline: false);
        if (result.Status == DocCheckoutStatus.InvalidFile) throw ApiException.Validation("file", "Il file del documento non è valido");
        throw ApiException.Forbidden("Questa revisione non risulta estratta in modifica da te");
    }

    [HttpPost("revisioni/{idRevisione:int}/checkin")]
    [RequestSizeLimit(536870912)]
    public IActionResult Checkin(int idRevisione, Microsoft.AspNetCore.Http.IFormFile file, [FromQuery] bool allowExtensionChange = false)
    {
        _current.RequireDocArchivio(Perm.Execute);
        var bytes = DocumentiController.ReadFile(file, DocUploadSize.Effective(_docs.MaxAllowedBytes()));
        var ext = Path.GetExtension(file.FileName).TrimStart('.');
        var user = _current.RequireUser();
        // allowExtensionChange lets the client confirm a different extension; without it, a change
        // is refused as InvalidFile.
        var result = _repo.CheckinRevision(idRevisione, user.Id, _current.IsDocArchivioAdmin(), ext, bytes, allowExtensionChange);
        return result switch
        {
            DocCheckoutStatus.Success => NoContent(),
            DocCheckoutStatus.InvalidFile => throw ApiException.Validation("file", "Il file da archiviare deve mantenere la stessa estensione"),
            DocCheckoutStatus.TypeNotManaged => throw ApiException.Validation("file", DocFileTypes.Message(ext)),
            _ => throw ApiException.Conflict("La revisione non risulta estratta da questo utente nel browser"),
        };
    }

    [HttpDelete("revisioni/{idRevisione:int}/checkout")]
    public IActionResult UndoCheckout(int idRevisione)
    {
        _current.RequireDocArchivio(Perm.Execute);
        var user = _current.RequireUser();
        // Only the user's own active checkout can be released; every non-success status becomes
        // the same 409.
        var result = _repo.UndoRevisionCheckout(idRevisione, user.Id, _current.IsDocArchivioAdmin());
        if (result != DocCheckoutStatus.Success) throw ApiException.Conflict("L'estrazione non appartiene a questo utente o non è più attiva");
        return NoContent();
    }

    [HttpPost("revisioni/{idRevisione:int}/archive")]
    public IActionResult ArchiveOnlyOffice(int idRevisione)
    {
        _current.RequireDocArchivio(Perm.Execute);
        var user = _current.RequireUser();
        // Completes the browser checkout; unlike the other revision calls, the admin flag is not
        // passed.
        var result = _repo.CompleteRevisionCheckout(idRevisione, user.Id);
        if (result != DocCheckoutStatus.Success) throw ApiException.Conflict("La revisione non risulta estratta da questo utente nel browser");
        return NoContent();
    }

    [HttpPost("revisioni/{idRevisione:int}/verifica")]
    [RequestSizeLimit(104857600)]
    public async Task<IActionResult> Verifica(int idRevisione, [FromForm] string? note, [FromForm] string? dataValidita, [FromForm] string? dataApprovazione, [FromForm] List<int>? idVerificatoriAttesi, Microsoft.AspNetCore.Http.IFormFile? filePubblico, CancellationToken ct)
    {
        _current.RequireDocArchivio(Perm.Execute);
        var user = _current.RequireUser();
        // Verification can also complete the approval, hence requireAlsoApprove true. The dates
        // are parsed inside the lambda, so an invalid date is reported only when the approval is
        // attempted, after any automatic PDF conversion.
        return await ApproveAndCompleteAsync(idRevisione, user.Id, filePubblico, requireAlsoApprove: true,
            (pub, ext, deferred) => _repo.VerificaConAutoDistribuzione(idRevisione, user.Id, _current.IsDocArchivioAdmin(), note, ParseIsoDate(dataValidita), ParseIsoDate(dataApprovazione), pub, ext, idVerificatoriAttesi, deferred), ct);
    }

    [HttpPost("revisioni/{idRevisione:int}/approva")]
    [RequestSizeLimit(104857600)]
    public async Task<IActionResult> Approva(int idRevisione, [FromForm] string? dataValidita, [FromForm] string? dataApprovazione, Microsoft.AspNetCore.Http.IFormFile? filePubblico, CancellationToken ct)
    {
        _current.RequireDocArchivio(Perm.Execute);
        var user = _current.RequireUser();
        // Same flow as Verifica with requireAlsoApprove false, no verification note and no
        // expected-verifier list.
        return await ApproveAndCompleteAsync(idRevisione, user.Id, filePubblico, requireAlsoApprove: false,
            (pub, ext, deferred) => _repo.ApprovaConAutoDistribuzione(idRevisione, user.Id, _current.IsDocArchivioAdmin(), ParseIsoDate(dataValidita), ParseIsoDate(dataApprovazione), pub, ext, deferred), ct);
    }

    [HttpPost("revisioni/{idRevisione:int}/genera-sostituzione")]
    public async Task<IActionResult> GeneraSostituzione(int idRevisione, CancellationToken ct)
    {
        _current.RequireDocArchivio(Perm.Execute);
        var user = _current.RequireUser();
        // The view check is the only gate before generation; the generated value is returned as it
        // is.
        if (!_repo.CanViewRevisioniByRevision(idRevisione, user.Id, _current.IsDocArchivioAdmin()))
            throw ApiException.Forbidden(NoRoleMessage);
        var generated = await _subst.GenerateAndStoreAsync(idRevisione, user.Id, ct);
        return Ok(new { generated });
    }

    [HttpGet("revisioni/{idRevisione:int}/anteprima-sostituzione")]
    public async Task<IActionResult> AnteprimaSostituzione(int idRevisione, CancellationToken ct)
    {
        _current.RequireDocArchivio(Perm.Execute);
        var user = _current.RequireUser();
        if (!_repo.CanViewRevisioniByRevision(idRevisione, user.Id, _current.IsDocArchivioAdmin()))
            throw ApiException.Forbidden(NoRoleMessage);
        // A null preview becomes a validation error rather than 404, since the revision exists but
        // has no preview.
        var bytes = await _subst.GeneratePreviewAsync(idRevisione, user.Id, ct);
        if (bytes == null) throw ApiException.Validation("revisione", "Anteprima sostituzione non disponibile per questa revisione");
        return File(bytes, "application/vnd.openxmlformats-officedocument.wordprocessingml.document", "anteprima-sostituzione.docx");
    }

    private async Task<IActionResult> ApproveAndCompleteAsync(int idRevisione, int userId, Microsoft.AspNetCore.Http.IFormFile? filePubblico, bool requireAlsoApprove,
       Func<byte[]?, string?, bool, DocWorkflowWriteResult> approve, CancellationToken ct)
    {
        var file = ReadOptionalFile(filePubblico);
        var pub = file.Bytes;
        var ext = file.Ext;
        // An uploaded public file keeps this default, so no automatic PDF is planned.
        DocAutoPdfMoment moment = DocAutoPdfMoment.None;
        if (pub == null)
        {
            var src = _repo.GetAutoPdfSource(idRevisione, userId, _current.IsDocArchivioAdmin());
            // The plan depends on the main file, whether approval is part of this step, whether
            // ONLYOFFICE can make a PDF from its extension, and whether the substitution builder
            // can open it.
            moment = DocAutoPdfPlan.Decide(
                src, requireAlsoApprove,
                OnlyOfficeConverter.IsConvertibleToPdf(src?.MainExt),
                _subst.Enabled && DocSubstitutionService.IsBuilderOpenable(src?.MainExt));
            if (moment == DocAutoPdfMoment.BeforeApproval && src != null)
            {
                // Converts before approval so the PDF is written with it; a null result lets the
                // approval go ahead with no public file.
                var auto = await ConvertStoredToPdfAsync(src.MainFileId, src.MainExt, src.MainSize, src.Title, userId, ct);
                if (auto != null) { pub = auto; ext = ".pdf"; }
            }
        }
        var deferred = moment == DocAutoPdfMoment.AfterSubstitution;
        // deferred tells the repository not to write the public PDF and automatic distribution
        // yet; CompleteDeferredApprovalAsync does that after the approval commits.
        var result = approve(pub, ext, deferred);
        // On refusal nothing further runs: no substitution document and no deferred completion.
        if (result.Status != DocWorkflowStatus.Success) throw MapWorkflowError(result.Status);

        // Runs with CancellationToken.None, so a client disconnect after approval does not cut
        // generation short.
        await _subst.GenerateAndStoreAsync(idRevisione, userId, CancellationToken.None);

        // With a deferred PDF the email draft comes from the deferred completion; otherwise it
        // comes from the approval write.
        var draft = deferred
            ? await CompleteDeferredApprovalAsync(idRevisione, userId)
            : result.EmailDraft;
        // The draft, possibly null, goes only to users allowed to email documents.
        return Ok(_current.CanEmailDocuments() ? draft : null);
    }

    /// <summary>
    /// Loads ONLYOFFICE settings on each call and converts the stored file to PDF, with the size
    /// sent as invariant-culture text.
    /// </summary>
    private Task<byte[]?> ConvertStoredToPdfAsync(int fileId, string ext, int size, string title, int userId, CancellationToken ct) =>
        _converter.ConvertStoredFileAsync(Syrilio.Documenti.OnlyOffice.OnlyOfficeSettings.Load(_cfg), fileId, ext, "pdf", title,
            size.ToString(System.Globalization.CultureInfo.InvariantCulture), userId, ct);

    private async Task<DocDistribuzioneEmailDraft?> CompleteDeferredApprovalAsync(int idRevisione, int userId)
    {
        byte[]? pdf = null;
        try
        {
            var doc = _repo.GetDeferredPdfSource(idRevisione);
            // Only a file type the converter can turn into PDF is sent; for any other, pdf stays
            // null and completion still runs.
            if (doc is not null && OnlyOfficeConverter.IsConvertibleToPdf(doc.Ext))
                pdf = await ConvertStoredToPdfAsync(doc.FileId, doc.Ext, doc.Size, doc.Title, userId, CancellationToken.None);
        }
        catch (Exception ex)
        {
            // A failed conversion is logged, and completion runs without a PDF instead of
            // aborting.
            _log?.LogWarning(ex, "Automatic public PDF skipped for approved revision {Rev}", idRevisione);
        }
        try
        {
            // Writes the PDF, if any, and the automatic distribution; the returned draft is what
            // the client receives.
            return _repo.CompletaApprovazioneDifferita(idRevisione, userId, pdf);
        }
        catch (Exception ex)
        {
            // If this write fails the approval remains, while the public PDF and distribution are
            // absent; null is returned so the response carries no draft.
            _log?.LogError(ex, "Revision {Rev} is approved but its public PDF and automatic distribution were not written", idRevisione);
            return null;
        }
    }

    private static DateTime? ParseIsoDate(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return null;
        // Parsed with the invariant culture, so day/month order does not follow the server locale;
        // unparsable text is a 400 on the "data" field.
        if (!DateTime.TryParse(s, System.Globalization.CultureInfo.InvariantCulture, out var d))
            throw ApiException.Validation("data", "Data non valida");
        return d;
    }

    private (byte[]? Bytes, string? Ext) ReadOptionalFile(Microsoft.AspNetCore.Http.IFormFile? file)
    {
        if (file == null || file.Length == 0) return (null, null);
        EnsureDocFile(file);
        return (DocumentiController.ReadFile(file, DocUploadSize.Effective(_docs.MaxAllowedBytes())), Path.GetExtension(file.FileName));
    }

    [HttpPost("revisioni/{idRevisione:int}/annulla-verifiche")]
    public IActionResult AnnullaVerifiche(int idRevisione)
    {
        _current.RequireDocArchivio(Perm.Execute);
        var user = _current.RequireUser();
        // Cancels all verifications on the revision; any non-success status is thrown through
        // MapWorkflowError.
        var result = _repo.AnnullaVerifiche(idRevisione, user.Id, _current.IsDocArchivioAdmin());
        if (result != DocWorkflowStatus.Success) throw MapWorkflowError(result);
        return NoContent();
    }

    [HttpPost("revisioni/{idRevisione:int}/annulla-mia-verifica")]
    public IActionResult AnnullaMiaVerifica(int idRevisione)
    {
        _current.RequireDocArchivio(Perm.Execute);
        var user = _current.RequireUser();
        // Cancels only the calling user's own verification.
        var result = _repo.AnnullaMiaVerifica(idRevisione, user.Id, _current.IsDocArchivioAdmin());
        if (result != DocWorkflowStatus.Success) throw MapWorkflowError(result);
        return NoContent();
    }

    [HttpPost("revisioni/{idRevisione:int}/annulla-approvazione")]
    public IActionResult AnnullaApprovazione(int idRevisione, [FromBody] AnnullaApprovazioneRequest? body)
    {
        _current.RequireDocArchivio(Perm.Execute);
        var user = _current.RequireUser();
        // A missing body counts as unconfirmed.
        var result = _repo.AnnullaApprovazione(idRevisione, user.Id, _current.IsDocArchivioAdmin(), body?.Confirm ?? false);
        return result switch
        {
            DocWorkflowStatus.Success => Ok(new AnnullaApprovazioneResult(false)),
            DocWorkflowStatus.DistributedNeedsConfirm => Ok(new AnnullaApprovazioneResult(true)),
            _ => throw MapWorkflowError(result),
        };
    }

    /// <summary>
    /// Returns rather than throws, so callers can write throw MapWorkflowError(...); statuses not
    /// listed become a generic state conflict.
    /// </summary>
    private static Exception MapWorkflowError(DocWorkflowStatus status) => status switch
    {
        DocWorkflowStatus.NotFound => ApiException.NotFound("Revisione non trovata"),
        DocWorkflowStatus.Obsolete => ApiException.Conflict(RevisioniObsoleto),
        DocWorkflowStatus.Forbidden => ApiException.Forbidden("Non si possiede il ruolo per questa operazione"),
        DocWorkflowStatus.CheckedOut => ApiException.Conflict("La revisione è estratta in modifica"),
        DocWorkflowStatus.AlreadyVerified => ApiException.Conflict("Hai già verificato questa revisione"),
        DocWorkflowStatus.DistributedBlocked => ApiException.Conflict("Non è possibile annullare l'approvazione di una revisione distribuita"),
        _ => ApiException.Conflict("Lo stato della revisione non consente questa operazione"),
    };

    public sealed record CreateFolderRequest(string Descr);
    public sealed record RenameFolderRequest(string Descr);
    public sealed record IncollaDocumentoRequest(int IdDocumentoSorgente);
    public sealed record SpostaDocumentoRequest(int IdDocumento);
    public sealed record AnnullaApprovazioneRequest(bool Confirm);
    public sealed record AnnullaApprovazioneResult(bool NeedsDistribConfirm);

    /// <summary>
    /// JsonRequired makes both members mandatory in the JSON body even though their values may be
    /// null.
    /// </summary>
    public sealed record RevisionValidityRequest([property: System.Text.Json.Serialization.JsonRequired] DateTime? DataValidita, [property: System.Text.Json.Serialization.JsonRequired] DateTime? OriginalDataValidita);
    public sealed record ChangeRevNumberRequest(int Numero);
    public sealed record RevisionUbicazioneRequest([property: System.Text.Json.Serialization.JsonRequired] int IdUbicazione, [property: System.Text.Json.Serialization.JsonRequired] int OriginalIdUbicazione);

    [HttpGet("cartelle/{idCartella:int}/esporta")]
    public IActionResult EsportaCartella(int idCartella)
    {
        _current.RequireDocArchivio(Perm.Execute);
        // Export privilege is checked before the repository is touched, so unprivileged users
        // never trigger a folder scan.
        if (!_current.CanExportDocuments()) throw ApiException.Forbidden(NoExportMessage);

        var user = _current.RequireUser();
        var (nome, files) = _repo.ExportFolderFiles(idCartella, user.Id, _current.IsDocArchivioAdmin(), _current.CanSeeObsoleteDocs());
        // An export with no files answers 404 instead of an empty zip.
        if (files.Count == 0) return NotFound();

        using var ms = new MemoryStream();
        // leaveOpen keeps the memory stream usable after the archive is disposed; disposing the
        // archive writes the zip directory, so ToArray must come after this block.
        using (var archive = new System.IO.Compression.ZipArchive(ms, System.IO.Compression.ZipArchiveMode.Create, leaveOpen: true))
        {
            // Counts each name case-insensitively so repeated file names get numbered entries.
            // Three files named "a.pdf" become "a.pdf", "a (2).pdf" and "a (3).pdf".
            var seen = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var f in files)
            {
                var entryName = f.FileName;
                if (seen.TryGetValue(entryName, out var count))
                {
                    seen[entryName] = count + 1;
                    var ext = Path.GetExtension(entryName);
                    entryName = Path.GetFileNameWithoutExtension(entryName) + " (" + (count + 1) + ")" + ext;
                }
                else seen[entryName] = 1;
                var entry = archive.CreateEntry(entryName, System.IO.Compression.CompressionLevel.Optimal);
                using var stream = entry.Open();
                stream.Write(f.Bytes, 0, f.Bytes.Length);
            }
        }
        // A blank folder name gives "documenti.zip"; otherwise the folder name is part of the zip
        // name.
        var zipName = string.IsNullOrWhiteSpace(nome) ? "documenti.zip" : "Documenti - " + nome + ".zip";
        return new FileContentResult(ms.ToArray(), "application/zip") { FileDownloadName = zipName };
    }

    public sealed record EsportaDocumentiRequest(List<int> IdDocumenti);

    [HttpPost("esporta-documenti")]
    public IActionResult EsportaDocumenti([FromBody] EsportaDocumentiRequest input)
    {
        _current.RequireDocArchivio(Perm.Execute);
        if (!_current.CanExportDocuments()) throw ApiException.Forbidden(NoExportMessage);
        // The list must be non-empty and hold at most 1000 ids; both rules are checked before the
        // user is resolved.
        if (input?.IdDocumenti == null || input.IdDocumenti.Count == 0)
            throw ApiException.Validation("idDocumenti", "Selezionare almeno un documento");
        if (input.IdDocumenti.Count > 1000)
            throw ApiException.Validation("idDocumenti", "È possibile esportare al massimo 1000 documenti alla volta");

        var user = _current.RequireUser();
        var files = _repo.ExportSelectedDocumentFiles(input.IdDocumenti, user.Id, _current.IsDocArchivioAdmin(), _current.CanSeeObsoleteDocs());
        if (files.Count == 0) return NotFound();

        using var ms = new MemoryStream();
        using (var archive = new System.IO.Compression.ZipArchive(ms, System.IO.Compression.ZipArchiveMode.Create, leaveOpen: true))
        {
            var seen = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var f in files)
            {
                var entryName = f.FileName;
                if (seen.TryGetValue(entryName, out var count))
                {
                    seen[entryName] = count + 1;
                    var ext = Path.GetExtension(entryName);
                    entryName = Path.GetFileNameWithoutExtension(entryName) + " (" + (count + 1) + ")" + ext;
                }
                else seen[entryName] = 1;
                var entry = archive.CreateEntry(entryName, System.IO.Compression.CompressionLevel.Optimal);
                using var stream = entry.Open();
                stream.Write(f.Bytes, 0, f.Bytes.Length);
            }
        }
        return new FileContentResult(ms.ToArray(), "application/zip") { FileDownloadName = "Documenti selezionati.zip" };
    }

    [HttpGet("tipi-documento")]
    public List<DocTipoDocumento> TipiDocumento()
    {
        _current.RequireDocArchivio(Perm.Execute);
        return _repo.TipiDocumento();
    }

    [HttpGet("tipi-documento/lookup")]
    public List<DocTipoLookup> TipiDocumentoLookup()
    {
        _current.RequireDocArchivio(Perm.Execute);
        return _repo.TipiDocumentoLookup();
    }

    [HttpGet("cartelle/{idCartella:int}/auto-distribuzione")]
    public ActionResult<List<DocAutoDistribRule>> AutoDistribuzione(int idCartella)
    {
        _current.RequireDocArchivio(Perm.Execute);
        var user = _current.RequireUser();
        var version = _repo.AutoDistribuzioneVersion(idCartella);
        var list = _repo.AutoDistribuzione(idCartella, user.Id, _current.IsDocArchivioAdmin());
        if (list == null) return NotFound();
        DataVersionHttp.PublishVersion(this, version);
        return Ok(list);
    }

    [HttpGet("liste-distribuzione")]
    public List<DocListaLookup> ListeDistribuzione()
    {
        _current.RequireDocArchivio(Perm.Execute);
        return _repo.ListeDistribuzione();
    }

    [HttpPost("cartelle/{idCartella:int}/auto-distribuzione")]
    public IActionResult SalvaAutoDistribuzione(int idCartella, [FromBody] DocAutoDistribSaveInput input)
    {
        _current.RequireDocArchivio(Perm.Execute);
        // A null body becomes a disabled configuration with no list and no rules; the version is
        // published whatever the status.
        var user = _current.RequireUser(); var result = _repo.SaveAutoDistribuzione(idCartella, input ?? new DocAutoDistribSaveInput(false, null, []), user.Id, _current.IsDocArchivioAdmin(), DataVersionHttp.SentVersion(this));
        DataVersionHttp.PublishVersion(this, result.Version);
        return result.Status switch
        {
            DocAutoDistribStatus.Success => NoContent(),
            DocAutoDistribStatus.Forbidden => throw ApiException.Forbidden("Non si possiede il ruolo di amministrazione sulla cartella"),
            DocAutoDistribStatus.InvalidLista => throw ApiException.Validation("idLista", "Selezionare una lista di distribuzione valida"),
            _ => NotFound(),
        };
    }

    public sealed record DeleteFolderTreeRequest(int? DestinationFolderId);
    public sealed record CopyFolderTreeRequest(int DestinationFolderId);
    public sealed record MoveFolderTreeRequest(int DestinationFolderId);

    [HttpGet("distrib-rapida/utenti")]
    public List<DocDistribRapidaUser> DistribRapidaUtenti()
    {
        _current.RequireDocArchivio(Perm.Execute);
        // Only module admins may list quick-distribution users; the check is made here before the
        // repository is called.
        if (!_current.IsDocArchivioAdmin()) throw ApiException.Forbidden("Solo l'amministratore del modulo può usare la distribuzione rapida");
        return _repo.DistribRapidaUtenti();
    }

    [HttpGet("utenti")]
    public List<DocUtenteLookup> Utenti()
    {
        _current.RequireDocArchivio(Perm.Execute);
        // Admin-only list of users; the refusal message refers to editing obsolescence.
        if (!_current.IsDocArchivioAdmin()) throw ApiException.Forbidden("Solo l'amministratore del modulo può modificare l'obsolescenza");
        return _repo.Utenti();
    }

    [HttpPost("cartelle/{idCartella:int}/distrib-rapida")]
    public IActionResult DistribuzioneRapida(int idCartella, [FromBody] DocDistribRapidaInput input)
    {
        _current.RequireDocArchivio(Perm.Execute);
        var user = _current.RequireUser();
        // A null body becomes no selected users; the admin rule is enforced by the repository,
        // which answers Forbidden.
        var result = _repo.DistribuzioneRapida(idCartella, input ?? new DocDistribRapidaInput(false, []), user.Id, _current.IsDocArchivioAdmin());
        return result.Status switch
        {
            DocDistribRapidaStatus.Success => Ok(new { destinatari = result.Destinatari, documenti = result.Documenti }),
            DocDistribRapidaStatus.Forbidden => throw ApiException.Forbidden("Solo l'amministratore del modulo può usare la distribuzione rapida"),
            DocDistribRapidaStatus.NoRecipients => throw ApiException.Validation("idDipendenti", "Selezionare almeno un destinatario"),
            _ => NotFound()
        };
    }

    [HttpGet("distribuiti")]
    public List<DocDistribuitoItem> Distribuiti([FromQuery] string filter = "ame")
    {
        _current.RequireDocArchivio(Perm.Execute);
        var user = _current.RequireUser();
        // Filters are compared in lower case: "dame" stays, "tutti" and "tuttiame" keep their
        // lower-case form, and anything else, null included, becomes "ame". So "TUTTI" resolves to
        // "tutti" and is then gated.
        var resolved = filter?.ToLowerInvariant() switch { "dame" => "dame", "tutti" or "tuttiame" => filter.ToLowerInvariant(), _ => "ame" };
        if (resolved == "tutti" && !_current.CanSeeAllDistribuiti()) throw ApiException.Forbidden("Non si possiede il privilegio per vedere tutti i documenti distribuiti");
        return _repo.DocumentiDistribuiti(resolved, user.Id, _current.IsDocArchivioAdmin());
    }

    [HttpGet("revisioni/{idRevisione:int}/distribuiti")]
    public List<DocDistribuitoItem> DistribuitaRevisione(int idRevisione)
    {
        _current.RequireDocArchivio(Perm.Execute);
        var user = _current.RequireUser();
        if (!_repo.CanViewRevisioniByRevision(idRevisione, user.Id, _current.IsDocArchivioAdmin()))
            throw ApiException.Forbidden(NoRoleMessage);
        // After the view check, the repository call takes only the revision id.
        return _repo.DistribuitaRevisione(idRevisione);
    }

    [HttpGet("{idDocumento:int}/proprieta")]
    public ActionResult<DocProprieta> Proprieta(int idDocumento)
    {
        _current.RequireDocArchivio(Perm.Execute);
        var user = _current.RequireUser();
        // Version first, then the properties, published only when found, following the same
        // pattern as the other versioned reads.
        var version = _repo.ProprietaVersion(idDocumento);
        var prop = _repo.Proprieta(idDocumento, user.Id, _current.IsDocArchivioAdmin());
        if (prop == null) return NotFound();
        DataVersionHttp.PublishVersion(this, version);
        return Ok(prop);
    }

    [HttpPut("{idDocumento:int}/proprieta")]
    public IActionResult SalvaProprieta(int idDocumento, [FromBody] DocProprietaUpdateInput input)
    {
        _current.RequireDocArchivio(Perm.Execute);
        var user = _current.RequireUser();
        // A null body becomes empty properties with an empty description, which the repository
        // will probably refuse as ValidationError; the sent version guards against concurrent
        // changes.
        var result = _repo.SaveProprieta(idDocumento, input ?? new DocProprietaUpdateInput(null, "", null, false, null, null, null, null), user.Id, _current.IsDocArchivioAdmin(), DataVersionHttp.SentVersion(this));
        if (result.Status == DocProprietaStatus.Success) DataVersionHttp.PublishVersion(this, result.Version);
        return result.Status switch
        {
            DocProprietaStatus.Success => NoContent(),
            DocProprietaStatus.Forbidden => throw ApiException.Forbidden("Non si possiede il permesso di modifica su questo documento"),
            DocProprietaStatus.Extracted => throw ApiException.Validation("documento", "Il documento è estratto in modifica e non può essere modificato"),
            DocProprietaStatus.DuplicateCode => throw ApiException.Validation("codice", "Codice già usato da un documento della cartella «" + result.DuplicateFolder + "»"),
            DocProprietaStatus.InvalidTipo => throw ApiException.Validation("idTipoDocumento", "Tipo documento non valido"),
            DocProprietaStatus.ValidationError => throw ApiException.Validation("descrizione", "La descrizione è obbligatoria"),
            _ => NotFound()
        };
    }

    [HttpGet("{idDocumento:int}/tag")]
    public List<DocTag> Tag(int idDocumento)
    {
        _current.RequireDocArchivio(Perm.Execute);
        var user = _current.RequireUser();
        var isAdmin = _current.IsDocArchivioAdmin();
        // The version is published only when the user can read the document, but the list is still
        // requested either way and the repository decides what to return.
        if (_repo.CanRead(idDocumento, user.Id, isAdmin))
            DataVersionHttp.PublishVersion(this, _repo.TagVersion(idDocumento));
        return _repo.Tag(idDocumento, user.Id, isAdmin);
    }

    [HttpGet("{idDocumento:int}/tag/tipi")]
    public List<DocTagLookup> TagTypes(int idDocumento)
    {
        _current.RequireDocArchivio(Perm.Execute);
        var user = _current.RequireUser();
        // Unlike Tag, an unreadable document gives 403 before anything is returned.
        if (!_repo.CanRead(idDocumento, user.Id, _current.IsDocArchivioAdmin()))
            throw ApiException.Forbidden("Non si possiede il permesso di lettura su questo documento");
        DataVersionHttp.PublishVersion(this, _repo.TagVersion(idDocumento));
        return _repo.TagTypes(idDocumento);
    }

    [HttpPut("{idDocumento:int}/tag")]
    public IActionResult SalvaTag(int idDocumento, [FromBody] DocTagSaveInput input)
    {
        _current.RequireDocArchivio(Perm.Execute);
        var user = _current.RequireUser();
        // A null body becomes an empty tag list, which replaces the tags; the version is published
        // whatever the status.
        var result = _repo.SaveTag(idDocumento, input ?? new DocTagSaveInput([]), user.Id, _current.IsDocArchivioAdmin(), DataVersionHttp.SentVersion(this));
        DataVersionHttp.PublishVersion(this, result.Version);
        return result.Status switch
        {
            DocTagStatus.Success => NoContent(),
            DocTagStatus.Forbidden => throw ApiException.Forbidden("Non si possiede il permesso di modifica su questo documento"),
            DocTagStatus.InvalidTag => throw ApiException.Validation("idTipiTag", "Tag non valido"),
            _ => NotFound()
        };
    }

    [HttpGet("{idDocumento:int}/collegati")]
    public List<DocCollegato> Collegati(int idDocumento)
    {
        _current.RequireDocArchivio(Perm.Execute);
        var user = _current.RequireUser();
        return _repo.Collegati(idDocumento, user.Id, _current.IsDocArchivioAdmin());
    }

    [HttpPost("{idDocumento:int}/collegati")]
    public IActionResult AddCollegati(int idDocumento, [FromBody] DocCollegatoAddInput input)
    {
        _current.RequireDocArchivio(Perm.Execute);
        var user = _current.RequireUser();
        // A null body becomes no ids and no note; the response reports how many links were added.
        var result = _repo.AddCollegati(idDocumento, input ?? new DocCollegatoAddInput([], null), user.Id, _current.IsDocArchivioAdmin());
        return result.Status switch
        {
            DocCollegatoStatus.Success => Ok(new { aggiunti = result.Added }),
            DocCollegatoStatus.Forbidden => throw ApiException.Forbidden("Non si possiede il permesso di modifica su questo documento"),
            _ => NotFound()
        };
    }

    [HttpDelete("{idDocumento:int}/collegati")]
    public IActionResult DeleteCollegato(int idDocumento, [FromBody] DocCollegatoDeleteInput input)
    {
        _current.RequireDocArchivio(Perm.Execute);
        var user = _current.RequireUser();
        // A null body becomes id 0 with direction "uscente", which the repository is expected to
        // treat as not found.
        var result = _repo.DeleteCollegato(idDocumento, input ?? new DocCollegatoDeleteInput(0, "uscente"), user.Id, _current.IsDocArchivioAdmin());
        return result.Status switch
        {
            DocCollegatoStatus.Success => NoContent(),
            DocCollegatoStatus.Forbidden => throw ApiException.Forbidden("Non si possiede il permesso di modifica su questo documento"),
            _ => NotFound()
        };
    }

    [HttpGet("{idDocumento:int}/collegamenti")]
    public List<DocCollegamento> Collegamenti(int idDocumento)
    {
        _current.RequireDocArchivio(Perm.Execute);
        var user = _current.RequireUser();
        return _repo.Collegamenti(idDocumento, user.Id, _current.IsDocArchivioAdmin());
    }

    [HttpGet("{idDocumento:int}/distribuzione")]
    public List<DocDistribuzione> Distribuzione(int idDocumento)
    {
        _current.RequireDocArchivio(Perm.Execute);
        var user = _current.RequireUser();
        var isAdmin = _current.IsDocArchivioAdmin();
        // Distribution history needs its own view right, separate from the revision view check.
        if (!_repo.CanViewDistribuzione(idDocumento, user.Id, isAdmin))
            throw ApiException.Forbidden(NoRoleMessage);
        return _repo.Distribuzione(idDocumento, user.Id, isAdmin);
    }

    [HttpPost("revisioni/{idRevisione:int}/distribuzioni/libera")]
    public IActionResult CreaDistribuzioneLibera(int idRevisione, [FromBody] DocDistribuzioneCreateInput input)
    {
        _current.RequireDocArchivio(Perm.Execute);
        var user = _current.RequireUser();
        var result = _repo.CreateDistribuzioneLibera(idRevisione, input ?? new DocDistribuzioneCreateInput(null, [], null),
            user.Id, _current.IsDocArchivioAdmin(), _visibility.Create());
        // Forbidden and Obsolete are thrown before the switch, so the switch never sees them.
        ThrowDistribuzioneRefusal(result.Status);
        return result.Status switch
        {
            DocDistribuzioneWriteStatus.Success => Ok(new { result.IdDistribuzione }),
            DocDistribuzioneWriteStatus.NotFound => NotFound(),
            DocDistribuzioneWriteStatus.WrongState => throw ApiException.Conflict("La revisione deve essere approvata e non archiviata"),
            DocDistribuzioneWriteStatus.NoRecipients => throw ApiException.Validation("interni", "Selezionare almeno un destinatario"),
            DocDistribuzioneWriteStatus.InvalidRecipient => throw ApiException.Validation("interni", "Uno dei destinatari non è valido"),
            _ => NotFound(),
        };
    }

    [HttpPut("{idDocumento:int}/collegati/note")]
    public IActionResult UpdateCollegatoNote(int idDocumento, [FromBody] DocCollegatoNoteInput input)
    {
        _current.RequireDocArchivio(Perm.Execute);
        var user = _current.RequireUser();
        // The body is passed as it is, even if null; the repository checks the link and the user's
        // right.
        var result = _repo.UpdateCollegatoNote(idDocumento, input, user.Id, _current.IsDocArchivioAdmin());
        return result.Status switch
        {
            DocCollegatoStatus.Success => NoContent(),
            DocCollegatoStatus.Forbidden => throw ApiException.Forbidden("Non si possiede il permesso di modifica su questo collegamento"),
            _ => NotFound()
        };
    }

    [HttpGet("revisioni/{idRevisione:int}/messaggio")]
    public ActionResult<DocMessaggioSeed> MessaggioSeed(int idRevisione)
    {
        _current.RequireDocArchivio(Perm.Execute);
        var user = _current.RequireUser();
        // Prepares message defaults for the revision; null means not found or not visible.
        var seed = _repo.MessaggioSeed(idRevisione, user.Id, _current.IsDocArchivioAdmin());
        return seed == null ? NotFound() : Ok(seed);
    }

    [HttpPost("revisioni/{idRevisione:int}/messaggio")]
    public IActionResult SendMessaggio(int idRevisione, [FromBody] DocMessaggioSendInput input)
    {
        _current.RequireDocArchivio(Perm.Execute);
        var user = _current.RequireUser();
        return _repo.SendMessaggio(idRevisione, input, user.Id, _current.IsDocArchivioAdmin()) switch
        {
            DocMessaggioStatus.Success => NoContent(),
            DocMessaggioStatus.InvalidRecipients => throw ApiException.Validation("idUtenti", "Selezionare almeno un destinatario valido"),
            _ => NotFound(),
        };
    }

    [HttpGet("{idDocumento:int}/valida")]
    public IActionResult ValidateDocument(int idDocumento)
    {
        _current.RequireDocArchivio(Perm.Execute);
        var user = _current.RequireUser();
        var problem = _repo.ValidateDocument(idDocumento, user.Id, _current.IsDocArchivioAdmin());
        if (problem == null) return NotFound();
        // The repository returns null for not found, an empty string for a valid document, and
        // otherwise the problem text shown to the user.
        if (problem.Length > 0) throw ApiException.Validation("documento", problem);
        return NoContent();
    }

    [HttpPost("revisioni/{idRevisione:int}/messaggio-con-allegati")]
    [Microsoft.AspNetCore.Mvc.RequestSizeLimit(52428800)]
    public async Task<IActionResult> SendMessaggioConAllegati(int idRevisione,
        [FromForm] string idUtenti, [FromForm] string? oggetto, [FromForm] string? testo,
        [FromForm] List<Microsoft.AspNetCore.Http.IFormFile>? allegati)
    {
        _current.RequireDocArchivio(Perm.Execute);
        var user = _current.RequireUser();
        // Recipient ids arrive as comma-separated text; blanks, non-numbers and values of zero or
        // less are dropped, so "3,x,,5,-1" gives [3, 5].
        var ids = (idUtenti ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries)
            .Select(x => int.TryParse(x, out var v) ? v : 0).Where(x => x > 0).ToList();
        var files = new List<DocMessaggioAttachment>();
        foreach (var f in allegati ?? [])
        {
            // Empty attachments are skipped without error.
            if (f.Length <= 0) continue;
            // 20971520 bytes is 20 MiB, matching the message; the first oversized file aborts the
            // whole send.
            if (f.Length > 20971520)
                throw ApiException.Validation("allegati", "L'allegato " + f.FileName + " supera 20 MB");
            using var ms = new MemoryStream();
            await f.CopyToAsync(ms, HttpContext.RequestAborted);
            // Only the final name segment is kept, so a client-supplied path does not reach the
            // stored attachment name.
            files.Add(new DocMessaggioAttachment(Path.GetFileName(f.FileName), ms.ToArray()));
        }
        // Same repository call as SendMessaggio with attachments added; an empty id list surfaces
        // as NoRecipients.
        return _repo.SendMessaggio(idRevisione, new DocMessaggioSendInput(ids, oggetto, testo), user.Id, _current.IsDocArchivioAdmin(), files) switch
        {
            DocMessaggioStatus.Success => NoContent(),
            DocMessaggioStatus.InvalidRecipients => throw ApiException.Validation("idUtenti", "Selezionare almeno un destinatario valido"),
            _ => NotFound(),
        };
    }

    [HttpGet("revisioni/{idRevisione:int}/distribuzioni/seed")]
    public ActionResult<DocDistribuzioneSeed> SeedDistribuzione(int idRevisione, [FromQuery] string? origine, [FromQuery] int? idLista)
    {
        _current.RequireDocArchivio(Perm.Execute);
        var user = _current.RequireUser();
        // Builds the initial distribution form, optionally from an origin or a distribution list,
        // after the same refusal checks as a write.
        var result = _repo.DistribuzioneSeed(idRevisione, origine, idLista, user.Id, _current.IsDocArchivioAdmin(), _visibility.Create());
        ThrowDistribuzioneRefusal(result.Status);
        return result.Status switch
        {
            DocDistribuzioneWriteStatus.Success => Ok(result.Seed),
            DocDistribuzioneWriteStatus.NotFound => NotFound(),
            DocDistribuzioneWriteStatus.WrongState => throw ApiException.Conflict("La revisione deve essere approvata e non archiviata"),
            _ => NotFound(),
        };
    }

    [HttpGet("distribuzioni/{idDistribuzione:int}/bozza")]
    public ActionResult<DocDistribuzioneSeed> BozzaDistribuzione(int idDistribuzione)
    {
        _current.RequireDocArchivio(Perm.Execute);
        // The draft's version is read before the draft and published only on success.
        var version = _repo.DistribuzioneDraftVersion(idDistribuzione);
        var result = _repo.DistribuzioneDraft(idDistribuzione, _current.RequireUser().Id, _current.IsDocArchivioAdmin());
        if (result.Status == DocDistribuzioneWriteStatus.Success) DataVersionHttp.PublishVersion(this, version);
        ThrowDistribuzioneRefusal(result.Status);
        return result.Status switch
        {
            DocDistribuzioneWriteStatus.Success => Ok(result.Seed),
            DocDistribuzioneWriteStatus.WrongState => throw ApiException.Conflict("È possibile modificare soltanto una distribuzione non inviata"),
            _ => NotFound(),
        };
    }

    [HttpPut("distribuzioni/{idDistribuzione:int}/bozza")]
    public IActionResult SalvaBozzaDistribuzione(int idDistribuzione, [FromBody] DocDistribuzioneCreateInput input)
    {
        _current.RequireDocArchivio(Perm.Execute);
        // A null body becomes no recipients; the sent version guards against saving over a draft
        // changed by someone else.
        var result = _repo.UpdateDistribuzioneDraft(idDistribuzione, input ?? new DocDistribuzioneCreateInput(null, [], null),
            _current.RequireUser().Id, _current.IsDocArchivioAdmin(), _visibility.Create(), DataVersionHttp.SentVersion(this));
        // Published before the refusal checks, so even a refused save returns the current version.
        DataVersionHttp.PublishVersion(this, result.Version);
        ThrowDistribuzioneRefusal(result.Status);
        return result.Status switch
        {
            DocDistribuzioneWriteStatus.Success => NoContent(),
            DocDistribuzioneWriteStatus.WrongState => throw ApiException.Conflict("La distribuzione è già stata inviata oppure la revisione è archiviata"),
            DocDistribuzioneWriteStatus.NoRecipients => throw ApiException.Validation("interni", "Selezionare almeno un destinatario"),
            DocDistribuzioneWriteStatus.InvalidRecipient => throw ApiException.Validation("interni", "Uno dei destinatari non è valido"),
            _ => NotFound(),
        };
    }

    [HttpGet("distribuzioni/destinatari-interni")]
    public List<DocDistribRapidaUser> DestinatariInterniDistribuzione([FromQuery] int idRevisione)
    {
        _current.RequireDocArchivio(Perm.Execute);
        var user = _current.RequireUser();
        // Both recipient lookups need the distribution right on the revision's folder before
        // listing anyone.
        if (!_repo.CanSendRevision(idRevisione, user.Id, _current.IsDocArchivioAdmin()))
            throw ApiException.Forbidden("Non si possiede il ruolo Distribuzione sulla cartella");
        return _repo.DistribuzioneUtenti(_visibility.Create());
    }

    [HttpGet("distribuzioni/destinatari-esterni")]
    public List<DocDistribuzioneEsternoLookup> DestinatariEsterniDistribuzione([FromQuery] int idRevisione)
    {
        _current.RequireDocArchivio(Perm.Execute);
        var user = _current.RequireUser();
        if (!_repo.CanSendRevision(idRevisione, user.Id, _current.IsDocArchivioAdmin()))
            throw ApiException.Forbidden("Non si possiede il ruolo Distribuzione sulla cartella");
        // External recipients depend on the user and on HasCliforPers1, which the repository
        // receives as a flag.
        return _repo.DistribuzioneDestinatariEsterni(user.Id, _current.HasCliforPers1());
    }

    [HttpPost("distribuzioni/{idDistribuzione:int}/distribuisci")]
    public IActionResult Distribuisci(int idDistribuzione, [FromBody] DocDistribuzioneSendInput input)
    {
        _current.RequireDocArchivio(Perm.Execute);
        // A null body or a date earlier than the minimum in this check, which includes an unset
        // DateTime, is rejected before the user is resolved.
        if (input == null || input.DataDistribuzione < new DateTime(1753, 1, 1))
            throw ApiException.Validation("dataDistribuzione", "La data di distribuzione non è valida");
        var user = _current.RequireUser();
        var isAdmin = _current.IsDocArchivioAdmin();
        var status = _repo.SendDistribuzione(idDistribuzione, input.DataDistribuzione, user.Id, isAdmin);
        if (status != DocDistribuzioneWriteStatus.Success) return DistribuzioneStateResult(status);
        // The send has already succeeded when the draft is fetched; its status is ignored and only
        // the draft is returned, and only to users who may email.
        return Ok(_current.CanEmailDocuments() ? _repo.DistribuzioneEmailDraft(idDistribuzione, user.Id, isAdmin) : null);
    }

    [HttpGet("distribuzioni/{idDistribuzione:int}/email")]
    public IActionResult DistribuzioneEmail(int idDistribuzione)
    {
        _current.RequireDocArchivio(Perm.Execute);
        // Email permission is checked before the repository call; a missing or unreadable
        // distribution gives a null draft and 404.
        if (!_current.CanEmailDocuments()) throw ApiException.Forbidden("Permesso negato: EMAIL");
        var user = _current.RequireUser();
        var draft = _repo.DistribuzioneEmailDraft(idDistribuzione, user.Id, _current.IsDocArchivioAdmin());
        return draft is null ? NotFound() : Ok(draft);
    }

    [HttpPost("distribuzioni/{idDistribuzione:int}/annulla")]
    public IActionResult AnnullaDistribuzione(int idDistribuzione)
    {
        _current.RequireDocArchivio(Perm.Execute);
        var user = _current.RequireUser();
        // Cancels a sent distribution; state problems share DistribuzioneStateResult with the
        // delete.
        return DistribuzioneStateResult(_repo.CancelDistribuzione(idDistribuzione, user.Id, _current.IsDocArchivioAdmin()));
    }

    [HttpDelete("distribuzioni/{idDistribuzione:int}")]
    public IActionResult EliminaDistribuzione(int idDistribuzione)
    {
        _current.RequireDocArchivio(Perm.Execute);
        var user = _current.RequireUser();
        return DistribuzioneStateResult(_repo.DeleteDistribuzione(idDistribuzione, user.Id, _current.IsDocArchivioAdmin()));
    }

    /// <summary>
    /// Shared refusal check for distribution statuses: Forbidden becomes 403, Obsolete becomes 409,
    /// and any other status returns so that the caller can map it.
    /// </summary>
    private static void ThrowDistribuzioneRefusal(DocDistribuzioneWriteStatus status)
    {
        if (status == DocDistribuzioneWriteStatus.Forbidden)
            throw ApiException.Forbidden("Non si possiede il ruolo Distribuzione sulla cartella");
        if (status == DocDistribuzioneWriteStatus.Obsolete)
            throw ApiException.Conflict(ObsoletoNonDistribuibile);
    }

    /// <summary>
    /// Maps state-change outcomes; WrongState here means the distribution changed or is not in the
    /// state the operation needs.
    /// </summary>
    private IActionResult DistribuzioneStateResult(DocDistribuzioneWriteStatus status)
    {
        ThrowDistribuzioneRefusal(status);
        return status switch
        {
            DocDistribuzioneWriteStatus.Success => NoContent(),
            DocDistribuzioneWriteStatus.WrongState => throw ApiException.Conflict("La distribuzione è stata modificata oppure non è nello stato richiesto"),
            _ => NotFound()
        };
    }

    [HttpGet("{idDocumento:int}/mail")]
    public DocMail Mail(int idDocumento)
    {
        _current.RequireDocArchivio(Perm.Execute);
        var user = _current.RequireUser();
        // Returned as it is from the repository, which decides from the user and admin flag what
        // the mail data holds.
        return _repo.Mail(idDocumento, user.Id, _current.IsDocArchivioAdmin());
    }

    [HttpGet("distribuzioni/{idDistribuzione:int}/destinatari")]
    public DocDistribDestinatari Destinatari(int idDistribuzione)
    {
        _current.RequireDocArchivio(Perm.Execute);
        var user = _current.RequireUser();
        var isAdmin = _current.IsDocArchivioAdmin();
        // Per-distribution view check, used both here and by the distribution-sheet print.
        if (!_repo.CanViewDistribuzioneEvent(idDistribuzione, user.Id, isAdmin))
            throw ApiException.Forbidden(NoRoleMessage);
        return _repo.Destinatari(idDistribuzione, user.Id, isAdmin);
    }

    [HttpGet("stampe/registro")]
    public IActionResult StampaRegistro([FromQuery] int? idCartella, [FromQuery] int[]? idCartelle,
        [FromQuery] bool tutteRevisioni = false, [FromQuery] bool soloAttivi = true, [FromQuery] string? format = null, [FromQuery] bool inline = false,
        [FromQuery] string? orientamento = null, [FromQuery] bool paginaPerCartella = true, [FromQuery] bool logo = true,
        [FromQuery] bool ditta = true, [FromQuery] bool dataOra = true, [FromQuery] bool numeriPagina = true, [FromQuery] string? style = null)
    {
        _current.RequireDocArchivio(Perm.Execute);
        if (!_current.CanPrintDocuments()) throw ApiException.Forbidden("Non si possiede il privilegio per stampare documenti");
        var user = _current.RequireUser();
        var rows = _repo.Registro(user.Id, _current.IsDocArchivioAdmin(), ProfId, idCartella, tutteRevisioni, soloAttivi, idCartelle: idCartelle);
        // format is compared case-sensitively: only "pdf" and "docx" render, and anything else,
        // "PDF" included, returns the rows as JSON.
        if (format != "pdf" && format != "docx") return Ok(rows);
        // Rows are grouped by path with ordinal comparison, a null path joining the "" group, and
        // groups keep the order in which their first rows appear.
        var groups = rows.GroupBy(r => r.Percorso ?? "", StringComparer.Ordinal)
            .Select(g => new DocumentiRegistroGroup(g.Key, g.ToList())).ToList();
        // Only "landscape", in any case, gives landscape; a missing style falls back to
        // "executive".
        var options = new DocumentiRegistroPrintOptions(string.Equals(orientamento, "landscape", StringComparison.OrdinalIgnoreCase),
            paginaPerCartella, logo, ditta, dataOra, numeriPagina, style ?? "executive");
        // Company name and logo are fetched only when their option is on, so unused data is not
        // read.
        var report = new DocumentiRegistroReport(ditta ? _company.GetInfo().Name : null, logo ? _company.GetPrintLogo() : null, groups);
        if (format == "pdf")
        {
            var bytes = DocumentiRegistroRenderer.Pdf(options, report);
            // Inline PDFs are sent without a download name, so the browser can show them; DOCX
            // always downloads.
            if (!inline) return File(bytes, "application/pdf", "Lista documenti con revisioni.pdf");
            return File(bytes, "application/pdf");
        }
        var docx = DocumentiRegistroRenderer.Docx(options, report);
        return File(docx, "application/vnd.openxmlformats-officedocument.wordprocessingml.document", "Lista documenti con revisioni.docx");
    }

    [HttpGet("stampe/foglio-distribuzione/{idDistribuzione:int}")]
    public ActionResult<FoglioDistribuzione> StampaFoglioDistribuzione(int idDistribuzione)
    {
        _current.RequireDocArchivio(Perm.Execute);
        if (!_current.CanPrintDocuments()) throw ApiException.Forbidden("Non si possiede il privilegio per stampare documenti");
        var user = _current.RequireUser();
        var isAdmin = _current.IsDocArchivioAdmin();
        if (!_repo.CanViewDistribuzioneEvent(idDistribuzione, user.Id, isAdmin))
            throw ApiException.Forbidden(NoRoleMessage);
        var foglio = _repo.Foglio(idDistribuzione, user.Id, isAdmin);
        return foglio == null ? NotFound() : Ok(foglio);
    }
}
