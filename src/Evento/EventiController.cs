/*
 * Serves the api/eventi HTTP endpoints for events built from templates. They create and duplicate
 * events, read their details, workflow, class and public info, and edit their disposizioni,
 * checklists, notifications, costs and custom data fields. Each action checks the caller's event
 * privileges through CurrentUser before any work, then hands off to a repository or service and
 * maps the outcome to HTTP: a null result becomes 404, and zero affected rows or a false flag
 * becomes 404 or 409 depending on the action. Several reads publish a data version through
 * DataVersionHttp, and the matching writes read back the version the client sent, so a client must
 * load before it saves. Signing and checklist writes first pass through DisposizioneCloseGate. The
 * three service filters on the class, resolved from the container, run around every action.
 */
using Microsoft.AspNetCore.Mvc;
using Syrilio.Common;
using Syrilio.Auth;
using Syrilio.Cdata;
using Syrilio.Privilegi;
using Syrilio.Company;
using Syrilio.Evento.Creation;
using Syrilio.Evento.Duplica;

namespace Syrilio.Evento;

/// <summary>
/// Evento endpoints — creazione, dettaglio, tab, disposizioni, costi, cdata.
/// </summary>
[ApiController]
[Route("api/eventi")]
[ServiceFilter(typeof(DisposizioneScopeFilter))]
[ServiceFilter(typeof(EventoVisibleFilter))]
[ServiceFilter(typeof(RecordOpenFilter))]
public sealed class EventiController : ControllerBase
{
    /// <summary>
    /// Every collaborator is readonly and set once in the constructor, so the controller keeps no
    /// mutable state between calls; ASP.NET Core builds a new controller for each request.
    /// </summary>
    private readonly EventiRepository _repo;
    private readonly CurrentUser _current;
    private readonly CdataRepository _cdata;
    private readonly CdataWriteService _cdataWrite;
    private readonly EventiWriteService _write;
    private readonly CostiWriteRepository _costiWrite;
    private readonly DisposizioniWriteRepository _dispWrite;
    private readonly EventoCreationService _creation;
    private readonly EventoCreationLookupsRepository _creationLookups;
    private readonly EventoDeleteService _delete;
    private readonly EventoChildSpawner _childSpawner;
    private readonly EventoDuplicaService _duplica;
    private readonly DuplicaSeedBuilder _duplicaSeed;
    private readonly SourceRefResolver _sourceRef;
    private readonly DisposizioneCloseGate _closeGate;
    private readonly EventoWebStartService _webStart;
    private readonly CompanyRepository _company;
    private readonly HiddenClassGate _hidden;
    private readonly EventoClassGate _classGate;
    private readonly ILogger<EventiController> _log;

    /// <summary>
    /// Constructor injection only: each parameter is stored in the field of the same type, and the
    /// order of the assignments carries no meaning.
    /// </summary>
    public EventiController(EventiRepository repo,
        CurrentUser current, CdataRepository cdata, CdataWriteService cdataWrite,
        EventiWriteService write, CostiWriteRepository costiWrite,
        DisposizioniWriteRepository dispWrite, EventoCreationService creation,
        EventoCreationLookupsRepository creationLookups,
        EventoDeleteService delete, EventoChildSpawner childSpawner, EventoDuplicaService duplica,
        DuplicaSeedBuilder duplicaSeed, SourceRefResolver sourceRef,
        DisposizioneCloseGate closeGate, EventoWebStartService webStart, CompanyRepository company,
        HiddenClassGate hidden, EventoClassGate classGate, ILogger<EventiController> log)
    {
        _cdataWrite = cdataWrite; _closeGate = closeGate;
        _repo = repo; _current = current; _cdata = cdata; _write = write;
        _costiWrite = costiWrite; _dispWrite = dispWrite; _creation = creation;
        _creationLookups = creationLookups; _delete = delete; _childSpawner = childSpawner; _log = log;
        _duplica = duplica; _duplicaSeed = duplicaSeed; _sourceRef = sourceRef; _webStart = webStart; _company = company; _hidden = hidden; _classGate = classGate;
    }

    [HttpGet("nuovo/lookups")]
    public NuovoEventoLookups NuovoLookups([FromQuery] int? classe, [FromQuery] bool quickStart = false,
        [FromQuery] int? sourceKord = null, [FromQuery] int? sourceTipo = null)
    {
        // The creation-form lookups need Insert rights; the caller's id and Pers1 flag go to the
        // repository along with the optional class, quick-start flag and source step and type.
        _current.RequireEventi(Perm.Insert);
        return _creationLookups.Find(_current.RequireUser().Id, _current.HasEventiPers1(), classe, quickStart, sourceKord, sourceTipo);
    }

    /// <summary>Quick start da qualunque pagina (bottone in testata): il modello è già noto, si salta la combo — ritorna l'URL di compilazione così il chiamante naviga diretto.</summary>
    [HttpGet("nuovo/web-start")]
    public IActionResult WebStart([FromQuery] int modelloId)
    {
        _current.RequireEventi(Perm.Insert);
        // The company's configured web base URL goes to Resolve together with the request scheme
        // and host; Host.Value can be null, so an empty string is passed in its place.
        var origin = AppBaseUrl.Resolve(_company.GetWebBaseUrl(), Request.Scheme, Request.Host.Value ?? string.Empty);
        // The template id comes straight from the query; UrlFor also receives the user id and
        // Pers1 flag, and the resulting URL is wrapped as { url } for the caller to navigate to.
        return Ok(new { url = _webStart.UrlFor(_current.RequireUser().Id, _current.HasEventiPers1(), modelloId, origin) });
    }

