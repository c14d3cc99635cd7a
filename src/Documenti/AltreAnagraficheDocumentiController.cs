using Microsoft.AspNetCore.Mvc;
using Syrilio.Api.Documenti.OnlyOffice;
using Syrilio.AltreAnagrafiche;
using Syrilio.Auth;

namespace Syrilio.Documenti;

// Documents attached to an Altra anagrafica. Same shape as DocumentiController
// (repository/handlers reused unchanged); only the access rule differs:
// reading the record goes through AltreAnagraficheAccess, editing needs the
// record to be editable.
[ApiController]
[Route("api/altre-anagrafiche")]
public sealed class AltreAnagraficheDocumentiController(
    DocumentiRepository repo, DocumentiWriteService write, AltreAnagraficheAccess access, CurrentUser current,
    Syrilio.Api.Documenti.OnlyOffice.AltriFileOnlyOfficeService oo,
    ComunicazioneFromDocumentService fromDoc) : ControllerBase
{
    private static readonly DocumentiModuleConfig Module = DocumentiModules.AltreAnagrafiche;

    [HttpGet("{id:int}/documenti")]
    public List<Documento> List(int id)
    {
        // The module Execute permission comes first, then access to this specific record.
        current.RequireAltreAnagrafiche(Perm.Execute);
        access.EnsureCanOpen(id);
        // Every row can be managed in this area (canManageAny on).
        return repo.ForModule(Module, id, current.RequireUser().Id, canManageAny: true);
    }

    [HttpGet("{id:int}/documenti/{fileId:int}/download")]
    public IActionResult Download(int id, int fileId)
    {
        current.RequireAltreAnagrafiche(Perm.Execute);
        access.EnsureCanOpen(id);
        // Null means the file is not in this record for this module, so the reply is 404.
        var file = repo.Download(Module, id, fileId);
        return file is null ? NotFound() : DocumentiController.DownloadResult(file, fileId);
    }

    [HttpPost("{id:int}/documenti")]
    [RequestSizeLimit(512 * 1024 * 1024)] // 512 MB
    public async Task<IActionResult> Upload(int id, IFormFile file, CancellationToken ct)
    {
        // Upload checks only record editability; there is no separate module permission check
        // here.
        access.EnsureCanEdit(id);
        int userId = current.RequireUser().Id;
        // ReadFile enforces the archive's own byte limit, which may be lower than the 512 MB
        // request limit.
        byte[] bytes = DocumentiController.ReadFile(file, repo.MaxAllowedBytes());
        // The file is stored before conversion, so a failed conversion still leaves the uploaded
        // file saved.
        int newId = write.NewFile(Module, id, file.FileName, bytes, userId);
        // A legacy Word file is converted the moment it is uploaded; the conversion
        // outcome is returned alongside the id.
        var conversion = await oo.ConvertUploadedIfLegacyAsync(Module, id, newId, userId, ct);
        return Ok(new { id = newId, conversione = conversion });
    }

    // "Crea documento" dialog: create from an existing document instead of an upload.
    [HttpPost("{id:int}/documenti/da-documento")]
    public async Task<IActionResult> CreaDaDocumento(int id, [FromBody] ComunicazioneFromDocumentService.Request req,
        CancellationToken ct)
    {
        access.EnsureCanEdit(id);
        var u = current.RequireUser();
        // The admin and obsolete-docs flags decide which source documents the caller may copy.
        var res = await fromDoc.CreateFromDocumentAsync(Module, id, req.IdDocumento, req.Gruppo,
            u.Id, current.IsDocArchivioAdmin(), current.CanSeeObsoleteDocs(), ct);
        return Ok(new { id = res.IdFile, conversione = res.Conversione });
    }

    [HttpPost("{id:int}/documenti/{fileId:int}/duplica")]
    public async Task<IActionResult> Duplica(int id, int fileId,
        [FromServices] ComunicazioneDuplicaService duplica, CancellationToken ct)
    {
        access.EnsureCanEdit(id);
        var u = current.RequireUser();
        var res = await duplica.DuplicaAsync(Module, id, fileId, u.Id, ct);
        return Ok(new { id = res.IdFile, conversione = res.Conversione });
    }

    // "Da modello" wizard: the reference choice groups, then create + replacement
    // for the chosen references in one server-side call, scoped to this record.
    [HttpGet("{id:int}/documenti/da-modello/riferimenti")]
    public IActionResult DaModelloRiferimenti(int id, [FromServices] ComunicazioneDaModelloService daModello)
    {
        access.EnsureCanEdit(id);
        // The choice groups depend on the user as well as the record.
        return Ok(daModello.ChoiceGroups(Module, id, current.RequireUser().Id));
    }

    [HttpPost("{id:int}/documenti/da-modello")]
    public async Task<IActionResult> CreaDaModello(int id, [FromBody] ComunicazioneDaModelloService.Request req,
        [FromServices] ComunicazioneDaModelloService daModello, CancellationToken ct)
    {
        access.EnsureCanEdit(id);
        int userId = current.RequireUser().Id;
        // The same admin and obsolete-docs flags as create-from-document apply to model selection.
        var res = await daModello.CreateAsync(Module, id, req, userId, current.IsDocArchivioAdmin(), current.CanSeeObsoleteDocs(), ct);
        return Ok(new { id = res.IdFile, conversione = res.Conversione, sostituzione = res.Sostituzione });
    }

    // OnlyOffice editing session for an Altra anagrafica document, a module-scoped
    // sibling of DocumentiController.OnlyOffice.
    [HttpGet("{id:int}/documenti/{fileId:int}/onlyoffice")]
    public async Task<IActionResult> OnlyOffice(int id, int fileId, [FromQuery] string mode = "view", [FromQuery] bool embedded = false, CancellationToken ct = default)
    {
        current.RequireAltreAnagrafiche(Perm.Execute);
        // The returned record state decides below whether the session may save.
        var state = access.EnsureCanOpen(id);
        var u = current.RequireUser();
        // Saving needs the module Update flag and a modifiable, unlocked, non-template record.
        bool canSave = Perm.Update.GrantedBy(current.AltreAnagrafichePrivs())
            && state.CanModify && !state.Locked && !state.Template;
        // Null means the file was not found for this module and record.
        var config = await oo.BuildConfigAsync(Module, id, fileId, mode, embedded, u, canSave, ct);
        return config is null ? NotFound() : Ok(config);
    }

    // Explicit check-out then open in an embedded OnlyOffice editor. A failed
    // checkout is a clean 409; re-checking out a document this user already holds
    // keeps the existing lock.
    [HttpPost("{id:int}/documenti/{fileId:int}/checkout-onlyoffice")]
    public async Task<IActionResult> CheckoutOnlyOffice(int id, int fileId, CancellationToken ct)
    {
        access.EnsureCanEdit(id);
        var u = current.RequireUser();
        var info = repo.GetOnlyOfficeFile(Module, id, fileId, u.Id);
        if (info is null)
            return NotFound();
        // Only the creator or an elevated user may check out, even though the record is editable.
        if (!DocRules.CanManageRow(info.IdCreatore, u.Id, u.IsElevated))
            throw Common.ApiException.Forbidden("Solo il creatore del documento (o un amministratore) può estrarlo in modifica");
        // A checkout is acquired only when this user does not already hold it; a false from
        // AcquireCheckout means another user holds it.
        var acquired = !info.CheckedOutByMe;
        if (acquired && !repo.AcquireCheckout(fileId, u.Id))
            throw Common.ApiException.Conflict("Il documento è già estratto in modifica da un altro utente");
        var result = await oo.PrepareEditAsync(Module, id, fileId, u.Id, acquired, ct);
        return Ok(new { onlyOffice = result });
    }

    // Release the archive session. This does not re-save bytes.
    [HttpPost("{id:int}/documenti/{fileId:int}/archive-onlyoffice")]
    public IActionResult ArchiveOnlyOffice(int id, int fileId)
    {
        access.EnsureCanEdit(id);
        // The release is keyed by file id and user, so it has no effect on a checkout held by
        // someone else.
        repo.ReleaseCheckoutById(fileId, current.RequireUser().Id);
        return NoContent();
    }

    [HttpPost("{id:int}/documenti/{fileId:int}/checkout")]
    public IActionResult Checkout(int id, int fileId)
    {
        access.EnsureCanEdit(id);
        // canManageAny is always true in this area, the same as for delete and rename.
        write.Checkout(Module, id, fileId, current.RequireUser().Id, canManageAny: true);
        return NoContent();
    }

    [HttpPost("{id:int}/documenti/{fileId:int}/checkin")]
    [RequestSizeLimit(512 * 1024 * 1024)]
    public IActionResult Checkin(int id, int fileId, IFormFile file)
    {
        access.EnsureCanEdit(id);
        byte[] bytes = DocumentiController.ReadFile(file, repo.MaxAllowedBytes());
        // The extension of the uploaded file is passed along, so a check-in may change the stored
        // format.
        write.Checkin(Module, id, fileId, bytes, current.RequireUser().Id, DocumentiController.ExtOf(file));
        return NoContent();
    }

    [HttpPost("{id:int}/documenti/{fileId:int}/undo-checkout")]
    public IActionResult UndoCheckout(int id, int fileId)
    {
        access.EnsureCanEdit(id);
        var u = current.RequireUser();
        // canManageAny is always on for undo in this area.
        write.UndoCheckout(Module, id, fileId, u.Id, u.IsElevated, canManageAny: true);
        return NoContent();
    }

    [HttpPost("{id:int}/documenti/{fileId:int}/undo-and-delete")]
    public IActionResult UndoAndDelete(int id, int fileId)
    {
        access.EnsureCanEdit(id);
        var u = current.RequireUser();
        // Both elevation flags come from the same user's IsElevated value.
        write.UndoAndDelete(Module, id, fileId, u.Id, u.IsElevated, u.IsElevated);
        return NoContent();
    }

    [HttpDelete("{id:int}/documenti/{fileId:int}")]
    public IActionResult Delete(int id, int fileId)
    {
        access.EnsureCanEdit(id);
        // No user id is passed; the canManageAny flag carries the decision.
        write.Delete(Module, id, fileId, 0, canManageAny: true);
        return NoContent();
    }

    [HttpPut("{id:int}/documenti/{fileId:int}")]
    public IActionResult Rename(int id, int fileId, [FromBody] UpdateDescrizioneInput form)
    {
        access.EnsureCanEdit(id);
        write.UpdateDescrizione(Module, id, fileId, form.Descrizione, form.Gruppo, current.RequireUser().Id, canManageAny: true);
        return NoContent();
    }
}
