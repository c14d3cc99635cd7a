/*
 * Serves the api/eventi HTTP API for events: creating them from a template, duplicating them,
 * reading them, closing, reopening and deleting them, and managing their disposizioni (signatures,
 * workflow steps, ordering, notification recipients, checklists), costs and additional data. Each
 * action first checks a privilege of the current user (Insert, Execute, Update or Delete) through
 * CurrentUser, then hands the work to one of the repositories or services injected through the
 * primary constructor; the controller keeps no state of its own between requests. Several read and
 * write endpoints exchange a data version with the client through DataVersionHttp: reads publish
 * the current version, and writes pass on the version the client sent and publish the one they get
 * back. Writes that report zero affected rows, or a zero new id, become 404 or 409 responses.
 */
using Microsoft.AspNetCore.Mvc;
using Syrilio.Auth;
using Syrilio.Cdata;
using Syrilio.Common;
using Syrilio.Evento.Creation;
using Syrilio.Evento.Duplica;

namespace Syrilio.Evento;

/// <summary>
/// The three service filters are resolved from dependency injection and wrap every action below, so
/// they run before the action's own privilege check.
/// </summary>
[ApiController]
[Route("api/eventi")]
[ServiceFilter(typeof(DisposizioneScopeFilter))]
[ServiceFilter(typeof(EventoVisibleFilter))]
[ServiceFilter(typeof(RecordOpenFilter))]
public sealed class EventiController(
	EventiRepository repo,
	CurrentUser current,
	CdataRepository cdata,
	CdataWriteService cdataWrite,
	EventiWriteService write,
	Syrilio.Evento.CostiWriteRepository costiWrite,
	Syrilio.Evento.DisposizioniWriteRepository dispWrite,
	EventoCreationService creation,
	EventoCreationLookupsRepository creationLookups,
	EventoDeleteService delete,
	EventoChildSpawner childSpawner,
	EventoDuplicaService duplica,
	DuplicaSeedBuilder duplicaSeed,
	SourceRefResolver sourceRef,
	DisposizioneCloseGate closeGate,
	EventoWebStartService webStart,
	Company.CompanyRepository company,
	HiddenClassGate hidden,
	EventoClassGate classGate,
	Microsoft.Extensions.Logging.ILogger<EventiController> log) : ControllerBase
{
	[HttpGet("nuovo/lookups")]
	public NuovoEventoLookups NuovoLookups([FromQuery] int? classe, [FromQuery] bool quickStart = false, [FromQuery] int? sourceKord = null, [FromQuery] int? sourceTipo = null)
	{
		// Lookups for the "new event" form need the Insert right; the user id and the
		// HasEventiPers1 flag are passed so the lookup can limit what it offers to this user.
		current.RequireEventi(Perm.Insert);
		return creationLookups.Find(current.RequireUser().Id, current.HasEventiPers1(), classe, quickStart, sourceKord, sourceTipo);
	}

	[HttpGet("nuovo/web-start")]
	public IActionResult WebStart([FromQuery] int modelloId)
	{
		current.RequireEventi(Perm.Insert);
		// The company's configured web base URL is passed together with the request scheme and
		// host; a missing host value becomes an empty string, so Resolve never receives null for
		// it.
		var baseUrl = AppBaseUrl.Resolve(company.GetWebBaseUrl(), Request.Scheme, Request.Host.Value ?? string.Empty);
		return Ok(new { url = webStart.UrlFor(current.RequireUser().Id, current.HasEventiPers1(), modelloId, baseUrl) });
	}

	[HttpGet("nuovo/modello/{templateId:int}")]
	public IActionResult NuovoModello(int templateId)
	{
		current.RequireEventi(Perm.Insert);
		var m = creationLookups.FindModelloById(templateId);
		// An unknown template id gives 404 instead of an empty body.
		return m is null ? NotFound() : Ok(m);
	}

	[HttpGet("nuovo/resolve-responsabile")]
	public IActionResult ResolveResponsabile([FromQuery] int modelloId)
	{
		current.RequireEventi(Perm.Insert);
		// Resolves the responsabile for the given template, in the context of the calling user.
		return Ok(creation.ResolveResponsabile(modelloId, current.RequireUser().Id));
	}

	[HttpGet("nuovo/first-executor")]
	public IActionResult FirstExecutor([FromQuery] int modelloId)
	{
		current.RequireEventi(Perm.Insert);
		// Resolves the first executor from the template alone, without the user id.
		return Ok(creation.ResolveFirstExecutor(modelloId));
	}

	[HttpGet("nuovo/disposizioni-executors")]
	public IActionResult DisposizioniExecutors([FromQuery] int modelloId)
	{
		current.RequireEventi(Perm.Insert);
		// Resolves the executors of the template's disposizioni from the template alone.
		return Ok(creation.ResolveDisposizioniExecutors(modelloId));
	}

	[HttpGet("nuovo/mandatory-data")]
	public IActionResult MandatoryData([FromQuery] int modelloId)
	{
		// The privilege set is read once here because it is needed twice: to check Insert and to
		// pass the DatiP right on to the mandatory-data resolution.
		var privs = current.EventiPrivs();
		CurrentUser.Require(privs, Perm.Insert);
		return Ok(creation.ResolveMandatoryData(modelloId, current.RequireUser().Id, privs.DatiP));
	}

	[HttpGet("nuovo/source-reference")]
	public IActionResult SourceReference([FromQuery] int modelloId, [FromQuery] int sourceKord,
		[FromQuery] int tipoId, [FromQuery] int? chosenRefType)
	{
		CurrentUser.Require(current.EventiPrivs(), Perm.Insert);
		// Resolves the reference between the source record and the new event, using the reference
		// type the client chose when one is given.
		return Ok(sourceRef.Resolve(modelloId, sourceKord, tipoId, chosenRefType));
	}

	[HttpPost("")]
	public IActionResult Create([FromBody] EventoCreationInput input)
	{
		var privs = current.EventiPrivs();
		CurrentUser.Require(privs, Perm.Insert);
		var userId = current.RequireUser().Id;
		// A child spawn always goes from a pending child event; such events are not listed
		// by the templates the user can start on their own.
		if (input.ParentDomandaId is null
			&& !creationLookups.CanStartModello(userId, current.HasEventiPers1(), input.ModelloId))
			throw ApiException.Forbidden("Non si possiede il ruolo per creare eventi da questo modello");
		// Mandatory data is validated before Create is called, so the event is created only if
		// this validation returns normally.
		creation.ValidateMandatoryData(input, userId, privs.DatiP);
		var r = creation.Create(input, userId);
		// The creation result is reshaped into the idEvento / nro / publicInfoGuid payload the
		// client reads.
		return Ok(new { idEvento = r.IdEvento, nro = r.NroEvento, publicInfoGuid = r.PublicInfoGuid });
	}

	// ----- Duplica -----

	[HttpPost("{id:int}/duplica")]
	public IActionResult Duplica(int id, [FromBody] DuplicaRequest req)
	{
		CurrentUser.Require(current.EventiPrivs(), Perm.Insert);
		// When the client sends no edits, a DuplicaEdits with all ten fields null is used, so
		// Duplicate always receives a non-null edits object.
		var r = duplica.Duplicate(id, req.Options,
			req.Edits ?? new DuplicaEdits(null, null, null, null, null, null, null, null, null, null),
			current.RequireUser().Id);
		return Ok(new { idEvento = r.NewEventoId, nro = r.Nro });
	}

	[HttpGet("{id:int}/duplica/preview")]
	public IActionResult DuplicaPreview(int id, [FromQuery] string? date,
		[FromQuery] bool riferimenti, [FromQuery] bool cdata, [FromQuery] bool note)
	{
		CurrentUser.Require(current.EventiPrivs(), Perm.Insert);
		// Preview takes the same options as the seed endpoint, parsed by DuplicaOptionsFrom, so
		// both describe the same duplication.
		return Ok(duplica.Preview(id, DuplicaOptionsFrom(date, riferimenti, cdata, note)));
	}

	// Precarica il form di Inserisci evento dall'ultimo evento del modello: la testata è la stessa della
	// duplica, le disposizioni sono bozze in memoria (il salvataggio del form le crea vere). Tutto ciò che
	// qui è in bozza è modificabile dal form con i vincoli dell'utente; CanEditRestricted è quindi forzato a
	// true: nessun IdEva vivo da controllare.
	[HttpGet("{id:int}/duplica/seed")]
	public IActionResult DuplicaSeedGet(int id, [FromQuery] string? date,
		[FromQuery] bool riferimenti, [FromQuery] bool cdata, [FromQuery] bool note)
	{
		var privs = current.EventiPrivs();
		CurrentUser.Require(privs, Perm.Insert);
		var seed = duplicaSeed.Build(id, DuplicaOptionsFrom(date, riferimenti, cdata, note),
			current.RequireUser().Id, privs.DatiP);
		// A null seed becomes 404; otherwise the nested with expressions return copies of the seed
		// and its Testata that differ only in CanEditRestricted.
		return seed is null ? NotFound()
			: Ok(seed with { Testata = seed.Testata with { CanEditRestricted = true } });
	}

	private static DuplicaOptions DuplicaOptionsFrom(string? date, bool riferimenti, bool cdata, bool note)
	{
		// The date is parsed with the invariant culture; a null, missing or unparsable value such
		// as "abc" falls back to DateTime.Today, which is today's date at midnight.
		var issueDate = DateTime.TryParse(date, System.Globalization.CultureInfo.InvariantCulture,
			System.Globalization.DateTimeStyles.None, out var d) ? d : DateTime.Today;
		return new DuplicaOptions(issueDate, riferimenti, cdata, note);
	}

	// ----- Eventi: lettura -----

	[HttpGet("classe/{idClasse:int}")]
	public IActionResult Classe(int idClasse)
	{
		// Checks run in this order: the Execute right, the hidden-class check, then the class's
		// visibility for this user, all before the class is read.
		current.RequireEventi(Perm.Execute);
		hidden.EnsureClasseVisible(idClasse);
		var userId = current.RequireUser().Id;
		classGate.EnsureEventiClasseVisible(idClasse, userId);
		var c = repo.FindClasse(idClasse);
		if (c is null) return NotFound();
		// CanOpenModelli is true only when the user has Execute on the template module and the
		// template class is visible to them; it is copied into the returned record.
		var canOpenModelli = current.ModelliEventiPrivs().Execute && classGate.IsModelliClasseVisible(idClasse, userId);
		return Ok(c with { CanOpenModelli = canOpenModelli });
	}

	[HttpGet("")]
	public List<EventoSummary> List([FromQuery] int? idClasse, [FromQuery] bool includeClosed = false)
	{
		current.RequireEventi(Perm.Execute);
		var userId = current.RequireUser().Id;
		var all = current.HasEventiPers1();
		// Without a class filter every event is listed for the user; the HasEventiPers1 flag and
		// includeClosed are passed through unchanged.
		if (idClasse is null) return repo.FindAllEventi(userId, all, includeClosed);
		// With a class filter, the class's visibility is checked before its events are read.
		classGate.EnsureEventiClasseVisible(idClasse.Value, userId);
		return repo.FindEventiByClasse(idClasse.Value, userId, all, includeClosed);
	}

	[HttpGet("{id:int}")]
	public IActionResult Detail(int id)
	{
		current.RequireEventi(Perm.Execute);
		var userId = current.RequireUser().Id;
		var d = repo.FindEvento(id, userId);
		if (d is null) return NotFound();
		// Restricted fields are editable for holders of the Pers1 right and for the event's
		// responsabile.
		var canEditRestricted = current.HasEventiPers1() || userId == d.IdUtenteResp;
		// The close offer combines the same two facts with the role allowed to close, through
		// EventoCloseOffer, the same rule RequireCanChiudi enforces when a close or reopen is
		// actually attempted.
		var canChiudi = EventoCloseOffer.CanClose(
			current.HasEventiPers1(), userId == d.IdUtenteResp, d.RuoloChiusura);
		return Ok(d with
		{
			CanEditRestricted = canEditRestricted,
			CanChiudi = canChiudi
		});
	}

	[HttpGet("{id:int}/public-info")]
	public IActionResult PublicInfo(int id)
	{
		current.RequireEventi(Perm.Execute);
		var lookup = repo.FindPublicInfo(id);
		// The lookup has three outcomes: NotFound gives 404, NoContent gives 204, and any other
		// answer carries a row.
		if (lookup.Answer is PublicInfoAnswer.NotFound) return NotFound();
		if (lookup.Answer is PublicInfoAnswer.NoContent) return NoContent();
		var row = lookup.Info!; // answered Available always carries the row
		var canEdit = current.HasEventiPers1() || current.RequireUser().Id == row.IdUtenteResp;
		// The list of allowed public statuses for the class is loaded only for users who may edit;
		// everyone else gets an empty list.
		var legal = canEdit ? repo.FindPublicStatusesForClass(row.IdClasse) : [];
		return Ok(new EventoPublicInfoView(row.Guid, row.StatusId, row.StatusDescr, row.Notes, row.ModelloId, canEdit, legal));
	}

	[HttpPut("{id:int}/public-info")]
	public IActionResult SavePublicInfo(int id, [FromBody] EventoPublicInfoForm form)
	{
		current.RequireEventi(Perm.Update);
		// The user id and the Pers1 flag go to the write service along with the form values.
		write.SavePublicInfo(id, form.IdEvaPublicStatus, form.Notes,
			current.RequireUser().Id, current.HasEventiPers1());
		return NoContent();
	}

	[HttpGet("{id:int}/workflow")]
	public IActionResult Workflow(int id)
	{
		current.RequireEventi(Perm.Execute);
		var d = repo.FindWorkflow(id);
		return d is null ? NotFound() : Ok(d);
	}

	[HttpGet("{id:int}/disposizioni")]
	public List<EventoDisposizione> Disposizioni(int id)
	{
		current.RequireEventi(Perm.Execute);
		return repo.FindDisposizioni(id);
	}

	// ----- Disposizione: firma -----

	[HttpPost("{id:int}/disposizioni/{aid:int}/firma-semplice")]
	public IActionResult FirmaSemplice(int id, int aid, [FromBody] EventoFirmaSemplice form, [FromQuery] bool calendar = false)
	{
		current.RequireEventi(Perm.Update);
		// The close gate is checked before the esito is validated, so a blocked disposizione is
		// refused whatever the body contains.
		closeGate.Require(aid, calendar);
		// Only "Y" or "N" are accepted; any other value, null included, fails the pattern and is
		// rejected with a validation error on the "esito" field.
		if (form.Esito is not "Y" and not "N")
			throw ApiException.Validation("esito", "Esito non valido");
		var userId = current.RequireUser().Id;
		var rows = dispWrite.FirmaSemplice(id, aid, form, userId);
		// Zero affected rows means the signature was not written and is reported as a 409
		// conflict, with the message that the disposizione is already signed.
		if (rows == 0)
			throw ApiException.Conflict("La disposizione è già stata firmata.");
		// Chiudi mirrors the backend outcome; the firma itself already committed, so a failure of
		// this read must never surface as an error on a signed disposizione —
		// no offer is the safe answer and the client falls back to its own evaluation.
		try
		{
			return Ok(repo.FindCloseOffer(id, userId, current.HasEventiPers1()));
		}
		catch (Exception e)
		{
			log.LogError(e, "Close offer read failed after the firma of disposition {Aid} (evento {Id})", aid, id);
			return Ok(new EventoFirmaSempliceResult(false, null, null));
		}
	}

	[HttpPost("{id:int}/disposizioni/{aid:int}/riapri")]
	public IActionResult RiapriDisposizione(int id, int aid)
	{
		current.RequireEventi(Perm.Update);
		// Zero reopened rows gives 404.
		return dispWrite.ReopenDisposizione(id, aid, current.RequireUser().Id) == 0 ? NotFound() : NoContent();
	}

	[HttpGet("{id:int}/disposizioni/{aid:int}/firma-workflow")]
	public IActionResult FirmaWorkflowOptions(int id, int aid)
	{
		current.RequireEventi(Perm.Execute);
		// Null options, for an unknown disposizione, give 404.
		var o = repo.FindFirmaWorkflowOptions(id, aid);
		return o is null ? NotFound() : Ok(o);
	}

	// Multiple-choice recipients: the evento's current non-closed disposizioni (frecce included —
	// the user picks any of them), the sender removed, flagged with whether they are on the chosen
	// branch (pre-check + confirm count).
	[HttpGet("{id:int}/disposizioni/{aid:int}/firma-workflow/multiple")]
	public IActionResult FirmaWorkflowMultiple(int id, int aid, [FromQuery] int resultId)
	{
		current.RequireEventi(Perm.Execute);
		// The repository result is returned as is, without a null check.
		return Ok(repo.FindFirmaMultipleSeeds(id, aid, resultId));
	}

	// Preview for the confirm/graph step: archetype/new/existing-open + the next step's agents.
	[HttpGet("{id:int}/disposizioni/{aid:int}/firma-workflow/next")]
	public IActionResult FirmaWorkflowNext(int id, int aid, [FromQuery] int resultId)
	{
		current.RequireEventi(Perm.Execute);
		// A null preview gives 404.
		var info = repo.FindFirmaNextInfo(id, aid, resultId);
		return info is null ? NotFound() : Ok(info);
	}

	[HttpGet("{id:int}/disposizioni/{aid:int}/firma-workflow/cdata")]
	public IActionResult FirmaWorkflowCdata(int id, int aid, [FromQuery] int resultId)
	{
		// The privilege set is kept so that DatiP can be passed to the cdata loader after the
		// Execute check.
		var privs = current.EventiPrivs();
		CurrentUser.Require(privs, Perm.Execute);
		var userId = current.RequireUser().Id;
		// Read load (nullable descriptor): the child's CDATA fields, editable for the child's
		// workflow responsabile. The Firma persists the same value set — or the ones the user
		// edited in the popup.
		return Ok(cdata.ForEventoWorkflow(id, resultId, userId, privs.DatiP));
	}

	[HttpPost("{id:int}/disposizioni/{aid:int}/firma-workflow")]
	public IActionResult FirmaWorkflow(int id, int aid, [FromBody] EventoFirmaWorkflow form, [FromQuery] bool calendar = false)
	{
		var privs = current.EventiPrivs();
		CurrentUser.Require(privs, Perm.Update);
		// As with the simple signature, the close gate is checked before the write is attempted.
		closeGate.Require(aid, calendar);
		var r = dispWrite.FirmaWorkflow(id, aid, form, current.RequireUser().Id, privs.DatiP);
		// A result with Ok false is turned into a 409 conflict carrying the service's error text,
		// or a generic message when that text is null.
		return r.Ok ? Ok(r) : throw ApiException.Conflict(r.Error ?? "Firma non riuscita.");
	}

	[HttpPost("{id:int}/disposizioni/{aid:int}/firma-multiple-sibling")]
	public IActionResult FirmaMultipleSibling(int id, int aid, [FromBody] FirmaMultipleSiblingForm form, [FromQuery] bool calendar = false)
	{
		current.RequireEventi(Perm.Update);
		closeGate.Require(aid, calendar);
		// The request body may be null, in which case the note passed on is null.
		var rows = dispWrite.FirmaMultipleSibling(id, aid, form?.Note, current.RequireUser().Id);
		// Zero rows is reported as a conflict: per its message, this path refuses the last open
		// disposizione of a step, which has to be closed with an esito instead.
		return rows != 0 ? NoContent()
			: throw ApiException.Conflict("Questa è l'ultima disposizione aperta del passo: usare la chiusura con esito.");
	}

	[HttpPost("{id:int}/disposizioni/{aid:int}/rollback")]
	public IActionResult Rollback(int id, int aid)
	{
		current.RequireEventi(Perm.Update);
		// The Pers1 flag is passed so the rollback can take the user's broader rights into
		// account; zero rows gives 404.
		return dispWrite.Rollback(id, aid, current.RequireUser().Id,
			current.HasEventiPers1()) == 0 ? NotFound() : NoContent();
	}

	/// <summary>Riapre un evento chiuso: la chiusura è un evento a sé nel tracciato e non si annulla.</summary>
	[HttpPost("{id:int}/riapri")]
	public IActionResult RiapriEvento(int id)
	{
		current.RequireEventi(Perm.Update);
		// Reopening needs the same close right as closing, checked before any write.
		RequireCanChiudi(id);
		// ReopenEvento returns false when nothing was reopened, which becomes a 409 saying the
		// event is not closed.
		if (!dispWrite.ReopenEvento(id))
			throw ApiException.Conflict("L'evento non è chiuso.");
		return NoContent();
	}

	[HttpGet("{id:int}/chiudi-options")]
	public IActionResult ChiudiEventoOptionsGet(int id)
	{
		var privs = current.EventiPrivs();
		CurrentUser.Require(privs, Perm.Execute);
		// A null options object gives 404; the user id and DatiP are passed along.
		var o = repo.FindChiudiEventoOptions(id, current.RequireUser().Id, privs.DatiP);
		return o is null ? NotFound() : Ok(o);
	}

	[HttpPost("{id:int}/chiudi")]
	public IActionResult ChiudiEvento(int id, [FromBody] ChiudiEventoInput form)
	{
		var privs = current.EventiPrivs();
		CurrentUser.Require(privs, Perm.Update);
		// The close right is checked before ChiudiEvento; a null body passes a null gravità.
		RequireCanChiudi(id);
		dispWrite.ChiudiEvento(id, form?.Gravita, current.RequireUser().Id, privs.DatiP);
		return NoContent();
	}

	/// <summary>
	/// The manual close is gated on the <b>function's</b> right, not the quality-step one:
	/// always for the Responsabile, for everyone else only when their role has the
	/// authorization.
	/// </summary>
	private void RequireCanChiudi(int id)
	{
		// The user id is needed for FindCloseGrant, which returns whether this user is the
		// responsabile and the role allowed to close.
		var userId = current.RequireUser().Id;
		// A null grant, when no event is found, becomes a NotFound exception before any rights are
		// checked.
		var (isResponsabile, ruoloChiusura) = repo.FindCloseGrant(id, userId)
			?? throw ApiException.NotFound("Evento non trovato.");
		// EnsureCanClose is the enforcing form of the CanClose rule used by Detail, with the same
		// three inputs.
		EventoCloseOffer.EnsureCanClose(
			current.HasEventiPers1(), isResponsabile, ruoloChiusura);
	}

	/// <summary>
	/// Pre-check dell'eliminazione: la stessa decisione di <c>Delete</c>, prima del dialogo di conferma di
	/// livello 1. Non scrive nulla; vedi <see cref="EventoDeleteService.DeleteBlockReason"/>.
	/// </summary>
	[HttpGet("{id:int}/elimina-precheck")]
	public IActionResult EliminaPrecheck(int id)
	{
		current.RequireEventi(Perm.Delete);
		// A null reason means deletion is allowed; otherwise the reason is returned as motivo for
		// the dialog to show.
		var reason = delete.DeleteBlockReason(id);
		return Ok(new { ok = reason is null, motivo = reason });
	}

	/// <summary>
	/// Eliminazione definitiva dell'evento e di tutti i suoi dati.
	/// <b>Irreversibile.</b> La visibilità sul record è già imposta dall'<c>EventoVisibleFilter</c>.
	/// </summary>
	[HttpDelete("{id:int}")]
	public IActionResult EliminaEvento(int id)
	{
		current.RequireEventi(Perm.Delete);
		// The user id is passed to the delete service.
		delete.Delete(id, current.RequireUser().Id);
		return NoContent();
	}

	// ----- Disposizioni: gestione -----

	[HttpGet("{id:int}/disposizioni/lookups")]
	public IActionResult DisposizioniLookups(int id)
	{
		current.RequireEventi(Perm.Execute);
		return Ok(repo.FindDisposizioniLookups(id));
	}

	// ----- Notifiche: destinatari aggiuntivi ("Altri") -----

	[HttpGet("{id:int}/disposizioni/{aid:int}/notifiche/altri")]
	public IActionResult LoadNotificheAltri(int id, int aid)
	{
		current.RequireEventi(Perm.Execute);
		// The recipients' current version is published before they are loaded, so the client holds
		// the version of the data it is about to edit.
		DataVersionHttp.PublishVersion(this, dispWrite.AltriRecipientsVersion(aid));
		return Ok(dispWrite.LoadAltriRecipients(aid));
	}

	[HttpPost("{id:int}/disposizioni/{aid:int}/notifiche/altri")]
	public IActionResult SaveNotificheAltri(int id, int aid, [FromBody] List<NotificaAltroRecipient> recipients)
	{
		current.RequireEventi(Perm.Update);
		// A null list is saved as an empty list; the version the client sent goes with the save,
		// and the resulting version is both published and returned as before/after values in the
		// body.
		var result = dispWrite.SaveAltriRecipientsVersioned(id, aid,
			recipients ?? [], current.RequireUser().Id, DataVersionHttp.SentVersion(this));
		DataVersionHttp.PublishVersion(this, result.RecipientsVersion);
		return Ok(new { notifyOthers = result.NotifyOthers, dataVersionBefore = result.VersionBefore, dataVersion = result.VersionAfter });
	}

	// Destinatari dei dipendenti per la checklist notifica ("In caso di esito negativo…").
	[HttpGet("{id:int}/disposizioni/notifiche/dipendenti")]
	public IActionResult NotificaDipendenti(int id)
	{
		current.RequireEventi(Perm.Execute);
		return Ok(repo.FindNotificaDipendenti());
	}

	// Contatti (per "Altri").
	[HttpGet("{id:int}/disposizioni/notifiche/contatti")]
	public IActionResult NotificaContatti(int id)
	{
		current.RequireEventi(Perm.Execute);
		return Ok(repo.FindNotificaContatti());
	}

	// ----- Disposizioni: validate -----

	[HttpPost("{id:int}/disposizioni/validate")]
	public IActionResult ValidateDisposizioni(int id, [FromBody] DisposizioniValidateBody? body)
	{
		current.RequireEventi(Perm.Update);
		// A missing body validates an empty row list with no staged references.
		var rows = body?.Rows ?? [];
		// Field rules use the event's date; the deliverability errors are then appended to the
		// same Errors list, so the response returns both kinds of error together.
		var validation = DisposizioniValidator.ValidateWithFields(rows, repo.FindEventDate(id));
		var errors = validation.Errors;
		// The reachability check against the owners the user picked into the staged references.
		errors.AddRange(repo.DeliverabilityErrors(id, rows, body?.References));
		return Ok(new { errors, fields = validation.Fields });
	}

	// The wire carries the staged references next to the rows; <c>References</c> may be
	// absent from a client that has nothing staged.
	public sealed record DisposizioniValidateBody(
		List<DisposizioneToValidate> Rows,
		StagedReferences References);

	// ----- Disposizioni: CRUD -----

	[HttpPost("{id:int}/disposizioni")]
	public IActionResult CreateDisposizione(int id, [FromBody] EventoDisposizioneForm form)
	{
		current.RequireEventi(Perm.Update);
		// A disposizione is a child of its evento.
		if (repo.FindClasseId(id) is null) return NotFound();
		// Returns the new disposizione's id in the body.
		return Ok(new { id = dispWrite.Create(id, form, current.RequireUser().Id) });
	}

	[HttpPut("{id:int}/disposizioni/{aid:int}")]
	public IActionResult UpdateDisposizione(int id, int aid, [FromBody] EventoDisposizioneForm form)
	{
		current.RequireEventi(Perm.Update);
		// Zero updated rows gives 404.
		return dispWrite.Update(id, aid, form, current.RequireUser().Id) == 0 ? NotFound() : NoContent();
	}

	[HttpDelete("{id:int}/disposizioni/{aid:int}")]
	public IActionResult DeleteDisposizione(int id, int aid)
	{
		current.RequireEventi(Perm.Update);
		// Zero deleted rows gives 404.
		return dispWrite.Delete(id, aid) == 0 ? NotFound() : NoContent();
	}

	// ----- Disposizioni: reorder / clone / save -----

	[HttpPost("{id:int}/disposizioni/{aid:int}/move-up")]
	public IActionResult MoveDisposizioneUp(int id, int aid)
	{
		current.RequireEventi(Perm.Update);
		// Move reports success as a bool; false becomes a 409 conflict instead of 404.
		return dispWrite.Move(id, aid, up: true)
			? NoContent() : throw ApiException.Conflict("Impossibile spostare la disposizione.");
	}

	[HttpPost("{id:int}/disposizioni/{aid:int}/move-down")]
	public IActionResult MoveDisposizioneDown(int id, int aid)
	{
		current.RequireEventi(Perm.Update);
		// Same rule as moving up, in the other direction.
		return dispWrite.Move(id, aid, up: false)
			? NoContent() : throw ApiException.Conflict("Impossibile spostare la disposizione.");
	}

	[HttpPost("{id:int}/disposizioni/{aid:int}/duplica")]
	public IActionResult DuplicaDisposizione(int id, int aid)
	{
		current.RequireEventi(Perm.Update);
		// A new id of zero means nothing was duplicated and gives 404.
		var newId = dispWrite.Duplicate(id, aid, current.RequireUser().Id);
		return newId == 0 ? NotFound() : Ok(new { id = newId });
	}

	/// <summary>Inserisce una disposizione vuota subito dopo la riga indicata.</summary>
	[HttpPost("{id:int}/disposizioni/{aid:int}/inserisci")]
	public IActionResult InserisciDisposizione(int id, int aid)
	{
		current.RequireEventi(Perm.Update);
		// Same zero-id rule as duplication: zero gives 404, otherwise the new row's id is
		// returned.
		var newId = dispWrite.InsertAt(id, aid, current.RequireUser().Id);
		return newId == 0 ? NotFound() : Ok(new { id = newId });
	}

	[HttpPost("{id:int}/disposizioni/{aid:int}/duplica-multiple")]
	public IActionResult DuplicaMultiple(int id, int aid)
	{
		current.RequireEventi(Perm.Update);
		// Zero means no copy was made and gives 404.
		var newId = dispWrite.DuplicateMultiple(id, aid, current.RequireUser().Id);
		return newId == 0 ? NotFound() : Ok(new { id = newId });
	}

	[HttpPost("{id:int}/disposizioni/{aid:int}/elimina-multiple")]
	public IActionResult EliminaMultiple(int id, int aid)
	{
		current.RequireEventi(Perm.Update);
		// Zero removed rows gives 404.
		return dispWrite.DeleteMultiple(id, aid) == 0 ? NotFound() : NoContent();
	}

	[HttpPost("{id:int}/disposizioni/aggiungi-multiple")]
	public IActionResult AggiungiMultiple(int id, [FromQuery] int idStep)
	{
		current.RequireEventi(Perm.Update);
		// Adds rows from the given step; a zero id gives 404.
		var newId = dispWrite.AddMultipleFromStep(id, idStep, current.RequireUser().Id);
		return newId == 0 ? NotFound() : Ok(new { id = newId });
	}

	[HttpPost("{id:int}/disposizioni/save")]
	public IActionResult SaveDisposizioni(int id, [FromBody] DisposizioniSaveInput input)
	{
		current.RequireEventi(Perm.Update);
		// The event must exist; missing Rows or Known collections are sent to SaveAll as empty
		// lists.
		if (repo.FindClasseId(id) is null) return NotFound();
		// Desired & known rows ride together.
		dispWrite.SaveAll(id, input?.Rows ?? [],
			input?.Known ?? [], current.RequireUser().Id);
		return NoContent();
	}

	// ----- Domande -----

	[HttpGet("{id:int}/disposizioni/{aid:int}/domande")]
	public IActionResult Domande(int id, int aid)
	{
		current.RequireEventi(Perm.Execute);
		// Publishes the questions' current version before the answers are read.
		DataVersionHttp.PublishVersion(this, dispWrite.DomandeVersion(aid));
		return Ok(repo.FindDomande(id, aid));
	}

	[HttpPut("{id:int}/disposizioni/{aid:int}/domande")]
	public IActionResult SaveDomande(int id, int aid, [FromBody] List<ChecklistAnswer> answers)
	{
		current.RequireEventi(Perm.Update);
		closeGate.Require(aid, false); // any checklist save closes the gate; the read load is exempt
		// The save receives the version the client sent and returns the new one, which is
		// published back; a null body is saved as an empty answer list.
		var version = dispWrite.SaveDomande(aid, answers ?? [], DataVersionHttp.SentVersion(this));
		DataVersionHttp.PublishVersion(this, version);
		return NoContent();
	}

	[HttpPut("{id:int}/disposizioni/{aid:int}/checklist")]
	public IActionResult SaveChecklist(int id, int aid, [FromBody] ChecklistSaveInput input, [FromQuery] bool calendar = false)
	{
		current.RequireEventi(Perm.Update);
		// A save from the calendar goes through its own gate check; any other save uses the
		// standard gate, and the calendar flag is also passed to SaveChecklist.
		if (calendar) closeGate.RequireChecklistFromCalendar(aid);
		else closeGate.Require(aid, false);
		dispWrite.SaveChecklist(id, aid, input?.Questions ?? [], input?.Known ?? [], calendar);
		return NoContent();
	}

	// ----- Eventi figli -----

	[HttpGet("{id:int}/disposizioni/{aid:int}/pending-child-eventi")]
	public List<PendingChildEvento> PendingChildEventi(int id, int aid)
	{
		current.RequireEventi(Perm.Execute);
		// Lists the pending child events for the given disposizione.
		return repo.PendingChildEventi(id, aid);
	}

	// ----- Costi -----

	[HttpGet("{id:int}/costi")]
	public List<EventoCostoRiga> Costi(int id)
	{
		current.RequireEventi(Perm.Execute);
		return repo.FindCosti(id);
	}

	[HttpPost("{id:int}/costi")]
	public IActionResult CreateCosto(int id, [FromBody] EventoCostoForm form)
	{
		current.RequireEventi(Perm.Update);
		// The event must exist before a cost is added.
		if (repo.FindClasseId(id) is null) return NotFound();
		// CreateVersioned returns both the new cost id and the new data version; the version is
		// published and the id returned in the body.
		var (newId, version) = costiWrite.CreateVersioned(id, form);
		DataVersionHttp.PublishVersion(this, version);
		return Ok(new { id = newId });
	}

	[HttpPut("{id:int}/costi/{costoId:int}")]
	public IActionResult UpdateCosto(int id, int costoId, [FromBody] EventoCostoForm form)
	{
		current.RequireEventi(Perm.Update);
		// The update takes the client's version and its result is published as the new version.
		DataVersionHttp.PublishVersion(this, costiWrite.Update(id, costoId, form, DataVersionHttp.SentVersion(this)));
		return NoContent();
	}

	[HttpDelete("{id:int}/costi/{costoId:int}")]
	public IActionResult DeleteCosto(int id, int costoId)
	{
		current.RequireEventi(Perm.Update);
		// Deletion takes the client's version but publishes none.
		costiWrite.Delete(id, costoId, DataVersionHttp.SentVersion(this));
		return NoContent();
	}

	[HttpPost("{id:int}/costi/validate")]
	public IActionResult ValidateCosti(int id, [FromBody] List<EventoCostoForm>? rows)
	{
		current.RequireEventi(Perm.Update);
		// The article flag is resolved server-side from TipoCosto, with one bulk lookup for the whole body.
		var articoloByTipo = repo.FindTipoCostoArticoloFlags();
		var rowsToValidate = (rows ?? []).Select(r =>
		{
			// Articolo is true only when the row has a cost type, that type is in the dictionary
			// and its flag is true; a row with no type or an unknown type gets false.
			var articolo = r.IdTipoCosto is { } t && articoloByTipo.TryGetValue(t, out var flag) && flag;
			// A missing cost type is validated as 0, and the row counts as having an article only
			// when IdArticolo is greater than 0.
			return new CostoToValidate(r.IdTipoCosto ?? 0, articolo, r.IdArticolo > 0, r.Ore, r.Prezzo);
		}).ToList();
		var validation = CostiValidator.ValidateWithFields(rowsToValidate);
		return Ok(new { errors = validation.Errors, fields = validation.Fields });
	}

	// ----- Dati aggiuntivi -----

	[HttpGet("{id:int}/cdata")]
	public IActionResult Cdata(int id)
	{
		var privs = current.EventiPrivs();
		CurrentUser.Require(privs, Perm.Execute);
		// The event must exist before its additional data is read; DatiP is passed so the loader
		// can apply the user's data rights.
		if (repo.FindClasseId(id) is null) return NotFound();
		var userId = current.RequireUser().Id;
		return Ok(cdata.ForEvento(id, userId, privs.DatiP));
	}

	[HttpPut("{id:int}/cdata")]
	public IActionResult SaveCdata(int id, [FromBody] List<CdataValueIn> values)
	{
		var privs = current.EventiPrivs();
		CurrentUser.Require(privs, Perm.Update);
		if (repo.FindClasseId(id) is null) return NotFound();
		var userId = current.RequireUser().Id;
		// The ids of the fields this user may edit are computed first and given to Save with the
		// values, for the SE_eventi table.
		var editable = cdata.EditableFieldIdsForEvento(id, userId, privs.DatiP);
		cdataWrite.Save(CdataTabera.Tabella.SE_eventi, id, values, editable, userId);
		return NoContent();
	}

	// ----- Lookups -----

	[HttpGet("{id:int}/lookups")]
	public IActionResult Lookups(int id)
	{
		current.RequireEventi(Perm.Execute);
		// Lookups depend on the event's class, so the class id is found first; a null id gives
		// 404.
		var idClasse = repo.FindClasseId(id);
		if (idClasse is null) return NotFound();
		return Ok(repo.FindLookups(idClasse.Value, current.RequireUser().Id, current.HasEventiPers1()));
	}

	[HttpPut("{id:int}")]
	public IActionResult Update(int id, [FromBody] EventoForm form)
	{
		current.RequireEventi(Perm.Update);
		// The user id and the Pers1 flag are passed to the write service along with the form.
		write.Update(id, form, current.RequireUser().Id, current.HasEventiPers1());
		return NoContent();
	}
}