    [HttpGet("nuovo/modello/{templateId:int}")]
    public IActionResult NuovoModello(int templateId)
    {
        _current.RequireEventi(Perm.Insert);
        // A template id that matches nothing yields null, which is answered with 404.
        var m = _creationLookups.FindModelloById(templateId);
        return m is null ? NotFound() : Ok(m);
    }

    // Responsabile esecuzione fallback del creator.
    [HttpGet("nuovo/resolve-responsabile")]
    public IActionResult ResolveResponsabile([FromQuery] int modelloId)
    {
        _current.RequireEventi(Perm.Insert);
        // The creator's id is passed so the service can resolve the responsabile from the template
        // for that user.
        return Ok(_creation.ResolveResponsabile(modelloId, _current.RequireUser().Id));
    }

    // Primo passo → esecutore corrente.
    [HttpGet("nuovo/first-executor")]
    public IActionResult FirstExecutor([FromQuery] int modelloId)
    {
        _current.RequireEventi(Perm.Insert);
        // Only the template id is needed here; the result is returned as is.
        return Ok(_creation.ResolveFirstExecutor(modelloId));
    }

    // Disposizioni + esecutori per il pannello di creazione.
    [HttpGet("nuovo/disposizioni-executors")]
    public IActionResult DisposizioniExecutors([FromQuery] int modelloId)
    {
        _current.RequireEventi(Perm.Insert);
        // The result feeds the creation panel; no user context is passed, so it depends only on
        // the template.
        return Ok(_creation.ResolveDisposizioniExecutors(modelloId));
    }

    // Dati obbligatori del modello per la creazione.
    [HttpGet("nuovo/mandatory-data")]
    public IActionResult MandatoryData([FromQuery] int modelloId)
    {
        // The privilege set is read once so the same object serves both the Insert check and the
        // DatiP value passed on for the mandatory data fields.
        var privs = _current.EventiPrivs();
        CurrentUser.Require(privs, Perm.Insert);
        return Ok(_creation.ResolveMandatoryData(modelloId, _current.RequireUser().Id, privs.DatiP));
    }

    // Riferimento al passo-sorgente.
    [HttpGet("nuovo/source-reference")]
    public IActionResult SourceReference([FromQuery] int modelloId, [FromQuery] int sourceKord,
        [FromQuery] int tipoId, [FromQuery] int? chosenRefType)
    {
        CurrentUser.Require(_current.EventiPrivs(), Perm.Insert);
        // The optional chosenRefType is forwarded unchanged; when it is null, the resolver decides
        // the reference type.
        return Ok(_sourceRef.Resolve(modelloId, sourceKord, tipoId, chosenRefType));
    }

    [HttpPost("")]
    public IActionResult Create([FromBody] EventoCreationInput input)
    {
        var privs = _current.EventiPrivs();
        CurrentUser.Require(privs, Perm.Insert);
        var userId = _current.RequireUser().Id;
        // The template role check runs only when ParentDomandaId is null; an event created with a
        // parent domanda skips CanStartModello. Without the role the request fails with 403 before
        // any validation or write.
        if (input.ParentDomandaId is null
            && !_creationLookups.CanStartModello(userId, _current.HasEventiPers1(), input.ModelloId))
            throw ApiException.Forbidden("Non si possiede il ruolo per creare eventi da questo modello");
        // Dati obbligatori del modello: la validazione fallisce se mancano.
        _creation.ValidateMandatoryData(input, userId, privs.DatiP);
        // Creation runs only after role and mandatory-data checks have passed, so a failed check
        // leaves nothing written; the response carries the new id, the event number and its
        // public-info GUID.
        var r = _creation.Create(input, userId);
        return Ok(new { id = r.IdEvento, nroEvento = r.NroEvento, publicInfoGuid = r.PublicInfoGuid });
    }

    /// <summary>Copia completa dell'evento con gli edit applicati.</summary>
    [HttpPost("{id:int}/duplica")]
    public IActionResult Duplica(int id, [FromBody] DuplicaRequest req)
    {
        CurrentUser.Require(_current.EventiPrivs(), Perm.Insert);
        // A null Edits object is replaced by an empty DuplicaEdits, so the copy is made with no
        // field changes; options come from the body, not the query.
        var r = _duplica.Duplicate(id, req.Options, req.Edits ?? new DuplicaEdits(), _current.RequireUser().Id);
        return Ok(new { id = r.NewEventoId, nroEvento = r.Nro });
    }

    // Preview della duplica.
    // date=YYYY-MM-DD per gli eventi ricorrenti (null = oggi).
    [HttpGet("{id:int}/duplica/preview")]
    public IActionResult DuplicaPreview(int id,
        [FromQuery] string? date, [FromQuery] bool riferimenti, [FromQuery] bool cdata, [FromQuery] bool note)
    {
        CurrentUser.Require(_current.EventiPrivs(), Perm.Insert);
        // The preview parses its options with the same helper as the seed endpoint, so both use
        // the same copy date and flags.
        var opts = DuplicaOptionsFrom(date, riferimenti, cdata, note);
        return Ok(_duplica.Preview(id, opts));
    }

    /// <summary>Prefill del dialog Duplica.</summary>
    [HttpGet("{id:int}/duplica/seed")]
    public IActionResult DuplicaSeedGet(int id,
        [FromQuery] string? date, [FromQuery] bool riferimenti, [FromQuery] bool cdata, [FromQuery] bool note)
    {
        var privs = _current.EventiPrivs();
        CurrentUser.Require(privs, Perm.Insert);
        // The seed uses the caller's id and DatiP, so it reflects the data fields this user may
        // see.
        var seed = _duplicaSeed.Build(id, DuplicaOptionsFrom(date, riferimenti, cdata, note),
            _current.RequireUser().Id, privs.DatiP);
        // A null seed means the source event was not found, which gives 404; otherwise the seed is
        // copied with a with-expression whose nested Testata has CanEditRestricted forced to true,
        // leaving the original record untouched.
        if (seed is null) return NotFound();
        // Duplicato = nuovo documento: i campi ristretti sono aperti.
        return Ok(seed with { Testata = seed.Testata with { CanEditRestricted = true } });
    }

