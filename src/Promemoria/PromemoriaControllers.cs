/*
 * Five controllers expose the same set of promemoria endpoints under different route prefixes.
 * Each one is bound to a single static PromemoriaModuleConfig, which it passes to the shared
 * PromemoriaRepository for reads and to PromemoriaWriteService for writes, along with the parent
 * record id from the route and, for existing items, the promemoria id pid. Every action except the
 * progetti writes starts with the module's permission check: Execute for lists and lookups, Update
 * for writes. It then resolves the caller with RequireUser and forwards the user id and flags.
 * Writes on an existing item pass the version the client sent, and only Update publishes a version
 * back. Progetti replaces the write check with ProgettiEditGate and adds per-project open checks
 * and phase lookups, while clifor adds a contact lookup.
 */
using System.Collections.Generic;
using Microsoft.AspNetCore.Mvc;
using Syrilio.Auth;
using Syrilio.Common;
using Syrilio.Progetti;
using Syrilio.User;

namespace Syrilio.Promemoria;

// ============================================================================
// Endpoint promemoria - uno per modulo.
//
//   funzioni      /api/funzioni/{id}/promemoria ...
//   progetti      /api/progetti/{id}/promemoria ...   (RequireProgetti + edit)
//   organigrammi  /api/organigrammi/{id}/promemoria ...
//   personale     /api/personale/{id}/promemoria ...
//   clifor        /api/clifor/{id}/promemoria ...
//
//   GET    .../promemoria                lista
//   GET    .../promemoria/tipi           lookup tipi del modulo
//   GET    .../promemoria/stati          lookup stati del modulo
//   GET    .../promemoria/esecutori      lookup esecutori
//   GET    .../promemoria/fasi           [progetti] fasi del progetto
//   GET    .../promemoria/interfacce     [progetti] interfacce del progetto
//   GET    .../promemoria/default-fase   [progetti] { faseId }
//   GET    .../promemoria/contatti       [clifor] referenti del clifor
//   POST   .../promemoria                crea
//   PUT    .../promemoria/{pid}          modifica
//   POST   .../promemoria/{pid}/close    chiudi
//   POST   .../promemoria/{pid}/reopen   riapri
//   DELETE .../promemoria/{pid}          elimina
// ============================================================================

// ----- Funzioni ---------------------------------------------------------------

/// <summary>
/// Promemoria Funzioni.
/// </summary>
[ApiController]
[Route("api/funzioni")]
public sealed class FunzionePromemoriaController : ControllerBase
{
    /// <summary>
    /// This value is static and shared by all requests. It is what makes the shared repository and
    /// write service act on funzioni rather than on another module, so a controller copied for a
    /// new module needs this field and every Require call changed together.
    /// </summary>
    private static readonly PromemoriaModuleConfig Module = PromemoriaModules.Funzioni;

    private readonly PromemoriaRepository _repo;
    private readonly PromemoriaWriteService _write;
    private readonly CurrentUser _current;

    /// <summary>
    /// All three dependencies come from the service container. The controller keeps no other state,
    /// so each action depends only on the route values, the body and the current user.
    /// </summary>
    public FunzionePromemoriaController(PromemoriaRepository repo, PromemoriaWriteService write, CurrentUser current)
    {
        _repo = repo;
        _write = write;
        _current = current;
    }

    [HttpGet("{id:int}/promemoria")]
    public List<Promemoria> List(int id)
    {
        // The permission check comes before RequireUser and before any repository access, so
        // whatever it does for a caller without the right happens before data is read.
        _current.RequireFunzioni(Perm.Execute);
        var who = _current.RequireUser();
        // The caller's id and both flags go to the repository, which decides from them which items
        // of record id this user gets back; the controller does no filtering of its own.
        return _repo.ForModule(Module, id, who.Id, who.IsElevated, who.IsAdministrator);
    }

    /// <summary>
    /// Tipi and Stati are scoped by Module, so each module can have its own lists, while Esecutori
    /// takes no module and returns the same list from every controller.
    /// </summary>
    [HttpGet("{id:int}/promemoria/tipi")]
    public List<PromemoriaLookup> Tipi(int id) { _current.RequireFunzioni(Perm.Execute); return _repo.Tipi(Module); }

    [HttpGet("{id:int}/promemoria/stati")]
    public List<PromemoriaLookup> Stati(int id) { _current.RequireFunzioni(Perm.Execute); return _repo.Stati(Module); }

