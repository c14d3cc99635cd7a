using Microsoft.AspNetCore.Mvc;
using Syrilio.Api.Documenti.OnlyOffice;
using Syrilio.Auth;
using Syrilio.Common;
using Syrilio.User;
using Utente = Syrilio.User.Utente;

namespace Syrilio.Documenti;

/// <summary>
/// API documenti: allegati del modulo CLIFOR (api/clifor/{id}/documenti). Logica comune nei metodi statici interni, riusati dal
/// controller degli EVENTI. Accesso con i permessi del modulo CLIFOR (execute/update). Upload con limite configurabile
/// (default 50MB); .doc/.xls legacy convertiti a upload. Checkout/checkin con conflitto 409 (anti-clobber).
/// </summary>
[ApiController]
[Route("api/clifor")]
[ServiceFilter(typeof(RecordOpenFilter))]
public sealed class DocumentiController : ControllerBase
{
    /// <summary>
    /// Default cap applied by ReadFile when no positive limit is passed. A configured limit can
    /// raise it, but never above AbsoluteMaxBytes.
    /// </summary>
    internal const long MaxFileBytes = 50L * 1024 * 1024; // 50MB lato API
    /// <summary>
    /// Hard per-request ceiling, also used by RequestSizeLimit. ReadFile and DocUploadSize clamp
    /// any configured limit to this value, so a 1 GB setting still behaves as 512 MB.
    /// </summary>
    internal const long AbsoluteMaxBytes = 512L * 1024 * 1024; // tetto assoluto per-richiesta
    /// <summary>
    /// Selects the CLIFOR module. The EVENTI controller runs the same repository and service calls
    /// with DocumentiModules.Eventi.
    /// </summary>
    private static readonly DocumentiModuleConfig Module = DocumentiModules.Clifor;
    private readonly DocumentiRepository _repo;
    private readonly DocumentiWriteService _write;
    private readonly CurrentUser _current;
    private readonly AltriFileOnlyOfficeService _oo;
    private readonly ComunicazioneFromDocumentService _fromDoc;

    public DocumentiController(DocumentiRepository repo, DocumentiWriteService write, CurrentUser current,
                               AltriFileOnlyOfficeService oo, ComunicazioneFromDocumentService fromDoc)
    {
        _repo = repo;
        _write = write;
        _current = current;
        _oo = oo;
        _fromDoc = fromDoc;
    }

    /// <summary>Configurazione OnlyOffice per la visualizzazione di un allegato.</summary>
    [HttpGet("{id:int}/documenti/{fileId:int}/onlyoffice")]
    public async Task<IActionResult> OnlyOffice(int id, int fileId, [FromQuery] string mode = "view", [FromQuery] bool embedded = false, CancellationToken ct = default)
    {
        // Execute is enough to open the viewer. Whether the editor may offer editing depends
        // separately on Update being granted in the CLIFOR privileges.
        _current.RequireClifor(Perm.Execute);
        var user = _current.RequireUser();
        var config = await _oo.BuildConfigAsync(Module, id, fileId, mode, embedded, user, Perm.Update.GrantedBy(_current.CliforPrivs()), ct);
        return config is not null ? Ok(config) : NotFound();
    }

    /// <summary>Checkout + preparazione del file per la modifica in OnlyOffice. Solo il creatore (o un amministratore) può estrarlo; conflitto 409 se già estratto da un altro utente.</summary>
    [HttpPost("{id:int}/documenti/{fileId:int}/checkout-onlyoffice")]
    public async Task<IActionResult> CheckoutOnlyOffice(int id, int fileId, CancellationToken ct)
    {
        _current.RequireClifor(Perm.Update);
        var user = _current.RequireUser();
        // The lookup is scoped to module, parent record and user. Null means the file does not
        // belong to this CLIFOR, and that becomes a 404 rather than a 403.
        var info = _repo.GetOnlyOfficeFile(Module, id, fileId, user.Id);
        if (info is null) return NotFound();
        // The ownership check runs before any lock is taken, so an unauthorized caller never
        // acquires the checkout, even briefly.
        if (!DocRules.CanManageRow(info.IdCreatore, user.Id, CanManageAny()))
            throw ApiException.Forbidden("Solo il creatore del documento (o un amministratore) può estrarlo in modifica");
        // If the caller already holds the checkout, it is not acquired again, which makes repeated
        // opens idempotent. AcquireCheckout returning false means someone else holds it.
        var acquired = !info.CheckedOutByMe;
        if (acquired && !_repo.AcquireCheckout(fileId, user.Id))
            throw ApiException.Conflict("Il documento è già estratto in modifica da un altro utente");
        // Editing is prepared only after the exclusive checkout is held by this user.
        var result = await _oo.PrepareEditAsync(Module, id, fileId, user.Id, acquired, ct);
        return Ok(new { result });
    }
    /// <summary>
    /// On CLIFOR only elevated users may manage other users' rows. EVENTI also accepts an extra
    /// module permission.
    /// </summary>
    private bool CanManageAny() { return _current.RequireUser().IsElevated; }