    /// <summary>Le opzioni della duplica dalla querystring (data=YYYY-MM-DD per
    /// gli eventi ricorrenti, altrimenti oggi).</summary>
    private static DuplicaOptions DuplicaOptionsFrom(string? date,
        bool riferimenti, bool cdata, bool note)
    {
        // Parsing uses the invariant culture, so a YYYY-MM-DD string yields that day at midnight
        // regardless of server locale; a null, empty or unparseable value falls back to
        // DateTime.Today. Other invariant formats, with a time for instance, are also accepted.
        var copyDate = DateTime.TryParse(date, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out var d) ? d : DateTime.Today;
        return new DuplicaOptions(copyDate, riferimenti, cdata, note);
    }

    [HttpGet("classe/{idClasse:int}")]
    public IActionResult Classe(int idClasse)
    {
        // Access to a class is layered: Execute privilege, then the hidden-class gate, then
        // per-user class visibility; any failing gate stops the request before the class is read.
        _current.RequireEventi(Perm.Execute);
        _hidden.EnsureClasseVisible(idClasse);
        var userId = _current.RequireUser().Id;
        _classGate.EnsureEventiClasseVisible(idClasse, userId);

        var c = _repo.FindClasse(idClasse);
        if (c is null) return NotFound();
        // CanOpenModelli needs both the template Execute privilege and template-class visibility;
        // the && short-circuits, so the visibility query is skipped when the privilege is missing.
        var canModelli = _current.ModelliEventiPrivs().Execute && _classGate.IsModelliClasseVisible(idClasse, userId);
        return Ok(c with { CanOpenModelli = canModelli });
    }

    /// <summary>Anagrafica Eventi: con classe → la classe; senza → TUTTE le classi
    /// visibili. includeClosed include gli eventi chiusi.</summary>
    [HttpGet("")]
    public List<EventoSummary> List([FromQuery] int? idClasse, [FromQuery] bool includeClosed = false)
    {
        _current.RequireEventi(Perm.Execute);
        var userId = _current.RequireUser().Id;
        var pers1 = _current.HasEventiPers1();
        // Without a class id the per-class gate is not called; the repository gets the user id and
        // Pers1 flag instead and returns rows across classes.
        if (idClasse is null) return _repo.FindAllEventi(userId, pers1, includeClosed);
        _classGate.EnsureEventiClasseVisible(idClasse.Value, userId);
        return _repo.FindEventiByClasse(idClasse.Value, userId, pers1, includeClosed);
    }

    [HttpGet("{id:int}")]
    public IActionResult Detail(int id)
    {
        _current.RequireEventi(Perm.Execute);
        var userId = _current.RequireUser().Id;
        // The event is read for this user; null gives 404.
        var d = _repo.FindEvento(id, userId);
        if (d is null) return NotFound();
        var pers1 = _current.HasEventiPers1();
        // Responsibility is a plain id comparison with IdUtenteResp; CanEditRestricted is granted
        // to Pers1 holders or the responsabile, and CanChiudi also weighs the event's
        // RuoloChiusura.
        var isResp = userId == d.IdUtenteResp;
        return Ok(d with
        {
            CanEditRestricted = pers1 || isResp,
            CanChiudi = EventoCloseOffer.CanClose(pers1, isResp, d.RuoloChiusura),
        });
    }

    [HttpGet("{id:int}/public-info")]
    public IActionResult PublicInfo(int id)
    {
        _current.RequireEventi(Perm.Execute);
        // The lookup has three outcomes: NotFound gives 404, NoContent gives 204, and otherwise
        // Info is present, hence the null-forgiving access below.
        var lookup = _repo.FindPublicInfo(id);
        if (lookup.Answer == PublicInfoAnswer.NotFound) return NotFound();
        if (lookup.Answer == PublicInfoAnswer.NoContent) return NoContent();
        var info = lookup.Info!;
        // Pers1 holders count as responsible here too; only they get the class's selectable public
        // statuses, others get an empty list and isResp false.
        var isResp = _current.HasEventiPers1() || _current.RequireUser().Id == info.IdUtenteResp;
        var statuses = isResp ? _repo.FindPublicStatusesForClass(info.IdClasse) : new List<LookupItem>();
        return Ok(new EventoPublicInfoView(info.Guid, info.StatusId, info.StatusDescr, info.Notes,
            info.ModelloId, isResp, statuses));
    }

    [HttpPut("{id:int}/public-info")]
    public IActionResult SavePublicInfo(int id, [FromBody] EventoPublicInfoForm form)
    {
        _current.RequireEventi(Perm.Update);
        // The user id and Pers1 flag are passed down so the write service can apply its own
        // permission rule for the status and notes.
        _write.SavePublicInfo(id, form.IdEvaPublicStatus, form.Notes,
            _current.RequireUser().Id, _current.HasEventiPers1());
        return NoContent();
    }

    [HttpGet("{id:int}/workflow")]
    public IActionResult Workflow(int id)
    {
        _current.RequireEventi(Perm.Execute);
        // A missing workflow graph gives 404.
        var g = _repo.FindWorkflow(id);
        return g is null ? NotFound() : Ok(g);
    }

    [HttpGet("{id:int}/disposizioni")]
    public List<EventoDisposizione> Disposizioni(int id)
    {
        _current.RequireEventi(Perm.Execute);
        // Returns the event's disposizioni list directly, serialized as the response body.
        return _repo.FindDisposizioni(id);
    }

