/*
 * Exposes the document endpoints for one intervention under api/interventi/{id}/documenti, scoped
 * to DocumentiModules.Interventi. Each action checks the caller's Interventi privilege and then
 * the InterventoClosedEdit gate. Listing, download, archive-onlyoffice and undo-checkout use the
 * gate in read mode, the OnlyOffice endpoint calls it directly in read mode, and every other
 * action uses write mode. Storage goes through DocumentiRepository and DocumentiWriteService,
 * while conversion and editor config go through AltriFileOnlyOfficeService. Whether the editor
 * opens editable depends on both the Update privilege and the intervention's state.
 */
using Microsoft.AspNetCore.Mvc;
using Syrilio.AltreAnagrafiche;
using Syrilio.Api.Documenti.OnlyOffice;
using Syrilio.Auth;
using Syrilio.Common;
using Syrilio.Interventi;

namespace Syrilio.Documenti;

[ApiController]
[Route("api/interventi")]
public sealed class InterventiDocumentiController : ControllerBase
{
    /// <summary>
    /// Fixes the module for every shared call, so the same services act on intervention documents.
    /// </summary>
    private static readonly DocumentiModuleConfig Module = DocumentiModules.Interventi;

    private readonly DocumentiRepository _repo;
    private readonly DocumentiWriteService _write;
    /// <summary>
    /// This field and _assets are used only as arguments to InterventoClosedEdit, which checks the
    /// intervention together with the caller.
    /// </summary>
    private readonly InterventiRepository _interventi;
    private readonly AltreAnagraficheAccess _assets;
    private readonly CurrentUser _current;
    private readonly AltriFileOnlyOfficeService _oo;
    private readonly ComunicazioneFromDocumentService _fromDoc;

    public InterventiDocumentiController(DocumentiRepository repo, DocumentiWriteService write, InterventiRepository interventi,
        AltreAnagraficheAccess assets, CurrentUser current, AltriFileOnlyOfficeService oo, ComunicazioneFromDocumentService fromDoc)
    {
        _repo = repo;
        _write = write;
        _interventi = interventi;
        _assets = assets;
        _current = current;
        _oo = oo;
        _fromDoc = fromDoc;
    }

    [HttpGet("{id:int}/documenti")]
    public List<Documento> List(int id)
    {
        _current.RequireInterventi(Perm.Execute);
        // The privilege check comes first, then the per-intervention gate. Ensure without write is
        // the read gate.
        Ensure(id);
        return _repo.ForModule(Module, id, _current.RequireUser().Id, CanManageAny());
    }

    [HttpGet("{id:int}/documenti/{fileId:int}/download")]
    public IActionResult Download(int id, int fileId)
    {
        _current.RequireInterventi(Perm.Execute);
        Ensure(id);
        var blob = _repo.Download(Module, id, fileId);
        return blob is null ? NotFound() : DocumentiController.DownloadResult(blob, fileId);
    }

    [HttpPost("{id:int}/documenti")]
    [RequestSizeLimit(512L * 1024 * 1024)]
    public async Task<IActionResult> Upload(int id, IFormFile file, CancellationToken ct)
    {
        _current.RequireInterventi(Perm.Update);
        // The write gate runs before ReadFile copies the upload into memory, so a refused request
        // stops before the bytes are read.
        Ensure(id, write: true);
        var bytes = DocumentiController.ReadFile(file, _repo.MaxAllowedBytes());
        var uid = _current.RequireUser().Id;
        var newId = _write.NewFile(Module, id, file.FileName, bytes, uid);
        // Conversion runs only after the file is stored, using its new id.
        var conv = await _oo.ConvertUploadedIfLegacyAsync(Module, id, newId, uid, ct);
        return Ok(new { id = newId, conversione = conv });
    }

