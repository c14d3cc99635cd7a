/*
 * Serves the staff endpoints under api/personale: the list, detail, lookup lists,
 * caratterizzazioni, create, update and delete. Every action first checks one Personale permission
 * on the current user: Execute for reads, Insert, Update or Delete for writes. Reads then go to
 * the repository and writes to the write service. The list is filtered by a visibility context
 * built per request. Create and Update receive a per-user access object. Caratterizzazioni read
 * and save exchange a data version so that concurrent saves can be told apart.
 */
using Microsoft.AspNetCore.Mvc;
using Syrilio.Auth;
using Syrilio.Common;
using Syrilio.Privilegi;

namespace Syrilio.Personale;

[ApiController]
[Microsoft.AspNetCore.Mvc.Route("api/personale")]
// Page-auth read sempre sull'anagrafica principale (area dati comune): mai i
// privilegi dei tipi anagrafica / personale privato.
[ServiceFilter(typeof(RecordOpenFilter))]
public sealed class PersonaleController : ControllerBase
{
    private readonly PersonaleRepository _repo;
    private readonly PersonaleWriteService _write;
    private readonly CurrentUser _current;
    private readonly VisibilityContextFactory _visibility;

    public PersonaleController(
        PersonaleRepository repo,
        PersonaleWriteService write,
        CurrentUser current,
        VisibilityContextFactory visibility)
    {
        _repo = repo;
        _write = write;
        _current = current;
        _visibility = visibility;
    }

    [HttpGet]
    public List<Personale> List()
    {
        _current.RequirePersonale(Perm.Execute);
        // A fresh visibility context is built for each request, so the list depends on the caller;
        // Detail loads by id without it.
        return _repo.FindAll(_visibility.Create());
    }

    [HttpGet("{id:int}")]
    public IActionResult Detail(int id)
    {
        _current.RequirePersonale(Perm.Execute);
        var person = _repo.FindById(id);
        return person is null ? NotFound() : Ok(person);
    }

    [HttpGet("tipi-anagr-attivi")]
    public List<TipoAnagr> TipiAnagrAttivi()
    {
        _current.RequirePersonale(Perm.Execute);
        // The active types are asked for with the user's id and only the Pers1 flag, unlike
        // TipoAccess, which carries both flags.
        return _repo.TipiAnagrAttivi(_current.RequireUser().Id, _current.HasPersonalePers1());
    }

    /// <summary>
    /// Built anew on each call from the current user: RequireUser gives the id and PersonalePers
    /// gives the Pers1 and Pers2 flags. The result is passed to Create and Update only.
    /// </summary>
    private PersonaleTipoAccess TipoAccess()
    {
        var pers = _current.PersonalePers();
        return new PersonaleTipoAccess(_current.RequireUser().Id, pers.Pers1, pers.Pers2);
    }

    [HttpGet("tipi-rapporto")]
    public List<PersonaleLookup> TipiRapporto()
    {
        _current.RequirePersonale(Perm.Execute);
        return _repo.TipiRapporto();
    }

    [HttpGet("titoli-studio")]
    public List<PersonaleLookup> TitoliStudio()
    {
        _current.RequirePersonale(Perm.Execute);
        return _repo.TitoliStudio();
    }

    [HttpGet("utenti")]
    public List<UtenteLookup> Utenti()
    {
        _current.RequirePersonale(Perm.Execute);
        return _repo.Utenti();
    }

    [HttpGet("caratterizzazioni-tipi")]
    public List<CarattTipo> CaratterizzazioniTipi()
    {
        _current.RequirePersonale(Perm.Execute);
        return _repo.CaratterizzazioniTipi();
    }

    [HttpGet("{id:int}/caratterizzazioni")]
    public List<Caratterizzazione> Caratterizzazioni(int id)
    {
        _current.RequirePersonale(Perm.Execute);
        // Version at load (0 = none). The member-view editor sends it back with the
        // multi-categoria save → DATA_CONFLICT_* detects a per-ID overwrite conflict.
        DataVersionHttp.PublishVersion(this, _write.CaratterizzazioniVersion(id));
        return _repo.Caratterizzazioni(id);
    }

    [HttpPut("{id:int}/caratterizzazioni")]
    public IActionResult SaveCaratterizzazioni(int id, [FromBody] List<int>? tipoIds)
    {
        // Persona aggiorna: rispetta il visto personale su ogni tipo caratterizzazione.
        _current.RequirePersonale(Perm.Update);
        // A missing body is sent on as an empty list, never null. The client's version goes in
        // with the ids, and the version the save returns is published back for the editor's next
        // save.
        DataVersionHttp.PublishVersion(this,
            _write.SaveCaratterizzazioni(id, tipoIds ?? new List<int>(), DataVersionHttp.SentVersion(this)));
        return NoContent();
    }

    [HttpPost]
    public IActionResult Create([FromBody] PersonaleForm form)
    {
        _current.RequirePersonale(Perm.Insert);
        var newId = _write.Create(form, TipoAccess());
        return Ok(new { id = newId });
    }

    [HttpPut("{id:int}")]
    public IActionResult Update(int id, [FromBody] PersonaleForm form)
    {
        _current.RequirePersonale(Perm.Update);
        _write.Update(id, form, TipoAccess());
        return NoContent();
    }

    [HttpGet("{id:int}/elimina-precheck")]
    public IActionResult EliminaPrecheck(int id)
    {
        _current.RequirePersonale(Perm.Delete);
        var reason = _write.DeleteBlockReason(id);
        // allow is true only when no reason comes back. Delete does not read this answer and calls
        // the write service on its own.
        return Ok(new { allow = reason is null, reason });
    }

    [HttpDelete("{id:int}")]
    public IActionResult Delete(int id)
    {
        _current.RequirePersonale(Perm.Delete);
        _write.Delete(id);
        return NoContent();
    }
}