    /// <summary>Firma semplice (Sì/No) di una disposizione. 0 righe = già firmata (conflitto).
    /// La risposta porta l'eventuale offerta di chiusura evento; se la lettura
    /// dell'offerta fallisce la firma vale comunque → OK con CanChiudi=false.</summary>
    [HttpPost("{id:int}/disposizioni/{aid:int}/firma-semplice")]
    public IActionResult FirmaSemplice(int id, int aid, [FromBody] EventoFirmaSemplice form, [FromQuery] bool calendar = false)
    {
        // Order matters: privilege, then the close gate for this disposizione with the calendar
        // flag, then the esito check. Only the exact strings "Y" and "N" pass, case-sensitively,
        // so a wrong value never reaches the write.
        _current.RequireEventi(Perm.Update);
        _closeGate.Require(aid, calendar);
        if (form.Esito != "Y" && form.Esito != "N")
            throw ApiException.Validation("esito", "Esito non valido");
        var userId = _current.RequireUser().Id;
        var n = _dispWrite.FirmaSemplice(id, aid, form, userId);
        // Zero affected rows means another signature got there first, reported as 409.
        if (n == 0) throw ApiException.Conflict("La disposizione è già stata firmata.");
        // The signature is already saved at this point, so a failure while reading the close offer
        // must not turn into an error: it is logged and the response says the event cannot be
        // closed.
        try { return Ok(_repo.FindCloseOffer(id, userId, _current.HasEventiPers1())); }
        catch (Exception ex)
        {
            _log.LogError(ex, "Close offer read failed after the firma of disposition {Aid} (evento {Id})", aid, id);
            return Ok(new EventoFirmaSempliceResult(false, null, null));
        }
    }

    /// <summary>Riapre una DISPOSIZIONE chiusa. Editability via DisposizioneScopeFilter.</summary>
    [HttpPost("{id:int}/disposizioni/{aid:int}/riapri")]
    public IActionResult RiapriDisposizione(int id, int aid)
    {
        _current.RequireEventi(Perm.Update);
        // Zero rows gives 404.
        var n = _dispWrite.ReopenDisposizione(id, aid, _current.RequireUser().Id);
        return n != 0 ? NoContent() : NotFound();
    }

    /// <summary>Correzione della data di chiusura di una disposizione.
    /// Visibilità via DisposizioneScopeFilter.</summary>
    [HttpPost("{id:int}/disposizioni/{aid:int}/data-chiusura")]
    public IActionResult CambiaDataChiusuraDisposizione(int id, int aid, [FromBody] ClosureDateInput body)
    {
        _current.RequireEventi(Perm.Update);
        // The pattern match rejects a null body and a missing value for either date with one
        // validation error keyed on dataEffettiva. Both the new date and the previous one are
        // required, and the previous one is passed to the write with it.
        if (body?.Data is not { } data || body.Precedente is not { } prec)
            throw ApiException.Validation("dataEffettiva", "Indica la data di chiusura.");
        var n = _dispWrite.ChangeClosureDate(id, aid, data, prec, _current.RequireUser().Id,
            _current.HasEventiPers1());
        return n != 0 ? NoContent() : NotFound();
    }

    /// <summary>Opzioni firma workflow di una disposizione.</summary>
    [HttpGet("{id:int}/disposizioni/{aid:int}/firma-workflow")]
    public IActionResult FirmaWorkflowOptions(int id, int aid)
    {
        _current.RequireEventi(Perm.Execute);
        // A null options result gives 404.
        var r = _repo.FindFirmaWorkflowOptions(id, aid);
        return r is null ? NotFound() : Ok(r);
    }

    /// <summary>Fratelli del result multiplo, per la conferma della firma multipla.</summary>
    [HttpGet("{id:int}/disposizioni/{aid:int}/firma-workflow/multiple")]
    public IActionResult FirmaWorkflowMultiple(int id, int aid, [FromQuery] int resultId)
    {
        _current.RequireEventi(Perm.Execute);
        // resultId picks the multiple result whose sibling disposizioni are returned for
        // confirmation.
        return Ok(_repo.FindFirmaMultipleSeeds(id, aid, resultId));
    }

    /// <summary>Pannello destinatari del passo successivo di QUESTO result.</summary>
    [HttpGet("{id:int}/disposizioni/{aid:int}/firma-workflow/next")]
    public IActionResult FirmaWorkflowNext(int id, int aid, [FromQuery] int resultId)
    {
        _current.RequireEventi(Perm.Execute);
        // Returns the recipients panel for the step that follows resultId; null gives 404.
        var r = _repo.FindFirmaNextInfo(id, aid, resultId);
        return r is null ? NotFound() : Ok(r);
    }

    /// <summary>Campi dati nel pannello firma workflow; sola lettura.</summary>
    [HttpGet("{id:int}/disposizioni/{aid:int}/firma-workflow/cdata")]
    public IActionResult FirmaWorkflowCdata(int id, int aid, [FromQuery] int resultId)
    {
        var privs = _current.EventiPrivs();
        CurrentUser.Require(privs, Perm.Execute);
        var userId = _current.RequireUser().Id;
        // The fields are read with the caller's DatiP, so visibility follows the same rule as the
        // event's custom data tab.
        return Ok(_cdata.ForEventoWorkflow(id, resultId, userId, privs.DatiP));
    }

