/*
 * Serves the data fields of Personale records: read, empty draft sections for a type, save,
 * revision list, one revision and delete. Reads require Personale Execute, drafts require Insert,
 * and save or delete require Update. Every action passes DatiP on to the repository. All write and
 * history calls use the constant 7, so they address the same data.
 */
using Microsoft.AspNetCore.Mvc;
using Syrilio.Auth;
using Syrilio.Personale;

namespace Syrilio.Cdata;

/// <summary>
/// API dei campi dati (CDATA) di Personale.
/// </summary>
[ApiController]
[Route("api/personale")]
[ServiceFilter(typeof(RecordOpenFilter))]
public sealed class PersonaleCdataController : ControllerBase
{
    private readonly CdataRepository _repo;
    private readonly CdataWriteService _write;
    private readonly CdataHistoryRepository _history;
    private readonly CurrentUser _current;

    public PersonaleCdataController(CdataRepository repo, CdataWriteService write,
        CdataHistoryRepository history, CurrentUser current)
    {
        _repo = repo;
        _write = write;
        _history = history;
        _current = current;
    }

    [HttpGet("{id:int}/cdata")]
    public IReadOnlyList<CdataSection> GetCdata(int id)
    {
        var privs = _current.PersonalePrivs();
        CurrentUser.Require(privs, Perm.Execute);
        var userId = _current.RequireUser().Id;
        return _repo.ForPersonale(id, userId, privs.DatiP);
    }

    /// <summary>Sezioni di una bozza nuova per il tipo anagrafica indicato.</summary>
    [HttpGet("new/cdata")]
    public IReadOnlyList<CdataSection> GetCdataDraft([FromQuery] int tipoId)
    {
        var privs = _current.PersonalePrivs();
        CurrentUser.Require(privs, Perm.Insert);
        // A tipoId of 0 or less is refused as a validation error before any data is read.
        // ApiException is fully qualified because Syrilio.Common is not imported here.
        if (tipoId <= 0) throw Syrilio.Common.ApiException.Validation("tipoId", "Indicare il tipo anagrafica");
        var userId = _current.RequireUser().Id;
        return _repo.ForPersonaleDraft(tipoId, userId, privs.DatiP);
    }

    [HttpPut("{id:int}/cdata")]
    public IActionResult SaveCdata(int id, [FromBody] List<CdataValueIn> values)
    {
        var privs = _current.PersonalePrivs();
        CurrentUser.Require(privs, Perm.Update);
        var userId = _current.RequireUser().Id;
        // These are the field ids the user may change on this record, given DatiP. The write
        // service gets them together with the submitted values.
        var editable = _repo.EditableFieldIdsForPersonale(id, userId, privs.DatiP);
        _write.Save(7, id, values, editable, userId, false);
        return NoContent();
    }

    [HttpGet("{id:int}/cdata/history")]
    public CdataHistoryResponse GetCdataHistory(int id)
    {
        var privs = _current.PersonalePrivs();
        CurrentUser.Require(privs, Perm.Execute);

        var enabled = _history.IsEnabled(7);
        var rows = enabled
            ? _history.ListRevisions(7, id)
            : Array.Empty<CdataRevisionHeader>();
        return new CdataHistoryResponse(enabled, rows);
    }

    [HttpGet("{id:int}/cdata/history/{histId:int}")]
    public IReadOnlyList<CdataSection> GetCdataRevision(int id, int histId)
    {
        var privs = _current.PersonalePrivs();
        CurrentUser.Require(privs, Perm.Execute);
        // A revision id that belongs to another record yields 404, the same as one that does not
        // exist.
        if (!_history.RevisionBelongsTo(7, id, histId))
            throw Syrilio.Common.ApiException.NotFound($"Revisione {histId} inesistente");

        var userId = _current.RequireUser().Id;
        return _repo.RevisionForPersonale(id, histId, userId, privs.DatiP);
    }

    [HttpDelete("{id:int}/cdata/history/{histId:int}")]
    public IActionResult DeleteCdataRevision(int id, int histId)
    {
        var privs = _current.PersonalePrivs();
        CurrentUser.Require(privs, Perm.Update);
        _history.DeleteRevision(7, id, histId);
        return NoContent();
    }
}