    [HttpGet("{id:int}/promemoria/esecutori")]
    public List<PromemoriaLookup> Esecutori(int id) { _current.RequireFunzioni(Perm.Execute); return _repo.Esecutori(); }

    [HttpPost("{id:int}/promemoria")]
    public IActionResult Create(int id, [FromBody] PromemoriaForm form)
    {
        // Writes require Update rather than Execute, so a user who can list and look up promemoria
        // may still be refused when creating or changing one.
        _current.RequireFunzioni(Perm.Update);
        var who = _current.RequireUser();
        // Create receives only the creator's id, not the flags. The new key is returned with
        // status 200 as JSON shaped like {"id": 42}.
        var newId = _write.Create(Module, id, form, who.Id);
        return Ok(new { id = newId });
    }

    /// <summary>
    /// The int constraints on id and pid mean a non-numeric segment does not match this route at
    /// all, instead of reaching the action with a default value.
    /// </summary>
    [HttpPut("{id:int}/promemoria/{pid:int}")]
    public IActionResult Update(int id, int pid, [FromBody] PromemoriaForm form)
    {
        _current.RequireFunzioni(Perm.Update);
        var who = _current.RequireUser();
        // SentVersion reads the version the client sent with the request, Update receives it and
        // returns a version, and PublishVersion attaches that returned value to this response. The
        // calls are nested in this order because the version to publish only exists once Update
        // has returned.
        DataVersionHttp.PublishVersion(this, _write.Update(Module, id, pid, form, who.Id, who.IsElevated, DataVersionHttp.SentVersion(this)));
        return NoContent();
    }

    [HttpPost("{id:int}/promemoria/{pid:int}/close")]
    public IActionResult Close(int id, int pid, [FromBody] PromemoriaCloseForm form)
    {
        _current.RequireFunzioni(Perm.Update);
        var who = _current.RequireUser();
        // Close takes its own body type, PromemoriaCloseForm. Like Reopen and Delete, it passes
        // the client's version but discards any result, so no version is published on its
        // response.
        _write.Close(Module, id, pid, form, who.Id, who.IsElevated, DataVersionHttp.SentVersion(this));
        return NoContent();
    }

    [HttpPost("{id:int}/promemoria/{pid:int}/reopen")]
    public IActionResult Reopen(int id, int pid)
    {
        _current.RequireFunzioni(Perm.Update);
        var who = _current.RequireUser();
        // Reopen is the only write that receives IsAdministrator as well as IsElevated; Close,
        // Update and Delete receive only IsElevated.
        _write.Reopen(Module, id, pid, who.Id, who.IsElevated, who.IsAdministrator, DataVersionHttp.SentVersion(this));
        return NoContent();
    }

    [HttpDelete("{id:int}/promemoria/{pid:int}")]
    public IActionResult Delete(int id, int pid)
    {
        _current.RequireFunzioni(Perm.Update);
        var who = _current.RequireUser();
        // Delete uses the same module, record id and pid triple as the other writes, so an item is
        // addressed through its parent record, not by pid alone.
        _write.Delete(Module, id, pid, who.Id, who.IsElevated, DataVersionHttp.SentVersion(this));
        return NoContent();
    }
}

// ----- Organigrammi -----------------------------------------------------------

/// <summary>
/// Promemoria Organigrammi.
/// </summary>
[ApiController]
[Route("api/organigrammi")]
public sealed class OrganigrammaPromemoriaController : ControllerBase
{
    /// <summary>
    /// This controller matches the funzioni controller except for this module value and the
    /// RequireOrganigrammi checks.
    /// </summary>
    private static readonly PromemoriaModuleConfig Module = PromemoriaModules.Organigrammi;

    private readonly PromemoriaRepository _repo;
    private readonly PromemoriaWriteService _write;
    private readonly CurrentUser _current;

    public OrganigrammaPromemoriaController(PromemoriaRepository repo, PromemoriaWriteService write, CurrentUser current)
    {
        _repo = repo;
        _write = write;
        _current = current;
    }

    [HttpGet("{id:int}/promemoria")]
    public List<Promemoria> List(int id)
    {
        // As with the other modules, reading needs Execute, and the list is filtered by the
        // repository using the caller's id and flags.
        _current.RequireOrganigrammi(Perm.Execute);
        var who = _current.RequireUser();
        return _repo.ForModule(Module, id, who.Id, who.IsElevated, who.IsAdministrator);
    }