    /// <summary>Firma un passo del workflow.</summary>
    [HttpPost("{id:int}/disposizioni/{aid:int}/firma-workflow")]
    public IActionResult FirmaWorkflow(int id, int aid, [FromBody] EventoFirmaWorkflow form, [FromQuery] bool calendar = false)
    {
        var privs = _current.EventiPrivs();
        CurrentUser.Require(privs, Perm.Update);
        _closeGate.Require(aid, calendar);
        // The write returns a result object rather than a row count: when Ok is false its
        // Message, or a generic message, becomes a 409; on success the whole result is returned.
        var r = _dispWrite.FirmaWorkflow(id, aid, form, _current.RequireUser().Id, privs.DatiP);
        if (!r.Ok) throw ApiException.Conflict(r.Message ?? "Firma non riuscita.");
        return Ok(r);
    }

    /// <summary>Conferma la firma di una disposizione sorella del result multiplo
    /// (0 righe = ultima disposizione aperta del passo → conflitto).</summary>
    [HttpPost("{id:int}/disposizioni/{aid:int}/firma-multiple-sibling")]
    public IActionResult FirmaMultipleSibling(int id, int aid, [FromBody] FirmaMultipleSiblingForm form, [FromQuery] bool calendar = false)
    {
        _current.RequireEventi(Perm.Update);
        _closeGate.Require(aid, calendar);
        // A null body is allowed and just means no note. Zero rows means the target was the last
        // open disposizione of the step, which must be closed through the esito path instead.
        var n = _dispWrite.FirmaMultipleSibling(id, aid, form?.Note, _current.RequireUser().Id);
        return n != 0 ? NoContent()
            : throw ApiException.Conflict("Questa è l'ultima disposizione aperta del passo: usare la chiusura con esito.");
    }

    /// <summary>Undo dello stato workflow di un result.</summary>
    [HttpPost("{id:int}/disposizioni/{aid:int}/rollback")]
    public IActionResult Rollback(int id, int aid)
    {
        _current.RequireEventi(Perm.Update);
        // Zero rows gives 404.
        var n = _dispWrite.Rollback(id, aid, _current.RequireUser().Id, _current.HasEventiPers1());
        return n != 0 ? NoContent() : NotFound();
    }

    /// <summary>Riapre l'evento chiuso.</summary>
    [HttpPost("{id:int}/riapri")]
    public IActionResult RiapriEvento(int id)
    {
        _current.RequireEventi(Perm.Update);
        // Reopening is gated by the same close permission as closing; ReopenEvento returns false
        // when the event is not closed, which becomes a 409.
        RequireCanChiudi(id);
        return _dispWrite.ReopenEvento(id) ? NoContent() : throw ApiException.Conflict("L'evento non è chiuso.");
    }

    /// <summary>Opzioni per la chiusura esplicita dell'evento.</summary>
    [HttpGet("{id:int}/chiudi-options")]
    public IActionResult ChiudiEventoOptionsGet(int id)
    {
        var privs = _current.EventiPrivs();
        CurrentUser.Require(privs, Perm.Execute);
        // Options depend on the caller and DatiP; null gives 404.
        var opt = _repo.FindChiudiEventoOptions(id, _current.RequireUser().Id, privs.DatiP);
        return opt is null ? NotFound() : Ok(opt);
    }

    [HttpPost("{id:int}/chiudi")]
    public IActionResult ChiudiEvento(int id, [FromBody] ChiudiEventoInput form)
    {
        var privs = _current.EventiPrivs();
        CurrentUser.Require(privs, Perm.Update);
        // The close permission is enforced on the server before the write; a null body only means
        // no Gravita is sent.
        RequireCanChiudi(id);
        _dispWrite.ChiudiEvento(id, form?.Gravita, _current.RequireUser().Id, privs.DatiP);
        return NoContent();
    }

    // Chiusura/riapertura per la via esplicita: il server fa rispettare l'offerta
    private void RequireCanChiudi(int id)
    {
        // A missing grant gives 404; otherwise EnsureCanClose gets the Pers1 flag and the grant's
        // responsible and closing-role flags. Its call is used only for its effect, so a denial
        // must surface as an exception.
        var grant = _repo.FindCloseGrant(id, _current.RequireUser().Id)
            ?? throw ApiException.NotFound("Evento non trovato.");
        EventoCloseOffer.EnsureCanClose(_current.HasEventiPers1(), grant.Item1, grant.Item2);
    }

    [HttpGet("{id:int}/elimina-precheck")]
    public IActionResult EliminaPrecheck(int id)
    {
        _current.RequireEventi(Perm.Delete);
        // A null reason means deletion is allowed; otherwise the reason is returned as the message
        // with allowed false, without throwing.
        var reason = _delete.DeleteBlockReason(id);
        return Ok(new { allowed = reason is null, message = reason });
    }

    [HttpDelete("{id:int}")]
    public IActionResult EliminaEvento(int id)
    {
        _current.RequireEventi(Perm.Delete);
        // The user id is passed to the delete service; the response is 204.
        _delete.Delete(id, _current.RequireUser().Id);
        return NoContent();
    }

    [HttpGet("{id:int}/disposizioni/lookups")]
    public IActionResult DisposizioniLookups(int id)
    {
        _current.RequireEventi(Perm.Execute);
        // Lookups for the disposizioni tab of this event.
        return Ok(_repo.FindDisposizioniLookups(id));
    }

    /// <summary>Notifiche ad altri della disposizione.</summary>
    [HttpGet("{id:int}/disposizioni/{aid:int}/notifiche/altri")]
    public IActionResult LoadNotificheAltri(int id, int aid)
    {
        _current.RequireEventi(Perm.Execute);
        // The recipients' data version is published before the list is loaded; clients send it
        // back on save, where SentVersion reads it.
        DataVersionHttp.PublishVersion(this, _dispWrite.AltriRecipientsVersion(aid));
        return Ok(_dispWrite.LoadAltriRecipients(aid));
    }

