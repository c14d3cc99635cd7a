/*
 * Exposes HTTP endpoints under api/funzioni to list, read, create, update and delete function
 * records. Reads go through FunzioneRepository and writes through FunzioneWriteService. Each
 * action first calls RequireFunzioni on the current user with the Perm for that operation: Execute
 * for reads, then Insert, Update or Delete. Deletion also has a separate precheck request that
 * only asks the write service why it would be blocked.
 */
using Microsoft.AspNetCore.Mvc;
using Syrilio.Auth;

namespace Syrilio.Funzioni;

[ApiController]
[Route("api/funzioni")]
public sealed class FunzioneController : ControllerBase
{
    private readonly FunzioneRepository _repo;
    private readonly FunzioneWriteService _write;
    private readonly CurrentUser _current;

    public FunzioneController(FunzioneRepository repo, FunzioneWriteService write, CurrentUser current)
    {
        _repo = repo;
        _write = write;
        _current = current;
    }

    /// <summary>Elenco funzioni.</summary>
    [HttpGet]
    public List<Funzione> List()
    {
        _current.RequireFunzioni(Perm.Execute);
        return _repo.FindAll();
    }

    /// <summary>Dettaglio completo di una funzione per la scheda di gestione.</summary>
    [HttpGet("{id:int}")]
    public IActionResult Detail(int id)
    {
        _current.RequireFunzioni(Perm.Execute);
        FunzioneDetail? f = _repo.FindById(id);
        // A null result from FindById becomes a 404 response; otherwise the detail is returned
        // with a 200 response.
        return f is null ? NotFound() : Ok(f);
    }

    [HttpPost]
    public IActionResult Create([FromBody] FunzioneForm form)
    {
        _current.RequireFunzioni(Perm.Insert);
        int id = _write.Create(form);
        // The new id from the write service is sent back wrapped in an object, so the client
        // receives {"id": 42} rather than a bare number.
        return Ok(new { id });
    }

    [HttpPut("{id:int}")]
    public IActionResult Update(int id, [FromBody] FunzioneForm form)
    {
        _current.RequireFunzioni(Perm.Update);
        _write.Update(id, form);
        return NoContent();
    }

    /// <summary>
    /// Verifica preliminare dell'eliminazione: indica se la funzione può essere eliminata
    /// e, in caso contrario, il motivo del blocco.
    /// </summary>
    [HttpGet("{id:int}/elimina-precheck")]
    public IActionResult EliminaPrecheck(int id)
    {
        _current.RequireFunzioni(Perm.Delete);
        string? block = _write.DeleteBlockReason(id);
        // canDelete is true exactly when DeleteBlockReason returns null. For example, null gives
        // {canDelete: true, reason: null}, while any text gives canDelete false with that text as
        // the reason.
        return Ok(new { canDelete = block == null, reason = block });
    }

    [HttpDelete("{id:int}")]
    public IActionResult Delete(int id)
    {
        _current.RequireFunzioni(Perm.Delete);
        _write.Delete(id);
        return NoContent();
    }
}
