/*
 * Serves the attachment endpoints of an event under api/eventi/{id}/documenti, behind the
 * event-visibility and record-open filters. Every action first calls RequireEventi, with Execute
 * for reading and Update for changes, then resolves the current user and hands the work to the
 * shared repository, write service and OnlyOffice or document-creation services, always passing
 * the events module configuration. Size checks, the download file name and extension handling
 * reuse the static helpers of DocumentiController. CanManageAny widens the rights to manage other
 * users' rows to elevated users or holders of HasEventiPers1.
 */
using Microsoft.AspNetCore.Mvc;
using Syrilio.Api.Documenti.OnlyOffice;
using Syrilio.Auth;
using Syrilio.Common;
using Syrilio.Evento;
using Utente = Syrilio.User.Utente;

namespace Syrilio.Documenti;

/// <summary>
/// Allegati sugli EVENTI. Accesso = visibilità dell'EVENTO-genitore (EventoVisibleFilter) + permesso operativo del modulo eventi (execute/update).
/// </summary>
[ApiController]
[Route("api/eventi")]
[ServiceFilter(typeof(EventoVisibleFilter))]
[ServiceFilter(typeof(RecordOpenFilter))]
public sealed class EventoDocumentiController : ControllerBase
{
    /// <summary>
    /// The events module configuration, passed to every shared repository and service call so that
    /// they work on event attachments rather than CLIFOR ones.
    /// </summary>
    private static readonly DocumentiModuleConfig Module = DocumentiModules.Eventi;
    private readonly DocumentiRepository _repo;
    private readonly DocumentiWriteService _write;
    private readonly CurrentUser _current;
    private readonly AltriFileOnlyOfficeService _oo;
    private readonly ComunicazioneFromDocumentService _fromDoc;

    public EventoDocumentiController(DocumentiRepository repo, DocumentiWriteService write, CurrentUser current,
                                     AltriFileOnlyOfficeService oo, ComunicazioneFromDocumentService fromDoc)
    {
        _repo = repo;
        _write = write;
        _current = current;
        _oo = oo;
        _fromDoc = fromDoc;
    }

    /// <summary>Elenco allegati dell'evento (lazy-load tab).</summary>
    [HttpGet("{id:int}/documenti")]
    public List<Documento> List(int id)
    {
        // Execute is enough to list, and the list is built for this user, with CanManageAny
        // deciding whether rows of other users are treated as manageable.
        _current.RequireEventi(Perm.Execute);
        return _repo.ForModule(Module, id, _current.RequireUser().Id, CanManageAny());
    }

    /// <summary>Download allegato (guardia EXEC dell'evento-genitore).</summary>
    [HttpGet("{id:int}/documenti/{fileId:int}/download")]
    public IActionResult Download(int id, int fileId)
    {
        _current.RequireEventi(Perm.Execute);
        var blob = _repo.Download(Module, id, fileId);
        // The download name is the description, or "documento" plus the id when blank, with the
        // extension appended if missing: fileId 42 with Ext ".pdf" and no description gives
        // "documento42.pdf".
        return blob is null ? NotFound() : DocumentiController.DownloadResult(blob, fileId);
    }

    /// <summary>Upload: conversione dei file legacy immediata nella stessa richiesta.</summary>
    [HttpPost("{id:int}/documenti")]
    [RequestSizeLimit(DocumentiController.AbsoluteMaxBytes)]
    public async Task<IActionResult> Upload(int id, IFormFile file, CancellationToken ct)
    {
        _current.RequireEventi(Perm.Update);
        // ReadFile rejects a missing or empty file, uses the configured maximum when above zero
        // (else 50MB) and caps it at 512MB, so a configured 600MB still allows only 512MB.
        // RequestSizeLimit stops larger bodies before this runs.
        var bytes = DocumentiController.ReadFile(file, maxBytes: _repo.MaxAllowedBytes());
        var userId = _current.RequireUser().Id;
        // The file is stored first because the legacy conversion works on the new record's id, and
        // its outcome is returned together with that id.
        var newId = _write.NewFile(Module, id, file.FileName, bytes, userId);
        var conv = await _oo.ConvertUploadedIfLegacyAsync(Module, id, newId, userId, ct);
        return Ok(new { fileId = newId, conversione = conv });
    }

