/*
 * Exposes private-individual records under api/privati through three controllers. Each one checks
 * the caller's privileges on the private-records application before any read or write, then
 * delegates to repositories and write services. Reads need Execute, creation needs Insert, edits
 * need Update and deletions need Delete, with one exception: deleting a custom-data revision needs
 * only Update. Characteristic reads and saves exchange a version value with the client through
 * PublishVersion and SentVersion. The custom-data actions load the privilege set once and pass its
 * DatiP flag and the user id on to the repository.
 */
namespace Syrilio.Privati;

using Dapper;
using global::Syrilio.Auth;
using global::Syrilio.Common;
using global::Syrilio.Privilegi;
using global::Syrilio.Collegamenti;
using global::Syrilio.Cdata;
using global::Syrilio.User;
using Microsoft.AspNetCore.Mvc;

/// <summary>Private individuals.</summary>
[ApiController]
[Route("api/privati")]
public sealed class PrivatiController : ControllerBase
{
    private readonly PrivatoRepository _repo;
    private readonly PrivatoWriteService _write;
    private readonly CurrentUser _current;

    public PrivatiController(PrivatoRepository repo, PrivatoWriteService write, CurrentUser current)
    {
        _repo = repo;
        _write = write;
        _current = current;
    }

    [HttpGet]
    public List<Privato> List([FromQuery] bool includeClosed = false)
    {
        // The privilege check is the first step of every action here, ahead of any repository
        // call.
        _current.RequirePrivati(Perm.Execute);
        // Closed records are left out unless the query string sets includeClosed=true.
        return _repo.FindAll(includeClosed);
    }

    [HttpGet("{id:int}")]
    public IActionResult Detail(int id)
    {
        _current.RequirePrivati(Perm.Execute);
        var row = _repo.FindById(id);
        // A missing record gives 404 rather than an empty 200 body.
        return row is null ? NotFound() : Ok(row);
    }

    [HttpGet("tipi")]
    public List<PrivatoTipo> Tipi()
    {
        _current.RequirePrivati(Perm.Execute);
        return _repo.Tipi();
    }

    [HttpGet("titoli-studio")]
    public List<PrivatoLookup> Titoli()
    {
        _current.RequirePrivati(Perm.Execute);
        return _repo.TitoliStudio();
    }

    [HttpGet("caratterizzazioni-tipi")]
    public List<PrivatoCarattTipo> CarattTipi()
    {
        _current.RequirePrivati(Perm.Execute);
        return _repo.CaratterizzazioniTipi();
    }

    [HttpGet("{id:int}/caratterizzazioni")]
    public List<PrivatoCaratterizzazione> Caratt(int id)
    {
        _current.RequirePrivati(Perm.Execute);
        // The characteristics version is published with the list so the client can send it back on
        // save.
        this.PublishVersion(_write.CaratterizzazioniVersion(id));
        return _repo.Caratterizzazioni(id);
    }

    [HttpPut("{id:int}/caratterizzazioni")]
    public IActionResult SaveCaratt(int id, [FromBody] List<int> ids)
    {
        _current.RequirePrivati(Perm.Update);
        // A null body is treated as an empty id list. The version the client sent goes to the
        // save, and the version the save returns is published for the next request.
        this.PublishVersion(_write.SaveCaratterizzazioni(id, ids ?? new List<int>(), this.SentVersion()));
        return NoContent();
    }

    [HttpPost]
    public IActionResult Create([FromBody] PrivatoForm form)
    {
        _current.RequirePrivati(Perm.Insert);
        // The new record's id is wrapped in an object, for example {"id": 123}.
        return Ok(new { id = _write.Create(form) });
    }

    [HttpPut("{id:int}")]
    public IActionResult Update(int id, [FromBody] PrivatoForm form)
    {
        _current.RequirePrivati(Perm.Update);
        _write.Update(id, form);
        return NoContent();
    }

    [HttpGet("{id:int}/elimina-precheck")]
    public IActionResult EliminaPrecheck(int id)
    {
        _current.RequirePrivati(Perm.Delete);
        // Uses the same Delete privilege as the real delete. A null reason means deletion is
        // allowed; otherwise the reason is returned as the message with allowed=false.
        var reason = _write.DeleteBlockReason(id);
        return Ok(new { allowed = reason == null, message = reason });
    }

    [HttpDelete("{id:int}")]
    public IActionResult Delete(int id)
    {
        _current.RequirePrivati(Perm.Delete);
        // The delete runs through the write service independently of any earlier precheck call.
        _write.Delete(id);
        return NoContent();
    }
}

/// <summary>Custom data on a private record.</summary>
[ApiController]
[Route("api/privati")]
public sealed class PrivatoCdataController : ControllerBase
{
    private readonly CdataRepository _repo;
    private readonly CdataWriteService _write;
    private readonly CdataHistoryRepository _history;
    private readonly CurrentUser _current;

