/*
 * Exposes HTTP endpoints under api/privati to list, read, create, update and delete records, serve
 * lookup lists, and read or replace the set of characterization ids linked to a record. Each
 * action first checks the caller's permission with RequirePrivati at the level its operation
 * needs: Execute for the plain reads, and Insert, Update or Delete otherwise. It then hands reads
 * to PrivatoRepository and writes to PrivatoWriteService. The characterization endpoints carry a
 * version token: GET publishes the current one, and PUT passes the one the client sent back and
 * publishes the version returned by the save.
 */
using Microsoft.AspNetCore.Mvc;
using Syrilio.Auth;
using Syrilio.Common;
using Syrilio.Privati;

namespace Syrilio.Privati;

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
        // includeClosed is false whenever the query string omits it, and the permission check runs
        // before any repository access.
        _current.RequirePrivati(Perm.Execute);
        return _repo.FindAll(includeClosed);
    }

    [HttpGet("{id:int}")]
    public IActionResult Detail(int id)
    {
        _current.RequirePrivati(Perm.Execute);
        var item = _repo.FindById(id);
        // A null from FindById becomes a 404 rather than a 200 with an empty body.
        return item == null ? NotFound() : Ok(item);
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
        // The version is obtained and published before the list is read, so the client has it to
        // send back on its next PUT.
        DataVersionHttp.PublishVersion(this, _write.CaratterizzazioniVersion(id));
        return _repo.Caratterizzazioni(id);
    }

    [HttpPut("{id:int}/caratterizzazioni")]
    public IActionResult SaveCaratt(int id, [FromBody] List<int>? ids)
    {
        _current.RequirePrivati(Perm.Update);
        // A missing or null body is passed on as an empty id list, never as null.
        var version = _write.SaveCaratterizzazioni(id, ids ?? new List<int>(), DataVersionHttp.SentVersion(this));
        // The version returned by the save is published so the client can save again without
        // re-reading first.
        DataVersionHttp.PublishVersion(this, version);
        return NoContent();
    }

    [HttpPost]
    public IActionResult Create([FromBody] PrivatoForm form)
    {
        _current.RequirePrivati(Perm.Insert);
        // The new id is wrapped in an object, so the response body looks like {"id": 12} rather
        // than a bare number.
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
        // A null reason means deletion is allowed, so the response is either allowed true with a
        // null reason or allowed false with the text explaining why.
        var reason = _write.DeleteBlockReason(id);
        return Ok(new { allowed = reason == null, reason });
    }

    [HttpDelete("{id:int}")]
    public IActionResult Delete(int id)
    {
        _current.RequirePrivati(Perm.Delete);
        _write.Delete(id);
        return NoContent();
    }
}
