/*
 * Manages the members of one function through routes nested under api/funzioni/{id}/membri.
 * Listing reads from MembriRepository with Execute permission. Adding a member, changing its
 * priority and removing it go through MembriWriteService, and all three require Update permission
 * on functions. The function id and the member id (idDip) both come from the route.
 */
using Microsoft.AspNetCore.Mvc;
using Syrilio.Auth;

namespace Syrilio.Funzioni;

[ApiController]
[Route("api/funzioni")]
public sealed class MembriController : ControllerBase
{
    private readonly MembriRepository _repo;
    private readonly MembriWriteService _write;
    private readonly CurrentUser _current;

    public MembriController(MembriRepository repo, MembriWriteService write, CurrentUser current)
    {
        _repo = repo;
        _write = write;
        _current = current;
    }

    /// <summary>Elenco membri di una funzione.</summary>
    [HttpGet("{id:int}/membri")]
    public List<Membro> List(int id)
    {
        _current.RequireFunzioni(Perm.Execute);
        return _repo.ForFunzione(id);
    }

    [HttpPost("{id:int}/membri")]
    public IActionResult Add(int id, [FromBody] MembroForm form)
    {
        _current.RequireFunzioni(Perm.Update);
        _write.Add(id, form);
        // This action returns 204 with no body, so a client that needs the new membership must
        // call List again.
        return NoContent();
    }

    /// <summary>Imposta la priorità di un membro della funzione.</summary>
    [HttpPut("{id:int}/membri/{idDip:int}")]
    public IActionResult SetPriority(int id, int idDip, [FromBody] MembroPriorityForm form)
    {
        _current.RequireFunzioni(Perm.Update);
        // Only the Priority field of the body is passed on; the member is identified by idDip from
        // the route, not by the body.
        _write.SetPriority(id, idDip, form.Priority);
        return NoContent();
    }

    [HttpDelete("{id:int}/membri/{idDip:int}")]
    public IActionResult Remove(int id, int idDip)
    {
        _current.RequireFunzioni(Perm.Update);
        _write.Remove(id, idDip);
        return NoContent();
    }
}