    public PrivatoCdataController(CdataRepository repo, CdataWriteService write,
        CdataHistoryRepository history, CurrentUser current)
    {
        _repo = repo;
        _write = write;
        _history = history;
        _current = current;
    }

    [HttpGet("{id:int}/cdata")]
    public IReadOnlyList<CdataSection> Get(int id)
    {
        // The privilege set is loaded once and used both for the Execute check and for the DatiP
        // flag below.
        var privs = _current.PrivatiPrivs();
        CurrentUser.Require(privs, Perm.Execute);
        // The DatiP flag and the current user id are passed on to the repository query.
        return _repo.ForPrivato(id, _current.RequireUser().Id, privs.DatiP);
    }

    [HttpGet("new/cdata")]
    public IReadOnlyList<CdataSection> Draft([FromQuery] int tipoId)
    {
        var privs = _current.PrivatiPrivs();
        CurrentUser.Require(privs, Perm.Insert);
        // Validation runs after the Insert check, so tipoId=0 or a negative value is rejected
        // before any repository call.
        if (tipoId <= 0) throw ApiException.Validation("tipoId", "Indicare il tipo anagrafica");
        return _repo.ForPrivatoDraft(tipoId, _current.RequireUser().Id, privs.DatiP);
    }

    [HttpPut("{id:int}/cdata")]
    public IActionResult Put(int id, [FromBody] List<CdataValueIn> values)
    {
        var privs = _current.PrivatiPrivs();
        CurrentUser.Require(privs, Perm.Update);
        var user = _current.RequireUser();
        // A null body becomes an empty list. The editable field ids are computed for this record,
        // user and DatiP flag, and handed to Save together with the values.
        _write.Save(PrivilegiRepository.KordPrivati, id, values ?? new List<CdataValueIn>(),
            _repo.EditableFieldIdsForPrivato(id, user.Id, privs.DatiP), user.Id);
        return NoContent();
    }

    [HttpGet("{id:int}/cdata/history")]
    public CdataHistoryResponse History(int id)
    {
        var privs = _current.PrivatiPrivs();
        CurrentUser.Require(privs, Perm.Execute);
        // When history is disabled for KordPrivati, the response is enabled=false with an empty
        // list, and revisions are not queried.
        var enabled = _history.IsEnabled(PrivilegiRepository.KordPrivati);
        return new CdataHistoryResponse(enabled,
            enabled ? _history.ListRevisions(PrivilegiRepository.KordPrivati, id) : Array.Empty<CdataRevisionHeader>());
    }

    [HttpGet("{id:int}/cdata/history/{histId:int}")]
    public IReadOnlyList<CdataSection> Revision(int id, int histId)
    {
        var privs = _current.PrivatiPrivs();
        CurrentUser.Require(privs, Perm.Execute);
        // Confirms the revision belongs to this record. A histId that exists but belongs to
        // another record gives 404 instead of that record's data.
        if (!_history.RevisionBelongsTo(PrivilegiRepository.KordPrivati, id, histId))
            throw ApiException.NotFound($"Revisione {histId} inesistente");
        return _repo.RevisionForPrivato(id, histId, _current.RequireUser().Id, privs.DatiP);
    }

    [HttpDelete("{id:int}/cdata/history/{histId:int}")]
    public IActionResult DeleteRevision(int id, int histId)
    {
        // Deleting a revision requires Update rather than Delete.
        _current.RequirePrivati(Perm.Update);
        _history.DeleteRevision(PrivilegiRepository.KordPrivati, id, histId);
        return NoContent();
    }
}

/// <summary>Collegamenti targeting a Private individual.</summary>
[ApiController]
[Route("api/privati")]
public sealed class PrivatoCollegamentiController : ControllerBase
{
    private readonly CollegamentiRepository _repo;
    private readonly CurrentUser _current;

    public PrivatoCollegamentiController(CollegamentiRepository repo, CurrentUser current)
    {
        _repo = repo;
        _current = current;
    }

    [HttpGet("{id:int}/collegamenti")]
    public CollegamentiView Get(int id)
    {
        _current.RequirePrivati(Perm.Execute);
        // Links are resolved for this record and the current user's id.
        return _repo.ForPrivato(id, _current.RequireUser().Id);
    }

    [HttpGet("{id:int}/collegamenti-cdata")]
    public CollegamentiView Cdata(int id)
    {
        _current.RequirePrivati(Perm.Execute);
        // Custom-data links are looked up by the private-records code and the record id.
        return _repo.ForRecordCustomData(PrivilegiRepository.KordPrivati, id, _current.RequireUser().Id);
    }
}
