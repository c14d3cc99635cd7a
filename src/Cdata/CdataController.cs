/*
 * Serves the CDATA particular data of clifor accounts (context 5) through the same action set as
 * the other CDATA controllers: read, blank mask for a new account type, save, and revision
 * history. The RecordOpenFilter is resolved from the service container and applied to every action
 * here. Inside each action, CurrentUser module privileges gate the work: Execute for reads, Insert
 * for the blank mask and Update for save and revision deletion. Results come from CdataRepository
 * and CdataHistoryRepository with the user id and DatiP.
 */
using Microsoft.AspNetCore.Mvc;
using Syrilio.Auth;
using Syrilio.Common;

namespace Syrilio.Cdata;

/// <summary>
/// Dati particolari del conto clifor (contesto CDATA 5).
/// </summary>
[ApiController]
[Route("api/clifor")]
[ServiceFilter(typeof(RecordOpenFilter))]
public sealed class CdataController(
    CdataRepository repo,
    CdataWriteService write,
    CdataHistoryRepository history,
    CurrentUser current) : ControllerBase
{
    [HttpGet("{id:int}/cdata")]
    public IReadOnlyList<CdataSection> GetCdata(int id)
    {
        var priv = current.CliforPrivs();
        CurrentUser.Require(priv, Perm.Execute);
        var userId = current.RequireUser().Id;
        // Both the user id and the DatiP privilege go to the repository, so two users can receive
        // different sections for the same account.
        return repo.ForClifor(id, userId, priv.DatiP);
    }

    /// <summary>Maschera di un nuovo conto (non ancora salvato) per il tipo indicato.</summary>
    [HttpGet("new/cdata")]
    public IReadOnlyList<CdataSection> GetCdataDraft([FromQuery] int tipoId)
    {
        var priv = current.CliforPrivs();
        // The blank mask is for an account not yet saved, so Insert is required rather than
        // Execute.
        CurrentUser.Require(priv, Perm.Insert);
        if (tipoId <= 0)
        {
            // A tipoId of 0 or below, including an omitted query parameter that binds to 0, is
            // refused before the mask is built.
            throw ApiException.Validation("tipoId", "Indicare il tipo conto");
        }

        return repo.ForCliforDraft(tipoId, current.RequireUser().Id, priv.DatiP);
    }

    [HttpPut("{id:int}/cdata")]
    public IActionResult SaveCdata(int id, [FromBody] List<CdataValueIn> values)
    {
        // La scrittura richiede l'UPDATE.
        var priv = current.CliforPrivs();
        CurrentUser.Require(priv, Perm.Update);
        var userId = current.RequireUser().Id;
        // Editable ids are computed per account and user, then passed to write.Save with the
        // values under context 5.
        var editable = repo.EditableFieldIds(id, userId, priv.DatiP);
        write.Save(5, id, values, editable, userId);
        return NoContent();
    }

    // ===== storico revisioni =====

    /// <summary>Storico revisioni CDATA del record.</summary>
    [HttpGet("{id:int}/cdata/history")]
    public CdataHistoryResponse GetCdataHistory(int id)
    {
        var priv = current.CliforPrivs();
        CurrentUser.Require(priv, Perm.Execute);
        // If history is off for context 5, no revisions are queried and the client gets enabled
        // false with an empty list.
        var enabled = history.IsEnabled(5);
        return new CdataHistoryResponse(enabled, enabled ? history.ListRevisions(5, id) : []);
    }

    /// <summary>Una revisione come maschera.</summary>
    [HttpGet("{id:int}/cdata/history/{histId:int}")]
    public IReadOnlyList<CdataSection> GetCdataRevision(int id, int histId)
    {
        var priv = current.CliforPrivs();
        CurrentUser.Require(priv, Perm.Execute);
        // A histId is served only when it is recorded for this account in context 5; any other
        // pair produces not found.
        if (!history.RevisionBelongsTo(5, id, histId))
        {
            throw ApiException.NotFound($"Revisione {histId} inesistente");
        }

        var userId = current.RequireUser().Id;
        return repo.RevisionForClifor(id, histId, userId, priv.DatiP);
    }

    [HttpDelete("{id:int}/cdata/history/{histId:int}")]
    public IActionResult DeleteCdataRevision(int id, int histId)
    {
        // Richiede l'UPDATE (modifica): cancellando una revisione si toglie un valore CDATA della stessa
        // anagrafica. Lo stesso presidio del salvataggio corrente.
        var priv = current.CliforPrivs();
        CurrentUser.Require(priv, Perm.Update);
        history.DeleteRevision(5, id, histId);
        return NoContent();
    }
}