    /// <summary>Allegato da un Documento della Gestione Documenti — vedi CLIFOR.</summary>
    [HttpPost("{id:int}/documenti/da-documento")]
    public async Task<IActionResult> CreaDaDocumento(int id, [FromBody] ComunicazioneFromDocumentService.Request req, CancellationToken ct)
    {
        _current.RequireEventi(Perm.Update);
        var user = _current.RequireUser();
        // The archive-admin and obsolete-document flags let the service decide which source
        // documents this user may attach.
        var r = await _fromDoc.CreateFromDocumentAsync(Module, id, req.IdDocumento, req.Gruppo, user.Id, _current.IsDocArchivioAdmin(), _current.CanSeeObsoleteDocs(), ct);
        return Ok(new { fileId = r.IdFile, conversione = r.Conversione });
    }

    /// <summary>Duplica allegato sull'evento — vedi CLIFOR.</summary>
    [HttpPost("{id:int}/documenti/{fileId:int}/duplica")]
    public async Task<IActionResult> Duplica(int id, int fileId, [FromServices] ComunicazioneDuplicaService duplica, CancellationToken ct)
    {
        _current.RequireEventi(Perm.Update);
        var user = _current.RequireUser();
        // The copy is created with the current user as its owner, whoever owned the source.
        var r = await duplica.DuplicaAsync(Module, id, fileId, user.Id, ct);
        return Ok(new { fileId = r.IdFile, conversione = r.Conversione });
    }

    /// <summary>Step 1 procedura guidata "Crea da modello" — vedi CLIFOR.</summary>
    [HttpGet("{id:int}/documenti/da-modello/riferimenti")]
    public IActionResult DaModelloRiferimenti(int id, [FromServices] ComunicazioneDaModelloService daModello)
    {
        _current.RequireEventi(Perm.Update);
        // Step one of the template wizard needs Update too, since it only serves a creation that
        // follows.
        return Ok(daModello.ChoiceGroups(Module, id, _current.RequireUser().Id));
    }

    /// <summary>Completamento procedura guidata — vedi CLIFOR.</summary>
    [HttpPost("{id:int}/documenti/da-modello")]
    public async Task<IActionResult> CreaDaModello(int id, [FromBody] ComunicazioneDaModelloService.Request req, [FromServices] ComunicazioneDaModelloService daModello, CancellationToken ct)
    {
        _current.RequireEventi(Perm.Update);
        var userId = _current.RequireUser().Id;
        // Besides id and conversion, the result reports the substitution outcome, which the
        // response passes on as "sostituzione".
        var r = await daModello.CreateAsync(Module, id, req, userId, _current.IsDocArchivioAdmin(), _current.CanSeeObsoleteDocs(), ct);
        return Ok(new { fileId = r.IdFile, conversione = r.Conversione, sostituzione = r.Sostituzione });
    }

    /// <summary>Visualizzazione OnlyOffice — vedi CLIFOR (permessi dell'evento-genitore).</summary>
    [HttpGet("{id:int}/documenti/{fileId:int}/onlyoffice")]
    public async Task<IActionResult> OnlyOffice(int id, int fileId, [FromQuery] string mode = "view", [FromQuery] bool embedded = false, CancellationToken ct = default)
    {
        _current.RequireEventi(Perm.Execute);
        var user = _current.RequireUser();
        // Execute is enough to get a configuration, and the edit capability is whether the events
        // privileges also grant Update; a null configuration becomes 404.
        var config = await _oo.BuildConfigAsync(Module, id, fileId, mode, embedded, user, Perm.Update.GrantedBy(_current.EventiPrivs()), ct);
        return config is not null ? Ok(config) : NotFound();
    }

    /// <summary>Checkout + preparazione per la modifica — vedi CLIFOR.</summary>
    [HttpPost("{id:int}/documenti/{fileId:int}/checkout-onlyoffice")]
    public async Task<IActionResult> CheckoutOnlyOffice(int id, int fileId, CancellationToken ct)
    {
        _current.RequireEventi(Perm.Update);
        var user = _current.RequireUser();
        // The lookup takes the user id so the returned info can tell whether the checkout already
        // belongs to this user.
        var info = _repo.GetOnlyOfficeFile(Module, id, fileId, user.Id);
        if (info is null) return NotFound();
        // Only the creator may check out, unless CanManageAny lets this user manage any row.
        if (!DocRules.CanManageRow(info.IdCreatore, user.Id, CanManageAny()))
            throw ApiException.Forbidden("Solo il creatore del documento (o un responsabile/amministratore) può estrarlo in modifica");
        // When the user already holds the checkout the acquisition is skipped, so reopening the
        // editor does not hit a 409; otherwise a failed AcquireCheckout means another user holds
        // it. The flag tells PrepareEditAsync whether a checkout was just taken.
        var acquired = !info.CheckedOutByMe;
        if (acquired && !_repo.AcquireCheckout(fileId, user.Id))
            throw ApiException.Conflict("Il documento è già estratto in modifica da un altro utente");
        var result = await _oo.PrepareEditAsync(Module, id, fileId, user.Id, acquired, ct);
        return Ok(new { result });
    }

