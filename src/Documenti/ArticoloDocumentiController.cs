/*
 * Exposes the attached documents of an Articolo record over HTTP under
 * api/articoli/{id}/documenti, always using the fixed Articoli module config. Every action first
 * checks the caller's Articoli privilege: Execute for listing, download and the OnlyOffice viewer,
 * and Update for everything else. Most actions then resolve the current user and hand off to the
 * repository, the write service, or the OnlyOffice, duplication, from-document and from-template
 * services. Whether a caller may act on other users' rows is decided by CanManageAny, which
 * follows the user's elevated flag. OnlyOffice editing takes two calls: checkout-onlyoffice takes
 * the lock and prepares the file, and archive-onlyoffice releases it.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Syrilio.Auth;
using Syrilio.Common;

namespace Syrilio.Documenti;

/// <summary>
/// Allegati-documenti degli Articoli. Logica identica a <see cref="DocumentiController"/>: lettura/download
/// consentiti a chi ha privilegio di esecuzione su Articoli, modifiche a chi ha privilegio di aggiornamento.
/// </summary>
[ApiController]
[Route("api/articoli")]
public sealed class ArticoloDocumentiController : ControllerBase
{
    /// <summary>
    /// Every endpoint passes this same config, so all documents handled here belong to the Articoli
    /// module.
    /// </summary>
    private static readonly DocumentiModuleConfig Module = DocumentiModules.Articoli;

    private readonly DocumentiRepository _repo;
    private readonly DocumentiWriteService _write;
    private readonly CurrentUser _current;
    private readonly Api.Documenti.OnlyOffice.AltriFileOnlyOfficeService _oo;
    private readonly ComunicazioneFromDocumentService _fromDoc;

    public ArticoloDocumentiController(DocumentiRepository repo, DocumentiWriteService write,
        CurrentUser current, Api.Documenti.OnlyOffice.AltriFileOnlyOfficeService oo,
        ComunicazioneFromDocumentService fromDoc)
    {
        _repo = repo;
        _write = write;
        _current = current;
        _oo = oo;
        _fromDoc = fromDoc;
    }

    /// <summary>"Nuovo" da documento dell'Archivio documenti.</summary>
    [HttpPost("{id:int}/documenti/da-documento")]
    public async Task<IActionResult> CreaDaDocumento(int id, [FromBody] ComunicazioneFromDocumentService.Request req, CancellationToken ct)
    {
        // The archive-admin and obsolete-document flags are passed through, so which archive
        // documents can serve as the source depends on the caller's archive rights.
        _current.RequireArticoli(Perm.Update);
        var user = _current.RequireUser();
        var res = await _fromDoc.CreateFromDocumentAsync(Module, id, req.IdDocumento, req.Gruppo, user.Id,
            _current.IsDocArchivioAdmin(), _current.CanSeeObsoleteDocs(), ct);
        return Ok(new { idFile = res.IdFile, conversione = res.Conversione });
    }

    [HttpPost("{id:int}/documenti/{fileId:int}/duplica")]
    public async Task<IActionResult> Duplica(int id, int fileId, [FromServices] ComunicazioneDuplicaService duplica, CancellationToken ct)
    {
        _current.RequireArticoli(Perm.Update);
        var user = _current.RequireUser();
        var res = await duplica.DuplicaAsync(Module, id, fileId, user.Id, ct);
        return Ok(new { idFile = res.IdFile, conversione = res.Conversione });
    }

    [HttpGet("{id:int}/documenti")]
    public List<Documento> List(int id)
    {
        _current.RequireArticoli(Perm.Execute);
        var user = _current.RequireUser();
        // The elevated flag goes to the repository together with the user id, so the listing can
        // depend on who is asking.
        return _repo.ForModule(Module, id, user.Id, CanManageAny());
    }

    [HttpGet("{id:int}/documenti/{fileId:int}/download")]
    public IActionResult Download(int id, int fileId)
    {
        _current.RequireArticoli(Perm.Execute);
        // A null result from the repository becomes 404; otherwise the shared helper builds the
        // file response.
        var blob = _repo.Download(Module, id, fileId);
        if (blob is null) return NotFound();
        return DocumentiController.DownloadResult(blob, fileId);
    }

    [HttpPost("{id:int}/documenti")]
    [RequestSizeLimit(536_870_912)] // 512 MB
    public async Task<IActionResult> Upload(int id, IFormFile file, CancellationToken ct)
    {
        _current.RequireArticoli(Perm.Update);
        // Besides the request body cap above, ReadFile also receives the repository's own maximum
        // size.
        var bytes = DocumentiController.ReadFile(file, _repo.MaxAllowedBytes());
        var userId = _current.RequireUser().Id;
        // The file row is created first because the legacy conversion works on the stored file by
        // its new id; conv is returned to the client as the service produced it.
        var newId = _write.NewFile(Module, id, file.FileName, bytes, userId);
        // Caricamento diretto di un formato legacy: conversione (vedi AltriFileOnlyOfficeService).
        var conv = await _oo.ConvertUploadedIfLegacyAsync(Module, id, newId, userId, ct);
        return Ok(new { idFile = newId, conversione = conv });
    }

    /// <summary>Gruppi di scelta dei riferimenti per il "Nuovo da modello" (Articoli).</summary>
    [HttpGet("{id:int}/documenti/da-modello/riferimenti")]
    public IActionResult DaModelloRiferimenti(int id, [FromServices] ComunicazioneDaModelloService daModello)
    {
        _current.RequireArticoli(Perm.Update);
        return Ok(daModello.ChoiceGroups(Module, id, _current.RequireUser().Id));
    }

    /// <summary>
    /// "Nuovo da modello" del Documento della Comunicazione (Articoli): crea un allegato duplicando il file di un
    /// modello e, se sostituibile, ne rimpiazza i tag in MEMORIA sul risultato (nessuna modifica al modello).
    /// </summary>
    [HttpPost("{id:int}/documenti/da-modello")]
    public async Task<IActionResult> CreaDaModello(int id, [FromBody] ComunicazioneDaModelloService.Request req,
        [FromServices] ComunicazioneDaModelloService daModello, CancellationToken ct)
    {
        _current.RequireArticoli(Perm.Update);
        var userId = _current.RequireUser().Id;
        var res = await daModello.CreateAsync(Module, id, req, userId, _current.IsDocArchivioAdmin(), _current.CanSeeObsoleteDocs(), ct);
        return Ok(new { idFile = res.IdFile, conversione = res.Conversione, sostituzione = res.Sostituzione });
    }

    // --- OnlyOffice: anteprima/modifica ---
    [HttpGet("{id:int}/documenti/{fileId:int}/onlyoffice")]
    public async Task<IActionResult> OnlyOffice(int id, int fileId, [FromQuery] string mode = "view", [FromQuery] bool embedded = false, CancellationToken ct = default)
    {
        _current.RequireArticoli(Perm.Execute);
        var user = _current.RequireUser();
        // Viewing needs only Execute, but whether the editor is offered editing is derived from
        // Update on the caller's Articoli privileges; a null config becomes 404.
        var canEdit = Perm.Update.GrantedBy(_current.ArticoliPrivs());
        var dto = await _oo.BuildConfigAsync(Module, id, fileId, mode, embedded, user, canEdit, ct);
        return dto is null ? NotFound() : Ok(dto);
    }

    [HttpPost("{id:int}/documenti/{fileId:int}/checkout-onlyoffice")]
    public async Task<IActionResult> CheckoutOnlyOffice(int id, int fileId, CancellationToken ct)
    {
        _current.RequireArticoli(Perm.Update);
        var user = _current.RequireUser();
        var info = _repo.GetOnlyOfficeFile(Module, id, fileId, user.Id);
        if (info is null) return NotFound();

        // Ownership is checked before the lock is taken, so a non-creator without elevation never
        // acquires a checkout here.
        if (!DocRules.CanManageRow(info.IdCreatore, user.Id, CanManageAny()))
            throw ApiException.Forbidden("Solo il creatore del documento (o un amministratore) può estrarlo in modifica");

        // A file already checked out by this user is reused without locking again, and acquired
        // tells PrepareEditAsync whether this call took the lock; if AcquireCheckout returns
        // false, another user holds it and the request ends with a conflict error.
        var acquired = !info.CheckedOutByMe;
        if (acquired && !_repo.AcquireCheckout(fileId, user.Id))
            throw ApiException.Conflict("Il documento è già estratto in modifica da un altro utente");

        var conv = await _oo.PrepareEditAsync(Module, id, fileId, user.Id, acquired, ct);
        return Ok(new { conversione = conv });
    }

    [HttpPost("{id:int}/documenti/{fileId:int}/archive-onlyoffice")]
    public IActionResult ArchiveOnlyOffice(int id, int fileId)
    {
        _current.RequireArticoli(Perm.Update);
        // Solo chi ha l'estratto rilascia.
        _repo.ReleaseCheckoutById(fileId, _current.RequireUser().Id);
        return NoContent();
    }

    /// <summary>La gestione delle righe altrui è riservata agli utenti elevati.</summary>
    private bool CanManageAny() => _current.RequireUser().IsElevated;

    [HttpPost("{id:int}/documenti/{fileId:int}/checkout")]
    public IActionResult Checkout(int id, int fileId)
    {
        _current.RequireArticoli(Perm.Update);
        _write.Checkout(Module, id, fileId, _current.RequireUser().Id, CanManageAny());
        return NoContent();
    }

    [HttpPost("{id:int}/documenti/{fileId:int}/checkin")]
    [RequestSizeLimit(536_870_912)] // 512 MB
    public IActionResult Checkin(int id, int fileId, IFormFile file)
    {
        _current.RequireArticoli(Perm.Update);
        var bytes = DocumentiController.ReadFile(file, _repo.MaxAllowedBytes());
        // The extension is taken from the uploaded file, not from the stored document.
        _write.Checkin(Module, id, fileId, bytes, _current.RequireUser().Id, DocumentiController.ExtOf(file));
        return NoContent();
    }

    [HttpPost("{id:int}/documenti/{fileId:int}/undo-checkout")]
    public IActionResult UndoCheckout(int id, int fileId)
    {
        _current.RequireArticoli(Perm.Update);
        var me = _current.RequireUser();
        // Both the elevated flag and CanManageAny are passed; in this controller they carry the
        // same value.
        _write.UndoCheckout(Module, id, fileId, me.Id, me.IsElevated, CanManageAny());
        return NoContent();
    }

    [HttpDelete("{id:int}/documenti/{fileId:int}")]
    public IActionResult Delete(int id, int fileId)
    {
        _current.RequireArticoli(Perm.Update);
        _write.Delete(Module, id, fileId, _current.RequireUser().Id, CanManageAny());
        return NoContent();
    }

    [HttpPost("{id:int}/documenti/{fileId:int}/undo-and-delete")]
    public IActionResult UndoAndDelete(int id, int fileId)
    {
        _current.RequireArticoli(Perm.Update);
        var me = _current.RequireUser();
        // Needs the same rights as UndoCheckout; the write service performs both steps in one
        // call.
        _write.UndoAndDelete(Module, id, fileId, me.Id, me.IsElevated, CanManageAny());
        return NoContent();
    }

    /// <summary>
    /// Modifica la DESCRIZIONE e il GRUPPO di un allegato-documento senza ricaricare il file.
    /// Solo l'autore o un amministratore, come eliminazione/check-in.
    /// </summary>
    [HttpPut("{id:int}/documenti/{fileId:int}")]
    public IActionResult UpdateDescrizione(int id, int fileId, [FromBody] UpdateDescrizioneInput form)
    {
        _current.RequireArticoli(Perm.Update);
        // A missing body passes null for both description and group, leaving the write service to
        // handle it.
        _write.UpdateDescrizione(Module, id, fileId, form?.Descrizione, form?.Gruppo, _current.RequireUser().Id, CanManageAny());
        return NoContent();
    }
}
