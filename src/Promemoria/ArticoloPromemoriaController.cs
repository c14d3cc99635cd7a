/*
 * Exposes the reminders of one article under its route: a list, the type, status and executor
 * lookups, and create, update, close, reopen and delete. Every action checks the module permission
 * through RequireArticoli, with Execute for reads and Update for writes. It then delegates to
 * PromemoriaRepository or PromemoriaWriteService with the current user's id and flags.
 */
using Microsoft.AspNetCore.Mvc;
using Syrilio.Auth;
using Syrilio.Common;

namespace Syrilio.Promemoria;

/// <summary>
/// Promemoria di un articolo (apertura a <see cref="Perm.Execute"/>, scrittura a
/// <see cref="Perm.Update"/>).
/// </summary>
[ApiController]
[Route("api/articoli")]
public sealed class ArticoloPromemoriaController : ControllerBase
{
    /// <summary>
    /// Ties every query and write in this controller to the article module's reminders.
    /// </summary>
    private static readonly PromemoriaModuleConfig Module = PromemoriaModules.Articoli;

    private readonly PromemoriaRepository _repo;
    private readonly PromemoriaWriteService _write;
    private readonly CurrentUser _current;

    public ArticoloPromemoriaController(
        PromemoriaRepository repo, PromemoriaWriteService write, CurrentUser current)
    {
        _repo = repo;
        _write = write;
        _current = current;
    }

    [HttpGet("{id:int}/promemoria")]
    public List<Promemoria> List(int id)
    {
        // The permission check runs before RequireUser and before the repository is queried.
        _current.RequireArticoli(Perm.Execute);
        var u = _current.RequireUser();
        // The user's id and both role flags go to the repository, which can then shape the list
        // per user.
        return _repo.ForModule(Module, id, u.Id, u.IsElevated, u.IsAdministrator);
    }

    [HttpGet("{id:int}/promemoria/tipi")]
    public List<PromemoriaLookup> Tipi(int id)
    {
        _current.RequireArticoli(Perm.Execute);
        // The lookups depend only on the module; the id in the route is not passed on.
        return _repo.Tipi(Module);
    }

    [HttpGet("{id:int}/promemoria/stati")]
    public List<PromemoriaLookup> Stati(int id)
    {
        _current.RequireArticoli(Perm.Execute);
        return _repo.Stati(Module);
    }

    [HttpGet("{id:int}/promemoria/esecutori")]
    public List<PromemoriaLookup> Esecutori(int id)
    {
        _current.RequireArticoli(Perm.Execute);
        return _repo.Esecutori();
    }

    [HttpPost("{id:int}/promemoria")]
    public IActionResult Create(int id, [FromBody] PromemoriaForm form)
    {
        // Writes ask for Perm.Update instead of the Execute used by reads.
        _current.RequireArticoli(Perm.Update);
        var u = _current.RequireUser();
        // Creation passes only the user id, and the new reminder's id comes back wrapped in a JSON
        // object.
        var newId = _write.Create(Module, id, form, u.Id);
        return Ok(new { id = newId });
    }

    [HttpPut("{id:int}/promemoria/{pid:int}")]
    public IActionResult Update(int id, int pid, [FromBody] PromemoriaForm form)
    {
        _current.RequireArticoli(Perm.Update);
        var u = _current.RequireUser();
        // The version from the write service is published on the response only here.
        DataVersionHttp.PublishVersion(this, _write.Update(
            Module, id, pid, form, u.Id, u.IsElevated, DataVersionHttp.SentVersion(this)));
        return NoContent();
    }

    [HttpPost("{id:int}/promemoria/{pid:int}/close")]
    public IActionResult Close(int id, int pid, [FromBody] PromemoriaCloseForm form)
    {
        _current.RequireArticoli(Perm.Update);
        var u = _current.RequireUser();
        _write.Close(Module, id, pid, form, u.Id, u.IsElevated, DataVersionHttp.SentVersion(this));
        return NoContent();
    }

    [HttpPost("{id:int}/promemoria/{pid:int}/reopen")]
    public IActionResult Reopen(int id, int pid)
    {
        _current.RequireArticoli(Perm.Update);
        var u = _current.RequireUser();
        // Unlike close and delete, reopen also receives IsAdministrator.
        _write.Reopen(Module, id, pid, u.Id, u.IsElevated, u.IsAdministrator,
            DataVersionHttp.SentVersion(this));
        return NoContent();
    }

    [HttpDelete("{id:int}/promemoria/{pid:int}")]
    public IActionResult Delete(int id, int pid)
    {
        _current.RequireArticoli(Perm.Update);
        var u = _current.RequireUser();
        _write.Delete(Module, id, pid, u.Id, u.IsElevated, DataVersionHttp.SentVersion(this));
        return NoContent();
    }
}
