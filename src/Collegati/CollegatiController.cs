/*
 * Serves the Collegati grid over HTTP: listing, candidate search, revisions, download, and
 * linking, unlinking, locking, unlocking and annotating documents attached to a record of a host
 * module. Each action first checks the host module permission through CollegatiGate: Execute for
 * reads and Update for writes. Every action except Revisions then runs the record-level check in
 * RequireRowAccess. Only after these checks does it resolve the module configuration and hand off
 * to the repository or the write service. The caller's module number decides both the permission
 * checked and the link table used.
 */
using Microsoft.AspNetCore.Mvc;
using Syrilio.AltreAnagrafiche;
using Syrilio.Auth;
using Syrilio.Evento;

namespace Syrilio.Collegati;

/// <summary>Griglia dei documenti collegati a un record di un modulo ospite. Il modulo passa per
/// <c>KEY_STRING_APP</c>, il record per identificativo intero.</summary>
[ApiController]
public sealed class CollegatiController : ControllerBase
{
    private readonly CollegatiRepository _repo;
    private readonly CollegatiWriteService _write;
    private readonly CurrentUser _current;
    private readonly Syrilio.Progetti.ProgettiAccess _progettiAccess;
    private readonly VisibilityContextFactory _visibility;
    /// <summary>
    /// These are optional dependencies. The module 22 branch of RequireRowAccess uses _altreAccess
    /// and the module 23 branch uses _interventi, both with the null-forgiving operator, so they
    /// must be registered wherever those modules are reached.
    /// </summary>
    private readonly Syrilio.AltreAnagrafiche.AltreAnagraficheAccess? _altreAccess;
    private readonly Syrilio.Interventi.InterventiRepository? _interventi;
    private readonly Syrilio.Evento.HiddenClassGate _hidden;

    public CollegatiController(
        CollegatiRepository repo,
        CollegatiWriteService write,
        CurrentUser current,
        Syrilio.Progetti.ProgettiAccess progettiAccess,
        VisibilityContextFactory visibility,
        Syrilio.Evento.HiddenClassGate hidden,
        Syrilio.AltreAnagrafiche.AltreAnagraficheAccess? altreAccess = null,
        Syrilio.Interventi.InterventiRepository? interventi = null)
    { _repo = repo; _write = write; _current = current; _progettiAccess = progettiAccess; _visibility = visibility; _altreAccess = altreAccess; _interventi = interventi; _hidden = hidden; }

    /// <summary>Prima di esporre la riga si applicano i controlli della maschera ospite: Eventi
    /// nasconde le classi nascoste, Progetti, Altre anagrafiche e Interventi verificano l'accesso
    /// al record. Con <paramref name="allowDraft"/> il record nuovo (id 0) passa.</summary>
    private void RequireRowAccess(int kordApp, int itemId, bool write = false, bool allowDraft = false)
    {
        // Only Candidates passes allowDraft, so id 0 skips every check below only when searching
        // candidates for a record not yet saved.
        if (allowDraft && itemId == 0) return; // nuovo record: niente di esistente da proteggere
        // Events are checked only for a positive id, and the same visibility check serves reads
        // and writes.
        if (kordApp == 14 && itemId > 0) _hidden.EnsureEventoVisible(itemId);
        // Projects check open access even for writes; the Update requirement is enforced
        // separately by CollegatiGate.
        if (kordApp == 38) _progettiAccess.EnsureCanOpen(itemId);
        if (kordApp == 22)
        {
            // The write flag selects edit rights for Add, Remove, Lock, Unlock and SetNote, and
            // open rights for List, Candidates and Download.
            if (write) _altreAccess!.EnsureCanEdit(itemId);
            else _altreAccess!.EnsureCanOpen(itemId);
        }
        // Interventions delegate to InterventoClosedEdit, which receives the write flag and both
        // access services. Modules 4, 5, 6, 7 and 46 get no record-level check here.
        if (kordApp == 23)
            Syrilio.Interventi.InterventoClosedEdit.Ensure(_interventi!, _altreAccess, _current, itemId, write);
    }

    /// <param name="kordApp">KEY_STRING_APP del modulo del chiamante (14 = Eventi, 4 = Articoli, 5 = Clifor).</param>
    /// <param name="itemId">Identificativo del record del chiamante.</param>
    [HttpGet("api/collegati")]
    public IActionResult List([FromQuery] int kordApp, [FromQuery] int itemId)
    {
        // The module permission is checked before anything else, so an unsupported kordApp is
        // already rejected here, before Resolve would reject it.
        CollegatiGate.Require(_current, kordApp, Perm.Execute);
        RequireRowAccess(kordApp, itemId);
        // Resolve maps kordApp to its fixed link table and key column; the repository then reads
        // the linked rows for itemId.
        var module = CollegatiModules.Resolve(kordApp);
        return Ok(_repo.ForModule(module, itemId));
    }

    /// <summary>Documenti candidati per «Aggiungi» della finestra Collegati; 0 = record nuovo.</summary>
    [HttpGet("api/collegati/candidates")]
    public IActionResult Candidates([FromQuery] int kordApp, [FromQuery] int itemId, [FromQuery] string? q)
    {
        CollegatiGate.Require(_current, kordApp, Perm.Execute);
        // allowDraft lets itemId 0 through, so the Add window can search before the host record is
        // saved.
        RequireRowAccess(kordApp, itemId, allowDraft: true);
        var module = CollegatiModules.Resolve(kordApp);
        return Ok(_repo.Candidates(module, itemId, q, _visibility.Create()));
    }