    [HttpGet("{id:int}/promemoria/tipi")]
    public List<PromemoriaLookup> Tipi(int id) { _current.RequireOrganigrammi(Perm.Execute); return _repo.Tipi(Module); }

    [HttpGet("{id:int}/promemoria/stati")]
    public List<PromemoriaLookup> Stati(int id) { _current.RequireOrganigrammi(Perm.Execute); return _repo.Stati(Module); }

    [HttpGet("{id:int}/promemoria/esecutori")]
    public List<PromemoriaLookup> Esecutori(int id) { _current.RequireOrganigrammi(Perm.Execute); return _repo.Esecutori(); }

    [HttpPost("{id:int}/promemoria")]
    public IActionResult Create(int id, [FromBody] PromemoriaForm form)
    {
        _current.RequireOrganigrammi(Perm.Update);
        var who = _current.RequireUser();
        // The write call is inlined here, but the response shape {"id": n} is the same as in the
        // other controllers.
        return Ok(new { id = _write.Create(Module, id, form, who.Id) });
    }

    [HttpPut("{id:int}/promemoria/{pid:int}")]
    public IActionResult Update(int id, int pid, [FromBody] PromemoriaForm form)
    {
        _current.RequireOrganigrammi(Perm.Update);
        var who = _current.RequireUser();
        // The version returned by Update is written onto the response by PublishVersion, just as
        // in every other module.
        DataVersionHttp.PublishVersion(this, _write.Update(Module, id, pid, form, who.Id, who.IsElevated, DataVersionHttp.SentVersion(this)));
        return NoContent();
    }

    [HttpPost("{id:int}/promemoria/{pid:int}/close")]
    public IActionResult Close(int id, int pid, [FromBody] PromemoriaCloseForm form)
    {
        _current.RequireOrganigrammi(Perm.Update);
        var who = _current.RequireUser();
        _write.Close(Module, id, pid, form, who.Id, who.IsElevated, DataVersionHttp.SentVersion(this));
        return NoContent();
    }

    [HttpPost("{id:int}/promemoria/{pid:int}/reopen")]
    public IActionResult Reopen(int id, int pid)
    {
        _current.RequireOrganigrammi(Perm.Update);
        var who = _current.RequireUser();
        // IsAdministrator is passed only on reopen, as in the other controllers.
        _write.Reopen(Module, id, pid, who.Id, who.IsElevated, who.IsAdministrator, DataVersionHttp.SentVersion(this));
        return NoContent();
    }

    [HttpDelete("{id:int}/promemoria/{pid:int}")]
    public IActionResult Delete(int id, int pid)
    {
        _current.RequireOrganigrammi(Perm.Update);
        var who = _current.RequireUser();
        // Delete returns 204 with no body and publishes no version.
        _write.Delete(Module, id, pid, who.Id, who.IsElevated, DataVersionHttp.SentVersion(this));
        return NoContent();
    }
}

// ----- Personale --------------------------------------------------------------

/// <summary>
/// Promemoria Personale.
/// </summary>
[ApiController]
[Route("api/personale")]
[ServiceFilter(typeof(RecordOpenFilter))]
public sealed class PersonalePromemoriaController : ControllerBase
{
    /// <summary>
    /// Unlike funzioni and organigrammi, this controller has ServiceFilter(RecordOpenFilter).
    /// ASP.NET Core resolves that filter from the service container and runs it around every action
    /// here, lookups included.
    /// </summary>
    private static readonly PromemoriaModuleConfig Module = PromemoriaModules.Personale;

    private readonly PromemoriaRepository _repo;
    private readonly PromemoriaWriteService _write;
    private readonly CurrentUser _current;

    public PersonalePromemoriaController(PromemoriaRepository repo, PromemoriaWriteService write, CurrentUser current)
    {
        _repo = repo;
        _write = write;
        _current = current;
    }

    [HttpGet("{id:int}/promemoria")]
    public List<Promemoria> List(int id)
    {
        // The RecordOpenFilter runs before this permission check, since filters wrap the action
        // body.
        _current.RequirePersonale(Perm.Execute);
        var who = _current.RequireUser();
        return _repo.ForModule(Module, id, who.Id, who.IsElevated, who.IsAdministrator);
    }

