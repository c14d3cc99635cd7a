/*
 * Exposes the data fields of one Funzionalità record over HTTP: read, save, list revisions, read
 * one revision and delete one. Each action first loads the caller's Funzionalità privileges. Reads
 * require Execute and writes require Update. The DatiP part of those privileges goes to the
 * repository, which limits the fields shown or editable. Every write and history call uses the
 * same constant 6, which keeps saves and history pointed at the same data.
 */
using Microsoft.AspNetCore.Mvc;
using Syrilio.Auth;
using Syrilio.Common;

namespace Syrilio.Cdata;

/// <summary>
/// API dei campi dati (CDATA) delle Funzionalità: privilegi globali +
/// privilegio sui campi dati (DatiP).
/// </summary>
[ApiController]
[Route("api/funzioni")]
public sealed class FunzioneCdataController : ControllerBase
{
    private readonly CdataRepository _repo;
    private readonly CdataWriteService _write;
    private readonly CdataHistoryRepository _history;
    private readonly CurrentUser _current;

    public FunzioneCdataController(CdataRepository repo, CdataWriteService write,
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
        var privs = _current.FunzioniPrivs();
        CurrentUser.Require(privs, Perm.Execute);
        var userId = _current.RequireUser().Id;
        return _repo.ForFunzione(id, userId, privs.DatiP);
    }

    [HttpPut("{id:int}/cdata")]
    public IActionResult SaveCdata(int id, [FromBody] List<CdataValueIn> values)
    {
        var privs = _current.FunzioniPrivs();
        CurrentUser.Require(privs, Perm.Update);
        var userId = _current.RequireUser().Id;
        // Only these field ids may be written, and the write service receives them together with
        // the submitted values.
        var editable = _repo.EditableFieldIdsForFunzione(id, userId, privs.DatiP);
        _write.Save(6, id, values, editable, userId, false);
        return NoContent();
    }

    [HttpGet("{id:int}/cdata/history")]
    public CdataHistoryResponse GetCdataHistory(int id)
    {
        var privs = _current.FunzioniPrivs();
        CurrentUser.Require(privs, Perm.Execute);

        // When history is off, the list is empty and the false flag lets the client tell that
        // apart from a record with no revisions.
        var enabled = _history.IsEnabled(6);
        var rows = enabled
            ? _history.ListRevisions(6, id)
            : Array.Empty<CdataRevisionHeader>();
        return new CdataHistoryResponse(enabled, rows);
    }

    [HttpGet("{id:int}/cdata/history/{histId:int}")]
    public IReadOnlyList<CdataSection> GetCdataRevision(int id, int histId)
    {
        var privs = _current.FunzioniPrivs();
        CurrentUser.Require(privs, Perm.Execute);
        // A histId that belongs to another record is answered with 404, so one record's id cannot
        // be used to read another record's revision.
        if (!_history.RevisionBelongsTo(6, id, histId))
            throw ApiException.NotFound($"Revisione {histId} inesistente");

        var userId = _current.RequireUser().Id;
        return _repo.RevisionForFunzione(id, histId, userId, privs.DatiP);
    }

    [HttpDelete("{id:int}/cdata/history/{histId:int}")]
    public IActionResult DeleteCdataRevision(int id, int histId)
    {
        var privs = _current.FunzioniPrivs();
        CurrentUser.Require(privs, Perm.Update);
        _history.DeleteRevision(6, id, histId);
        return NoContent();
    }
}
