/*
 * Serves the print endpoints for several record modules: a standard printout (POST
 * …/stampe/standard), a list of available qapp print commands (GET …/stampe) and the generation of
 * one qapp command (GET …/stampe/qapp/{commandId}). Each action first runs the module's Execute
 * permission check, then RequirePrintForKordApp with a number fixed per module, then any
 * record-level check, and only then calls RegistryPrintService or RegistryQappPrintService. The
 * resulting bytes, content type and file name go back unchanged through File. Two generic routes
 * take the module name from the URL and use EnsureQappAccess to repeat the same per-module checks
 * and pick the number and filter id that the qapp service needs.
 */
using Microsoft.AspNetCore.Mvc;
using Syrilio.AltreAnagrafiche;
using Syrilio.Auth;
using Syrilio.Clifor;
using Syrilio.Common;
using Syrilio.Evento;
using Syrilio.Interventi;
using Syrilio.Progetti;

namespace Syrilio.Printing;

/// <summary>
/// The constructor parameters are captured by the primary constructor and used directly by the
/// actions. current supplies both the permission checks and the caller's identity. The access, gate
/// and repository dependencies are used only for record-level checks or for lookups that feed the
/// services.
/// </summary>
[ApiController]
public sealed class RegistryPrintController(
    RegistryPrintService service,
    CurrentUser current,
    AltreAnagraficheAccess altreAccess,
    ProgettiAccess progettiAccess,
    ProgettiEditGate progettiGate,
    InterventiRepository interventi,
    RegistryQappPrintService qapps,
    EventiRepository eventi,
    HiddenClassGate hidden) : ControllerBase
{
    /// <summary>
    /// Personale routes carry RecordOpenFilter as an attribute, which the articoli, funzioni,
    /// privati, altre-anagrafiche, progetti, interventi and organigrammi routes do not.
    /// </summary>
    [HttpPost("api/personale/{id:int}/stampe/standard")]
    [ServiceFilter(typeof(RecordOpenFilter))]
    public IActionResult Personale(int id, [FromBody] RecordPrintOptions options)
    {
        current.RequirePersonale(Perm.Execute);
        current.RequirePrintForKordApp(7);
        var user = current.RequireUser();
        // The service gets the caller's id, the IsElevated flag and the DatiP value from the
        // personale privileges, all read from current after the checks have run.
        var generated = service.Personale(id, options, user.Id, user.IsElevated, current.PersonalePrivs().DatiP);
        return File(generated.Bytes, generated.ContentType, generated.FileName);
    }

    [HttpGet("api/personale/{id:int}/stampe")]
    [ServiceFilter(typeof(RecordOpenFilter))]
    public IActionResult PersonaleCatalog(int id)
    {
        current.RequirePersonale(Perm.Execute);
        current.RequirePrintForKordApp(7);
        // The catalog uses the same number as the print check; QappCatalog fixes the filter id at
        // 0.
        return QappCatalog(7);
    }

    [HttpGet("api/personale/{id:int}/stampe/qapp/{commandId:int}")]
    [ServiceFilter(typeof(RecordOpenFilter))]
    public Task<IActionResult> PersonaleQapp(int id, int commandId, CancellationToken ct)
    {
        current.RequirePersonale(Perm.Execute);
        current.RequirePrintForKordApp(7);
        // The filter id is 0 here. Among the qapp paths, only the eventi ones pass a nonzero
        // filter, namely the event's class id.
        return Qapp(id, commandId, 7, 0, ct);
    }

    [HttpPost("api/articoli/{id:int}/stampe/standard")]
    public IActionResult Articolo(int id, [FromBody] RecordPrintOptions options)
    {
        current.RequireArticoli(Perm.Execute);
        current.RequirePrintForKordApp(4);
        var user = current.RequireUser();
        var generated = service.Articolo(id, options, user.Id, user.IsElevated, current.ArticoliPrivs().DatiP);
        return File(generated.Bytes, generated.ContentType, generated.FileName);
    }

    [HttpGet("api/articoli/{id:int}/stampe")]
    public IActionResult ArticoloCatalog(int id)
    {
        current.RequireArticoli(Perm.Execute);
        current.RequirePrintForKordApp(4);
        return QappCatalog(4);
    }

    [HttpGet("api/articoli/{id:int}/stampe/qapp/{commandId:int}")]
    public Task<IActionResult> ArticoloQapp(int id, int commandId, CancellationToken ct)
    {
        current.RequireArticoli(Perm.Execute);
        current.RequirePrintForKordApp(4);
        return Qapp(id, commandId, 4, 0, ct);
    }

    [HttpPost("api/funzioni/{id:int}/stampe/standard")]
    public IActionResult Funzione(int id, [FromBody] RecordPrintOptions options)
    {
        current.RequireFunzioni(Perm.Execute);
        current.RequirePrintForKordApp(6);
        var user = current.RequireUser();
        var generated = service.Funzione(id, options, user.Id, user.IsElevated, current.FunzioniPrivs().DatiP);
        return File(generated.Bytes, generated.ContentType, generated.FileName);
    }

    [HttpGet("api/funzioni/{id:int}/stampe")]
    public IActionResult FunzioneCatalog(int id)
    {
        current.RequireFunzioni(Perm.Execute);
        current.RequirePrintForKordApp(6);
        return QappCatalog(6);
    }

    [HttpGet("api/funzioni/{id:int}/stampe/qapp/{commandId:int}")]
    public Task<IActionResult> FunzioneQapp(int id, int commandId, CancellationToken ct)
    {
        current.RequireFunzioni(Perm.Execute);
        current.RequirePrintForKordApp(6);
        return Qapp(id, commandId, 6, 0, ct);
    }

    [HttpPost("api/privati/{id:int}/stampe/standard")]
    public IActionResult Privato(int id, [FromBody] RecordPrintOptions options)
    {
        current.RequirePrivati(Perm.Execute);
        current.RequirePrintForKordApp(46);
        var user = current.RequireUser();
        var generated = service.Privato(id, options, user.Id, user.IsElevated, current.PrivatiPrivs().DatiP);
        return File(generated.Bytes, generated.ContentType, generated.FileName);
    }

    [HttpGet("api/privati/{id:int}/stampe")]
    public IActionResult PrivatoCatalog(int id)
    {
        current.RequirePrivati(Perm.Execute);
        current.RequirePrintForKordApp(46);
        return QappCatalog(46);
    }

    [HttpGet("api/privati/{id:int}/stampe/qapp/{commandId:int}")]
    public Task<IActionResult> PrivatoQapp(int id, int commandId, CancellationToken ct)
    {
        current.RequirePrivati(Perm.Execute);
        current.RequirePrintForKordApp(46);
        return Qapp(id, commandId, 46, 0, ct);
    }

    [HttpPost("api/altre-anagrafiche/{id:int}/stampe/standard")]
    public IActionResult AltraAnagrafica(int id, [FromBody] RecordPrintOptions options)
    {
        current.RequireAltreAnagrafiche(Perm.Execute);
        current.RequirePrintForKordApp(22);
        // Altre-anagrafiche routes add a check on the specific record id after the module-wide
        // checks, so module rights alone are not enough.
        altreAccess.EnsureCanOpen(id);
        var user = current.RequireUser();
        var generated = service.AltraAnagrafica(id, options, user.Id, user.IsElevated, current.AltreAnagrafichePrivs().DatiP);
        return File(generated.Bytes, generated.ContentType, generated.FileName);
    }

    [HttpGet("api/altre-anagrafiche/{id:int}/stampe")]
    public IActionResult AltraAnagraficaCatalog(int id)
    {
        current.RequireAltreAnagrafiche(Perm.Execute);
        current.RequirePrintForKordApp(22);
        altreAccess.EnsureCanOpen(id);
        return QappCatalog(22);
    }

    [HttpGet("api/altre-anagrafiche/{id:int}/stampe/qapp/{commandId:int}")]
    public Task<IActionResult> AltraAnagraficaQapp(int id, int commandId, CancellationToken ct)
    {
        current.RequireAltreAnagrafiche(Perm.Execute);
        current.RequirePrintForKordApp(22);
        altreAccess.EnsureCanOpen(id);
        return Qapp(id, commandId, 22, 0, ct);
    }

    /// <summary>
    /// Shares the altre-anagrafiche checks and number 22 but calls a different service method with
    /// only the id and options: no user id, elevation flag or DatiP value.
    /// </summary>
    [HttpPost("api/altre-anagrafiche/{id:int}/stampe/programma-interventi")]
    public IActionResult ProgrammaInterventi(int id, [FromBody] RecordPrintOptions options)
    {
        current.RequireAltreAnagrafiche(Perm.Execute);
        current.RequirePrintForKordApp(22);
        altreAccess.EnsureCanOpen(id);
        var generated = service.ProgrammaInterventi(id, options);
        return File(generated.Bytes, generated.ContentType, generated.FileName);
    }

    [HttpPost("api/progetti/{id:int}/stampe/standard")]
    public IActionResult Progetto(int id, [FromBody] RecordPrintOptions options)
    {
        current.RequireProgetti(Perm.Execute);
        current.RequirePrintForKordApp(38);
        // The record check comes before the two gate lookups, so both gate values are read only
        // for a project that passed EnsureCanOpen.
        progettiAccess.EnsureCanOpen(id);
        var user = current.RequireUser();
        // Unlike the other standard prints, the project print also receives CostiTutte(id) and the
        // RicaviGate of FaseContext(id), both computed for the same project id.
        var generated = service.Progetto(
            id,
            options,
            user.Id,
            user.IsElevated,
            current.ProgettiPrivs().DatiP,
            progettiGate.CostiTutte(id),
            progettiGate.FaseContext(id).RicaviGate);
        return File(generated.Bytes, generated.ContentType, generated.FileName);
    }

    [HttpGet("api/progetti/{id:int}/stampe")]
    public IActionResult ProgettoCatalog(int id)
    {
        current.RequireProgetti(Perm.Execute);
        current.RequirePrintForKordApp(38);
        progettiAccess.EnsureCanOpen(id);
        return QappCatalog(38);
    }

    [HttpGet("api/progetti/{id:int}/stampe/qapp/{commandId:int}")]
    public Task<IActionResult> ProgettoQapp(int id, int commandId, CancellationToken ct)
    {
        current.RequireProgetti(Perm.Execute);
        current.RequirePrintForKordApp(38);
        progettiAccess.EnsureCanOpen(id);
        return Qapp(id, commandId, 38, 0, ct);
    }

    /// <summary>
    /// Evento routes carry both EventoVisibleFilter and RecordOpenFilter as attributes, in addition
    /// to the checks inside the action.
    /// </summary>
    [ServiceFilter(typeof(EventoVisibleFilter))]
    [ServiceFilter(typeof(RecordOpenFilter))]
    [HttpPost("api/eventi/{id:int}/stampe/standard")]
    public IActionResult Evento(int id, [FromBody] RecordPrintOptions options)
    {
        current.RequireEventi(Perm.Execute);
        current.RequirePrintForKordApp(14);
        var user = current.RequireUser();
        var generated = service.Evento(id, options, user.Id, user.IsElevated, current.EventiPrivs().DatiP);
        return File(generated.Bytes, generated.ContentType, generated.FileName);
    }

    [ServiceFilter(typeof(EventoVisibleFilter))]
    [ServiceFilter(typeof(RecordOpenFilter))]
    [HttpGet("api/eventi/{id:int}/stampe")]
    public IActionResult EventoCatalog(int id)
    {
        current.RequireEventi(Perm.Execute);
        current.RequirePrintForKordApp(14);
        // The event's class id is required here. If FindClasseId returns null, the request ends
        // with a 404 "Evento non trovato." before any catalog is built.
        var classId = eventi.FindClasseId(id)
            ?? throw ApiException.NotFound("Evento non trovato.");
        // Builds the catalog directly rather than through QappCatalog, so the class id can be
        // passed where the other modules pass 0.
        return Ok(new { items = qapps.Catalog(current.RequireUser().Id, 14, classId) });
    }

    [ServiceFilter(typeof(EventoVisibleFilter))]
    [ServiceFilter(typeof(RecordOpenFilter))]
    [HttpGet("api/eventi/{id:int}/stampe/qapp/{commandId:int}")]
    public async Task<IActionResult> EventoQapp(int id, int commandId, CancellationToken cancellationToken)
    {
        current.RequireEventi(Perm.Execute);
        current.RequirePrintForKordApp(14);
        var classId = eventi.FindClasseId(id)
            ?? throw ApiException.NotFound("Evento non trovato.");
        // Calls Generate directly instead of the Qapp helper, so the class id becomes the filter
        // argument.
        var generated = await qapps.Generate(
            id,
            commandId,
            current.RequireUser().Id,
            14,
            classId,
            cancellationToken);
        return File(generated.Bytes, generated.ContentType, generated.FileName);
    }

    [HttpPost("api/interventi/{id:int}/stampe/standard")]
    public IActionResult Intervento(int id, [FromBody] RecordPrintOptions options)
    {
        current.RequireInterventi(Perm.Execute);
        current.RequirePrintForKordApp(23);
        // Access is checked on the cespite the intervento belongs to, not on the intervento id. An
        // intervento with no cespite id gives a 404. The same logic is inlined here that
        // EnsureIntervento provides for the catalog and qapp routes.
        var cespiteId = interventi.CespiteId(id)
            ?? throw ApiException.NotFound("Intervento non trovato.");
        altreAccess.EnsureCanOpen(cespiteId);
        var user = current.RequireUser();
        var generated = service.Intervento(id, options, user.Id, user.IsElevated, current.InterventiPrivs().DatiP);
        return File(generated.Bytes, generated.ContentType, generated.FileName);
    }

    [HttpGet("api/interventi/{id:int}/stampe")]
    public IActionResult InterventoCatalog(int id)
    {
        current.RequireInterventi(Perm.Execute);
        current.RequirePrintForKordApp(23);
        EnsureIntervento(id);
        return QappCatalog(23);
    }

    [HttpGet("api/interventi/{id:int}/stampe/qapp/{commandId:int}")]
    public Task<IActionResult> InterventoQapp(int id, int commandId, CancellationToken ct)
    {
        current.RequireInterventi(Perm.Execute);
        current.RequirePrintForKordApp(23);
        EnsureIntervento(id);
        return Qapp(id, commandId, 23, 0, ct);
    }

    [HttpPost("api/organigrammi/{id:int}/stampe/standard")]
    public IActionResult Organigramma(int id, [FromBody] RecordPrintOptions options)
    {
        current.RequireOrganigrammi(Perm.Execute);
        current.RequirePrintForKordApp(8);
        var user = current.RequireUser();
        // The organigramma print passes no DatiP value, only the id, options, user id and
        // elevation flag.
        var generated = service.Organigramma(id, options, user.Id, user.IsElevated);
        return File(generated.Bytes, generated.ContentType, generated.FileName);
    }

    [HttpGet("api/organigrammi/{id:int}/stampe")]
    public IActionResult OrganigrammaCatalog(int id)
    {
        current.RequireOrganigrammi(Perm.Execute);
        current.RequirePrintForKordApp(8);
        return QappCatalog(8);
    }

    [HttpGet("api/organigrammi/{id:int}/stampe/qapp/{commandId:int}")]
    public Task<IActionResult> OrganigrammaQapp(int id, int commandId, CancellationToken ct)
    {
        current.RequireOrganigrammi(Perm.Execute);
        current.RequirePrintForKordApp(8);
        return Qapp(id, commandId, 8, 0, ct);
    }

    /// <summary>
    /// A generic route where {module} selects the checks. For example, "Progetti" with id 12 runs
    /// the progetti permission checks and progettiAccess.EnsureCanOpen(12), then asks for the
    /// launch configuration with number 38 and filter 0. The result is returned as JSON, not as a
    /// file.
    /// </summary>
    [ServiceFilter(typeof(RecordOpenFilter))]
    [HttpGet("api/{module}/{id:int}/stampe/qapp/{commandId:int}/config")]
    public async Task<IActionResult> QappConfig(
        string module,
        int id,
        int commandId,
        CancellationToken ct)
    {
        var (kordId, filterId) = EnsureQappAccess(module, id);
        var launch = await qapps.LaunchConfig(id, commandId, current.RequireUser().Id, kordId, filterId, ct);
        return Ok(launch);
    }

    /// <summary>
    /// The record id from the URL is used only by EnsureQappAccess. CompleteConfig itself receives
    /// the command id, the user, the number, the filter and the DownloadUrl from the request body.
    /// </summary>
    [ServiceFilter(typeof(RecordOpenFilter))]
    [HttpPost("api/{module}/{id:int}/stampe/qapp/{commandId:int}/complete")]
    public async Task<IActionResult> QappConfigComplete(
        string module,
        int id,
        int commandId,
        [FromBody] QappPrintCompletion input,
        CancellationToken ct)
    {
        var (kordId, filterId) = EnsureQappAccess(module, id);
        var generated = await qapps.CompleteConfig(
            commandId, current.RequireUser().Id, kordId, filterId, input.DownloadUrl, ct);
        return File(generated.Bytes, generated.ContentType, generated.FileName);
    }

    /// <summary>
    /// Wraps the catalog in an object with an items property, with the filter id fixed at 0, for
    /// every module that has no class filter.
    /// </summary>
    private OkObjectResult QappCatalog(int kordId) => Ok(new
    {
        items = qapps.Catalog(current.RequireUser().Id, kordId, 0)
    });

    /// <summary>
    /// Shared by the non-eventi qapp routes. It awaits generation for the current user and returns
    /// the file; the callers have already done all the checks.
    /// </summary>
    private async Task<IActionResult> Qapp(
        int id,
        int commandId,
        int kordId,
        int filterId,
        CancellationToken ct)
    {
        var generated = await qapps.Generate(id, commandId, current.RequireUser().Id, kordId, filterId, ct);
        return File(generated.Bytes, generated.ContentType, generated.FileName);
    }

    /// <summary>
    /// Resolves the cespite of an intervento and checks access on it. A missing cespite id gives a
    /// 404 "Intervento non trovato.", and access is then checked through the altre-anagrafiche
    /// gate.
    /// </summary>
    private void EnsureIntervento(int id)
    {
        var cespiteId = interventi.CespiteId(id)
            ?? throw ApiException.NotFound("Intervento non trovato.");
        altreAccess.EnsureCanOpen(cespiteId);
    }

    /// <summary>
    /// Maps a module name from the URL to the same checks, number and filter id used by the
    /// module-specific routes. It returns the pair to the generic config and complete actions.
    /// </summary>
    private (int KordId, int FilterId) EnsureQappAccess(string module, int id)
    {
        // The name is lowercased with the invariant culture, so "EVENTI" and "eventi" take the
        // same case. Any name outside the listed ones, for example "clienti", reaches the default
        // branch.
        switch (module.ToLowerInvariant())
        {
            case "personale":
                current.RequirePersonale(Perm.Execute);
                current.RequirePrintForKordApp(7);
                return (7, 0);
            case "articoli":
                current.RequireArticoli(Perm.Execute);
                current.RequirePrintForKordApp(4);
                return (4, 0);
            case "funzioni":
                current.RequireFunzioni(Perm.Execute);
                current.RequirePrintForKordApp(6);
                return (6, 0);
            case "privati":
                current.RequirePrivati(Perm.Execute);
                current.RequirePrintForKordApp(46);
                return (46, 0);
            case "altre-anagrafiche":
                current.RequireAltreAnagrafiche(Perm.Execute);
                current.RequirePrintForKordApp(22);
                altreAccess.EnsureCanOpen(id);
                return (22, 0);
            case "progetti":
                current.RequireProgetti(Perm.Execute);
                current.RequirePrintForKordApp(38);
                progettiAccess.EnsureCanOpen(id);
                return (38, 0);
            case "eventi":
                current.RequireEventi(Perm.Execute);
                current.RequirePrintForKordApp(14);
                // The generic routes carry only RecordOpenFilter, not EventoVisibleFilter, so
                // event visibility is checked here by a direct call before the class id is looked
                // up.
                hidden.EnsureEventoVisible(id);
                var classId = eventi.FindClasseId(id)
                    ?? throw ApiException.NotFound("Evento non trovato.");
                // Eventi are the only module whose filter id comes from data. For example, an
                // event whose class id is 3 gives (14, 3).
                return (14, classId);
            case "interventi":
                current.RequireInterventi(Perm.Execute);
                current.RequirePrintForKordApp(23);
                EnsureIntervento(id);
                return (23, 0);
            case "organigrammi":
                current.RequireOrganigrammi(Perm.Execute);
                current.RequirePrintForKordApp(8);
                return (8, 0);
            default:
                // An unknown module gives a 404 "Modulo di stampa non disponibile." before any
                // module permission check runs.
                throw ApiException.NotFound("Modulo di stampa non disponibile.");
        }
    }
}
