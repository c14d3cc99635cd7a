/*
 * Serves the reminders of a Privati record under api/privati/{id}/promemoria through the shared
 * PromemoriaRepository and PromemoriaWriteService. The list and the three lookup lists require
 * Execute, and creating, editing, closing, reopening and deleting require Update. Update, Close,
 * Reopen and Delete forward the version the client sent, read by SentVersion. Only Update passes
 * the write service's result to PublishVersion.
 */
using Microsoft.AspNetCore.Mvc;
using Syrilio.Auth;
using Syrilio.Promemoria;
using Syrilio.Common;

namespace Syrilio.Privati;

/// <summary>
/// Promemoria dei privati, routati direttamente dall'API. La logica è quella
/// condivisa di Syrilio.Domain.
/// </summary>
[ApiController]
[Route("api/privati")]
public sealed class PrivatoPromemoriaController : ControllerBase
{
    private readonly PromemoriaRepository _repo;
    private readonly PromemoriaWriteService _write;
    private readonly CurrentUser _current;

    public PrivatoPromemoriaController(PromemoriaRepository repo, PromemoriaWriteService write, CurrentUser current)
    {
        _repo = repo; _write = write; _current = current;
    }

    /// <summary>
    /// Every module-scoped call uses this fixed config. The Esecutori lookup takes no module
    /// argument at all.
    /// </summary>
    private static readonly PromemoriaModuleConfig Module = PromemoriaModules.Privati;

    [HttpGet("{id:int}/promemoria")]
    public List<Promemoria.Promemoria> List(int id)
    {
        _current.RequirePrivati(Perm.Execute);
        var u = _current.RequireUser();
        // Both the elevated flag and the administrator flag go to the repository with the user id.
        return _repo.ForModule(Module, id, u.Id, u.IsElevated, u.IsAdministrator);
    }

    [HttpGet("{id:int}/promemoria/tipi")]
    public List<PromemoriaLookup> Tipi(int id)
    {
        _current.RequirePrivati(Perm.Execute);
        // The route id is not used here, because the types depend only on the module config. Stati
        // below works the same way.
        return _repo.Tipi(Module);
    }

    [HttpGet("{id:int}/promemoria/stati")]
    public List<PromemoriaLookup> Stati(int id)
    {
        _current.RequirePrivati(Perm.Execute);
        return _repo.Stati(Module);
    }

    [HttpGet("{id:int}/promemoria/esecutori")]
    public List<PromemoriaLookup> Esecutori(int id)
    {
        _current.RequirePrivati(Perm.Execute);
        return _repo.Esecutori();
    }

    [HttpPost("{id:int}/promemoria")]
    public IActionResult Create(int id, [FromBody] PromemoriaForm form)
    {
        _current.RequirePrivati(Perm.Update);
        var u = _current.RequireUser();
        // The response body is the new reminder's id returned by Create. No version is read or
        // published for a new reminder.
        return Ok(new { id = _write.Create(Module, id, form, u.Id) });
    }

    [HttpPut("{id:int}/promemoria/{pid:int}")]
    public IActionResult Update(int id, int pid, [FromBody] PromemoriaForm form)
    {
        _current.RequirePrivati(Perm.Update);
        var u = _current.RequireUser();
        // The version returned by the write service is published back to the client, so the
        // client's next request can send it through SentVersion.
        this.PublishVersion(_write.Update(Module, id, pid, form, u.Id, u.IsElevated, this.SentVersion()));
        return NoContent();
    }

    [HttpPost("{id:int}/promemoria/{pid:int}/close")]
    public IActionResult Close(int id, int pid, [FromBody] PromemoriaCloseForm form)
    {
        _current.RequirePrivati(Perm.Update);
        var u = _current.RequireUser();
        _write.Close(Module, id, pid, form, u.Id, u.IsElevated, this.SentVersion());
        return NoContent();
    }

    [HttpPost("{id:int}/promemoria/{pid:int}/reopen")]
    public IActionResult Reopen(int id, int pid)
    {
        _current.RequirePrivati(Perm.Update);
        var u = _current.RequireUser();
        // Reopen is the only write that also receives IsAdministrator, in addition to the elevated
        // flag.
        _write.Reopen(Module, id, pid, u.Id, u.IsElevated, u.IsAdministrator, this.SentVersion());
        return NoContent();
    }

    [HttpDelete("{id:int}/promemoria/{pid:int}")]
    public IActionResult Delete(int id, int pid)
    {
        _current.RequirePrivati(Perm.Update);
        var u = _current.RequireUser();
        _write.Delete(Module, id, pid, u.Id, u.IsElevated, this.SentVersion());
        return NoContent();
    }
}