    [HttpPost("{id:int}/disposizioni/{aid:int}/notifiche/altri")]
    public IActionResult SaveNotificheAltri(int id, int aid, [FromBody] List<NotificaAltroRecipient> recipients)
    {
        _current.RequireEventi(Perm.Update);
        // A null body is treated as an empty recipient list; the write receives the version the
        // client sent and returns the new version, which is published back, plus the before and
        // after versions in the body.
        var r = _dispWrite.SaveAltriRecipientsVersioned(id, aid, recipients ?? new(), _current.RequireUser().Id,
            DataVersionHttp.SentVersion(this)); // O7: salva con la versione attesa
        DataVersionHttp.PublishVersion(this, r.RecipientsVersion);
        return Ok(new { notifyOthers = r.NotifyOthers, versionBefore = r.VersionBefore, versionAfter = r.VersionAfter });
    }

    /// <summary>Avvisi inviabili per le "Risposte previste" della checklist.</summary>
    [HttpGet("{id:int}/disposizioni/notifiche/dipendenti")]
    public IActionResult NotificaDipendenti(int id)
    {
        _current.RequireEventi(Perm.Execute);
        // Returns the notices that can be sent for the checklist's expected answers.
        return Ok(_repo.FindNotificaDipendenti());
    }

    /// <summary>Destinatari espliciti delle checkbox "Risposte previste".</summary>
    [HttpGet("{id:int}/disposizioni/notifiche/contatti")]
    public IActionResult NotificaContatti(int id)
    {
        _current.RequireEventi(Perm.Execute);
        // Returns the explicit recipient contacts for the expected-answer checkboxes.
        return Ok(_repo.FindNotificaContatti());
    }

    [HttpPost("{id:int}/disposizioni/validate")]
    public IActionResult ValidateDisposizioni(int id, [FromBody] DisposizioniValidateBody body)
    {
        _current.RequireEventi(Perm.Update);
        // A null body or null Rows gives an empty list; the reference date is the body's
        // DataEvento when sent, else the stored event date.
        var rows = body?.Rows ?? new();
        // Data di riferimento: quella della form di duplica se presente, altrimenti quella dell'evento.
        var v = DisposizioniValidator.ValidateWithFields(rows, body?.DataEvento ?? _repo.FindEventDate(id));
        // The validator's own error list is extended in place with deliverability errors from the
        // repository, so one list holds both kinds; fields come only from the validator.
        var serverErrors = v.Errors;
        serverErrors.AddRange(_repo.DeliverabilityErrors(id, rows, body?.References));
        return Ok(new { errors = serverErrors, fields = v.Fields });
    }

    /// <summary>Destinatari reali della notifica email automatica della disposizione.</summary>
    [HttpPost("{id:int}/disposizioni/notifica-destinatari")]
    public NotificaDestinatariResult NotificaDestinatari(int id, [FromBody] NotificaDestinatariBody body)
    {
        _current.RequireEventi(Perm.Execute);
        // A null body sends null references and responsabile, and IsFunction defaults to false.
        return _repo.NotificaDestinatari(id, body?.References, body?.IdRespAttivita, body?.IsFunction ?? false);
    }

    [HttpPost("{id:int}/disposizioni")]
    public IActionResult CreateDisposizione(int id, [FromBody] EventoDisposizioneForm form)
    {
        _current.RequireEventi(Perm.Update);
        // Reading the event's class id doubles as an existence check, so a missing event gives 404
        // before anything is created.
        if (_repo.FindClasseId(id) is null) return NotFound();
        return Ok(new { id = _dispWrite.Create(id, form, _current.RequireUser().Id) });
    }

    [HttpPut("{id:int}/disposizioni/{aid:int}")]
    public IActionResult UpdateDisposizione(int id, int aid, [FromBody] EventoDisposizioneForm form)
    {
        _current.RequireEventi(Perm.Update);
        // Zero rows gives 404.
        var n = _dispWrite.Update(id, aid, form, _current.RequireUser().Id);
        return n != 0 ? NoContent() : NotFound();
    }

    [HttpDelete("{id:int}/disposizioni/{aid:int}")]
    public IActionResult DeleteDisposizione(int id, int aid)
    {
        _current.RequireEventi(Perm.Update);
        // Zero rows gives 404.
        var n = _dispWrite.Delete(id, aid);
        return n != 0 ? NoContent() : NotFound();
    }

    [HttpPost("{id:int}/disposizioni/{aid:int}/move-up")]
    public IActionResult MoveDisposizioneUp(int id, int aid)
    {
        _current.RequireEventi(Perm.Update);
        // A false result, for example when the move cannot be made, becomes a 409.
        return _dispWrite.Move(id, aid, up: true) ? NoContent() : throw ApiException.Conflict("Impossibile spostare la disposizione.");
    }

    [HttpPost("{id:int}/disposizioni/{aid:int}/move-down")]
    public IActionResult MoveDisposizioneDown(int id, int aid)
    {
        _current.RequireEventi(Perm.Update);
        // Same rule as move-up, in the other direction.
        return _dispWrite.Move(id, aid, up: false) ? NoContent() : throw ApiException.Conflict("Impossibile spostare la disposizione.");
    }

    [HttpPost("{id:int}/disposizioni/{aid:int}/duplica")]
    public IActionResult DuplicaDisposizione(int id, int aid)
    {
        _current.RequireEventi(Perm.Update);
        // A returned id of 0 means nothing was copied and gives 404; otherwise the new id is
        // returned.
        var newAid = _dispWrite.Duplicate(id, aid, _current.RequireUser().Id);
        return newAid != 0 ? Ok(new { id = newAid }) : NotFound();
    }

