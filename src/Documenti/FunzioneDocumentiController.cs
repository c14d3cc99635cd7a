/*
 * Exposes HTTP endpoints under api/funzioni/{id}/documenti for the documents attached to one
 * Funzioni record. All work is handed to shared document services, with the module fixed to
 * DocumentiModules.Funzioni. Every action first checks the caller's Funzioni privilege: Execute
 * for listing, download and opening in OnlyOffice, and Update for anything that changes data, a
 * checkout or a comunicazione. Reads go through DocumentiRepository and writes through
 * DocumentiWriteService. AltriFileOnlyOfficeService handles conversion and OnlyOffice editor
 * configuration. OnlyOffice editing is a sequence: checkout-onlyoffice takes the checkout, the
 * onlyoffice endpoint builds the editor config, and archive-onlyoffice releases the checkout.
 */
using Microsoft.AspNetCore.Mvc;
using Syrilio.Api.Documenti.OnlyOffice;
using Syrilio.Auth;
using Syrilio.Common;

namespace Syrilio.Documenti;

[ApiController]
[Route("api/funzioni")]
public sealed class FunzioneDocumentiController : ControllerBase
{
    /// <summary>
    /// Passed as the first argument to every repository and service call, so the shared document
    /// code acts on this module's documents, with the route id narrowing it to one record.
    /// </summary>
    private static readonly DocumentiModuleConfig Module = DocumentiModules.Funzioni;

    private readonly DocumentiRepository _repo;
    private readonly DocumentiWriteService _write;
    private readonly CurrentUser _current;
    /// <summary>
    /// Used for three steps: converting a just-stored upload, preparing an edit after checkout, and
    /// building the editor config.
    /// </summary>
    private readonly AltriFileOnlyOfficeService _oo;
    /// <summary>
    /// Only CreaDaDocumento uses this service; the duplicate and from-template services are
    /// injected per action with FromServices instead of being kept as fields.
    /// </summary>
    private readonly ComunicazioneFromDocumentService _fromDoc;

    public FunzioneDocumentiController(DocumentiRepository repo, DocumentiWriteService write, CurrentUser current, AltriFileOnlyOfficeService oo,
        ComunicazioneFromDocumentService fromDoc)
    {
        _repo = repo;
        _write = write;
        _current = current;
        _oo = oo;
        _fromDoc = fromDoc;
    }

    [HttpGet("{id:int}/documenti")]
    public List<Documento> List(int id)
    {
        // Execute is enough to read; the caller's id and elevation flag go to the repository so it
        // can take them into account when selecting rows.
        _current.RequireFunzioni(Perm.Execute);
        return _repo.ForModule(Module, id, _current.RequireUser().Id, CanManageAny());
    }

    [HttpGet("{id:int}/documenti/{fileId:int}/download")]
    public IActionResult Download(int id, int fileId)
    {
        _current.RequireFunzioni(Perm.Execute);
        var blob = _repo.Download(Module, id, fileId);
        // A null blob becomes a 404; otherwise the shared DocumentiController helper builds the
        // file response from the blob and file id.
        return blob is null ? NotFound() : DocumentiController.DownloadResult(blob, fileId);
    }

    [HttpPost("{id:int}/documenti")]
    [RequestSizeLimit(512L * 1024 * 1024)]
    public async Task<IActionResult> Upload(int id, IFormFile file, CancellationToken ct)
    {
        _current.RequireFunzioni(Perm.Update);
        // The upload is read into memory against the repository's configured maximum, which is
        // separate from the 536,870,912-byte (512 MiB) request limit set by the attribute above.
        var bytes = DocumentiController.ReadFile(file, _repo.MaxAllowedBytes());
        var uid = _current.RequireUser().Id;
        var newId = _write.NewFile(Module, id, file.FileName, bytes, uid);
        // Conversion runs only after the file is stored, using its new id, and its outcome is
        // returned as conversione next to that id.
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
        _current.RequireFunzioni(Perm.Update);
        var user = _current.RequireUser();
        // The archive-admin and obsolete-docs flags are read from the current user here and passed
        // through, so the service can decide which source documents this caller may use.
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
        _current.RequireFunzioni(Perm.Update);
        var user = _current.RequireUser();
        var result = await duplica.DuplicaAsync(Module, id, fileId, user.Id, ct);
        return Ok(new { id = result.IdFile, conversione = result.Conversione });
    }

