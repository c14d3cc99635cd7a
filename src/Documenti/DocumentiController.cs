/*
 * Serves the documents of one customer or supplier record over HTTP, passing lists, downloads,
 * uploads, check-out and check-in, deletions, copies and online-editor sessions to repository,
 * write and editor services, always with the Clifor module config. Each action first demands a
 * Clifor permission: Execute for listing, downloading and opening in the editor, Update for
 * everything else. Uploads and check-ins share ReadFile, which applies a size cap from settings
 * that is never allowed above the 512 MB request limit. The editor check-out takes the lock before
 * preparing the edit, and archive-onlyoffice releases it.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Syrilio.Api.Documenti.OnlyOffice;
using Syrilio.Auth;
using Syrilio.Common;

namespace Syrilio.Documenti;

/// <summary>
/// Endpoint documenti dell'anagrafica clifor: /api/clifor/{id}/documenti.
/// </summary>
[ApiController]
[Route("api/clifor")]
[ServiceFilter(typeof(RecordOpenFilter))]
public sealed class DocumentiController : ControllerBase
{
    /// <summary>
    /// Fallback cap used by ReadFile when no positive limit is given: 50 × 1024 × 1024 = 52,428,800
    /// bytes.
    /// </summary>
    internal const long MaxFileBytes = 50L * 1024 * 1024;
    /// <summary>Ceiling assoluto di sicurezza (512 MB).
    /// Il limite reale e' dinamico da Impostazioni (capped a questo ceiling).</summary>
    internal const long AbsoluteMaxBytes = 512L * 1024 * 1024;
    /// <summary>
    /// Passed to every repository and service call, so each call works on Clifor documents and not
    /// another module's.
    /// </summary>
    private static readonly DocumentiModuleConfig Module = DocumentiModules.Clifor;
    private readonly DocumentiRepository _repo;
    private readonly DocumentiWriteService _write;
    private readonly CurrentUser _current;
    private readonly AltriFileOnlyOfficeService _oo;
    private readonly ComunicazioneFromDocumentService _fromDoc;

    public DocumentiController(DocumentiRepository repo,
        DocumentiWriteService write,
        CurrentUser current,
        AltriFileOnlyOfficeService oo,
        ComunicazioneFromDocumentService fromDoc)
    {
        _repo = repo;
        _write = write;
        _current = current;
        _oo = oo;
        _fromDoc = fromDoc;
    }

    /// <summary>
    /// Returns the editor configuration built by the service, or a not-found result when the
    /// service returns null; mode and embedded are forwarded unchanged.
    /// </summary>
    [HttpGet("{id:int}/documenti/{fileId:int}/onlyoffice")]
    public async Task<IActionResult> OnlyOffice(int id, int fileId, [FromQuery] string mode = "view", [FromQuery] bool embedded = false, CancellationToken ct = default)
    {
        _current.RequireClifor(Perm.Execute);
        var user = _current.RequireUser();
        // Update is tested here rather than required, so a caller with only Execute still gets a
        // configuration, with canManage false.
        var canManage = Perm.Update.GrantedBy(_current.CliforPrivs());
        var cfg = await _oo.BuildConfigAsync(Module, id, fileId, mode, embedded, user, canManage, ct);
        return cfg != null ? Ok(cfg) : NotFound();
    }

    [HttpPost("{id:int}/documenti/{fileId:int}/checkout-onlyoffice")]
    public async Task<IActionResult> CheckoutOnlyOffice(int id, int fileId, CancellationToken ct)
    {
        _current.RequireClifor(Perm.Update);
        var user = _current.RequireUser();
        var info = _repo.GetOnlyOfficeFile(Module, id, fileId, user.Id);
        if (info is null) return NotFound();
        // Only the document's creator or an elevated user may open it for editing.
        if (!DocRules.CanManageRow(info.IdCreatore, user.Id, CanManageAny()))
            throw ApiException.Forbidden("Solo il creatore del documento (o un amministratore) può estrarlo in modifica");

        // A caller who already holds the checkout skips AcquireCheckout, so repeated calls by the
        // same user succeed; otherwise a failed acquisition raises a conflict.
        var acquired = !info.CheckedOutByMe;
        if (acquired && !_repo.AcquireCheckout(fileId, user.Id))
            throw ApiException.Conflict("Il documento è già estratto in modifica da un altro utente");

        // Edit preparation runs only once this user holds the lock, and its result is returned as
        // conversione.
        var prep = await _oo.PrepareEditAsync(Module, id, fileId, user.Id, acquired, ct);
        return Ok(new { conversione = prep });
    }

    /// <summary>
    /// Calls RequireUser again and serves as the "manage any row" flag in the ownership checks
    /// below.
    /// </summary>
    private bool CanManageAny() => _current.RequireUser().IsElevated;

    [HttpPost("{id:int}/documenti/{fileId:int}/archive-onlyoffice")]
    public IActionResult ArchiveOnlyOffice(int id, int fileId)
    {
        _current.RequireClifor(Perm.Update);
        // Releases by file id and user id only; the route's record id is not used here.
        _repo.ReleaseCheckoutById(fileId, _current.RequireUser().Id);
        return NoContent();
    }

    [HttpGet("{id:int}/documenti")]
    public List<Documento> List(int id)
    {
        _current.RequireClifor(Perm.Execute);
        return _repo.ForModule(Module, id, _current.RequireUser().Id, CanManageAny());
    }

    [HttpGet("{id:int}/documenti/{fileId:int}/download")]
    public IActionResult Download(int id, int fileId)
    {
        _current.RequireClifor(Perm.Execute);
        var blob = _repo.Download(Module, id, fileId);
        // A missing blob yields not-found instead of an empty file.
        if (blob is null) return NotFound();
        return DownloadResult(blob, fileId);
    }

    /// <summary>Upload: limite da Impostazioni (capped 512 MB), non i 50 MB di default.</summary>
    [HttpPost("{id:int}/documenti")]
    [RequestSizeLimit(AbsoluteMaxBytes)]
    public async Task<IActionResult> Upload(int id, IFormFile file, CancellationToken ct)
    {
        _current.RequireClifor(Perm.Update);
        // The limit is read from settings on each request and clamped inside ReadFile.
        var bytes = ReadFile(file, _repo.MaxAllowedBytes());
        var userId = _current.RequireUser().Id;
        var newId = _write.NewFile(Module, id, file.FileName, bytes, userId);
        // Se e' un formato legacy binario, convertilo DOPO il salvataggio.
        var conv = await _oo.ConvertUploadedIfLegacyAsync(Module, id, newId, userId, ct);
        return Ok(new { idFile = newId, conversione = conv });
    }

    /// <summary>Copia da documento: crea un nuovo file del clifor a partire dal documento
    /// e dal gruppo indicati.</summary>
    [HttpPost("{id:int}/documenti/da-documento")]
    public async Task<IActionResult> CreaDaDocumento(int id, [FromBody] ComunicazioneFromDocumentService.Request req, CancellationToken ct)
    {
        _current.RequireClifor(Perm.Update);
        var user = _current.RequireUser();
        // Besides the user id, the service receives the caller's archive-admin and
        // obsolete-document flags.
        var r = await _fromDoc.CreateFromDocumentAsync(Module, id, req.IdDocumento, req.Gruppo,
            user.Id, _current.IsDocArchivioAdmin(), _current.CanSeeObsoleteDocs(), ct);
        return Ok(new { idFile = r.IdFile, conversione = r.Conversione });
    }

    /// <summary>Duplica il file del clifor.</summary>
    [HttpPost("{id:int}/documenti/{fileId:int}/duplica")]
    public async Task<IActionResult> Duplica(int id, int fileId,
        [FromServices] ComunicazioneDuplicaService duplica,
        CancellationToken ct)
    {
        _current.RequireClifor(Perm.Update);
        var user = _current.RequireUser();
        // The duplication service is injected per action through FromServices rather than through
        // the constructor.
        var r = await duplica.DuplicaAsync(Module, id, fileId, user.Id, ct);
        return Ok(new { idFile = r.IdFile, conversione = r.Conversione });
    }

    /// <summary>"Crea da modello": gruppi di riferimento selezionabili per il clifor.</summary>
    [HttpGet("{id:int}/documenti/da-modello/riferimenti")]
    public IActionResult DaModelloRiferimenti(int id, [FromServices] ComunicazioneDaModelloService daModello)
    {
        // Requires Update even though it only reads, the same permission that the
        // create-from-template action below demands.
        _current.RequireClifor(Perm.Update);
        var user = _current.RequireUser();
        return Ok(daModello.ChoiceGroups(Module, id, user.Id));
    }

    /// <summary>Crea un nuovo file del clifor dal modello indicato.</summary>
    [HttpPost("{id:int}/documenti/da-modello")]
    public async Task<IActionResult> CreaDaModello(int id, [FromBody] ComunicazioneDaModelloService.Request req, [FromServices] ComunicazioneDaModelloService daModello, CancellationToken ct)
    {
        _current.RequireClifor(Perm.Update);
        var user = _current.RequireUser();
        var r = await daModello.CreateAsync(Module, id, req, user.Id, _current.IsDocArchivioAdmin(), _current.CanSeeObsoleteDocs(), ct);
        // Unlike the other create actions, this reply also carries sostituzione from the service
        // result.
        return Ok(new { idFile = r.IdFile, conversione = r.Conversione, sostituzione = r.Sostituzione });
    }

    [HttpPost("{id:int}/documenti/{fileId:int}/checkout")]
    public IActionResult Checkout(int id, int fileId)
    {
        _current.RequireClifor(Perm.Update);
        // The ownership rules are left to the write service, which receives the elevated flag.
        _write.Checkout(Module, id, fileId, _current.RequireUser().Id, CanManageAny());
        return NoContent();
    }

    /// <summary>Check-in: limite da Impostazioni (capped 512 MB), non i 50 MB di default.</summary>
    [HttpPost("{id:int}/documenti/{fileId:int}/checkin")]
    [RequestSizeLimit(AbsoluteMaxBytes)]
    public IActionResult Checkin(int id, int fileId, IFormFile file)
    {
        _current.RequireClifor(Perm.Update);
        var bytes = ReadFile(file, _repo.MaxAllowedBytes());
        // The extension comes from the uploaded file name, so "report.docx" gives ".docx", and a
        // missing name gives an empty string.
        _write.Checkin(Module, id, fileId, bytes, _current.RequireUser().Id, ExtOf(file));
        return NoContent();
    }

    [HttpPost("{id:int}/documenti/{fileId:int}/undo-checkout")]
    public IActionResult UndoCheckout(int id, int fileId)
    {
        _current.RequireClifor(Perm.Update);
        var u = _current.RequireUser();
        // IsElevated is passed twice, directly and through CanManageAny, and both give the same
        // value.
        _write.UndoCheckout(Module, id, fileId, u.Id, u.IsElevated, CanManageAny());
        return NoContent();
    }

    [HttpDelete("{id:int}/documenti/{fileId:int}")]
    public IActionResult Delete(int id, int fileId)
    {
        _current.RequireClifor(Perm.Update);
        _write.Delete(Module, id, fileId, _current.RequireUser().Id, CanManageAny());
        return NoContent();
    }

    /// <summary>Annulla estrazione + cancella.</summary>
    [HttpPost("{id:int}/documenti/{fileId:int}/undo-and-delete")]
    public IActionResult UndoAndDelete(int id, int fileId)
    {
        _current.RequireClifor(Perm.Update);
        var u = _current.RequireUser();
        // As in UndoCheckout, the elevated flag reaches the service both directly and as
        // CanManageAny.
        _write.UndoAndDelete(Module, id, fileId, u.Id, u.IsElevated, CanManageAny());
        return NoContent();
    }

    /// <summary>Aggiorna descrizione e gruppo di un documento.</summary>
    [HttpPut("{id:int}/documenti/{fileId:int}")]
    public IActionResult UpdateDescrizione(int id, int fileId, [FromBody] UpdateDescrizioneInput form)
    {
        _current.RequireClifor(Perm.Update);
        // A missing body gives a null form, and the null-conditional access then passes null for
        // both fields instead of throwing.
        _write.UpdateDescrizione(Module, id, fileId, form?.Descrizione, form?.Gruppo, _current.RequireUser().Id, CanManageAny());
        return NoContent();
    }

    // ─── helpers ──────────────────────────────────────────────────────────
    internal static byte[] ReadFile(IFormFile file, long? maxBytes = null)
    {
        // A null or zero-length file is rejected as a validation error on the "file" field.
        if (file is null || file.Length == 0) throw ApiException.Validation("file", "File mancante");
        // A null, zero or negative limit falls back to MaxFileBytes, so a maxBytes of 0 gives
        // 52,428,800.
        var cap = maxBytes is > 0 ? maxBytes.Value : MaxFileBytes;
        // A 1 GB setting is clamped to 536,870,912 bytes, so ReadFile never accepts more than
        // RequestSizeLimit lets through.
        if (cap > AbsoluteMaxBytes) cap = AbsoluteMaxBytes;  // mai oltre il body-cap
        if (file.Length > cap)
            throw ApiException.Validation("file", $"File troppo grande (max {cap / 1024 / 1024} MB)");
        // Capacity is preallocated to the file length; the int cast holds because the cap of at
        // most 536,870,912 is within int range.
        using var ms = new MemoryStream((int)file.Length);
        file.CopyTo(ms);
        return ms.ToArray();
    }

    /// <summary>
    /// Returns the extension with its leading dot, or an empty string when the file or its name is
    /// null.
    /// </summary>
    internal static string ExtOf(IFormFile? file) => Path.GetExtension(file?.FileName ?? "");

    /// <summary>Risposta download con nome = descrizione + ext.</summary>
    internal static FileContentResult DownloadResult(DocBlob blob, int fileId)
    {
        var ext = blob.Ext ?? "";
        // A blank description falls back to "documento" plus the id, so fileId 42 gives
        // "documento42".
        var name = string.IsNullOrWhiteSpace(blob.Descrizione) ? "documento" + fileId : blob.Descrizione;
        // Appends the extension only when it is missing, ignoring case: "Offerta.PDF" with ".pdf"
        // stays as it is, while "Offerta" becomes "Offerta.pdf".
        if (ext.Length > 0 && !name.EndsWith(ext, StringComparison.OrdinalIgnoreCase)) name += ext;
        // The content type is always the generic binary type, whatever the extension is.
        return new FileContentResult(blob.Bytes, "application/octet-stream") { FileDownloadName = name };
    }
}

/// <summary>
/// Body of the PUT update; either field may be null.
/// </summary>
public sealed record UpdateDescrizioneInput(string? Descrizione, string? Gruppo);
