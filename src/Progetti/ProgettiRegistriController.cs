/*
 * ASP.NET Core controller for a project's attivita, costi and ricavi rows under api/progetti/{id},
 * plus two endpoints that only validate staged children or fasi and return the issues found. Reads
 * require Execute permission on progetti and that the project can be opened. Every write first
 * calls _gate.EnsureCanEdit, and its int result is passed to the write service as obbligo. Ricavi
 * routes also call EnsureRicaviVisible after that check. Updates and deletes take the version the
 * client sent through DataVersionHttp, and updates publish the version returned by the write
 * service on the response.
 */
using Microsoft.AspNetCore.Mvc;
using Syrilio.Auth;

namespace Syrilio.Progetti;

[ApiController]
[Route("api/progetti")]
public sealed class ProgettiRegistriController : ControllerBase
{
    private readonly ProgettiRepository _repo;
    private readonly ProgettiAccess _access;
    private readonly ProgettiEditGate _gate;
    private readonly CurrentUser _current;
    private readonly AttivitaWriteService _attivita;
    private readonly CostiWriteService _costi;
    private readonly RicaviWriteService _ricavi;

    public ProgettiRegistriController(ProgettiRepository repo, ProgettiAccess access, ProgettiEditGate gate, CurrentUser current, AttivitaWriteService attivita, CostiWriteService costi, RicaviWriteService ricavi)
    {
        _repo = repo; _access = access; _gate = gate; _current = current;
        _attivita = attivita; _costi = costi; _ricavi = ricavi;
    }

    [HttpPost("{id:int}/validate-children")]
    public IActionResult ValidateChildren(
        int id, [FromBody] ProgettoChildrenStaged? staged,
        [FromServices] AttivitaWriteRepository attivitaRepo,
        [FromServices] CostiWriteRepository costiRepo,
        [FromServices] RicaviWriteRepository ricaviRepo)
    {
        // The edit check runs first, before the body is defaulted and before any ricavi check, so
        // a failure on the project itself is raised ahead of any child-specific one.
        _gate.EnsureCanEdit(id);
        // A missing body becomes five empty collections, so validation runs with nothing staged
        // instead of failing on null.
        staged ??= new ProgettoChildrenStaged(new(), new(), new(), new(), new());
        // Ricavi visibility is checked only when ricavi are actually staged; staging only other
        // kinds never triggers it.
        if (staged.Ricavi is { Count: > 0 })
            _gate.EnsureRicaviVisible(id); // mai dirottare la 404 B0 del progetto invisibile su component
        // The repositories are injected per action and the validation service is built per
        // request; only the issues list is returned and nothing is written here.
        var svc = new ProgettoChildrenValidationService(attivitaRepo, costiRepo, ricaviRepo);
        var issues = svc.Validate(id, staged);
        return Ok(new { issues });
    }

    [HttpPost("{id:int}/validate-fasi")]
    public IActionResult ValidateFasi(
        int id, [FromBody] ProgettoFasiStaged? staged,
        [FromServices] FasiWriteRepository fasiRepo,
        [FromServices] FasiStructuralOpsRepository structuralRepo,
        [FromServices] InterfacceWriteRepository interfacceRepo)
    {
        _gate.EnsureCanEdit(id);
        // A null body becomes a FasiBatchInput with two empty lists, and the other parts stay
        // null.
        staged ??= new ProgettoFasiStaged(null, new FasiBatchInput(new(), new(), null), null, null);
        // C3: il contesto delle fasi sul progetto aperto si legge sotto il gate, mai sono-lettura.
        var ctx = _gate.FaseContext(id);
        var svc = new ProgettoFasiValidationService(fasiRepo, structuralRepo, interfacceRepo);
        var issues = svc.Validate(id, staged, ctx);
        return Ok(new { issues });
    }

    [HttpGet("{id:int}/attivita")]
    public List<ProgettoAttivita> Attivita(int id)
    {
        // Reads make no edit check: they require Execute on progetti and then that this project
        // can be opened, in that order.
        _current.RequireProgetti(Perm.Execute);
        _access.EnsureCanOpen(id);
        return _repo.Attivita(id);
    }

    [HttpPost("{id:int}/attivita")]
    public IActionResult CreateAttivita(int id, [FromBody] ProgettoAttivitaForm form)
    {
        // The int returned by the edit check is passed to the write service as obbligo.
        int obbligo = _gate.EnsureCanEdit(id);
        var newId = _attivita.Create(id, form, obbligo);
        return Ok(new { id = newId });
    }