    /// <summary>
    /// Elenca, per la comunicazione in uscita, i gruppi di documenti selezionabili come modello:
    /// vedi <see cref="ComunicazioneDaModelloService"/>.
    /// </summary>
    [HttpGet("{id:int}/documenti/da-modello/riferimenti")]
    public IActionResult DaModelloRiferimenti(int id, [FromServices] ComunicazioneDaModelloService daModello)
    {
        _current.RequireFunzioni(Perm.Update);
        var user = _current.RequireUser();
        // Requires Update even though it only reads, matching the create-from-template action that
        // consumes these groups.
        return Ok(daModello.ChoiceGroups(Module, id, user.Id));
    }

    /// <summary>
    /// Comunicazione in uscita del modulo a partire da un modello del Modulo Documenti:
    /// vedi <see cref="ComunicazioneDaModelloService"/>.
    /// </summary>
    [HttpPost("{id:int}/documenti/da-modello")]
    public async Task<IActionResult> CreaDaModello(int id, [FromBody] ComunicazioneDaModelloService.Request req,
        [FromServices] ComunicazioneDaModelloService daModello, CancellationToken ct)
    {
        _current.RequireFunzioni(Perm.Update);
        var idVoce = _current.RequireUser().Id;
        var result = await daModello.CreateAsync(Module, id, req, idVoce, _current.IsDocArchivioAdmin(), _current.CanSeeObsoleteDocs(), ct);
        // Unlike the other create actions, the response also carries sostituzione from the service
        // result.
        return Ok(new { id = result.IdFile, conversione = result.Conversione, sostituzione = result.Sostituzione });
    }

    // La conversione (se serve) e' gia' stata fatta in upload; qui apriamo e basta, come gli altri moduli.
    [HttpGet("{id:int}/documenti/{fileId:int}/onlyoffice")]
    public async Task<IActionResult> OnlyOffice(int id, int fileId, [FromQuery] string mode = "view", [FromQuery] bool embedded = false, CancellationToken ct = default)
    {
        _current.RequireFunzioni(Perm.Execute);
        var user = _current.RequireUser();
        // Only Execute is needed to open the editor, and editability is decided separately. For
        // example, a user with Execute but without Update gets a config built with canEdit false.
        var canEdit = Perm.Update.GrantedBy(_current.FunzioniPrivs());
        var cfg = await _oo.BuildConfigAsync(Module, id, fileId, mode, embedded, user, canEdit, ct);
        // A null config from the service becomes a 404.
        return cfg is null ? NotFound() : Ok(cfg);
    }

    // Acquisisce l'estrazione e prepara la conversione (se serve); il frontend apre poi /onlyoffice.
    [HttpPost("{id:int}/documenti/{fileId:int}/checkout-onlyoffice")]
    public async Task<IActionResult> CheckoutOnlyOffice(int id, int fileId, CancellationToken ct)
    {
        _current.RequireFunzioni(Perm.Update);
        var user = _current.RequireUser();
        var info = _repo.GetOnlyOfficeFile(Module, id, fileId, user.Id);
        if (info is null) return NotFound();
        // Only the creator or an elevated user passes. The check runs before any lock is
        // attempted, so a refused caller never ends up holding the checkout.
        if (!DocRules.CanManageRow(info.IdCreatore, user.Id, CanManageAny()))
            throw ApiException.Forbidden("Solo il creatore del documento (o un amministratore) può estrarlo in modifica");
        // A caller who already holds the checkout skips acquisition. For example, user 7 calling
        // twice gets acquired true on the first call and false on the second, with no second
        // AcquireCheckout.
        var acquired = !info.CheckedOutByMe;
        // False from AcquireCheckout becomes a 409 Conflict, and preparation is never reached.
        if (acquired && !_repo.AcquireCheckout(fileId, user.Id))
            throw ApiException.Conflict("Il documento è già estratto in modifica da un altro utente");
        // acquired tells the preparation step whether this call has only just taken the checkout.
        var conv = await _oo.PrepareEditAsync(Module, id, fileId, user.Id, acquired, ct);
        return Ok(new { conversione = conv });
    }

