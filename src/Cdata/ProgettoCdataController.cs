/*
 * Serves the data fields of Progetti with the same endpoints as the other data-field controllers,
 * plus per-project checks. Reads require Execute and then _access.EnsureCanOpen for the given id.
 * Save and revision delete rely on _edit.EnsureCanEdit instead. All write and history calls use
 * the constant 38.
 */
using Microsoft.AspNetCore.Mvc;
using Syrilio.Auth;
using Syrilio.Common;
using Syrilio.Progetti;

namespace Syrilio.Cdata;

[ApiController]
[Route("api/progetti")]
public sealed class ProgettoCdataController : ControllerBase
{
    private readonly CdataRepository _repo;
    private readonly CdataWriteService _write;
    private readonly CdataHistoryRepository _history;
    private readonly ProgettiAccess _access;
    private readonly ProgettiEditGate _edit;
    private readonly CurrentUser _current;

    public ProgettoCdataController(CdataRepository repo, CdataWriteService write,
        CdataHistoryRepository history, ProgettiAccess access,
        ProgettiEditGate edit, CurrentUser current)
    {
        _repo = repo;
        _write = write;
        _history = history;
        _access = access;
        _edit = edit;
        _current = current;
    }

    [HttpGet("{id:int}/cdata")]
    public IReadOnlyList<CdataSection> GetCdata(int id)
    {
        var privs = _current.ProgettiPrivs();
        CurrentUser.Require(privs, Perm.Execute);
        _access.EnsureCanOpen(id);
        return _repo.ForProgetto(id, _current.RequireUser().Id, privs.DatiP);
    }

    [HttpPut("{id:int}/cdata")]
    public IActionResult SaveCdata(int id, [FromBody] List<CdataValueIn> values)
    {
        // The edit gate returns the user id. It is used to compute the editable fields and is also
        // passed to the write service.
        var userId = _edit.EnsureCanEdit(id);
        var privs = _current.ProgettiPrivs();
        var editable = _repo.EditableFieldIdsForProgetto(id, userId, privs.DatiP);
        _write.Save(38, id, values, editable, userId, false);
        return NoContent();
    }

    [HttpGet("{id:int}/cdata/history")]
    public CdataHistoryResponse GetCdataHistory(int id)
    {
        var privs = _current.ProgettiPrivs();
        CurrentUser.Require(privs, Perm.Execute);
        _access.EnsureCanOpen(id);

        // With history disabled, the response carries an empty list and enabled set to false
        // rather than an error.
        var enabled = _history.IsEnabled(38);
        var rows = enabled
            ? _history.ListRevisions(38, id)
            : Array.Empty<CdataRevisionHeader>();
        return new CdataHistoryResponse(enabled, rows);
    }

    [HttpGet("{id:int}/cdata/history/{histId:int}")]
    public IReadOnlyList<CdataSection> GetCdataRevision(int id, int histId)
    {
        var privs = _current.ProgettiPrivs();
        CurrentUser.Require(privs, Perm.Execute);
        _access.EnsureCanOpen(id);
        // Opening the project is checked first, then the revision must belong to it, otherwise
        // 404.
        if (!_history.RevisionBelongsTo(38, id, histId))
            throw ApiException.NotFound($"Revisione {histId} inesistente");

        return _repo.RevisionForProgetto(id, histId, _current.RequireUser().Id, privs.DatiP);
    }

    [HttpDelete("{id:int}/cdata/history/{histId:int}")]
    public IActionResult DeleteCdataRevision(int id, int histId)
    {
        // The returned user id is not needed here. Only the gate's check matters before the
        // revision is removed.
        _edit.EnsureCanEdit(id);
        _history.DeleteRevision(38, id, histId);
        return NoContent();
    }
}
