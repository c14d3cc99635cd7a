/*
 * Serves the CDATA particular-data masks of other registry records (context 22) over HTTP. It
 * handles the current values, a blank mask for an unsaved record of a given type, saving, and
 * listing, viewing or deleting stored revisions. Each action first checks module privileges
 * through CurrentUser and record-level rights through AltreAnagraficheAccess, then calls the
 * shared CDATA repositories. Reads pass the user id and the DatiP privilege so the repository can
 * shape the sections for that user.
 */
using Microsoft.AspNetCore.Mvc;
using Syrilio.AltreAnagrafiche;
using Syrilio.Auth;
using Syrilio.Common;
using Syrilio.Privilegi;

namespace Syrilio.Cdata;

/// <summary>
/// Dati particolari delle altre anagrafiche (contesto CDATA 22).
/// Lettura/scrittura richiedono di poter aprire o modificare l'anagrafica (AltreAnagraficheAccess).
/// </summary>
[ApiController]
[Route("api/altre-anagrafiche")]
public sealed class AltreAnagraficheCdataController(
    CdataRepository repo,
    CdataWriteService write,
    CdataHistoryRepository history,
    AltreAnagraficheAccess access,
    CurrentUser current) : ControllerBase
{
    [HttpGet("{id:int}/cdata")]
    public IReadOnlyList<CdataSection> Read(int id)
    {
        // Privileges are fetched once, so the same object serves both the Execute check and the
        // DatiP value handed to the repository.
        var priv = current.AltreAnagrafichePrivs();
        CurrentUser.Require(priv, Perm.Execute);
        // Record-level check on top of the module permission: this specific record must be
        // openable by the user.
        access.EnsureCanOpen(id);
        return repo.ForAltraAnagrafica(id, current.RequireUser().Id, priv.DatiP);
    }

    /// <summary>Maschera di una nuova anagrafica (non ancora salvata) per il tipo indicato.</summary>
    [HttpGet("new/cdata")]
    public IReadOnlyList<CdataSection> Draft([FromQuery] int tipoId)
    {
        var priv = current.AltreAnagrafichePrivs();
        CurrentUser.Require(priv, Perm.Insert);
        // Zero or negative type ids are rejected as a validation error on tipoId before any query,
        // because the blank mask is built from the type.
        if (tipoId <= 0)
        {
            throw ApiException.Validation("tipoId", "Indicare il tipo");
        }

        return repo.ForAltraAnagraficaDraft(tipoId, current.RequireUser().Id, priv.DatiP);
    }

    [HttpPut("{id:int}/cdata")]
    public IActionResult Save(int id, [FromBody] List<CdataValueIn> values)
    {
        // Saving is gated by the record-level edit check. The editable field ids are then computed
        // for this user and record, and write.Save receives them together with the submitted
        // values for context 22.
        access.EnsureCanEdit(id);
        var priv = current.AltreAnagrafichePrivs();
        var userId = current.RequireUser().Id;
        write.Save(22, id, values,
            repo.EditableFieldIdsForAltraAnagrafica(id, userId, priv.DatiP), userId);
        return NoContent();
    }

    // ===== storico revisioni =====

    [HttpGet("{id:int}/cdata/history")]
    public CdataHistoryResponse History(int id)
    {
        current.RequireAltreAnagrafiche(Perm.Execute);
        access.EnsureCanOpen(id);
        // When history is off for context 22, revisions are not queried and an empty list comes
        // back with enabled false, so a client can tell "disabled" from "no revisions".
        var enabled = history.IsEnabled(22);
        return new CdataHistoryResponse(enabled, enabled
            ? history.ListRevisions(22, id)
            : []);
    }

    [HttpGet("{id:int}/cdata/history/{histId:int}")]
    public IReadOnlyList<CdataSection> Revision(int id, int histId)
    {
        var priv = current.AltreAnagrafichePrivs();
        CurrentUser.Require(priv, Perm.Execute);
        access.EnsureCanOpen(id);
        // The revision must belong to this record in context 22; otherwise the request ends as not
        // found instead of loading a revision through another record's id.
        if (!history.RevisionBelongsTo(22, id, histId))
        {
            throw ApiException.NotFound("Revisione inesistente");
        }

        return repo.RevisionForAltraAnagrafica(id, histId, current.RequireUser().Id, priv.DatiP);
    }

    [HttpDelete("{id:int}/cdata/history/{histId:int}")]
    public IActionResult DeleteRevision(int id, int histId)
    {
        // Eliminare una revisione cancella valori CDATA della stessa anagrafica: stesso presidio di modifica
        // del salvataggio corrente.
        access.EnsureCanEdit(id);
        history.DeleteRevision(22, id, histId);
        return NoContent();
    }
}