    /// <summary>Archivia senza salvare — vedi CLIFOR.</summary>
    [HttpPost("{id:int}/documenti/{fileId:int}/archive-onlyoffice")]
    public IActionResult ArchiveOnlyOffice(int id, int fileId)
    {
        _current.RequireEventi(Perm.Update);
        // Releases by file id and current user, with no module or parent lookup, returning 204 in
        // every case.
        _repo.ReleaseCheckoutById(fileId, _current.RequireUser().Id);
        return NoContent();
    }

    /// <summary>
    /// Unlike the CLIFOR version, which checks only IsElevated, holders of HasEventiPers1 also
    /// count as able to manage any attachment row.
    /// </summary>
    private bool CanManageAny() { var user = _current.RequireUser(); return user.IsElevated || _current.HasEventiPers1(); }

    /// <summary>Checkout (checkbox visivo, esclusivo) — vedi CLIFOR.</summary>
    [HttpPost("{id:int}/documenti/{fileId:int}/checkout")]
    public IActionResult Checkout(int id, int fileId)
    {
        _current.RequireEventi(Perm.Update);
        // The write service receives CanManageAny to decide whether this user may take the
        // checkout on a row it did not create.
        _write.Checkout(Module, id, fileId, _current.RequireUser().Id, CanManageAny());
        return NoContent();
    }

    /// <summary>Checkin: nuova versione — vedi CLIFOR (conflitto 409 anti-clobber).</summary>
    [HttpPost("{id:int}/documenti/{fileId:int}/checkin")]
    [RequestSizeLimit(DocumentiController.AbsoluteMaxBytes)]
    public IActionResult Checkin(int id, int fileId, IFormFile file)
    {
        _current.RequireEventi(Perm.Update);
        var bytes = DocumentiController.ReadFile(file, maxBytes: _repo.MaxAllowedBytes());
        // The new version's extension comes from the uploaded file's name, or is empty when there
        // is no name.
        _write.Checkin(Module, id, fileId, bytes, _current.RequireUser().Id, DocumentiController.ExtOf(file));
        return NoContent();
    }

    /// <summary>Undo checkout: rilascia l'estrazione — vedi CLIFOR.</summary>
    [HttpPost("{id:int}/documenti/{fileId:int}/undo-checkout")]
    public IActionResult UndoCheckout(int id, int fileId)
    {
        _current.RequireEventi(Perm.Update);
        var user = _current.RequireUser();
        // Both IsElevated and the wider CanManageAny are passed, so the service can tell the two
        // rights apart when releasing a checkout.
        _write.UndoCheckout(Module, id, fileId, user.Id, user.IsElevated, CanManageAny());
        return NoContent();
    }

    /// <summary>Elimina (logico) allegato — vedi CLIFOR.</summary>
    [HttpDelete("{id:int}/documenti/{fileId:int}")]
    public IActionResult Delete(int id, int fileId)
    {
        _current.RequireEventi(Perm.Update);
        _write.Delete(Module, id, fileId, _current.RequireUser().Id, CanManageAny());
        return NoContent();
    }

    /// <summary>Undo checkout + elimina allegato (azione distruttiva).</summary>
    [HttpPost("{id:int}/documenti/{fileId:int}/undo-and-delete")]
    public IActionResult UndoAndDelete(int id, int fileId)
    {
        _current.RequireEventi(Perm.Update);
        var user = _current.RequireUser();
        // Same pair of rights as the plain undo, since this undoes the checkout before the logical
        // delete.
        _write.UndoAndDelete(Module, id, fileId, user.Id, user.IsElevated, CanManageAny());
        return NoContent();
    }

    /// <summary>Aggiorna descrizione/gruppo di un allegato.</summary>
    [HttpPut("{id:int}/documenti/{fileId:int}")]
    public IActionResult UpdateDescrizione(int id, int fileId, [FromBody] UpdateDescrizioneInput form)
    {
        _current.RequireEventi(Perm.Update);
        // A missing body arrives as null, so null description and group are passed on to the write
        // service.
        _write.UpdateDescrizione(Module, id, fileId, form?.Descrizione, form?.Gruppo, _current.RequireUser().Id, CanManageAny());
        return NoContent();
    }
}
