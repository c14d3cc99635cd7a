/*
 * Serves the HTTP endpoints under api/progetti/{id}/documenti for documents attached to a project,
 * with the same set of operations as the personnel controller. Read actions require the Progetti
 * Execute privilege plus ProgettiAccess.EnsureCanOpen on the project. Write actions go through
 * ProgettiEditGate.EnsureCanEdit, whose returned user id is then used as the acting user. Every
 * repository and service call passes canManageAny true, so passing the project gates is what
 * authorises work on any document of the project. The OnlyOffice cycle follows the same order:
 * checkout-onlyoffice, then onlyoffice, then archive-onlyoffice.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Syrilio.Api.Documenti.OnlyOffice;
using Syrilio.Auth;
using Syrilio.Common;
using Syrilio.Privilegi;
using Syrilio.Progetti;

namespace Syrilio.Documenti;

/// <summary>Documenti d'ordine del modulo Gestione Progetti (normativa sez. 4.2):
/// CRUD completo come i Documenti Interni, gated sugli stessi privilegi del progetto.</summary>
[ApiController]
[Route("api/progetti")]
public sealed class ProgettoDocumentiController : ControllerBase
{
    /// <summary>
    /// Every call below receives this configuration, which keeps all operations inside the project
    /// document module.
    /// </summary>
    private static readonly DocumentiModuleConfig Module = DocumentiModules.Progetti;
    private readonly DocumentiRepository _repo;
    private readonly DocumentiWriteService _write;
    private readonly ProgettiAccess _access;
    private readonly ProgettiEditGate _edit;
    private readonly CurrentUser _current;
    private readonly AltriFileOnlyOfficeService _oo;
    private readonly ComunicazioneFromDocumentService _fromDoc;

    public ProgettoDocumentiController(DocumentiRepository repo,
        DocumentiWriteService write, ProgettiAccess access, ProgettiEditGate edit,
        CurrentUser current, AltriFileOnlyOfficeService oo, ComunicazioneFromDocumentService fromDoc)
    { _repo = repo; _write = write; _access = access; _edit = edit; _current = current;
      _oo = oo; _fromDoc = fromDoc; }

    [HttpGet("{id:int}/documenti")]
    public List<Documento> List(int id)
    {
        _current.RequireProgetti(Perm.Execute);
        // The project-level open check runs after the application privilege check. Both must pass
        // before the repository is queried.
        _access.EnsureCanOpen(id);
        // canManageAny is always true here, so the caller's ownership does not restrict the
        // listing.
        return _repo.ForModule(Module, id, _current.RequireUser().Id, canManageAny: true);
    }

    [HttpGet("{id:int}/documenti/{fileId:int}/download")]
    public IActionResult Download(int id, int fileId)
    {
        _current.RequireProgetti(Perm.Execute);
        _access.EnsureCanOpen(id);
        // A null blob becomes 404. Otherwise the shared helper builds the download response.
        var blob = _repo.Download(Module, id, fileId);
        return blob is null ? NotFound() : DocumentiController.DownloadResult(blob, fileId);
    }

    [HttpPost("{id:int}/documenti")]
    [RequestSizeLimit(512L * 1024 * 1024)]
    public async Task<IActionResult> Upload(int id, IFormFile file, CancellationToken ct)
    {
        // The edit gate both authorises the upload and supplies the user id that is recorded on
        // the new file.
        int userId = _edit.EnsureCanEdit(id);
        var bytes = DocumentiController.ReadFile(file, _repo.MaxAllowedBytes());
        int newId = _write.NewFile(Module, id, file.FileName, bytes, userId);
        // Conversion runs on the file id just created, and its outcome is returned as
        // "conversione".
        var conv = await _oo.ConvertUploadedIfLegacyAsync(Module, id, newId, userId, ct);
        return Ok(new { id = newId, conversione = conv });
    }

    /// <summary>parità DocumentiView.doCreaDaDocumento: la comunicazione parte SEMPRE
    /// dal documento su cui l’utente ha operato, non dal "ultimo documento".</summary>
    [HttpPost("{id:int}/documenti/da-documento")]
    public async Task<IActionResult> CreaDaDocumento(int id,
        [FromBody] ComunicazioneFromDocumentService.Request req, CancellationToken ct)
    {
        int userId = _edit.EnsureCanEdit(id);
        // The new communication starts from req.IdDocumento. The caller's archive-admin and
        // obsolete-visibility flags are forwarded unchanged.
        var r = await _fromDoc.CreateFromDocumentAsync(Module, id, req.IdDocumento,
            req.Gruppo, userId, _current.IsDocArchivioAdmin(), _current.CanSeeObsoleteDocs(), ct);
        return Ok(new { id = r.IdFile, conversione = r.Conversione });
    }

    /// <summary>parità _cospedu.jsp/Copy.jsp + ckout (DocumentoRemote.duplicaFileDocumento + forzaUnlock):
    /// copia l'allegato di un documento in un nuovo documento del progetto in checkout per l'utente
    /// corrente, che potrà modificarlo subito (es. in OnlyOffice).</summary>
    [HttpPost("{id:int}/documenti/{fileId:int}/duplica")]
    public async Task<IActionResult> Duplica(int id, int fileId,
        [FromServices] ComunicazioneDuplicaService duplica, CancellationToken ct)
    {
        int userId = _edit.EnsureCanEdit(id);
        // The duplicate is created for the user id returned by the edit gate.
        var r = await duplica.DuplicaAsync(Module, id, fileId, userId, ct);
        return Ok(new { id = r.IdFile, conversione = r.Conversione });
    }

    /// <summary>parità mod_documenti/progetti.jsp + DocumentiView.onClickGeneraDocumentoDaModello:
    /// elenco (gruppo, idDocumento) "da documento templato" disponibili in progetti.do.</summary>
    [HttpGet("{id:int}/documenti/da-modello/riferimenti")]
    public IActionResult DaModelloRiferimenti(int id,
        [FromServices] ComunicazioneDaModelloService daModello)
    {
        // Even listing the template choices requires the edit gate, since the list exists only to
        // create a document.
        int userId = _edit.EnsureCanEdit(id);
        return Ok(daModello.ChoiceGroups(Module, id, userId));
    }

    /// <summary>parità Convert.jsp + DocumentoRemote.sostituisciCodiceDocumento + modelli.do:
    /// genera il documento dal modello scelto, con i segnaposto documento.* già
    /// sostituiti nel file ed effettivamente presenti.</summary>
    [HttpPost("{id:int}/documenti/da-modello")]
    public async Task<IActionResult> CreaDaModello(int id,
        [FromBody] ComunicazioneDaModelloService.Request req,
        [FromServices] ComunicazioneDaModelloService daModello, CancellationToken ct)
    {
        int userId = _edit.EnsureCanEdit(id);
        var r = await daModello.CreateAsync(Module, id, req, userId,
            _current.IsDocArchivioAdmin(), _current.CanSeeObsoleteDocs(), ct);
        return Ok(new { id = r.IdFile, conversione = r.Conversione, sostituzione = r.Sostituzione });
    }

    [HttpGet("{id:int}/documenti/{fileId:int}/onlyoffice")]
    public async Task<IActionResult> OnlyOffice(int id, int fileId,
        [FromQuery] string mode = "view", [FromQuery] bool embedded = false, CancellationToken ct = default)
    {
        _current.RequireProgetti(Perm.Execute);
        _access.EnsureCanOpen(id);
        var user = _current.RequireUser();
        // The edit gate is used here only as a probe. Any ApiException turns the editor into
        // view-only, while other exceptions still propagate. For example, a user who can open the
        // project but not edit it gets a config with edit false rather than an error.
        bool edit = true;
        try { _edit.EnsureCanEdit(id); } catch (ApiException) { edit = false; }
        var cfg = await _oo.BuildConfigAsync(Module, id, fileId, mode, embedded, user, edit, ct);
        // A null config means the file was not found for this project and becomes 404.
        return cfg is null ? NotFound() : Ok(cfg);
    }

    [HttpPost("{id:int}/documenti/{fileId:int}/checkout-onlyoffice")]
    public async Task<IActionResult> CheckoutOnlyOffice(int id, int fileId,
        CancellationToken ct)
    {
        int userId = _edit.EnsureCanEdit(id);
        // A null result becomes 404. No creator check follows, because passing the edit gate is
        // enough to check the file out.
        var info = _repo.GetOnlyOfficeFile(Module, id, fileId, userId);
        if (info is null) return NotFound();
        // A lock the caller already holds is not acquired again, so repeated clicks by the same
        // user succeed. A false result from AcquireCheckout means another user holds the lock,
        // which produces 409.
        var acquired = !info.CheckedOutByMe;
        if (acquired && !_repo.AcquireCheckout(fileId, userId))
            throw ApiException.Conflict("Il documento è già estratto in modifica da un altro utente");
        // PrepareEditAsync learns whether the lock was freshly taken in this request.
        var conv = await _oo.PrepareEditAsync(Module, id, fileId, userId, acquired, ct);
        return Ok(new { conversione = conv });
    }

    [HttpPost("{id:int}/documenti/{fileId:int}/archive-onlyoffice")]
    public IActionResult ArchiveOnlyOffice(int id, int fileId)
    {
        int userId = _edit.EnsureCanEdit(id);
        // The lock is released using the file id and the gate-provided user id.
        _repo.ReleaseCheckoutById(fileId, userId);
        return NoContent();
    }

    [HttpPost("{id:int}/documenti/{fileId:int}/checkout")]
    public IActionResult Checkout(int id, int fileId)
    {
        int userId = _edit.EnsureCanEdit(id);
        // canManageAny true means the service does not limit checkout to the document's creator.
        _write.Checkout(Module, id, fileId, userId, canManageAny: true);
        return NoContent();
    }

    [HttpPost("{id:int}/documenti/{fileId:int}/checkin")]
    [RequestSizeLimit(512L * 1024 * 1024)]
    public IActionResult Checkin(int id, int fileId, IFormFile file)
    {
        int userId = _edit.EnsureCanEdit(id);
        // Besides the 512 MiB attribute limit, ReadFile enforces the repository maximum. The
        // file's extension is passed along with the bytes.
        var bytes = DocumentiController.ReadFile(file, _repo.MaxAllowedBytes());
        _write.Checkin(Module, id, fileId, bytes, userId, DocumentiController.ExtOf(file));
        return NoContent();
    }

    [HttpPost("{id:int}/documenti/{fileId:int}/undo-checkout")]
    public IActionResult UndoCheckout(int id, int fileId)
    {
        int userId = _edit.EnsureCanEdit(id);
        // The elevated flag still comes from the current user, separately from the gate's user id.
        _write.UndoCheckout(Module, id, fileId, userId,
            _current.RequireUser().IsElevated, canManageAny: true);
        return NoContent();
    }

    [HttpDelete("{id:int}/documenti/{fileId:int}")]
    public IActionResult Delete(int id, int fileId)
    {
        _edit.EnsureCanEdit(id);
        // The edit gate's returned user id is discarded. The service receives 0 as the user id
        // together with canManageAny true.
        _write.Delete(Module, id, fileId, 0, canManageAny: true);
        return NoContent();
    }

    [HttpPost("{id:int}/documenti/{fileId:int}/undo-and-delete")]
    public IActionResult UndoAndDelete(int id, int fileId)
    {
        int userId = _edit.EnsureCanEdit(id);
        // Undoing the checkout and deleting happen in one service call, with the caller's elevated
        // flag.
        _write.UndoAndDelete(Module, id, fileId, userId,
            _current.RequireUser().IsElevated, canManageAny: true);
        return NoContent();
    }

    [HttpPut("{id:int}/documenti/{fileId:int}")]
    public IActionResult Rename(int id, int fileId, [FromBody] UpdateDescrizioneInput form)
    {
        int userId = _edit.EnsureCanEdit(id);
        // A missing body makes form null, and null description and group are then passed to the
        // service.
        _write.UpdateDescrizione(Module, id, fileId, form?.Descrizione, form?.Gruppo,
            userId, canManageAny: true);
        return NoContent();
    }
}
