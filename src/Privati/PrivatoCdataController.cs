/*
 * Serves a record's custom-data sections: current values, a draft set for a record not yet
 * created, saving, and listing, reading or deleting saved revisions. Most actions fetch the
 * caller's privileges once with PrivatiPrivs, check the needed level with CurrentUser.Require, and
 * pass privs.DatiP with the user's id to the repository, so what is returned or editable depends
 * on the caller. Save and every history call carry the fixed value 46 alongside the record id.
 */
using Microsoft.AspNetCore.Mvc;
using Syrilio.Auth;
using Syrilio.Cdata;
using Syrilio.Common;

namespace Syrilio.Privati;

[ApiController]
[Route("api/privati")]
public sealed class PrivatoCdataController : ControllerBase
{
    private readonly CdataRepository _repo;
    private readonly CdataWriteService _write;
    private readonly CdataHistoryRepository _history;
    private readonly CurrentUser _current;

    public PrivatoCdataController(
        CdataRepository repo,
        CdataWriteService write,
        CdataHistoryRepository history,
        CurrentUser current)
    {
        _repo = repo;
        _write = write;
        _history = history;
        _current = current;
    }

    [HttpGet("{id:int}/cdata")]
    public IReadOnlyList<CdataSection> Get(int id)
    {
        // Privileges are kept in a local because DatiP is still needed after the permission check.
        var privs = _current.PrivatiPrivs();
        CurrentUser.Require(privs, Perm.Execute);
        return _repo.ForPrivato(id, _current.RequireUser().Id, privs.DatiP);
    }

    /// <summary>Draft dizionari se il tipo anagrafica è già noto.</summary>
    [HttpGet("new/cdata")]
    public IReadOnlyList<CdataSection> Draft([FromQuery] int tipoId)
    {
        var privs = _current.PrivatiPrivs();
        CurrentUser.Require(privs, Perm.Insert);
        // Zero or negative is rejected, which also covers a request without tipoId, since the int
        // then binds to 0.
        if (tipoId <= 0)
            throw ApiException.Validation("tipoId", "Indicare il tipo anagrafica");
        return _repo.ForPrivatoDraft(tipoId, _current.RequireUser().Id, privs.DatiP);
    }

    [HttpPut("{id:int}/cdata")]
    public IActionResult Put(int id, [FromBody] List<CdataValueIn>? values)
    {
        var privs = _current.PrivatiPrivs();
        CurrentUser.Require(privs, Perm.Update);
        var user = _current.RequireUser();
        // Editable field ids are computed on the server for this user and DatiP, and Save receives
        // them instead of trusting the submitted values alone.
        var edit = _repo.EditableFieldIdsForPrivato(id, user.Id, privs.DatiP);
        // A null body is saved as an empty value list.
        _write.Save(46, id, values ?? new(), edit, user.Id, false);
        return NoContent();
    }

    [HttpGet("{id:int}/cdata/history")]
    public CdataHistoryResponse History(int id)
    {
        var privs = _current.PrivatiPrivs();
        CurrentUser.Require(privs, Perm.Execute);
        // When history is disabled, revisions are not queried and the response is enabled false
        // with an empty array.
        var enabled = _history.IsEnabled(46);
        return new(
            enabled,
            enabled ? _history.ListRevisions(46, id) : Array.Empty<CdataRevisionHeader>());
    }

    [HttpGet("{id:int}/cdata/history/{histId:int}")]
    public IReadOnlyList<CdataSection> Revision(int id, int histId)
    {
        var privs = _current.PrivatiPrivs();
        CurrentUser.Require(privs, Perm.Execute);
        // A histId that exists but belongs to another record also yields 404, naming the requested
        // histId.
        if (!_history.RevisionBelongsTo(46, id, histId))
            throw ApiException.NotFound($"Revisione {histId} inesistente");
        return _repo.RevisionForPrivato(id, histId, _current.RequireUser().Id, privs.DatiP);
    }

    [HttpDelete("{id:int}/cdata/history/{histId:int}")]
    public IActionResult DeleteRevision(int id, int histId)
    {
        // This action checks with RequirePrivati at Update level instead of the PrivatiPrivs pair,
        // and passes both ids straight to the history repository.
        _current.RequirePrivati(Perm.Update);
        _history.DeleteRevision(46, id, histId);
        return NoContent();
    }
}
