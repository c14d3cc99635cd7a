using Microsoft.AspNetCore.Mvc;
using Syrilio.Auth;

namespace Syrilio.Organigrammi;

/// <summary>
/// Organigramma: header list + detail. Like DocumentController there is no
/// per-document page-auth — every document check uses the privilegi_organigr
/// area card (Organigrammi.Perm.*).
/// </summary>
[ApiController]
[Microsoft.AspNetCore.Mvc.Route("api/organigrammi")]
public sealed class OrganigrammaController : ControllerBase
{
    private readonly OrganigrammaRepository _repo;
    private readonly OrganigrammaWriteService _write;
    private readonly CurrentUser _current;

    public OrganigrammaController(OrganigrammaRepository repo, OrganigrammaWriteService write, CurrentUser current)
    {
        _repo = repo;
        _write = write;
        _current = current;
    }

    // Whole version-forest in one call (roots per id_organigr_padre=null,
    // children from id_organigr_padre) — no admin index; navigation is the nested tree.
    [HttpGet]
    public List<OrganigrammaNode> Tree()
    {
        // Execute alone is enough to read the whole tree in one call.
        _current.RequireOrganigrammi(Perm.Execute);
        return _repo.Tree();
    }

    [HttpGet("{id:int}")]
    public IActionResult Detail(int id)
    {
        _current.RequireOrganigrammi(Perm.Execute);
        var org = _repo.Header(id);
        return org is null ? NotFound() : Ok(org);
    }

    [HttpPost]
    public IActionResult Create([FromBody] OrganigrammaCreateForm form)
    {
        _current.RequireOrganigrammi(Perm.Insert);
        return Ok(new { id = _write.Create(form) });
    }

    [HttpPut("{id:int}")]
    public IActionResult Update(int id, [FromBody] OrganigrammaHeaderForm form)
    {
        _current.RequireOrganigrammi(Perm.Update);
        _write.Update(id, form);
        return NoContent();
    }

    [HttpPut("{id:int}/note")]
    public IActionResult SaveNote(int id, [FromBody] OrganigrammaNoteForm form)
    {
        // The note has its own endpoint but needs the same Update right as the header.
        _current.RequireOrganigrammi(Perm.Update);
        _write.SaveNote(id, form);
        return NoContent();
    }

    // Sposta/ordina cambiando il padre (drag-drop): null = radice, N riordina tra i fratelli.
    [HttpPut("{id:int}/parent")]
    public IActionResult Move(int id, [FromBody] OrganigrammaParentForm form)
    {
        _current.RequireOrganigrammi(Perm.Update);
        // Only IdPadre is taken from the form. This needs Update rather than Insert because no
        // document is created.
        _write.Move(id, form.IdPadre);
        return NoContent();
    }

    // OrganigrammaDuplica: a NEW version of a document — composition snapshot +
    // free-text copy, status reset to Creato. Keeping intervista is explicit.
    [HttpPost("{id:int}/duplica")]
    public IActionResult Duplicate(int id, [FromBody] OrganigrammaDuplicaForm form)
    {
        // Duplicating needs Insert, not Update, because it creates a new document. The returned id
        // belongs to the new version, not the source.
        _current.RequireOrganigrammi(Perm.Insert);
        return Ok(new { id = _write.DuplicateFrom(id, form) });
    }

    // Read-only precheck: org archived OR in organigrammi_copie → block.
    // Never decides alone — DELETE enforces.
    [HttpGet("{id:int}/elimina-precheck")]
    public IActionResult EliminaPrecheck(int id)
    {
        _current.RequireOrganigrammi(Perm.Delete);
        // Allow is true only when no reason is returned.
        var reason = _write.DeleteBlockReason(id);
        return Ok(new { allow = reason is null, reason });
    }

    [HttpDelete("{id:int}")]
    public IActionResult Delete(int id)
    {
        _current.RequireOrganigrammi(Perm.Delete);
        _write.Delete(id);
        return NoContent();
    }
}

/// <summary>
/// Loaded is an optional, init-only property outside the positional constructor, so a body that
/// omits it binds with Loaded null.
/// </summary>
public sealed record OrganigrammaHeaderForm(
    string Descr,
    bool Attivo)
{
    public OrganigrammaHeaderForm? Loaded { get; init; }
}