    /// <summary>
    /// Comunicazione in uscita del modulo a partire da un documento registrato:
    /// vedi <see cref="ComunicazioneFromDocumentService"/>.
    /// </summary>
    [HttpPost("{id:int}/documenti/da-documento")]
    public async Task<IActionResult> CreaDaDocumento(int id, [FromBody] ComunicazioneFromDocumentService.Request req, CancellationToken ct)
    {
        _current.RequireInterventi(Perm.Update);
        // Creating a comunicazione counts as a write on the intervention and goes through the same
        // write gate as an upload.
        Ensure(id, write: true);
        var user = _current.RequireUser();
        var result = await _fromDoc.CreateFromDocumentAsync(Module, id, req.IdDocumento, req.Gruppo, user.Id, _current.IsDocArchivioAdmin(), _current.CanSeeObsoleteDocs(), ct);
        return Ok(new { id = result.IdFile, conversione = result.Conversione });
    }

    /// <summary>
    /// Duplica un documento allegato per la comunicazione in uscita: vedi
    /// <see cref="ComunicazioneDuplicaService"/>.
    /// </summary>
    [HttpPost("{id:int}/documenti/{fileId:int}/duplica")]
    public async Task<IActionResult> Duplica(int id, int fileId,
        [FromServices] ComunicazioneDuplicaService duplica, CancellationToken ct)
    {
        _current.RequireInterventi(Perm.Update);
        Ensure(id, write: true);
        // Duplicating is also gated in write mode, because it adds a new document to the
        // intervention.
        var result = await duplica.DuplicaAsync(Module, id, fileId, _current.RequireUser().Id, ct);
        return Ok(new { id = result.IdFile, conversione = result.Conversione });
    }

    // La modificabilita' dipende dallo stato dell'intervento (vedi CanEditDocuments).
    // La conversione (se serve) e' gia' stata fatta in upload; qui apriamo e basta, come gli altri moduli.
    [HttpGet("{id:int}/documenti/{fileId:int}/onlyoffice")]
    public async Task<IActionResult> OnlyOffice(int id, int fileId, [FromQuery] string mode = "view", [FromQuery] bool embedded = false, CancellationToken ct = default)
    {
        _current.RequireInterventi(Perm.Execute);
        // The head is loaded once, so the same record feeds both the read gate and the Stato used
        // for editability.
        var h = InterventoClosedEdit.RequireHead(_interventi, id);
        InterventoClosedEdit.Ensure(h, _assets, _current, false);
        var user = _current.RequireUser();
        // Example: a user with only Execute, or with Update on an intervention whose state Allowed
        // rejects, gets canEdit false and can still view the document.
        var cfg = await _oo.BuildConfigAsync(Module, id, fileId, mode, embedded, user, CanEditDocuments(h.Stato), ct);
        return cfg is null ? NotFound() : Ok(cfg);
    }

    // Acquisisce l'estrazione e prepara la conversione (se serve); il frontend apre poi /onlyoffice.
    [HttpPost("{id:int}/documenti/{fileId:int}/checkout-onlyoffice")]
    public async Task<IActionResult> CheckoutOnlyOffice(int id, int fileId, CancellationToken ct)
    {
        _current.RequireInterventi(Perm.Update);
        Ensure(id, write: true);
        var user = _current.RequireUser();
        var info = _repo.GetOnlyOfficeFile(Module, id, fileId, user.Id);
        if (info is null) return NotFound();
        // Only the creator or an elevated user passes, and this is checked before any lock is
        // attempted.
        if (!DocRules.CanManageRow(info.IdCreatore, user.Id, CanManageAny()))
            throw ApiException.Forbidden("Solo il creatore del documento (o un amministratore) può estrarlo in modifica");
        // A caller already holding the checkout skips AcquireCheckout, and acquired false is
        // passed on to preparation.
        var acquired = !info.CheckedOutByMe;
        if (acquired && !_repo.AcquireCheckout(fileId, user.Id))
            throw ApiException.Conflict("Il documento è già estratto in modifica da un altro utente");
        var conv = await _oo.PrepareEditAsync(Module, id, fileId, user.Id, acquired, ct);
        return Ok(new { conversione = conv });
    }

