/*
 * Serves the files attached to a Privati record under api/privati/{id}/documenti: list, download,
 * upload, copy, OnlyOffice editing, checkout/checkin, delete and description edits. Each action
 * first calls RequirePrivati. Listing, downloading and the OnlyOffice config ask for Execute, and
 * every other action asks for Update. The action then hands the record id, the file id and the
 * caller's user id to DocumentiRepository, DocumentiWriteService or an OnlyOffice service. The
 * OnlyOffice flow takes two calls: checkout-onlyoffice takes the edit lock and prepares the file,
 * and archive-onlyoffice later releases that lock by file id.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Syrilio.Auth;
using Syrilio.Common;
using Syrilio.Documenti;
using Syrilio.Api.Documenti.OnlyOffice;

namespace Syrilio.Privati;

/// <summary>
/// Documenti dei privati (allegati anagrafica), routati direttamente dall'API.
/// Controllo dei permessi tramite CurrentUser.RequirePrivati.
/// </summary>
[ApiController]
[Route("api/privati")]
public sealed class PrivatoDocumentiController : ControllerBase
{
    private readonly DocumentiRepository _repo;
    private readonly DocumentiWriteService _write;
    private readonly CurrentUser _current;
    private readonly AltriFileOnlyOfficeService _oo;
    private readonly ComunicazioneFromDocumentService _fromDoc;

    public PrivatoDocumentiController(DocumentiRepository repo, DocumentiWriteService write,
        CurrentUser current, AltriFileOnlyOfficeService oo, ComunicazioneFromDocumentService fromDoc)
    {
        _repo = repo; _write = write; _current = current; _oo = oo; _fromDoc = fromDoc;
    }

    /// <summary>
    /// Every module-scoped repository and service call here receives this one config. Those calls
    /// therefore resolve files as Privati attachments and never as another module's files.
    /// </summary>
    private static readonly DocumentiModuleConfig Module = DocumentiModules.Privati;

    [HttpGet("{id:int}/documenti")]
    public List<Documento> List(int id)
    {
        _current.RequirePrivati(Perm.Execute);
        return _repo.ForModule(Module, id, _current.RequireUser().Id, CanManageAny());
    }

    [HttpGet("{id:int}/documenti/{fileId:int}/download")]
    public IActionResult Download(int id, int fileId)
    {
        _current.RequirePrivati(Perm.Execute);
        var d = _repo.Download(Module, id, fileId);
        // A null result from the repository becomes 404. A found file is turned into a response by
        // DocumentiController.DownloadResult, the helper that DocumentiController itself uses.
        return d == null ? NotFound() : DocumentiController.DownloadResult(d, fileId);
    }

    /// <summary>Upload nuovo file (singolo, max 512 MB); converte i formati legacy.</summary>
    [HttpPost("{id:int}/documenti")]
    [RequestSizeLimit(536_870_912L)]
    public async Task<IActionResult> Upload(int id, IFormFile file, CancellationToken ct)
    {
        _current.RequirePrivati(Perm.Update);
        // The RequestSizeLimit of 536,870,912 bytes (512 MiB) only caps the HTTP body. ReadFile
        // also receives the repository's MaxAllowedBytes as a separate cap on the file.
        var data = DocumentiController.ReadFile(file, _repo.MaxAllowedBytes());
        var uid = _current.RequireUser().Id;
        var newId = _write.NewFile(Module, id, file.FileName, data, uid);
        // The row is stored first, so conversion works on the newly created id. The response
        // carries that id together with whatever the conversion step returned.
        var conv = await _oo.ConvertUploadedIfLegacyAsync(Module, id, newId, uid, ct);
        return Ok(new { id = newId, conversione = conv });
    }

    /// <summary>Crea una comunicazione (Prot) con file da un documento di Archivio-protocolli.</summary>
    [HttpPost("{id:int}/documenti/da-documento")]
    public async Task<IActionResult> CreaDaDocumento(int id, [FromBody] ComunicazioneFromDocumentService.Request req, CancellationToken ct)
    {
        _current.RequirePrivati(Perm.Update);
        var u = _current.RequireUser();
        // The archive-admin and obsolete-document flags are passed through as they are, so the
        // service receives the caller's archive rights alongside the record and document ids.
        var r = await _fromDoc.CreateFromDocumentAsync(Module, id, req.IdDocumento, req.Gruppo, u.Id, _current.IsDocArchivioAdmin(), _current.CanSeeObsoleteDocs(), ct);
        return Ok(new { idFile = r.IdFile, conversione = r.Conversione });
    }

    /// <summary>Duplica un file nello stesso modulo/record.</summary>
    [HttpPost("{id:int}/documenti/{fileId:int}/duplica")]
    public async Task<IActionResult> Duplica(int id, int fileId,
        [FromServices] ComunicazioneDuplicaService duplica, CancellationToken ct)
    {
        _current.RequirePrivati(Perm.Update);
        var u = _current.RequireUser();
        // Unlike the other services, this one is injected per action through FromServices and not
        // held in a field.
        var r = await duplica.DuplicaAsync(Module, id, fileId, u.Id, ct);
        return Ok(new { idFile = r.IdFile, conversione = r.Conversione });
    }

    [HttpGet("{id:int}/documenti/{fileId:int}/onlyoffice")]
    public async Task<IActionResult> OnlyOffice(int id, int fileId, [FromQuery] string mode = "view",
        [FromQuery] bool embedded = false, CancellationToken ct = default)
    {
        _current.RequirePrivati(Perm.Execute);   // view/edit del file: gate execute
        var u = _current.RequireUser();
        // Only Execute is required to open the editor, so the Update right is checked here without
        // throwing. For example, an Execute-only user asking for mode=edit still reaches
        // BuildConfigAsync, but with canUpdate false.
        var canUpdate = Perm.Update.GrantedBy(_current.PrivatiPrivs());
        var cfg = await _oo.BuildConfigAsync(Module, id, fileId, mode, embedded, u, canUpdate, ct);
        // A null config from the service becomes 404.
        return cfg == null ? NotFound() : Ok(cfg);
    }

    [HttpPost("{id:int}/documenti/{fileId:int}/checkout-onlyoffice")]
    public async Task<IActionResult> CheckoutOnlyOffice(int id, int fileId, CancellationToken ct)
    {
        _current.RequirePrivati(Perm.Update);
        var u = _current.RequireUser();
        var f = _repo.GetOnlyOfficeFile(Module, id, fileId, u.Id);
        if (f == null) return NotFound();
        // Non-creators are refused unless elevated, because CanManageAny is true only for elevated
        // users.
        if (!DocRules.CanManageRow(f.IdCreatore, u.Id, CanManageAny()))
            throw ApiException.Forbidden("Solo il creatore del documento (o un amministratore) può estrarlo in modifica");
        // A lock is taken only when the caller does not already hold it. If AcquireCheckout then
        // fails, the request ends with 409 before any editing is prepared. If the file is already
        // checked out by the caller, acquired is false and PrepareEditAsync is told no new lock
        // was taken.
        var acquired = !f.CheckedOutByMe;
        if (acquired && !_repo.AcquireCheckout(fileId, u.Id))
            throw ApiException.Conflict("Il documento è già estratto in modifica da un altro utente");
        var conv = await _oo.PrepareEditAsync(Module, id, fileId, u.Id, acquired, ct);
        return Ok(new { conversione = conv });
    }

    [HttpPost("{id:int}/documenti/{fileId:int}/archive-onlyoffice")]
    public IActionResult ArchiveOnlyOffice(int id, int fileId)
    {
        _current.RequirePrivati(Perm.Update);
        // The release is keyed by file id and user only, so the record id in the route plays no
        // part. The action answers 204 without reporting whether a lock was released.
        _repo.ReleaseCheckoutById(fileId, _current.RequireUser().Id);
        return NoContent();
    }

    /// <summary>
    /// Management rights over rows owned by others come only from the user's elevated flag. Each
    /// call resolves the user again through RequireUser.
    /// </summary>
    private bool CanManageAny() => _current.RequireUser().IsElevated;

    [HttpPost("{id:int}/documenti/{fileId:int}/checkout")]
    public IActionResult Checkout(int id, int fileId)
    {
        _current.RequirePrivati(Perm.Update);
        // This checkout goes through the write service, with its own owner check via CanManageAny.
        // It is separate from the OnlyOffice lock path above.
        _write.Checkout(Module, id, fileId, _current.RequireUser().Id, CanManageAny());
        return NoContent();
    }

    [HttpPost("{id:int}/documenti/{fileId:int}/checkin")]
    [RequestSizeLimit(536_870_912L)]
    public IActionResult Checkin(int id, int fileId, IFormFile file)
    {
        _current.RequirePrivati(Perm.Update);
        // Checkin applies the same two size caps as Upload before the new content replaces the
        // checked-out file.
        var data = DocumentiController.ReadFile(file, _repo.MaxAllowedBytes());
        _write.Checkin(Module, id, fileId, data, _current.RequireUser().Id, null);
        return NoContent();
    }

    [HttpPost("{id:int}/documenti/{fileId:int}/undo-checkout")]
    public IActionResult UndoCheckout(int id, int fileId)
    {
        _current.RequirePrivati(Perm.Update);
        var u = _current.RequireUser();
        _write.UndoCheckout(Module, id, fileId, u.Id, u.IsElevated, CanManageAny());
        return NoContent();
    }

    [HttpDelete("{id:int}/documenti/{fileId:int}")]
    public IActionResult Delete(int id, int fileId)
    {
        _current.RequirePrivati(Perm.Update);
        _write.Delete(Module, id, fileId, _current.RequireUser().Id, CanManageAny());
        return NoContent();
    }

    [HttpPost("{id:int}/documenti/{fileId:int}/undo-and-delete")]
    public IActionResult UndoAndDelete(int id, int fileId)
    {
        _current.RequirePrivati(Perm.Update);
        var u = _current.RequireUser();
        _write.UndoAndDelete(Module, id, fileId, u.Id, u.IsElevated, CanManageAny());
        return NoContent();
    }

    [HttpPut("{id:int}/documenti/{fileId:int}")]
    public IActionResult UpdateDescrizione(int id, int fileId, [FromBody] UpdateDescrizioneInput? form)
    {
        _current.RequirePrivati(Perm.Update);
        // The body may be null. In that case both the description and the group are passed on as
        // null.
        _write.UpdateDescrizione(Module, id, fileId, form?.Descrizione, form?.Gruppo, _current.RequireUser().Id, CanManageAny());
        return NoContent();
    }
}