    /// <summary>Inserisci DOPO = INSERT di una blank nel result del sibling.</summary>
    [HttpPost("{id:int}/disposizioni/{aid:int}/inserisci")]
    public IActionResult InserisciDisposizione(int id, int aid)
    {
        _current.RequireEventi(Perm.Update);
        // Same 0-means-404 rule as duplication.
        var newAid = _dispWrite.InsertAt(id, aid, _current.RequireUser().Id);
        return newAid != 0 ? Ok(new { id = newAid }) : NotFound();
    }

    [HttpPost("{id:int}/disposizioni/{aid:int}/duplica-multiple")]
    public IActionResult DuplicaMultiple(int id, int aid)
    {
        _current.RequireEventi(Perm.Update);
        // Same 0-means-404 rule for the new disposizione id.
        var newAid = _dispWrite.DuplicateMultiple(id, aid, _current.RequireUser().Id);
        return newAid != 0 ? Ok(new { id = newAid }) : NotFound();
    }

    [HttpPost("{id:int}/disposizioni/{aid:int}/elimina-multiple")]
    public IActionResult EliminaMultiple(int id, int aid)
    {
        _current.RequireEventi(Perm.Update);
        // Zero rows gives 404.
        var n = _dispWrite.DeleteMultiple(id, aid);
        return n != 0 ? NoContent() : NotFound();
    }

    /// <summary>Nuova disposizione dal passo già selezionato.</summary>
    [HttpPost("{id:int}/disposizioni/aggiungi-multiple")]
    public IActionResult AggiungiMultiple(int id, [FromQuery] int idStep)
    {
        _current.RequireEventi(Perm.Update);
        // The step comes from the query; an id of 0 back gives 404.
        var newAid = _dispWrite.AddMultipleFromStep(id, idStep, _current.RequireUser().Id);
        return newAid != 0 ? Ok(new { id = newAid }) : NotFound();
    }

    [HttpPost("{id:int}/disposizioni/save")]
    public IActionResult SaveDisposizioni(int id, [FromBody] DisposizioniSaveInput input)
    {
        _current.RequireEventi(Perm.Update);
        // The class-id lookup is the existence check; null Rows or Known become empty lists before
        // SaveAll.
        if (_repo.FindClasseId(id) is null) return NotFound();
        _dispWrite.SaveAll(id, input?.Rows ?? new(), input?.Known ?? new(), _current.RequireUser().Id);
        return NoContent();
    }

    [HttpGet("{id:int}/disposizioni/{aid:int}/domande")]
    public IActionResult Domande(int id, int aid)
    {
        _current.RequireEventi(Perm.Execute);
        // The checklist's data version is published with the answers, and the save below checks
        // it.
        DataVersionHttp.PublishVersion(this, _dispWrite.DomandeVersion(aid)); // O7
        return Ok(_repo.FindDomande(id, aid));
    }

    /// <summary>Salvataggio delle risposte della checklist, con controllo di versione.</summary>
    [HttpPut("{id:int}/disposizioni/{aid:int}/domande")]
    public IActionResult SaveDomande(int id, int aid, [FromBody] List<ChecklistAnswer> answers)
    {
        _current.RequireEventi(Perm.Update);
        // The close gate runs before the write with no calendar flag; SaveDomande takes the
        // client's sent version and returns the new one, which is published back. A null answer
        // list becomes empty.
        _closeGate.Require(aid);
        DataVersionHttp.PublishVersion(this,
            _dispWrite.SaveDomande(aid, answers ?? new(), DataVersionHttp.SentVersion(this))); // O7 optimistic-lock
        return NoContent();
    }

    /// <summary>Editor checklist: riscrive le DOMANDE del passo e le risposte collegate.</summary>
    /// <param name="calendar">Scrittura dal calendario: gate dedicato
    /// RequireChecklistFromCalendar</param>
    [HttpPut("{id:int}/disposizioni/{aid:int}/checklist")]
    public IActionResult SaveChecklist(int id, int aid, [FromBody] ChecklistSaveInput input,
        [FromQuery] bool calendar = false)
    {
        _current.RequireEventi(Perm.Update);
        // The calendar flag both picks the gate and is forwarded to SaveChecklist; null Questions
        // or Known become empty lists.
        RequireChecklistWrite(aid, calendar);
        _dispWrite.SaveChecklist(id, aid, input?.Questions ?? new(), input?.Known ?? new(), calendar);
        return NoContent();
    }

    // Eventi child ancora pending della disposizione.
    [HttpGet("{id:int}/disposizioni/{aid:int}/pending-child-eventi")]
    public List<PendingChildEvento> PendingChildEventi(int id, int aid)
    {
        _current.RequireEventi(Perm.Execute);
        // Lists child events of the disposizione that are still pending.
        return _repo.PendingChildEventi(id, aid);
    }

    [HttpPost("{id:int}/disposizioni/{aid:int}/domande/{did:int}/revert-child-esito")]
    public IActionResult RevertChildEsito(int id, int aid, int did, [FromBody] RevertChildEsitoInput input,
        [FromQuery] bool calendar = false)
    {
        _current.RequireEventi(Perm.Update);
        // The expected esito must be positive, checked before the gate; PreviousEsito is passed
        // through unchanged.
        if (input is null || input.ExpectedEsito <= 0)
            throw ApiException.Validation("expectedEsito", "Esito mancante.");
        RequireChecklistWrite(aid, calendar);

        _dispWrite.RevertChildEsito(id, aid, did, input.ExpectedEsito, input.PreviousEsito);
        return NoContent();
    }

    private void RequireChecklistWrite(int aid, bool calendar)
    {
        // A calendar write uses only the calendar-specific checklist gate and returns early, so
        // the standard Require is not applied as well.
        if (calendar)
        {
            _closeGate.RequireChecklistFromCalendar(aid);
            return;
        }

        _closeGate.Require(aid);
    }