    [HttpPost("{id:int}/documenti/{fileId:int}/archive-onlyoffice")]
    public IActionResult ArchiveOnlyOffice(int id, int fileId)
    {
        _current.RequireInterventi(Perm.Update);
        // Read gate only, so releasing an editor checkout works whenever the read gate passes,
        // even where the write gate would not.
        Ensure(id);
        _repo.ReleaseCheckoutById(fileId, _current.RequireUser().Id);
        return NoContent();
    }

    [HttpPost("{id:int}/documenti/{fileId:int}/checkout")]
    public IActionResult Checkout(int id, int fileId)
    {
        _current.RequireInterventi(Perm.Update);
        Ensure(id, write: true);
        _write.Checkout(Module, id, fileId, _current.RequireUser().Id, CanManageAny());
        return NoContent();
    }

    [HttpPost("{id:int}/documenti/{fileId:int}/checkin")]
    [RequestSizeLimit(512L * 1024 * 1024)]
    public IActionResult Checkin(int id, int fileId, IFormFile file)
    {
        _current.RequireInterventi(Perm.Update);
        Ensure(id, write: true);
        var bytes = DocumentiController.ReadFile(file, _repo.MaxAllowedBytes());
        _write.Checkin(Module, id, fileId, bytes, _current.RequireUser().Id, DocumentiController.ExtOf(file));
        return NoContent();
    }

    [HttpPost("{id:int}/documenti/{fileId:int}/undo-checkout")]
    public IActionResult UndoCheckout(int id, int fileId)
    {
        _current.RequireInterventi(Perm.Update);
        // Undoing a checkout also uses the read gate, unlike undo-and-delete below, which needs
        // the write gate.
        Ensure(id);
        var u = _current.RequireUser();
        // In this controller, u.IsElevated and CanManageAny carry the same value.
        _write.UndoCheckout(Module, id, fileId, u.Id, u.IsElevated, CanManageAny());
        return NoContent();
    }

    [HttpDelete("{id:int}/documenti/{fileId:int}")]
    public IActionResult Delete(int id, int fileId)
    {
        _current.RequireInterventi(Perm.Update);
        Ensure(id, write: true);
        _write.Delete(Module, id, fileId, _current.RequireUser().Id, CanManageAny());
        return NoContent();
    }

    [HttpPost("{id:int}/documenti/{fileId:int}/undo-and-delete")]
    public IActionResult UndoAndDelete(int id, int fileId)
    {
        _current.RequireInterventi(Perm.Update);
        // Undo-and-delete uses the write gate because it removes the document.
        Ensure(id, write: true);
        var u = _current.RequireUser();
        _write.UndoAndDelete(Module, id, fileId, u.Id, u.IsElevated, CanManageAny());
        return NoContent();
    }

    // Modifica descrizione e/o gruppo di un documento gia' registrato (anche entrambi insieme in un'unica richiesta).
    [HttpPut("{id:int}/documenti/{fileId:int}")]
    public IActionResult Rename(int id, int fileId, [FromBody] UpdateDescrizioneInput form)
    {
        _current.RequireInterventi(Perm.Update);
        Ensure(id, write: true);
        _write.UpdateDescrizione(Module, id, fileId, form.Descrizione, form.Gruppo, _current.RequireUser().Id, CanManageAny());
        return NoContent();
    }

    // Allegati modificabili con il privilegio Update sugli interventi e solo se lo stato
    // dell'intervento lo consente (gate unico InterventoClosedEdit).
    private bool CanEditDocuments(string stato)
        => Perm.Update.GrantedBy(_current.InterventiPrivs()) && InterventoClosedEdit.Allowed(stato, _current.AltreAnagrafichePers());

    /// <summary>
    /// Elevation alone decides manage-any; the intervention state plays no part in it.
    /// </summary>
    private bool CanManageAny() => _current.RequireUser().IsElevated;

    // Gate unico di accesso all'intervento (InterventoClosedEdit), in lettura o in scrittura.
    private void Ensure(int id, bool write = false)
        => InterventoClosedEdit.Ensure(_interventi, _assets, _current, id, write);
}