    /// <summary>Archivia senza salvare: rilascia l'estrazione dell'utente corrente, così l'editor può essere chiuso senza lasciare lock.</summary>
    [HttpPost("{id:int}/documenti/{fileId:int}/archive-onlyoffice")]
    public IActionResult ArchiveOnlyOffice(int id, int fileId)
    {
        _current.RequireClifor(Perm.Update);
        // Release is keyed by file and current user. It returns 204 whether or not a checkout was
        // actually held.
        _repo.ReleaseCheckoutById(fileId, _current.RequireUser().Id);
        return NoContent();
    }

    /// <summary>Elenco allegati del CLIFOR (lazy-load tab).</summary>
    [HttpGet("{id:int}/documenti")]
    public List<Documento> List(int id)
    {
        _current.RequireClifor(Perm.Execute);
        // The user id and manage-any flag are passed so the list can reflect per-user ownership
        // and checkout state.
        return _repo.ForModule(Module, id, _current.RequireUser().Id, CanManageAny());
    }

    /// <summary>Download allegato, con guardia EXEC del CLIFOR-genitore.</summary>
    [HttpGet("{id:int}/documenti/{fileId:int}/download")]
    public IActionResult Download(int id, int fileId)
    {
        _current.RequireClifor(Perm.Execute);
        var blob = _repo.Download(Module, id, fileId);
        // Null covers both a missing file and a file that is not attached to this CLIFOR.
        return blob is null ? NotFound() : DownloadResult(blob, fileId);
    }

    /// <summary>Upload: la conversione dei file legacy è immediata nella stessa richiesta e qui viene restituita al chiamante.</summary>
    [HttpPost("{id:int}/documenti")]
    [RequestSizeLimit(AbsoluteMaxBytes)] // tetto per-richiesta; il limite effettivo è in ReadFile
    public async Task<IActionResult> Upload(int id, IFormFile file, CancellationToken ct)
    {
        _current.RequireClifor(Perm.Update);
        // The whole file is buffered in memory, so the effective limit also bounds memory per
        // request.
        var bytes = ReadFile(file, maxBytes: _repo.MaxAllowedBytes());
        var userId = _current.RequireUser().Id;
        // The file is stored first. Legacy conversion then works on the saved row identified by
        // newId.
        var newId = _write.NewFile(Module, id, file.FileName, bytes, userId);
        var conv = await _oo.ConvertUploadedIfLegacyAsync(Module, id, newId, userId, ct);
        return Ok(new { fileId = newId, conversione = conv });
    }

    /// <summary>Allegato da un Documento della Gestione Documenti.</summary>
    [HttpPost("{id:int}/documenti/da-documento")]
    public async Task<IActionResult> CreaDaDocumento(int id, [FromBody] ComunicazioneFromDocumentService.Request req, CancellationToken ct)
    {
        _current.RequireClifor(Perm.Update);
        var user = _current.RequireUser();
        var r = await _fromDoc.CreateFromDocumentAsync(Module, id, req.IdDocumento, req.Gruppo, user.Id, _current.IsDocArchivioAdmin(), _current.CanSeeObsoleteDocs(), ct);
        return Ok(new { fileId = r.IdFile, conversione = r.Conversione });
    }