    [HttpGet("{id:int}/promemoria/tipi")]
    public List<PromemoriaLookup> Tipi(int id) { _current.RequirePersonale(Perm.Execute); return _repo.Tipi(Module); }

    [HttpGet("{id:int}/promemoria/stati")]
    public List<PromemoriaLookup> Stati(int id) { _current.RequirePersonale(Perm.Execute); return _repo.Stati(Module); }

    [HttpGet("{id:int}/promemoria/esecutori")]
    public List<PromemoriaLookup> Esecutori(int id) { _current.RequirePersonale(Perm.Execute); return _repo.Esecutori(); }

    [HttpPost("{id:int}/promemoria")]
    public IActionResult Create(int id, [FromBody] PromemoriaForm form)
    {
        _current.RequirePersonale(Perm.Update);
        var who = _current.RequireUser();
        var newId = _write.Create(Module, id, form, who.Id);
        return Ok(new { id = newId });
    }

    [HttpPut("{id:int}/promemoria/{pid:int}")]
    public IActionResult Update(int id, int pid, [FromBody] PromemoriaForm form)
    {
        _current.RequirePersonale(Perm.Update);
        var who = _current.RequireUser();
        // Update follows the same version round trip as in the other controllers: SentVersion in,
        // PublishVersion out.
        DataVersionHttp.PublishVersion(this, _write.Update(Module, id, pid, form, who.Id, who.IsElevated, DataVersionHttp.SentVersion(this)));
        return NoContent();
    }

    [HttpPost("{id:int}/promemoria/{pid:int}/close")]
    public IActionResult Close(int id, int pid, [FromBody] PromemoriaCloseForm form)
    {
        _current.RequirePersonale(Perm.Update);
        var who = _current.RequireUser();
        _write.Close(Module, id, pid, form, who.Id, who.IsElevated, DataVersionHttp.SentVersion(this));
        return NoContent();
    }

    [HttpPost("{id:int}/promemoria/{pid:int}/reopen")]
    public IActionResult Reopen(int id, int pid)
    {
        _current.RequirePersonale(Perm.Update);
        var who = _current.RequireUser();
        // The reopen call passes both flags, so the write service can tell an administrator apart
        // from an elevated user.
        _write.Reopen(Module, id, pid, who.Id, who.IsElevated, who.IsAdministrator, DataVersionHttp.SentVersion(this));
        return NoContent();
    }

    [HttpDelete("{id:int}/promemoria/{pid:int}")]
    public IActionResult Delete(int id, int pid)
    {
        _current.RequirePersonale(Perm.Update);
        var who = _current.RequireUser();
        // The caller's IsElevated flag is forwarded so the write service can take it into account
        // when deleting.
        _write.Delete(Module, id, pid, who.Id, who.IsElevated, DataVersionHttp.SentVersion(this));
        return NoContent();
    }
}

// ----- Progetti ---------------------------------------------------------------

/// <summary>
/// Promemoria Progetti.
/// </summary>
[ApiController]
[Route("api/progetti")]
public sealed class ProgettoPromemoriaController : ControllerBase
{
    /// <summary>
    /// This controller adds project-specific access rules on top of the shared module
    /// configuration.
    /// </summary>
    private static readonly PromemoriaModuleConfig Module = PromemoriaModules.Progetti;

    private readonly PromemoriaRepository _repo;
    private readonly PromemoriaWriteService _write;
    /// <summary>
    /// ProgettiAccess guards the read endpoints with EnsureCanOpen, and ProgettiEditGate guards
    /// every write with EnsureCanEdit.
    /// </summary>
    private readonly ProgettiAccess _access;
    private readonly ProgettiEditGate _edit;
    private readonly CurrentUser _current;

    public ProgettoPromemoriaController(PromemoriaRepository repo, PromemoriaWriteService write, ProgettiAccess access, ProgettiEditGate edit, CurrentUser current)
    {
        _repo = repo;
        _write = write;
        _access = access;
        _edit = edit;
        _current = current;
    }

    [HttpGet("{id:int}/promemoria")]
    public List<Promemoria> List(int id)
    {
        _current.RequireProgetti(Perm.Execute);
        // EnsureCanOpen adds a per-project check after the module permission and before
        // RequireUser, so reading needs both the module right and the right to open this specific
        // project.
        _access.EnsureCanOpen(id);
        var who = _current.RequireUser();
        return _repo.ForModule(Module, id, who.Id, who.IsElevated, who.IsAdministrator);
    }

