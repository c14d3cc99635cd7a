using Microsoft.AspNetCore.Mvc;
using Syrilio.Auth;

namespace Syrilio.Articoli;

/// <summary>Articolo (archivio merci): list + detail + the full write pass (chk 9676722962033)
/// + the 50-file foto blob (chk 9679849319952), gated per CurrentUser.RequireArticoli — the
/// legacy form read every one of these flags. Lookups serve the guard-pattern select fields.</summary>
[ApiController]
[Route("api/articoli")]
public sealed class ArticoloController : ControllerBase
{
    private readonly ArticoloRepository _repo;
    private readonly ArticoloWriteService _write;
    private readonly CurrentUser _current;

    public ArticoloController(ArticoloRepository repo, ArticoloWriteService write, CurrentUser current)
    {
        _repo = repo;
        _write = write;
        _current = current;
    }

    [HttpGet]
    public List<Articolo> List()
    {
        // All read endpoints, including the lookups, need only Execute. Writes check Insert,
        // Update or Delete separately.
        _current.RequireArticoli(Perm.Execute);
        return _repo.FindAll();
    }

    [HttpGet("{id:int}")]
    public IActionResult Detail(int id)
    {
        _current.RequireArticoli(Perm.Execute);
        var detail = _repo.FindById(id);
        // An unknown id returns 404 instead of an empty body.
        return detail is null ? NotFound() : Ok(detail);
    }

    [HttpGet("tipi")]
    public List<ArticoloTipoLookup> Tipi()
    {
        _current.RequireArticoli(Perm.Execute);
        return _repo.Tipi();
    }

    [HttpGet("categorie")]
    public List<ArticoloLookup> Categorie()
    {
        _current.RequireArticoli(Perm.Execute);
        return _repo.CategorieMerce();
    }

    [HttpGet("marche")]
    public List<ArticoloLookup> Marche()
    {
        _current.RequireArticoli(Perm.Execute);
        return _repo.Marche();
    }

    [HttpGet("famiglie")]
    public List<ArticoloLookup> Famiglie()
    {
        _current.RequireArticoli(Perm.Execute);
        return _repo.Famiglie();
    }

    [HttpGet("um")]
    public List<ArticoloUm> UnitaMisura()
    {
        _current.RequireArticoli(Perm.Execute);
        return _repo.UnitaMisura();
    }

    [HttpPost]
    public IActionResult Create([FromBody] ArticoloForm form)
    {
        _current.RequireArticoli(Perm.Insert);
        // The response body has the new id as { id }.
        var id = _write.Create(form);
        return Ok(new { id });
    }

    [HttpPut("{id:int}")]
    public IActionResult Update(int id, [FromBody] ArticoloForm form)
    {
        _current.RequireArticoli(Perm.Update);
        _write.Update(id, form);
        return NoContent();
    }

    /// <summary>The legacy pre-delete checks collected up front (integration test #7 / §6):
    /// the detail modal's delete button disables with the reason instead of round-tripping a
    /// doomed DELETE.</summary>
    [HttpGet("{id:int}/elimina-precheck")]
    public IActionResult EliminaPrecheck(int id)
    {
        // The precheck is gated on Delete, like the delete itself, so users who cannot delete
        // learn nothing from it.
        _current.RequireArticoli(Perm.Delete);
        var block = _write.DeleteBlockReason(id);
        // A null reason means the delete is allowed. Otherwise the reason text goes back to the
        // client as it is.
        return Ok(new { allowed = block is null, reason = block });
    }

    [HttpDelete("{id:int}")]
    public IActionResult Delete(int id)
    {
        _current.RequireArticoli(Perm.Delete);
        // The precheck result is not trusted here. The delete runs its own path in the write
        // service.
        _write.Delete(id);
        return NoContent();
    }
}
