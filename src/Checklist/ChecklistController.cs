/*
 * Serves the checklist HTTP API under api/checklist. It reads checklists through
 * ChecklistRepository, creates, saves and deletes them through ChecklistWriteService, and renders
 * printouts. Each action first calls a checklist permission check on CurrentUser with its Perm
 * value, then delegates. Deletion has a separate precheck endpoint.
 */
using Microsoft.AspNetCore.Mvc;
using Syrilio.Auth;
using Syrilio.Printing;

namespace Syrilio.Checklist;

public sealed record ChecklistTipoItem(int Id, string Descr, string? Tipologia, int NroDomande);
public sealed record ChecklistDomanda(int Id, string? Riferimenti, string Descrizione, string? Version = null);
public sealed record ChecklistDetail(int Id, string Descr, string? Tipologia, IReadOnlyList<ChecklistDomanda> Domande, string? Version = null);
public sealed record ChecklistTemplateItem(int IdTipoCklist, string DescrTipoCklist, string Riferimenti, string DescrDomanda, int Sequenza);
[ApiController]
[Route("api/checklist")]

public sealed class ChecklistController : ControllerBase
{
    private readonly ChecklistRepository _repo;
    private readonly ChecklistWriteService _write;
    private readonly CurrentUser _current;
    private readonly Syrilio.Company.CompanyRepository _company;
    public ChecklistController(ChecklistRepository repo, ChecklistWriteService write, CurrentUser current, Syrilio.Company.CompanyRepository company) { _repo = repo; _write = write; _current = current; _company = company; }

    [HttpGet]
    public List<ChecklistTipoItem> List() { _current.RequireChecklist(Perm.Execute); return _repo.List(); }

    [HttpGet("{id:int}")]
    public IActionResult Detail(int id) { _current.RequireChecklist(Perm.Execute); var d = _repo.Detail(id); return d is null ? NotFound() : Ok(d); }

    [HttpPost]
    public IActionResult Create([FromBody] ChecklistSaveForm form) { _current.RequireChecklist(Perm.Insert); return Ok(new { id = _write.Create(form) }); }

    [HttpPut("{id:int}")]
    public IActionResult Save(int id, [FromBody] ChecklistSaveForm form) { _current.RequireChecklist(Perm.Update); _write.Save(id, form, _current.IsAdministrator()); return NoContent(); }

    [HttpGet("{id:int}/elimina-precheck")]
    public IActionResult EliminaPrecheck(int id)
    {
        _current.RequireChecklist(Perm.Delete);
        var block = _write.DeleteBlockReason(id);
        // A null block reason yields canDelete true; otherwise the reason text is returned with
        // canDelete false.
        return Ok(new { canDelete = block is null, reason = block });
    }

    [HttpDelete("{id:int}")]
    public IActionResult Delete(int id) { _current.RequireChecklist(Perm.Delete); _write.Delete(id); return NoContent(); }

    [HttpPost("{id:int}/stampe/standard")]
    public IActionResult Print(int id, [FromBody] ChecklistPrintRequest request)
    {
        _current.RequireChecklist(Perm.Execute);
        _current.RequirePrintForKordApp(28);
        // A missing checklist raises a not-found API exception here, whereas Detail returns a
        // NotFound result.
        var list = _repo.Detail(id) ?? throw Common.ApiException.NotFound("Checklist non trovata.");
        var options = request.Options.Normalize();
        // Only "fillable", in any casing, selects the fillable layout; any other value, null
        // included, prints the standard one.
        var compilabile = string.Equals(request.Report, "fillable", StringComparison.OrdinalIgnoreCase);
        var company = _company.GetInfo();
        // Only the exact normalized format "docx" gives Word output, and every other value falls
        // back to PDF; the logo is fetched only when IncludeLogo is set.
        var bytes = options.Format == "docx"
            ? ChecklistPrintRenderer.Docx(options, list, compilabile, company.Name, options.IncludeLogo ? _company.GetPrintLogo() : null)
            : ChecklistPrintRenderer.Pdf(options, list, compilabile, company.Name, options.IncludeLogo ? _company.GetPrintLogo() : null);
        var ext = options.Format == "docx" ? "docx" : "pdf";
        // For Descr "Audit/Q1" printed as fillable docx, the download name is "Audit_Q1 -
        // compilabile.docx".
        return File(bytes, ext == "docx" ? "application/vnd.openxmlformats-officedocument.wordprocessingml.document" : "application/pdf", $"{Safe(list.Descr)} - {(compilabile ? "compilabile" : "standard")}.{ext}");
    }
    /// <summary>
    /// Replaces each character the platform forbids in file names with an underscore.
    /// </summary>
    private static string Safe(string value) => string.Concat(value.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
}
public sealed class ChecklistSaveForm
{
    public string Descr { get; set; }
    public string? Tipologia { get; set; }
    public List<ChecklistDomandaForm> Domande { get; set; } = new();
    public string? TestataVersion { get; set; }
    /// <summary>
    /// Defaults to true when the request body omits it.
    /// </summary>
    public bool TestataChanged { get; set; } = true;
    public List<Common.KnownRow>? Known { get; set; }
    public string? LoadedDescr { get; set; }
    public string? LoadedTipologia { get; set; }
}

public sealed record ChecklistTestata(string Descr, string? Tipologia);

public sealed class ChecklistDomandaForm
{
    public int Id { get; set; }
    public string? Riferimenti { get; set; }
    public string Descrizione { get; set; }
}