    [HttpGet("{id:int}/promemoria/tipi")]
    public List<PromemoriaLookup> Tipi(int id)
    {
        _current.RequireProgetti(Perm.Execute);
        // The lookups repeat the open check even though Tipi does not use the project id, so every
        // endpoint under a project goes through the same check.
        _access.EnsureCanOpen(id);
        return _repo.Tipi(Module);
    }

    [HttpGet("{id:int}/promemoria/stati")]
    public List<PromemoriaLookup> Stati(int id)
    {
        _current.RequireProgetti(Perm.Execute);
        _access.EnsureCanOpen(id);
        return _repo.Stati(Module);
    }

    [HttpGet("{id:int}/promemoria/esecutori")]
    public List<PromemoriaLookup> Esecutori(int id)
    {
        _current.RequireProgetti(Perm.Execute);
        _access.EnsureCanOpen(id);
        return _repo.Esecutori();
    }

    [HttpGet("{id:int}/promemoria/fasi")]
    public List<PromemoriaLookup> Fasi(int id)
    {
        _current.RequireProgetti(Perm.Execute);
        _access.EnsureCanOpen(id);
        // Fasi and Interfacce are keyed by the project id rather than by Module, because they list
        // data belonging to this one project.
        return _repo.Fasi(id);
    }

    [HttpGet("{id:int}/promemoria/interfacce")]
    public List<PromemoriaLookup> Interfacce(int id)
    {
        _current.RequireProgetti(Perm.Execute);
        _access.EnsureCanOpen(id);
        return _repo.Interfacce(id);
    }

    [HttpGet("{id:int}/promemoria/default-fase")]
    public object DefaultFase(int id)
    {
        _current.RequireProgetti(Perm.Execute);
        _access.EnsureCanOpen(id);
        // The result is an anonymous object serialized as {"faseId": value}, where value is
        // whatever DefaultFaseId returns for this project.
        return new { faseId = _repo.DefaultFaseId(id) };
    }

    [HttpPost("{id:int}/promemoria")]
    public IActionResult Create(int id, [FromBody] PromemoriaForm form)
    {
        // EnsureCanEdit replaces both RequireProgetti(Perm.Update) and RequireUser: it receives
        // the project id and returns the user id recorded as the author.
        var userId = _edit.EnsureCanEdit(id);
        var newId = _write.Create(Module, id, form, userId);
        return Ok(new { id = newId });
    }

    [HttpPut("{id:int}/promemoria/{pid:int}")]
    public IActionResult Update(int id, int pid, [FromBody] PromemoriaForm form)
    {
        var userId = _edit.EnsureCanEdit(id);
        // The user id comes from the edit gate, while IsElevated is still read from CurrentUser;
        // RequireUser is only reached after the gate has returned.
        DataVersionHttp.PublishVersion(this, _write.Update(Module, id, pid, form, userId, _current.RequireUser().IsElevated, DataVersionHttp.SentVersion(this)));
        return NoContent();
    }

    [HttpPost("{id:int}/promemoria/{pid:int}/close")]
    public IActionResult Close(int id, int pid, [FromBody] PromemoriaCloseForm form)
    {
        var userId = _edit.EnsureCanEdit(id);
        _write.Close(Module, id, pid, form, userId, _current.RequireUser().IsElevated, DataVersionHttp.SentVersion(this));
        return NoContent();
    }

    [HttpPost("{id:int}/promemoria/{pid:int}/reopen")]
    public IActionResult Reopen(int id, int pid)
    {
        // Reopen needs both flags, so it fetches the user once and takes both from it, while the
        // id still comes from the gate.
        var userId = _edit.EnsureCanEdit(id);
        var who = _current.RequireUser();
        _write.Reopen(Module, id, pid, userId, who.IsElevated, who.IsAdministrator, DataVersionHttp.SentVersion(this));
        return NoContent();
    }

    [HttpDelete("{id:int}/promemoria/{pid:int}")]
    public IActionResult Delete(int id, int pid)
    {
        var userId = _edit.EnsureCanEdit(id);
        // Delete mixes sources in the same way as Update and Close: the gate supplies the id and
        // CurrentUser supplies IsElevated.
        _write.Delete(Module, id, pid, userId, _current.RequireUser().IsElevated, DataVersionHttp.SentVersion(this));
        return NoContent();
    }
}

// ----- Clifor -----------------------------------------------------------------

