/*
 * Serves the HTTP endpoints under api/personale/{id}/documenti for documents attached to a
 * personnel record: listing, download, upload, creation from another document or from a template,
 * duplication, OnlyOffice editing, check-in/check-out, deletion and description changes. Every
 * action first checks the caller's personnel privileges, using Execute for read-only actions and
 * Update for anything that changes data. It then resolves the signed-in user and forwards the
 * fixed personnel module configuration to the repository or to a service. The OnlyOffice editing
 * cycle runs in order: checkout-onlyoffice takes the lock and prepares the file, onlyoffice builds
 * the editor config, and archive-onlyoffice releases the lock.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Syrilio.Api.Documenti.OnlyOffice;
using Syrilio.Auth;
using Syrilio.Common;
using Syrilio.Privilegi;

namespace Syrilio.Documenti;

/// <summary>Documenti “d’ordine” del modulo Gestione del Personale —
/// parità con il DocumentiController GWT-RPC legacy (listato / carica /
/// descarica, senza versionamento).</summary>
[ApiController]
[Route("api/personale")]
[ServiceFilter(typeof(RecordOpenFilter))]
public sealed class PersonaleDocumentiController : ControllerBase
{
    /// <summary>
    /// Every repository and service call receives this module configuration, so all endpoints here
    /// work only within the personnel document module.
    /// </summary>
    private static readonly DocumentiModuleConfig Module = DocumentiModules.Personale;
    private readonly DocumentiRepository _repo;
    private readonly DocumentiWriteService _write;
    private readonly CurrentUser _current;
    private readonly AltriFileOnlyOfficeService _oo;
    private readonly ComunicazioneFromDocumentService _fromDoc;

    public PersonaleDocumentiController(DocumentiRepository repo,
        DocumentiWriteService write, CurrentUser current,
        AltriFileOnlyOfficeService oo, ComunicazioneFromDocumentService fromDoc)
    {
        _repo = repo; _write = write; _current = current;
        _oo = oo; _fromDoc = fromDoc;
    }

    [HttpGet("{id:int}/documenti")]
    public List<Documento> List(int id)
    {
        // Execute is enough to list documents. The caller's id and the manage-any flag are passed
        // so the repository can shape the list for this user.
        _current.RequirePersonale(Perm.Execute);
        int myId = _current.RequireUser().Id;
        return _repo.ForModule(Module, id, myId, CanManageAny());
    }

    [HttpGet("{id:int}/documenti/{fileId:int}/download")]
    public IActionResult Download(int id, int fileId)
    {
        _current.RequirePersonale(Perm.Execute);
        // A null blob becomes 404. Otherwise the shared download helper builds the file response.
        var blob = _repo.Download(Module, id, fileId);
        return blob is null ? NotFound() : DocumentiController.DownloadResult(blob, fileId);
    }

    [HttpPost("{id:int}/documenti")]
    [RequestSizeLimit(512L * 1024 * 1024)]
    public async Task<IActionResult> Upload(int id, IFormFile file, CancellationToken ct)
    {
        _current.RequirePersonale(Perm.Update);
        // The request body is capped at 512 × 1024 × 1024 = 536,870,912 bytes by the attribute.
        // ReadFile separately enforces the repository's configured maximum.
        var bytes = DocumentiController.ReadFile(file, _repo.MaxAllowedBytes());
        int userId = _current.RequireUser().Id;
        // The row must exist before conversion, because ConvertUploadedIfLegacyAsync works on the
        // newId returned here. Its result is sent back as "conversione" next to the new id.
        int newId = _write.NewFile(Module, id, file.FileName, bytes, userId);
        var conv = await _oo.ConvertUploadedIfLegacyAsync(Module, id, newId, userId, ct);
        return Ok(new { id = newId, conversione = conv });
    }

    /// <summary>parità DocumentiView.doCreaDaDocumento: la comunicazione parte SEMPRE
    /// dal documento su cui l’utente ha operato, non dal "ultimo documento".</summary>
    [HttpPost("{id:int}/documenti/da-documento")]
    public async Task<IActionResult> CreaDaDocumento(int id,
        [FromBody] ComunicazioneFromDocumentService.Request req, CancellationToken ct)
    {
        _current.RequirePersonale(Perm.Update);
        var user = _current.RequireUser();
        // The communication is built from req.IdDocumento, the document the user chose. The
        // archive-admin and obsolete-visibility flags of the caller are passed through unchanged.
        var r = await _fromDoc.CreateFromDocumentAsync(Module, id, req.IdDocumento,
            req.Gruppo, user.Id, _current.IsDocArchivioAdmin(), _current.CanSeeObsoleteDocs(), ct);
        return Ok(new { id = r.IdFile, conversione = r.Conversione });
    }

    /// <summary>parità argoCopy CopyBean/Copy.jsp + ckout (DocumentoRemote.duplicaFileDocumento
    /// + forzaUnlock): copia l'allegato di un documento in un nuovo documento in checkout per
    /// l'utente richiedente, che potrà modificarlo subito (es. in OnlyOffice).</summary>
    [HttpPost("{id:int}/documenti/{fileId:int}/duplica")]
    public async Task<IActionResult> Duplica(int id, int fileId,
        [FromServices] ComunicazioneDuplicaService duplica, CancellationToken ct)
    {
        _current.RequirePersonale(Perm.Update);
        var user = _current.RequireUser();
        // The duplication service is resolved per request through FromServices rather than held in
        // a field. It receives the source fileId and the caller as the new document's user.
        var r = await duplica.DuplicaAsync(Module, id, fileId, user.Id, ct);
        return Ok(new { id = r.IdFile, conversione = r.Conversione });
    }

    /// <summary>parità DocumentiView.onClickGeneraDocumentoDaModello: elenco (gruppo, idDocumento)
    /// "da documento templato" disponibili in scheda.do + Global ALLDOC.</summary>
    [HttpGet("{id:int}/documenti/da-modello/riferimenti")]
    public IActionResult DaModelloRiferimenti(int id,
        [FromServices] ComunicazioneDaModelloService daModello)
    {
        _current.RequirePersonale(Perm.Update);
        // The template choice groups are computed for this record and the calling user only.
        return Ok(daModello.ChoiceGroups(Module, id, _current.RequireUser().Id));
    }

    /// <summary>parità DocumentiView.doCreaDaModello: genera il documento dal modello scelto,
    /// sostituendo i segnaposto documento.* <i>nel file</i> (non solo nelle proprietà).</summary>
    [HttpPost("{id:int}/documenti/da-modello")]
    public async Task<IActionResult> CreaDaModello(int id,
        [FromBody] ComunicazioneDaModelloService.Request req,
        [FromServices] ComunicazioneDaModelloService daModello, CancellationToken ct)
    {
        _current.RequirePersonale(Perm.Update);
        int userId = _current.RequireUser().Id;
        // The template service also reports how placeholder substitution went, and that result is
        // returned to the client as "sostituzione".
        var r = await daModello.CreateAsync(Module, id, req, userId,
            _current.IsDocArchivioAdmin(), _current.CanSeeObsoleteDocs(), ct);
        return Ok(new { id = r.IdFile, conversione = r.Conversione, sostituzione = r.Sostituzione });
    }

    /// <summary>OnlyOffice: editor per un file su Argos di un record del personale.</summary>
    [HttpGet("{id:int}/documenti/{fileId:int}/onlyoffice")]
    public async Task<IActionResult> OnlyOffice(int id, int fileId,
        [FromQuery] string mode = "view", [FromQuery] bool embedded = false, CancellationToken ct = default)
    {
        _current.RequirePersonale(Perm.Execute);
        var user = _current.RequireUser();
        // Opening the editor needs only Execute. The edit flag records whether the personnel
        // privileges also grant Update, so a read-only user still gets a config, with edit false.
        bool edit = Perm.Update.GrantedBy(_current.PersonalePrivs());
        var cfg = await _oo.BuildConfigAsync(Module, id, fileId, mode, embedded, user, edit, ct);
        // A null config from the service means the file was not found for this record and becomes
        // 404.
        return cfg is null ? NotFound() : Ok(cfg);
    }

    /// <summary>canCheckout di selectListaDocumenti + acquisizione (Liste.java:519):
    /// chi clicca il bottone per la prima volta ottiene il checkout e il file viene convertito
    /// in .docx se .doc.</summary>
    [HttpPost("{id:int}/documenti/{fileId:int}/checkout-onlyoffice")]
    public async Task<IActionResult> CheckoutOnlyOffice(int id, int fileId,
        CancellationToken ct)
    {
        _current.RequirePersonale(Perm.Update);
        var user = _current.RequireUser();
        // The lookup uses the caller's id, so the returned info can report whether the caller
        // already holds the checkout. A null result becomes 404.
        var info = _repo.GetOnlyOfficeFile(Module, id, fileId, user.Id);
        if (info is null) return NotFound();
        // Only the document's creator, or an elevated user through CanManageAny, may check it out
        // for editing. Anyone else gets 403.
        if (!DocRules.CanManageRow(info.IdCreatore, user.Id, CanManageAny()))
            throw ApiException.Forbidden("Solo il creatore del documento (o un amministratore) può estrarlo in modifica");
        // The checkout is acquired only if the caller does not already hold it. On a first click
        // CheckedOutByMe is false, so acquired is true and the lock is taken. A repeat click finds
        // CheckedOutByMe true and skips AcquireCheckout instead of failing.
        var acquired = !info.CheckedOutByMe;
        // AcquireCheckout returning false means another user holds the lock, which produces 409.
        if (acquired && !_repo.AcquireCheckout(fileId, user.Id))
            throw ApiException.Conflict("Il documento è già estratto in modifica da un altro utente");
        // PrepareEditAsync is told whether the lock was freshly acquired in this call.
        var conv = await _oo.PrepareEditAsync(Module, id, fileId, user.Id, acquired, ct);
        return Ok(new { conversione = conv });
    }

    [HttpPost("{id:int}/documenti/{fileId:int}/archive-onlyoffice")]
    public IActionResult ArchiveOnlyOffice(int id, int fileId)
    {
        _current.RequirePersonale(Perm.Update);
        // The lock is released by file id and caller id only, so the route's record id plays no
        // part here.
        _repo.ReleaseCheckoutById(fileId, _current.RequireUser().Id);
        return NoContent();
    }

    /// <summary>
    /// Elevated users may act on rows created by others. Every ownership-checked write in this
    /// controller passes this flag.
    /// </summary>
    private bool CanManageAny() => _current.RequireUser().IsElevated;

    [HttpPost("{id:int}/documenti/{fileId:int}/checkout")]
    public IActionResult Checkout(int id, int fileId)
    {
        _current.RequirePersonale(Perm.Update);
        // The write service checks ownership using the caller id and the manage-any flag.
        _write.Checkout(Module, id, fileId, _current.RequireUser().Id, CanManageAny());
        return NoContent();
    }

    [HttpPost("{id:int}/documenti/{fileId:int}/checkin")]
    [RequestSizeLimit(512L * 1024 * 1024)]
    public IActionResult Checkin(int id, int fileId, IFormFile file)
    {
        _current.RequirePersonale(Perm.Update);
        var bytes = DocumentiController.ReadFile(file, _repo.MaxAllowedBytes());
        // The uploaded file's extension is passed with the bytes, so the stored version can take
        // the new file's extension.
        _write.Checkin(Module, id, fileId, bytes, _current.RequireUser().Id,
            DocumentiController.ExtOf(file));
        return NoContent();
    }

    [HttpPost("{id:int}/documenti/{fileId:int}/undo-checkout")]
    public IActionResult UndoCheckout(int id, int fileId)
    {
        _current.RequirePersonale(Perm.Update);
        var user = _current.RequireUser();
        // Here both the elevated argument and the manage-any argument come from IsElevated.
        _write.UndoCheckout(Module, id, fileId, user.Id, user.IsElevated, CanManageAny());
        return NoContent();
    }

    [HttpDelete("{id:int}/documenti/{fileId:int}")]
    public IActionResult Delete(int id, int fileId)
    {
        _current.RequirePersonale(Perm.Update);
        _write.Delete(Module, id, fileId, _current.RequireUser().Id, CanManageAny());
        return NoContent();
    }

    [HttpPost("{id:int}/documenti/{fileId:int}/undo-and-delete")]
    public IActionResult UndoAndDelete(int id, int fileId)
    {
        _current.RequirePersonale(Perm.Update);
        var user = _current.RequireUser();
        _write.UndoAndDelete(Module, id, fileId, user.Id, user.IsElevated, CanManageAny());
        return NoContent();
    }

    [HttpPut("{id:int}/documenti/{fileId:int}")]
    public IActionResult UpdateDescrizione(int id, int fileId,
        [FromBody] UpdateDescrizioneInput form)
    {
        _current.RequirePersonale(Perm.Update);
        // A missing body leaves form null. Null description and group are then passed on to the
        // service.
        _write.UpdateDescrizione(Module, id, fileId, form?.Descrizione, form?.Gruppo,
            _current.RequireUser().Id, CanManageAny());
        return NoContent();
    }
}
