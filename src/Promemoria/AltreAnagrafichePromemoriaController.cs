/*
 * Exposes the reminders of one altre anagrafiche record under its route: a list, three lookups and
 * five write actions. Reads pass Perm.Execute on the module and EnsureCanOpen on the record.
 * Writes pass EnsureCanEdit on the record, then go to PromemoriaWriteService with the current
 * user's id and flags.
 */
using Microsoft.AspNetCore.Mvc;
using Syrilio.AltreAnagrafiche;
using Syrilio.Auth;
using Syrilio.Common;

namespace Syrilio.Promemoria;

/// <summary>
/// Promemoria di un'altra anagrafica. Per aprire servono Esecuzione sul modulo
/// e l'accesso al record; per scrivere serve il permesso di modifica sul record.
/// </summary>
[ApiController]
[Route("api/altre-anagrafiche")]
public sealed class AltreAnagrafichePromemoriaController : ControllerBase
{
    /// <summary>
    /// Shared by every action, so the repository and write service always work on this module's
    /// reminders and lookups.
    /// </summary>
    private static readonly PromemoriaModuleConfig Module = PromemoriaModules.AltreAnagrafiche;

    private readonly PromemoriaRepository _repo;
    private readonly PromemoriaWriteService _write;
    private readonly AltreAnagraficheAccess _access;
    private readonly CurrentUser _current;

    public AltreAnagrafichePromemoriaController(
        PromemoriaRepository repo, PromemoriaWriteService write,
        AltreAnagraficheAccess access, CurrentUser current)
    {
        _repo = repo;
        _write = write;
        _access = access;
        _current = current;
    }

    [HttpGet("{id:int}/promemoria")]
    public List<Promemoria> List(int id)
    {
        // Both checks are called before RequireUser and the query, so a refused caller does not
        // reach the repository.
        _current.RequireAltreAnagrafiche(Perm.Execute);
        _access.EnsureCanOpen(id);
        var u = _current.RequireUser();
        // Visibility of each reminder can depend on the user, so the id and both role flags are
        // passed along.
        return _repo.ForModule(Module, id, u.Id, u.IsElevated, u.IsAdministrator);
    }

    [HttpGet("{id:int}/promemoria/tipi")]
    public List<PromemoriaLookup> Tipi(int id)
    {
        _current.RequireAltreAnagrafiche(Perm.Execute);
        _access.EnsureCanOpen(id);
        // The record id only drives the access check; the returned list depends on the module
        // alone.
        return _repo.Tipi(Module);
    }

    [HttpGet("{id:int}/promemoria/stati")]
    public List<PromemoriaLookup> Stati(int id)
    {
        _current.RequireAltreAnagrafiche(Perm.Execute);
        _access.EnsureCanOpen(id);
        return _repo.Stati(Module);
    }

    [HttpGet("{id:int}/promemoria/esecutori")]
    public List<PromemoriaLookup> Esecutori(int id)
    {
        _current.RequireAltreAnagrafiche(Perm.Execute);
        _access.EnsureCanOpen(id);
        // Executors take no module or record, so every record gets the same list.
        return _repo.Esecutori();
    }

    [HttpPost("{id:int}/promemoria")]
    public IActionResult Create(int id, [FromBody] PromemoriaForm form)
    {
        // Write actions rest on EnsureCanEdit for this record, called before the user is resolved.
        _access.EnsureCanEdit(id);
        var newId = _write.Create(Module, id, form, _current.RequireUser().Id);
        return Ok(new { id = newId });
    }

    [HttpPut("{id:int}/promemoria/{pid:int}")]
    public IActionResult Update(int id, int pid, [FromBody] PromemoriaForm form)
    {
        _access.EnsureCanEdit(id);
        var u = _current.RequireUser();
        // Update is the only action that publishes the version returned by the write service; the
        // others pass the sent version and answer 204 with nothing more.
        DataVersionHttp.PublishVersion(this, _write.Update(
            Module, id, pid, form, u.Id, u.IsElevated, DataVersionHttp.SentVersion(this)));
        return NoContent();
    }

    [HttpPost("{id:int}/promemoria/{pid:int}/close")]
    public IActionResult Close(int id, int pid, [FromBody] PromemoriaCloseForm form)
    {
        _access.EnsureCanEdit(id);
        var u = _current.RequireUser();
        _write.Close(Module, id, pid, form, u.Id, u.IsElevated, DataVersionHttp.SentVersion(this));
        return NoContent();
    }

    [HttpPost("{id:int}/promemoria/{pid:int}/reopen")]
    public IActionResult Reopen(int id, int pid)
    {
        _access.EnsureCanEdit(id);
        var u = _current.RequireUser();
        // Reopen is the only write that also receives IsAdministrator.
        _write.Reopen(Module, id, pid, u.Id, u.IsElevated, u.IsAdministrator,
            DataVersionHttp.SentVersion(this));
        return NoContent();
    }

    [HttpDelete("{id:int}/promemoria/{pid:int}")]
    public IActionResult Delete(int id, int pid)
    {
        _access.EnsureCanEdit(id);
        var u = _current.RequireUser();
        _write.Delete(Module, id, pid, u.Id, u.IsElevated, DataVersionHttp.SentVersion(this));
        return NoContent();
    }
}