    /// <summary>Duplica l'allegato sul CLIFOR, con l'utente corrente come owner.</summary>
    [HttpPost("{id:int}/documenti/{fileId:int}/duplica")]
    public async Task<IActionResult> Duplica(int id, int fileId, [FromServices] ComunicazioneDuplicaService duplica, CancellationToken ct)
    {
        _current.RequireClifor(Perm.Update);
        var user = _current.RequireUser();
        var r = await duplica.DuplicaAsync(Module, id, fileId, user.Id, ct);
        return Ok(new { fileId = r.IdFile, conversione = r.Conversione });
    }

    /// <summary>Step 1 della procedura guidata "Crea da modello": dati di scelta.</summary>
    [HttpGet("{id:int}/documenti/da-modello/riferimenti")]
    public IActionResult DaModelloRiferimenti(int id, [FromServices] ComunicazioneDaModelloService daModello)
    {
        _current.RequireClifor(Perm.Update);
        return Ok(daModello.ChoiceGroups(Module, id, _current.RequireUser().Id));
    }

    /// <summary>Completamento della procedura guidata "Crea da modello".</summary>
    [HttpPost("{id:int}/documenti/da-modello")]
    public async Task<IActionResult> CreaDaModello(int id, [FromBody] ComunicazioneDaModelloService.Request req, [FromServices] ComunicazioneDaModelloService daModello, CancellationToken ct)
    {
        _current.RequireClifor(Perm.Update);
        var userId = _current.RequireUser().Id;
        var r = await daModello.CreateAsync(Module, id, req, userId, _current.IsDocArchivioAdmin(), _current.CanSeeObsoleteDocs(), ct);
        return Ok(new { fileId = r.IdFile, conversione = r.Conversione, sostituzione = r.Sostituzione });
    }

    /// <summary>Checkout (checkbox visivo, esclusivo): prende l'estrazione.</summary>
    [HttpPost("{id:int}/documenti/{fileId:int}/checkout")]
    public IActionResult Checkout(int id, int fileId)
    {
        _current.RequireClifor(Perm.Update);
        // Ownership and conflict rules are applied inside the write service. CanManageAny lets
        // elevated users act on rows they did not create.
        _write.Checkout(Module, id, fileId, _current.RequireUser().Id, CanManageAny());
        return NoContent();
    }

    /// <summary>Checkin: nuova versione. Conflitto 409 se non estratto dall'utente corrente.</summary>
    [HttpPost("{id:int}/documenti/{fileId:int}/checkin")]
    [RequestSizeLimit(AbsoluteMaxBytes)]
    public IActionResult Checkin(int id, int fileId, IFormFile file)
    {
        _current.RequireClifor(Perm.Update);
        // The size check runs before the checkin, so an oversized version never reaches the 409
        // ownership check.
        var bytes = ReadFile(file, maxBytes: _repo.MaxAllowedBytes());
        // The extension is taken from the uploaded name, so a checkin may change the stored file
        // type.
        _write.Checkin(Module, id, fileId, bytes, _current.RequireUser().Id, ExtOf(file));
        return NoContent();
    }

    /// <summary>Undo checkout: rilascia l'estrazione senza salvare. Conflitto 409 se non estratto dall'utente corrente.</summary>
    [HttpPost("{id:int}/documenti/{fileId:int}/undo-checkout")]
    public IActionResult UndoCheckout(int id, int fileId)
    {
        _current.RequireClifor(Perm.Update);
        var user = _current.RequireUser();
        // IsElevated and CanManageAny are passed separately. On CLIFOR they are equal, but on
        // EVENTI they can differ.
        _write.UndoCheckout(Module, id, fileId, user.Id, user.IsElevated, CanManageAny());
        return NoContent();
    }

    /// <summary>Elimina (logico) allegato.</summary>
    [HttpDelete("{id:int}/documenti/{fileId:int}")]
    public IActionResult Delete(int id, int fileId)
    {
        _current.RequireClifor(Perm.Update);
        _write.Delete(Module, id, fileId, _current.RequireUser().Id, CanManageAny());
        return NoContent();
    }