    [HttpPut("{id:int}/attivita/{idAttivita:int}")]
    public IActionResult UpdateAttivita(int id, int idAttivita, [FromBody] ProgettoAttivitaForm form)
    {
        int obbligo = _gate.EnsureCanEdit(id);
        // The client's sent version goes into Update, and the version Update returns is published
        // back on the response.
        Common.DataVersionHttp.PublishVersion(this, _attivita.Update(id, idAttivita, form, obbligo, Common.DataVersionHttp.SentVersion(this)));
        return NoContent();
    }

    [HttpDelete("{id:int}/attivita/{idAttivita:int}")]
    public IActionResult DeleteAttivita(int id, int idAttivita)
    {
        _gate.EnsureCanEdit(id);
        // Delete receives the sent version, but nothing is published back.
        _attivita.Delete(id, idAttivita, Common.DataVersionHttp.SentVersion(this));
        return NoContent();
    }

    [HttpGet("{id:int}/costi")]
    public List<ProgettoCosto> Costi(int id)
    {
        _current.RequireProgetti(Perm.Execute);
        _access.EnsureCanOpen(id);
        // CostiTutte's result and the current user's id are both passed to the repository, which
        // uses them to decide which cost rows are returned.
        var tutte = _gate.CostiTutte(id);
        return _repo.Costi(id, _current.RequireUser().Id, tutte);
    }

    [HttpPost("{id:int}/costi")]
    public IActionResult CreateCosto(int id, [FromBody] ProgettoCostoForm form)
    {
        int obbligo = _gate.EnsureCanEdit(id);
        var newId = _costi.Create(id, form, obbligo);
        return Ok(new { id = newId });
    }

    [HttpPut("{id:int}/costi/{idCosto:int}")]
    public IActionResult UpdateCosto(int id, int idCosto, [FromBody] ProgettoCostoForm form)
    {
        int obbligo = _gate.EnsureCanEdit(id);
        Common.DataVersionHttp.PublishVersion(this, _costi.Update(id, idCosto, form, obbligo, Common.DataVersionHttp.SentVersion(this)));
        return NoContent();
    }

    [HttpDelete("{id:int}/costi/{idCosto:int}")]
    public IActionResult DeleteCosto(int id, int idCosto)
    {
        _gate.EnsureCanEdit(id);
        _costi.Delete(id, idCosto, Common.DataVersionHttp.SentVersion(this));
        return NoContent();
    }

    [HttpGet("{id:int}/ricavi")]
    public List<ProgettoRicavo> Ricavi(int id)
    {
        _current.RequireProgetti(Perm.Execute);
        _access.EnsureCanOpen(id);
        // Listing ricavi adds the visibility check after the open check.
        _gate.EnsureRicaviVisible(id);
        return _repo.Ricavi(id);
    }

    [HttpPost("{id:int}/ricavi")]
    public IActionResult CreateRicavo(int id, [FromBody] ProgettoRicavoForm form)
    {
        int obbligo = _gate.EnsureCanEdit(id);
        // For ricavi writes, visibility is checked after the edit check, in the same order as in
        // ValidateChildren.
        _gate.EnsureRicaviVisible(id);
        var newId = _ricavi.Create(id, form, obbligo);
        return Ok(new { id = newId });
    }

    [HttpPut("{id:int}/ricavi/{idRicavo:int}")]
    public IActionResult UpdateRicavo(int id, int idRicavo, [FromBody] ProgettoRicavoForm form)
    {
        int obbligo = _gate.EnsureCanEdit(id);
        _gate.EnsureRicaviVisible(id);
        // The update flow is the same as for attivita and costi, once both gate checks have
        // passed.
        Common.DataVersionHttp.PublishVersion(this, _ricavi.Update(id, idRicavo, form, obbligo, Common.DataVersionHttp.SentVersion(this)));
        return NoContent();
    }

    [HttpDelete("{id:int}/ricavi/{idRicavo:int}")]
    public IActionResult DeleteRicavo(int id, int idRicavo)
    {
        _gate.EnsureCanEdit(id);
        // Delete also needs ricavi visibility, not just edit rights.
        _gate.EnsureRicaviVisible(id);
        _ricavi.Delete(id, idRicavo, Common.DataVersionHttp.SentVersion(this));
        return NoContent();
    }
}