    [HttpPost("{id:int}/documenti/{fileId:int}/archive-onlyoffice")]
    public IActionResult ArchiveOnlyOffice(int id, int fileId)
    {
        _current.RequireFunzioni(Perm.Update);
        // The release is keyed by file id and the caller's id.
        _repo.ReleaseCheckoutById(fileId, _current.RequireUser().Id);
        return NoContent();
    }

    /// <summary>
    /// Elevated users may manage documents created by others; this flag is what the write calls
    /// receive as their manage-any argument.
    /// </summary>
    private bool CanManageAny() => _current.RequireUser().IsElevated;

    [HttpPost("{id:int}/documenti/{fileId:int}/checkout")]
    public IActionResult Checkout(int id, int fileId)
    {
        _current.RequireFunzioni(Perm.Update);
        _write.Checkout(Module, id, fileId, _current.RequireUser().Id, CanManageAny());
        return NoContent();
    }

    [HttpPost("{id:int}/documenti/{fileId:int}/checkin")]
    [RequestSizeLimit(512L * 1024 * 1024)]
    public IActionResult Checkin(int id, int fileId, IFormFile file)
    {
        _current.RequireFunzioni(Perm.Update);
        var bytes = DocumentiController.ReadFile(file, _repo.MaxAllowedBytes());
        // The extension of the uploaded file is passed along with the new bytes.
        _write.Checkin(Module, id, fileId, bytes, _current.RequireUser().Id, DocumentiController.ExtOf(file));
        return NoContent();
    }

    [HttpPost("{id:int}/documenti/{fileId:int}/undo-checkout")]
    public IActionResult UndoCheckout(int id, int fileId)
    {
        _current.RequireFunzioni(Perm.Update);
        var u = _current.RequireUser();
        // Both the elevation flag and CanManageAny are passed; in this controller they are the
        // same value, since both are read from IsElevated.
        _write.UndoCheckout(Module, id, fileId, u.Id, u.IsElevated, CanManageAny());
        return NoContent();
    }

    [HttpDelete("{id:int}/documenti/{fileId:int}")]
    public IActionResult Delete(int id, int fileId)
    {
        _current.RequireFunzioni(Perm.Update);
        _write.Delete(Module, id, fileId, _current.RequireUser().Id, CanManageAny());
        return NoContent();
    }

    [HttpPost("{id:int}/documenti/{fileId:int}/undo-and-delete")]
    public IActionResult UndoAndDelete(int id, int fileId)
    {
        _current.RequireFunzioni(Perm.Update);
        var u = _current.RequireUser();
        // Takes the same arguments as UndoCheckout, but undoing the checkout and deleting happen
        // in a single request.
        _write.UndoAndDelete(Module, id, fileId, u.Id, u.IsElevated, CanManageAny());
        return NoContent();
    }

    // Modifica descrizione e/o gruppo di un documento gia' registrato (anche entrambi insieme in un'unica richiesta).
    [HttpPut("{id:int}/documenti/{fileId:int}")]
    public IActionResult UpdateDescrizione(int id, int fileId, [FromBody] UpdateDescrizioneInput form)
    {
        _current.RequireFunzioni(Perm.Update);
        // With a null body, the null-conditional access passes null for both fields instead of
        // throwing.
        _write.UpdateDescrizione(Module, id, fileId, form?.Descrizione, form?.Gruppo, _current.RequireUser().Id, CanManageAny());
        return NoContent();
    }
}