    /// <summary>Undo checkout + elimina allegato (azione distruttiva).</summary>
    [HttpPost("{id:int}/documenti/{fileId:int}/undo-and-delete")]
    public IActionResult UndoAndDelete(int id, int fileId)
    {
        _current.RequireClifor(Perm.Update);
        var user = _current.RequireUser();
        _write.UndoAndDelete(Module, id, fileId, user.Id, user.IsElevated, CanManageAny());
        return NoContent();
    }

    /// <summary>Aggiorna descrizione/gruppo di un allegato.</summary>
    [HttpPut("{id:int}/documenti/{fileId:int}")]
    public IActionResult UpdateDescrizione(int id, int fileId, [FromBody] UpdateDescrizioneInput form)
    {
        _current.RequireClifor(Perm.Update);
        // A null body passes both fields as null. How null is treated is decided by the write
        // service.
        _write.UpdateDescrizione(Module, id, fileId, form?.Descrizione, form?.Gruppo, _current.RequireUser().Id, CanManageAny());
        return NoContent();
    }

    internal static byte[] ReadFile(IFormFile file, long? maxBytes = null)
    {
        // A missing part and a zero-length file produce the same validation error, so empty
        // attachments are never stored.
        if (file is null || file.Length == 0) throw ApiException.Validation("file", "File mancante");
        // tetto effettivo = max indicato (o MaxFileBytes), limitato al tetto assoluto per-richiesta
        var effective = maxBytes is > 0 ? maxBytes.Value : MaxFileBytes;
        // The clamp keeps the check consistent with RequestSizeLimit. Otherwise a larger
        // configured limit would advertise a size that the framework already cuts off.
        if (effective > AbsoluteMaxBytes) effective = AbsoluteMaxBytes;
        if (file.Length > effective)
            throw ApiException.Validation("file", $"File troppo grande (max {effective / (1024 * 1024)} MB)");
        // The int cast cannot overflow here because Length is at most AbsoluteMaxBytes
        // (536,870,912). The capacity is pre-sized to avoid regrowing the buffer.
        using var ms = new System.IO.MemoryStream((int)file.Length);
        file.CopyTo(ms);
        return ms.ToArray();
    }

    /// <summary>
    /// Returns the extension with its dot, or an empty string when the file or name is missing.
    /// </summary>
    internal static string ExtOf(IFormFile? file) { return System.IO.Path.GetExtension(file?.FileName ?? ""); }

    internal static FileContentResult DownloadResult(DocBlob blob, int fileId)
    {
        var ext = blob.Ext ?? "";
        // A blank description falls back to "documento" plus the id, e.g. "documento42".
        var name = string.IsNullOrWhiteSpace(blob.Descrizione) ? "documento" + fileId : blob.Descrizione;
        // The extension is appended only if the name does not already end with it, ignoring case.
        // So "Report.PDF" with ".pdf" stays unchanged, while "Report" becomes "Report.pdf".
        if (ext.Length > 0 && !name.EndsWith(ext, StringComparison.OrdinalIgnoreCase)) name += ext;
        // The generic content type forces a download regardless of extension.
        return new FileContentResult(blob.Bytes, "application/octet-stream") { FileDownloadName = name };
    }

}

public sealed record UpdateDescrizioneInput(string? Descrizione, string? Gruppo);

/// <summary>Limiti dimensione upload: il limite configurato va ridotto al tetto per-richiesta del controller (RequestSizeLimit taglia l'upload prima del controllo finale).</summary>
public static class DocUploadSize
{
    /// <summary>Limite effettivo per l'upload = min(configurato, tetto assoluto per-richiesta).</summary>
    public static long Effective(long maxAllowedBytes) { return Math.Min(maxAllowedBytes, DocumentiController.AbsoluteMaxBytes); }

    /// <summary>Verifica che nessun file superi il limite effettivo.</summary>
    public static void Ensure(long maxAllowedBytes, IEnumerable<(string FileName, long Length)> files)
    {
        // This is the same clamp as ReadFile, so multi-file checks and single-file reads agree on
        // the limit.
        var effective = Effective(maxAllowedBytes);
        foreach (var (fileName, length) in files)
            if (length > effective)
                throw ApiException.Validation("file", string.Create(System.Globalization.CultureInfo.InvariantCulture, $"File troppo grande (max {effective / (1024 * 1024)} MB): {fileName}"));
    }
}