/// <summary>
/// Promemoria Clifor.
/// </summary>
[ApiController]
[Route("api/clifor")]
[ServiceFilter(typeof(RecordOpenFilter))]
public sealed class PromemoriaController : ControllerBase
{
    /// <summary>
    /// Like personale, this controller runs RecordOpenFilter around every action, in addition to
    /// the RequireClifor checks.
    /// </summary>
    private static readonly PromemoriaModuleConfig Module = PromemoriaModules.Clifor;

    private readonly PromemoriaRepository _repo;
    private readonly PromemoriaWriteService _write;
    private readonly CurrentUser _current;

    public PromemoriaController(PromemoriaRepository repo, PromemoriaWriteService write, CurrentUser current)
    {
        _repo = repo;
        _write = write;
        _current = current;
    }

    [HttpGet("{id:int}/promemoria")]
    public List<Promemoria> List(int id)
    {
        // Reading requires Clifor Execute, and the repository filters the list by the caller's id
        // and flags.
        _current.RequireClifor(Perm.Execute);
        var who = _current.RequireUser();
        return _repo.ForModule(Module, id, who.Id, who.IsElevated, who.IsAdministrator);
    }

    [HttpGet("{id:int}/promemoria/tipi")]
    public List<PromemoriaLookup> Tipi(int id) { _current.RequireClifor(Perm.Execute); return _repo.Tipi(Module); }

    [HttpGet("{id:int}/promemoria/stati")]
    public List<PromemoriaLookup> Stati(int id) { _current.RequireClifor(Perm.Execute); return _repo.Stati(Module); }

    [HttpGet("{id:int}/promemoria/esecutori")]
    public List<PromemoriaLookup> Esecutori(int id) { _current.RequireClifor(Perm.Execute); return _repo.Esecutori(); }

    /// <summary>
    /// Contatti is keyed by the clifor id from the route, not by Module, so it returns the contacts
    /// of this one record.
    /// </summary>
    [HttpGet("{id:int}/promemoria/contatti")]
    public List<PromemoriaLookup> Contatti(int id) { _current.RequireClifor(Perm.Execute); return _repo.Contatti(id); }

    [HttpPost("{id:int}/promemoria")]
    public IActionResult Create(int id, [FromBody] PromemoriaForm form)
    {
        _current.RequireClifor(Perm.Update);
        var who = _current.RequireUser();
        // The new promemoria is created under clifor record id, and its key is returned as {"id":
        // n}.
        var newId = _write.Create(Module, id, form, who.Id);
        return Ok(new { id = newId });
    }

    [HttpPut("{id:int}/promemoria/{pid:int}")]
    public IActionResult Update(int id, int pid, [FromBody] PromemoriaForm form)
    {
        _current.RequireClifor(Perm.Update);
        var who = _current.RequireUser();
        // The version round trip is the same as in every module: the client's version goes in and
        // the version Update returns is published.
        DataVersionHttp.PublishVersion(this, _write.Update(Module, id, pid, form, who.Id, who.IsElevated, DataVersionHttp.SentVersion(this)));
        return NoContent();
    }

    [HttpPost("{id:int}/promemoria/{pid:int}/close")]
    public IActionResult Close(int id, int pid, [FromBody] PromemoriaCloseForm form)
    {
        _current.RequireClifor(Perm.Update);
        var who = _current.RequireUser();
        _write.Close(Module, id, pid, form, who.Id, who.IsElevated, DataVersionHttp.SentVersion(this));
        return NoContent();
    }

    [HttpPost("{id:int}/promemoria/{pid:int}/reopen")]
    public IActionResult Reopen(int id, int pid)
    {
        _current.RequireClifor(Perm.Update);
        var who = _current.RequireUser();
        // Reopen again receives IsAdministrator alongside IsElevated.
        _write.Reopen(Module, id, pid, who.Id, who.IsElevated, who.IsAdministrator, DataVersionHttp.SentVersion(this));
        return NoContent();
    }

    [HttpDelete("{id:int}/promemoria/{pid:int}")]
    public IActionResult Delete(int id, int pid)
    {
        _current.RequireClifor(Perm.Update);
        var who = _current.RequireUser();
        // Delete requires Update, passes the client's version, and returns 204.
        _write.Delete(Module, id, pid, who.Id, who.IsElevated, DataVersionHttp.SentVersion(this));
        return NoContent();
    }
}
