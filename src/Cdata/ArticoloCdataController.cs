/*
 * Serves the CDATA particular data of articles (context 4): current values, a blank mask for a new
 * article type, saving, and revision history listing, viewing and deletion. Every action checks
 * the article module privileges from CurrentUser: Execute for reads, Insert for the blank mask and
 * Update for writes. It then calls the shared CDATA repositories with the user id and the DatiP
 * privilege. The checks here are module-wide; none of these actions looks at the individual
 * article.
 */
using Microsoft.AspNetCore.Mvc;
using Syrilio.Auth;
using Syrilio.Common;

namespace Syrilio.Cdata;

/// <summary>
/// Dati particolari dell'articolo (contesto CDATA 4).
/// </summary>
[ApiController]
[Route("api/articoli")]
public sealed class ArticoloCdataController(
    CdataRepository repo,
    CdataWriteService write,
    CdataHistoryRepository history,
    CurrentUser current) : ControllerBase
{
    [HttpGet("{id:int}/cdata")]
    public IReadOnlyList<CdataSection> GetCdata(int id)
    {
        var priv = current.ArticoliPrivs();
        CurrentUser.Require(priv, Perm.Execute);
        var userId = current.RequireUser().Id;
        // DatiP travels with the user id, so the returned sections depend on both the privilege
        // level and the user.
        return repo.ForArticolo(id, userId, priv.DatiP);
    }

    /// <summary>Maschera di un nuovo articolo (non ancora salvato) per il tipo indicato.</summary>
    [HttpGet("new/cdata")]
    public IReadOnlyList<CdataSection> GetCdataDraft([FromQuery] int tipoId)
    {
        var priv = current.ArticoliPrivs();
        CurrentUser.Require(priv, Perm.Insert);
        // A missing or non-positive tipoId fails validation on that parameter before the
        // repository is asked for the blank mask.
        if (tipoId <= 0)
        {
            throw ApiException.Validation("tipoId", "Indicare il tipo articolo");
        }

        return repo.ForArticoloDraft(tipoId, current.RequireUser().Id, priv.DatiP);
    }

    [HttpPut("{id:int}/cdata")]
    public IActionResult SaveCdata(int id, [FromBody] List<CdataValueIn> values)
    {
        // La scrittura richiede l'UPDATE.
        var priv = current.ArticoliPrivs();
        CurrentUser.Require(priv, Perm.Update);
        var userId = current.RequireUser().Id;
        // Solo i campi modificabili dall'utente.
        var editable = repo.EditableFieldIdsForArticolo(id, userId, priv.DatiP);
        // write.Save receives the submitted values and the editable ids computed just above, both
        // tied to context 4 and this article id.
        write.Save(4, id, values, editable, userId);
        return NoContent();
    }

    // ===== storico revisioni =====

    [HttpGet("{id:int}/cdata/history")]
    public CdataHistoryResponse GetCdataHistory(int id)
    {
        var priv = current.ArticoliPrivs();
        CurrentUser.Require(priv, Perm.Execute);
        // With history disabled for context 4 the list is not read; the response carries enabled
        // false and an empty list.
        var enabled = history.IsEnabled(4);
        return new CdataHistoryResponse(enabled, enabled
            ? history.ListRevisions(4, id)
            : []);
    }

    [HttpGet("{id:int}/cdata/history/{histId:int}")]
    public IReadOnlyList<CdataSection> GetCdataRevision(int id, int histId)
    {
        var priv = current.ArticoliPrivs();
        CurrentUser.Require(priv, Perm.Execute);
        // Guards against a histId taken from another article or context: such a pair is answered
        // as not found, with the id in the message.
        if (!history.RevisionBelongsTo(4, id, histId))
        {
            throw ApiException.NotFound($"Revisione {histId} inesistente");
        }

        var userId = current.RequireUser().Id;
        return repo.RevisionForArticolo(id, histId, userId, priv.DatiP);
    }

    [HttpDelete("{id:int}/cdata/history/{histId:int}")]
    public IActionResult DeleteCdataRevision(int id, int histId)
    {
        var priv = current.ArticoliPrivs();
        // Deleting a revision is gated by Update, the same privilege required for saving current
        // values.
        CurrentUser.Require(priv, Perm.Update);
        history.DeleteRevision(4, id, histId);
        return NoContent();
    }
}
