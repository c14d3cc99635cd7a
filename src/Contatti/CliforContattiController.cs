/*
 * Serves the contacts of one client or supplier, with the route id naming that client or supplier.
 * Every action first calls RequireClifor, with Execute for the two reads and Update for the five
 * writes, before any repository or service work. Reads go straight to ContattoRepository and
 * writes go to ContattiWriteService. Create answers 200 with the new id under idContatto, and the
 * other writes answer 204 with no body.
 */
using Microsoft.AspNetCore.Mvc;
using Syrilio.Auth;

namespace Syrilio.Contatti;

/// <summary>Contatti di un cliente/fornitore sotto <c>/api/clifor/{id}/contatti</c>: lettura con permesso execute, scrittura con permesso update.</summary>
[ApiController]
[Route("api/clifor")]
[ServiceFilter(typeof(RecordOpenFilter))]
public sealed class CliforContattiController(ContattoRepository repo, ContattiWriteService write, CurrentUser current) : ControllerBase
{
    [HttpGet("{id:int}/contatti")]
    public List<CliforContatto> List(int id) { current.RequireClifor(Perm.Execute); return repo.ForClifor(id); }

    [HttpGet("{id:int}/contatti/lookups")]
    public ContattiLookups Lookups(int id) { current.RequireClifor(Perm.Execute); return repo.Lookups(id); }

    [HttpPost("{id:int}/contatti")]
    public IActionResult Create(int id, [FromBody] ContattoForm? form) { current.RequireClifor(Perm.Update); return Ok(new { idContatto = write.Create(id, form) }); }

    [HttpPut("{id:int}/contatti/{cid:int}")]
    public IActionResult Update(int id, int cid, [FromBody] ContattoForm? form) { current.RequireClifor(Perm.Update); write.Update(id, cid, form); return NoContent(); }

    /// <summary>
    /// Only IdPadre is taken from the body and forwarded as the contact's new parent.
    /// </summary>
    [HttpPut("{id:int}/contatti/{cid:int}/parent")]
    public IActionResult Move(int id, int cid, [FromBody] ContattoParentForm form) { current.RequireClifor(Perm.Update); write.Move(id, cid, form.IdPadre); return NoContent(); }

    [HttpDelete("{id:int}/contatti/{cid:int}")]
    public IActionResult Delete(int id, int cid) { current.RequireClifor(Perm.Update); write.Delete(id, cid); return NoContent(); }

    /// <summary>
    /// This PUT has no contact id and hands the whole form to SaveContatti.
    /// </summary>
    [HttpPut("{id:int}/contatti")]
    public IActionResult SaveAll(int id, [FromBody] ContattiSaveForm? form) { current.RequireClifor(Perm.Update); write.SaveContatti(id, form); return NoContent(); }
}