    /// <summary>Elenco revisioni del documento.</summary>
    [HttpGet("api/collegati/revisions")]
    public IActionResult Revisions([FromQuery] int kordApp, [FromQuery] int idDocumento)
    {
        // This action takes no host record id, so only the module permission is checked before the
        // revisions of idDocumento are read.
        CollegatiGate.Require(_current, kordApp, Perm.Execute);
        return Ok(_repo.Revisions(idDocumento));
    }

    /// <summary>Download del contenuto di <paramref name="idDocumento"/> collegato al record.</summary>
    [HttpGet("api/collegati/download")]
    public IActionResult Download([FromQuery] int kordApp, [FromQuery] int itemId, [FromQuery] int idDocumento)
    {
        CollegatiGate.Require(_current, kordApp, Perm.Execute);
        RequireRowAccess(kordApp, itemId);
        var module = CollegatiModules.Resolve(kordApp);
        var blob = _repo.Download(module, itemId, idDocumento);
        // A null blob from the repository becomes 404 Not Found.
        if (blob is null) return NotFound();
        var ext = blob.Ext ?? "";
        // A blank description falls back to "documento" plus the id, e.g. "documento42". The
        // extension is appended only if the name does not already end with it, ignoring case:
        // "Contratto" with ".pdf" becomes "Contratto.pdf", while "Contratto.PDF" stays as is.
        var name = string.IsNullOrWhiteSpace(blob.Descrizione) ? "documento" + idDocumento : blob.Descrizione;
        if (ext.Length > 0 && !name.EndsWith(ext, StringComparison.OrdinalIgnoreCase)) name += ext;
        // The content is sent as a generic binary stream, with FileDownloadName supplying the
        // saved file name.
        return new FileContentResult(blob.Bytes, "application/octet-stream") { FileDownloadName = name };
    }

    /// <summary>Collega un documento esistente al record.</summary>
    [HttpPost("api/collegati")]
    public IActionResult Add([FromQuery] int kordApp, [FromQuery] int itemId, [FromBody] AddReq req)
    {
        // Writes need Update on the host module and then write-level row access, in that order.
        CollegatiGate.Require(_current, kordApp, Perm.Update);
        RequireRowAccess(kordApp, itemId, write: true);
        var module = CollegatiModules.Resolve(kordApp);
        _write.Add(module, itemId, req.IdDocumento);
        return NoContent();
    }

    /// <summary>
    /// Unlinks idDocumento from the record; like the other write actions, it answers 204 with no
    /// body.
    /// </summary>
    [HttpDelete("api/collegati")]
    public IActionResult Remove([FromQuery] int kordApp, [FromQuery] int itemId, [FromQuery] int idDocumento)
    {
        CollegatiGate.Require(_current, kordApp, Perm.Update);
        RequireRowAccess(kordApp, itemId, write: true);
        var module = CollegatiModules.Resolve(kordApp);
        _write.Remove(module, itemId, idDocumento);
        return NoContent();
    }

    /// <summary>Bottone Blocca: fissa la revisione del documento collegato.</summary>
    [HttpPost("api/collegati/lock")]
    public IActionResult Lock([FromQuery] int kordApp, [FromQuery] int itemId, [FromQuery] int idDocumento, [FromBody] LockReq req)
    {
        CollegatiGate.Require(_current, kordApp, Perm.Update);
        RequireRowAccess(kordApp, itemId, write: true);
        var module = CollegatiModules.Resolve(kordApp);
        // IdRevisione from the body is the revision fixed on the link; Unlock takes no revision.
        _write.Lock(module, itemId, idDocumento, req.IdRevisione);
        return NoContent();
    }

    /// <summary>Bottone Sblocca.</summary>
    [HttpPost("api/collegati/unlock")]
    public IActionResult Unlock([FromQuery] int kordApp, [FromQuery] int itemId, [FromQuery] int idDocumento)
    {
        CollegatiGate.Require(_current, kordApp, Perm.Update);
        RequireRowAccess(kordApp, itemId, write: true);
        var module = CollegatiModules.Resolve(kordApp);
        _write.Unlock(module, itemId, idDocumento);
        return NoContent();
    }

    /// <summary>Nota del documento collegato.</summary>
    [HttpPost("api/collegati/note")]
    public IActionResult SetNote([FromQuery] int kordApp, [FromQuery] int itemId, [FromQuery] int idDocumento, [FromBody] NoteReq req)
    {
        CollegatiGate.Require(_current, kordApp, Perm.Update);
        RequireRowAccess(kordApp, itemId, write: true);
        var module = CollegatiModules.Resolve(kordApp);
        _write.SetNote(module, itemId, idDocumento, req.Note);
        return NoContent();
    }

    /// <summary>
    /// These are request bodies bound from JSON; NoteReq allows a null note.
    /// </summary>
    public sealed record AddReq(int IdDocumento);
    public sealed record LockReq(int IdRevisione);
    public sealed record NoteReq(string? Note);
}