    [HttpGet("{id:int}/costi")]
    public List<EventoCostoRiga> Costi(int id)
    {
        _current.RequireEventi(Perm.Execute);
        // Returns the cost rows of the event.
        return _repo.FindCosti(id);
    }

    // Mutazioni VERSIONATE: la versione nuova torna al client.
    [HttpPost("{id:int}/costi")]
    public IActionResult CreateCosto(int id, [FromBody] EventoCostoForm form)
    {
        _current.RequireEventi(Perm.Update);
        if (_repo.FindClasseId(id) is null) return NotFound();
        // CreateVersioned returns the new cost id with the cost data version; the version is
        // published and the id goes in the body.
        var (costoId, version) = _costiWrite.CreateVersioned(id, form, _current.RequireUser().Id);
        DataVersionHttp.PublishVersion(this, version); // O7
        return Ok(new { id = costoId });
    }

    [HttpPut("{id:int}/costi/{costoId:int}")]
    public IActionResult UpdateCosto(int id, int costoId, [FromBody] EventoCostoForm form)
    {
        _current.RequireEventi(Perm.Update);
        // The update checks the client's sent version and returns the new one, which is published
        // back.
        DataVersionHttp.PublishVersion(this,
            _costiWrite.Update(id, costoId, form, DataVersionHttp.SentVersion(this), _current.RequireUser().Id)); // O7
        return NoContent();
    }

    [HttpDelete("{id:int}/costi/{costoId:int}")]
    public IActionResult DeleteCosto(int id, int costoId)
    {
        _current.RequireEventi(Perm.Update);
        // The delete also checks the sent version; no new version is published.
        _costiWrite.Delete(id, costoId, DataVersionHttp.SentVersion(this));
        return NoContent();
    }

    [HttpPost("{id:int}/costi/validate")]
    public IActionResult ValidateCosti(int id, [FromBody] List<EventoCostoForm> rows)
    {
        _current.RequireEventi(Perm.Update);
        // Maps cost type to its articolo flag. A row counts as an articolo type only when it has a
        // type id, that id is in the map and its flag is true.
        var articoloByTipo = _repo.FindTipoCostoArticoloFlags();
        var typed = (rows ?? new()).Select(r =>
        {
            var articolo = r.IdTipoCosto is { } t && articoloByTipo.TryGetValue(t, out var art) && art;
            // A null type becomes 0 and gives articolo false; a null or 0 IdArticolo gives false
            // for having an articolo, while 5 gives true.
            return new CostoToValidate(r.IdTipoCosto ?? 0, articolo, (r.IdArticolo ?? 0) > 0, r.Ore, r.Prezzo);
        }).ToList();
        // Only the validator's errors and fields are returned; nothing is saved.
        var v = CostiValidator.ValidateWithFields(typed);
        return Ok(new { errors = v.Errors, fields = v.Fields });
    }

    /// <summary>Dati personalizzati a livello evento.</summary>
    [HttpGet("{id:int}/cdata")]
    public IActionResult Cdata(int id)
    {
        var privs = _current.EventiPrivs();
        CurrentUser.Require(privs, Perm.Execute);
        // The class-id lookup is the existence check; fields are read for the caller with DatiP.
        if (_repo.FindClasseId(id) is null) return NotFound();
        var userId = _current.RequireUser().Id;
        return Ok(_cdata.ForEvento(id, userId, privs.DatiP));
    }

    [HttpPut("{id:int}/cdata")]
    public IActionResult SaveCdata(int id, [FromBody] List<CdataValueIn> values)
    {
        var privs = _current.EventiPrivs();
        CurrentUser.Require(privs, Perm.Update);
        if (_repo.FindClasseId(id) is null) return NotFound();
        var userId = _current.RequireUser().Id;
        // Stesso gate di Cdata(): solo i campi modificabili
        var editable = _cdata.EditableFieldIdsForEvento(id, userId, privs.DatiP);
        _cdataWrite.Save(14, id, values, editable, userId);
        return NoContent();
    }

    /// <summary>Liste della tab Evento per la classe dell'evento.</summary>
    [HttpGet("{id:int}/lookups")]
    public IActionResult Lookups(int id)
    {
        _current.RequireEventi(Perm.Execute);
        // Lists are per class, so the event's class id is resolved first; null gives 404.
        var classeId = _repo.FindClasseId(id);
        if (classeId is null) return NotFound();
        var lk = _repo.FindLookups(classeId.Value, _current.RequireUser().Id,
            _current.HasEventiPers1());
        return Ok(lk);
    }

    [HttpPut("{id:int}")]
    public IActionResult Update(int id, [FromBody] EventoForm form)
    {
        _current.RequireEventi(Perm.Update);
        // ResyncAnteprima runs after the update so it works from the saved data; if Update throws,
        // it is not reached.
        _write.Update(id, form, _current.RequireUser().Id, _current.HasEventiPers1());
        _repo.ResyncAnteprima(id);
        return NoContent();
    }

    /// <summary>Data di chiusura della disposizione e data precedente; entrambe obbligatorie.</summary>
    public sealed record ClosureDateInput(DateTime? Data, DateTime? Precedente);

    /// <summary>Body del validate delle disposizioni; DataEvento è la data
    /// della form di duplica, se presente</summary>
    public sealed record DisposizioniValidateBody(List<DisposizioneToValidate> Rows,
        StagedReferences References, DateTime? DataEvento = null);

    /// <summary>Destinatari della notifica automatica di una disposizione: riferimenti
    /// + responsabile del passo; IsFunction indica se il responsabile è una funzione</summary>
    public sealed record NotificaDestinatariBody(StagedReferences References,
        int? IdRespAttivita = null, bool IsFunction = false);
}
