using Microsoft.AspNetCore.Mvc;
using Syrilio.Auth;
using Syrilio.Cdata;
using Syrilio.Checklist;
using Syrilio.Common;
using Syrilio.Evento.Creation;

namespace Syrilio.Evento;

/// <summary>
/// Both filters run on every action, so each method adds its own permission calls on top of them.
/// </summary>
[ApiController]
[Route("api")]
// Scope "modelli" only: enforced on every /modelli/* controller action.
[ServiceFilter(typeof(ModelloVisibleFilter))]
// Class visibility — list endpoints.
[ServiceFilter(typeof(ModelloClassVisibleFilter))]
public sealed class EventoController : ControllerBase
{
    private readonly EventoRepository _repo;
    private readonly CurrentUser _current;
    private readonly CdataRepository _cdata;
    private readonly CdataWriteService _cdataWrite;
    private readonly ModelloWriteService _write;
    private readonly WorkflowWriteService _workflow;
    private readonly ModelloFullWriteService _full;
    private readonly UrlTokenService _urlToken;
    private readonly ModelloQrPrintService _qrPrint;
    private readonly Company.CompanyRepository _company;
    private readonly EventiRepository _eventi;
    private readonly DisposizioniWriteRepository _dispWrite;
    private readonly EventoCreationService _creation;
    private readonly HiddenClassGate _hidden;
    private readonly EventoClassGate _classGate;

    public EventoController(EventoRepository repo, CurrentUser current, CdataRepository cdata,
        CdataWriteService cdataWrite, ModelloWriteService write, WorkflowWriteService workflow,
        ModelloFullWriteService full, UrlTokenService urlToken, ModelloQrPrintService qrPrint,
        Company.CompanyRepository company, EventiRepository eventi, DisposizioniWriteRepository dispWrite,
        EventoCreationService creation, HiddenClassGate hidden, EventoClassGate classGate)
    {
        _repo = repo; _current = current; _cdata = cdata; _cdataWrite = cdataWrite; _write = write;
        _workflow = workflow; _full = full; _urlToken = urlToken; _qrPrint = qrPrint; _company = company;
        _eventi = eventi; _dispWrite = dispWrite; _creation = creation; _hidden = hidden; _classGate = classGate;
    }

    /// <summary>
    /// The company's configured web base URL is passed together with the request scheme and host,
    /// so public links and QR codes resolve even without a configured URL. A missing host is passed
    /// as an empty string.
    /// </summary>
    private string BaseUrl() => AppBaseUrl.Resolve(_company.GetWebBaseUrl(), Request.Scheme, Request.Host.Value ?? "");

    // ----- Modelli -----

    // BusinessObject::ModelloEvento/ListByClasse/FromClasse: scope eventi (Execute) + glifo classe.
    [HttpGet("modelli/classe/{idClasse:int}")]
    public IActionResult Classe(int idClasse)
    {
        _current.RequireModelliEventi(Perm.Execute);
        _hidden.EnsureClasseVisible(idClasse);
        // Two gates run in sequence: the hidden-class gate applies to everyone, then the per-user
        // gate checks modelli visibility for this class. Both run before the lookup, so a hidden
        // class fails before a 404 could reveal whether it exists.
        _classGate.EnsureModelliClasseVisible(idClasse, _current.RequireUser().Id);
        var obj = _repo.FindClasse(idClasse);
        return obj != null ? Ok(obj) : NotFound();
    }

    // BusinessObject::ModelloEvento/ListByClasse{Switch}/ListBy*: includeNonAttivi distinguishes
    // lista ("ls") from selezione ("ls_active"); child classi are never folded in.
    [HttpGet("modelli")]
    public List<ModelloSummary> ListByClasse([FromQuery] int? idClasse, [FromQuery] bool includeNonAttivi = false)
    {
        _current.RequireModelliEventi(Perm.Execute);
        var userId = _current.RequireUser().Id;
        var eventiPers1 = _current.HasEventiPers1();
        // A null idClasse lists every modello the user may see and skips the class gate. The last
        // argument is always false here, so child classi are never folded in.
        if (idClasse == null) return _repo.FindAllModelli(userId, eventiPers1, includeNonAttivi, false);
        _classGate.EnsureModelliClasseVisible(idClasse.Value, userId);
        return _repo.FindModelliByClasse(idClasse.Value, userId, eventiPers1, includeNonAttivi, false);
    }

    // qrCode/index.php: the request carries the classe.
    [HttpGet("modelli/qr-print")]
    public List<ModelloQrItem> QrPrintList([FromQuery] int? idClasse)
    {
        _current.RequireModelliEventi(Perm.Execute);
        var userId = _current.RequireUser().Id;
        // With no idClasse the class gate is skipped and the service receives null for the class.
        if (idClasse.HasValue) _classGate.EnsureModelliClasseVisible(idClasse.Value, userId);
        return _qrPrint.List(BaseUrl(), userId, _current.HasEventiPers1(), idClasse);
    }

    // qrCode/index.php: the stampa branch reads the QR SVG and produces the document.
    [HttpPost("modelli/qr-print/document")]
    public IActionResult QrPrintDocument([FromBody] QrPrintRequest request)
    {
        _current.RequireModelliEventi(Perm.Execute);
        // A missing format falls back to "pdf" and missing items to an empty list, so a bare
        // request body still renders. No class-visibility check is made here; the items are passed
        // to the service as they are.
        var generated = _qrPrint.Render(request.Format ?? "pdf", BaseUrl(), _current.RequireUser().Id, _current.HasEventiPers1(), request.Items ?? []);
        return File(generated.Bytes, generated.ContentType, generated.FileName);
    }

    // BusinessObject::ModelloEvento/Get_Workflow: template checklist attivi (ambientecheck.php il_idef1).
    [HttpGet("modelli/checklist-templates")]
    public List<ChecklistTemplateItem> ChecklistTemplates([FromServices] ChecklistRepository checklists)
    {
        _current.RequireModelliEventi(Perm.Execute);
        return checklists.EventTemplates();
    }

    // EventoMenu "View: Modelli di eventi" filter combos.
    [HttpGet("modelli/classi")]
    public List<ClasseEvento> Classi()
    {
        _current.RequireModelliEventi(Perm.Execute);
        return _repo.FindAllClassi(_current.RequireUser().Id);
    }

    [HttpGet("modelli/ambiti")]
    public List<LookupItem> Ambiti([FromQuery] int idClasse)
    {
        _current.RequireModelliEventi(Perm.Execute);
        return _repo.FindAmbitiByClasse(idClasse);
    }

    // Campi select di testata del modello (Ambiti/Typecasess.php, Responsabili/Esecutori.php HTML).
    [HttpGet("modelli/tipologie")]
    public List<ModelloTipologiaItem> Tipologie([FromQuery] int idClasse)
    {
        _current.RequireModelliEventi(Perm.Execute);
        return _repo.FindTipologieByClasse(idClasse);
    }

    [HttpGet("modelli/responsabili")]
    public List<ResponsabileItem> Responsabili()
    {
        _current.RequireModelliEventi(Perm.Execute);
        return _repo.FindResponsabili();
    }

    [HttpGet("modelli/esecutori")]
    public List<ResponsabileItem> Esecutori()
    {
        _current.RequireModelliEventi(Perm.Execute);
        return _repo.FindEsecutori();
    }

    [HttpGet("modelli/{id:int}/tipi-attivita")]
    public List<LookupItem> TipiAttivita(int id, [FromQuery] int? idClasse)
    {
        _current.RequireModelliEventi(Perm.Execute);
        return _repo.FindTipiAttivita(id, idClasse);
    }

    [HttpGet("modelli/{id:int}/public-statuses")]
    public List<LookupItem> PublicStatuses(int id, [FromQuery] int? idClasse)
    {
        _current.RequireModelliEventi(Perm.Execute);
        return _repo.FindPublicStatuses(id, idClasse);
    }

    [HttpGet("modelli/{id:int}/gravita")]
    public List<LookupItem> Gravita(int id, [FromQuery] int? idClasse)
    {
        _current.RequireModelliEventi(Perm.Execute);
        return _repo.FindGravita(id, idClasse);
    }

    [HttpGet("modelli/{id:int}/cdata-fields")]
    public List<CdataFieldItem> CdataFields(int id, [FromQuery] int? idClasse)
    {
        _current.RequireModelliEventi(Perm.Execute);
        // DatiP from the eventi privileges decides which cdata fields the user sees; the same
        // privilege drives the Cdata read and the editable set in SaveCdata.
        return _repo.FindCdataFields(id, _current.RequireUser().Id, _current.EventiPrivs().DatiP, idClasse);
    }

    [HttpGet("modelli/{id:int}")]
    public IActionResult Detail(int id)
    {
        _current.RequireModelliEventi(Perm.Execute);
        var model = _repo.FindModelloDetail(id);
        return model != null ? Ok(model) : NotFound();
    }

    // mTrxModelloEvento::Get_Workflow: graph = ReadGrafo, or nodes derived from disposizioni ordered by id.
    [HttpGet("modelli/{id:int}/workflow")]
    public IActionResult Workflow(int id)
    {
        _current.RequireModelliEventi(Perm.Execute);
        var graph = _repo.FindWorkflow(id);
        return graph != null ? Ok(graph) : NotFound();
    }

    // EditModItemWorkflow: grafo per l'editor cytoscape + versione (DataVersion.Version in GRAPH).
    [HttpGet("modelli/{id:int}/workflow-edit")]
    public IActionResult WorkflowEdit(int id)
    {
        _current.RequireModelliEventi(Perm.Execute);
        var graph = _repo.FindWorkflowEdit(id);
        return graph != null ? Ok(graph) : NotFound();
    }

    // Get_Disposizioni: persisted disposizioni in ModelloDisposizioneList order.
    [HttpGet("modelli/{id:int}/disposizioni")]
    public List<Disposizione> Disposizioni(int id)
    {
        _current.RequireModelliEventi(Perm.Execute);
        return _repo.FindDisposizioni(id);
    }

    // mTrxModelloEvento::Get_Disposizioni: full rows incl. gantt dates + geo/risorse counts (EditItemDisposizioni).
    [HttpGet("modelli/{id:int}/disposizioni-edit")]
    public List<DisposizioneEditRow> DisposizioniEdit(int id)
    {
        _current.RequireModelliEventi(Perm.Execute);
        // The version is published before the rows are read, so a client never holds a version
        // newer than the data it saw; a later save checks against it.
        DataVersionHttp.PublishVersion(this, _repo.DisposizioniVersion(id));
        return _repo.FindDisposizioniEdit(id);
    }

    // EditItemDisposizioni save: full replace, version-checked. CheckTable (controllidaf.php):
    // negative gg → -1 "i giorni da inserimento non possono essere negativi"; ora fine ≤ ora inizio →
    // -1 "L'ora di fine deve essere maggiore dell'ora di inizio"; noresp && StartFromQmobile →
    // -1 "Per i modelli non a comportamento Workflow è possibile configurare un link solo se non ci
    // sono disposizioni o se tutte le disposizioni hanno un esecutore." (gate sul modello salvato).
    [HttpPut("modelli/{id:int}/disposizioni")]
    public IActionResult SaveDisposizioni(int id, [FromBody] List<DisposizioneForm> forms)
    {
        _current.RequireModelliEventi(Perm.Update);
        var model = _repo.FindModelloDetail(id);
        if (model == null) return NotFound();
        // This runs before the per-row checks, so a workflow-type modello is rejected on the row
        // count alone, whatever the rows contain.
        ModelloRules.GuardNoDisposizioniOnWorkflow(model.WorkflowType, forms.Count);
        // A null type and a type of zero or below are treated the same, and the message names no
        // row.
        if (forms.Any(f => f.IdTipoAttivita is null or <= 0))
            throw ApiException.Validation("disposizioni", "Per alcune disposizioni non è definito il tipo");
        // The index is 0-based, so the message adds 1 to it; a blank description in the third row
        // reads "La disposizione n.3". Only the first offending row is reported.
        var missingDescr = forms.ToList().FindIndex(f => string.IsNullOrWhiteSpace(f.Descr));
        if (missingDescr >= 0)
            throw ApiException.Validation("disposizioni", $"La disposizione n.{missingDescr + 1}: è priva della descrizione");
        var negativeGg = forms.ToList().FindIndex(f => f.GgDaInsEvento < 0);
        if (negativeGg >= 0)
            throw ApiException.Validation("disposizioni", $"La disposizione n.{negativeGg + 1}: i giorni da inserimento non possono essere negativi");
        // The odd "is > 0 and > 0" pattern just means "greater than zero". The rule applies only
        // when both times are set and positive, so a zero or missing start or end time never fails
        // it. Equal times fail, because the end must be strictly later than the start.
        if (forms.Any(f => f.OrarioPrevista is > 0 and > 0 && f.OrarioFine is > 0 && f.OrarioPrevista >= f.OrarioFine))
            throw ApiException.Validation("disposizioni", "L'ora di fine deve essere maggiore dell'ora di inizio");
        if (model.WorkflowType != "C" && model.StartFromQmobile)
        {
            // La condizione usa lo StartFromQmobile del modello GIÀ salvato, non quello del form:
            // un body malevolo NON deve aggirare il gate cambiando il flag del form.
            // La condizione idresp <= 0 copre anche l'equivalente di -1.
            if (forms.Any(f => f.IdResp is null or <= 0))
                throw ApiException.Validation("disposizioni", "Per i modelli non a comportamento Workflow è possibile configurare un link solo se non ci sono disposizioni o se tutte le disposizioni hanno un esecutore.");
        }
        // handleNotify checkNotify(): se c'è almeno un destinatario serve almeno un tipo di notifica
        // e viceversa; messaggio CheckTable "...n.{i+1}: {msg}".
        for (var i = 0; i < forms.Count; i++)
        {
            var n = forms[i].Notify;
            if (n is null) continue;
            if (n.AnyRecipient && !n.AnyType)
                throw ApiException.Validation("disposizioni", $"La disposizione n.{i + 1}: {"sono stati specificati il destinatari delle notifiche ma non un tipo di notifica"}");
            if (!n.AnyRecipient && n.AnyType)
                throw ApiException.Validation("disposizioni", $"La disposizione n.{i + 1}: {"è stato specificato almeno un tipo di notifica ma non sono stati specificati il destinatari"}");
        }
        // The save takes the version the client sent and publishes the version that results. The
        // client must echo the version from disposizioni-edit, which is published before the rows
        // are read.
        DataVersionHttp.PublishVersion(this, _repo.SaveDisposizioni(id, forms, DataVersionHttp.SentVersion(this)));
        return NoContent();
    }

    [HttpGet("modelli/{id:int}/riferimenti")]
    public List<Riferimento> Riferimenti(int id)
    {
        _current.RequireModelliEventi(Perm.Execute);
        DataVersionHttp.PublishVersion(this, _repo.RiferimentiVersion(id));
        return _repo.FindRiferimenti(id);
    }

    [HttpGet("modelli/{id:int}/documenti")]
    public List<DocCollegato> Documenti(int id)
    {
        _current.RequireModelliEventi(Perm.Execute);
        DataVersionHttp.PublishVersion(this, _repo.DocumentiVersion(id));
        return _repo.FindDocumenti(id);
    }

    // EditItemModelliIstanze: instances filtered by server-side perm visibility.
    [HttpGet("modelli/{id:int}/istanze")]
    public List<EventoSummary> Istanze(int id)
    {
        _current.RequireModelliEventi(Perm.Execute);
        return _eventi.FindIstanzeByTemplate(id, _current.RequireUser().Id, _current.HasEventiPers1());
    }

    // EditItemModelliCData: cdata-ws with parent = modello fields; ?idClasse filters + validates
    // the inherited values (cdatalib CDATA_FILTER_FOR_CLASS / CDATA_VALIDATE_FOR_CLASS).
    [HttpGet("modelli/{id:int}/cdata")]
    public IReadOnlyList<CdataSection> Cdata(int id, [FromQuery] int? idClasse)
    {
        _current.RequireModelliEventi(Perm.Execute);
        return _cdata.ForModelloEvento(id, _current.RequireUser().Id, _current.EventiPrivs().DatiP, idClasse);
    }

    // SaveLayoutItem: save CData of a modello di evento. Only editable fields (EDIT_MODELLO_FIELD)
    // are saved.
    [HttpPut("modelli/{id:int}/cdata")]
    public IActionResult SaveCdata(int id, [FromBody] List<Syrilio.Cdata.CdataValueIn> values)
    {
        _current.RequireModelliEventi(Perm.Update);
        // The explicit existence check returns 404 before any cdata is written, because the
        // editable-field lookup alone would not distinguish a missing modello.
        if (_repo.FindModelloDetail(id) == null) return NotFound();
        var userId = _current.RequireUser().Id;
        var editable = _cdata.EditableFieldIdsForModello(id, userId, _current.EventiPrivs().DatiP);
        // 14 is the object-type code passed to the cdata writer for this entity. Values outside
        // the editable set are filtered by the writer, not here, and isModello lets the modello
        // keep values of read-only fields.
        _cdataWrite.Save(14, id, values, editable, userId, isModello: true);
        return NoContent();
    }

    // ----- Object linking (riferimenti, doccollegati, cdata-ws sezioni tab) -----

    [HttpGet("modelli/{id:int}/cdata-sezioni")]
    public List<CdataSezione> CdataSezioni(int id, [FromQuery] int? idClasse)
    {
        _current.RequireModelliEventi(Perm.Execute);
        DataVersionHttp.PublishVersion(this, _repo.CdataSezioniVersion(id));
        return _repo.FindCdataSezioni(id, idClasse);
    }

    [HttpPut("modelli/{id:int}/cdata-sezioni")]
    public IActionResult SaveCdataSezioni(int id, [FromBody] List<CdataSezioneVisible> sezioni)
    {
        _current.RequireModelliEventi(Perm.Update);
        if (_repo.FindModelloDetail(id) == null) return NotFound();
        DataVersionHttp.PublishVersion(this, _repo.SaveCdataSezioni(id, sezioni, DataVersionHttp.SentVersion(this)));
        return NoContent();
    }

    // EditItemModelli Costi tab: POST CostoWS datasubmission=read (mCosti Get_ListByModello).
    [HttpGet("modelli/{id:int}/costi")]
    public List<CostoRiga> Costi(int id)
    {
        _current.RequireModelliEventi(Perm.Execute);
        DataVersionHttp.PublishVersion(this, _repo.CostiVersion(id));
        return _repo.FindCosti(id);
    }

    // EditItemModelliCost CostoWS idtipo=null(list).
    [HttpGet("modelli/costi-tipi")]
    public List<TipoCostoItem> TipiCosto()
    {
        _current.RequireModelliEventi(Perm.Execute);
        return _repo.FindTipiCosto();
    }

    // ConfirmationSaveCosti: full replace, EDIT_MODELLO_FIELD → NoContent is the AlertSave flow.
    // CheckTable (macrodesccosto.php): "Per alcuni costi non è definito il tipo" → AlertWarning.
    [HttpPut("modelli/{id:int}/costi")]
    public IActionResult SaveCosti(int id, [FromBody] List<CostoRigaForm> righe)
    {
        _current.RequireModelliEventi(Perm.Update);
        if (_repo.FindModelloDetail(id) == null) return NotFound();
        if (righe.Any(r => r.IdTipoCosto is null or <= 0))
            throw ApiException.Validation("costi", "Per alcuni costi non è definito il tipo");
        DataVersionHttp.PublishVersion(this, _repo.SaveCosti(id, righe, DataVersionHttp.SentVersion(this)));
        return NoContent();
    }

    // DocumentiWS AZIONE=Lst lkupdoc: every documento for the select.
    [HttpGet("modelli/documenti-lookup")]
    public List<DocumentoItem> DocumentiLookup()
    {
        _current.RequireModelliEventi(Perm.Execute);
        return _repo.FindDocumentiLookup();
    }

    [HttpPut("modelli/{id:int}/documenti")]
    public IActionResult SaveDocumenti(int id, [FromBody] List<DocCollegatoForm> docs)
    {
        _current.RequireModelliEventi(Perm.Update);
        if (_repo.FindModelloDetail(id) == null) return NotFound();
        DataVersionHttp.PublishVersion(this, _repo.SaveDocumenti(id, docs, DataVersionHttp.SentVersion(this)));
        return NoContent();
    }

    // EditItemModelliObj type select: rifeventitipi linkable to modelli.
    [HttpGet("modelli/{id:int}/reference-types")]
    public List<ReferenceTypeItem> ReferenceTypes(int id, [FromQuery] int? idClasse)
    {
        _current.RequireModelliEventi(Perm.Execute);
        return _repo.FindReferenceTypes(id, idClasse);
    }

    [HttpPut("modelli/{id:int}/riferimenti")]
    public IActionResult SaveRiferimenti(int id, [FromBody] List<RiferimentoForm> righe)
    {
        _current.RequireModelliEventi(Perm.Update);
        if (_repo.FindModelloDetail(id) == null) return NotFound();
        DataVersionHttp.PublishVersion(this, _repo.SaveRiferimenti(id, righe, DataVersionHttp.SentVersion(this)));
        return NoContent();
    }

    // ----- Header + modello workflow graph writes -----

    // EditItemModelli SaveItemModelli: basic item save, mTrxModelloEvento::Save DB(write=1) row.
    [HttpPost("modelli")]
    public IActionResult Create([FromBody] ModelloForm form)
    {
        _current.RequireModelliEventi(Perm.Insert);
        var id = _write.Create(form);
        return Ok(new { id });
    }

    [HttpPut("modelli/{id:int}")]
    public IActionResult Update(int id, [FromBody] ModelloForm form)
    {
        _current.RequireModelliEventi(Perm.Update);
        _write.Update(id, form);
        return NoContent();
    }

    // EditItemModelli save: testata + workflow merged save (mTrxModelloEvento::SaveModello + SaveMap).
    [HttpPut("modelli/{id:int}/full")]
    public IActionResult SaveFull(int id, [FromBody] ModelloFullForm form)
    {
        _current.RequireModelliEventi(Perm.Update);
        // The header and the graph are saved in one call. DuplicateDescription is returned with
        // the new graph version and the node and result id maps, and the client is expected to
        // adopt those values.
        var result = _full.Save(id, form.Testata, form.Workflow);
        return Ok(new { result.GraphVersion, result.NodeIds, result.ResultIds, result.DuplicateDescription });
    }

    // EditItemModelli SaveItemModelli reserved-ID path: testata + map in one save.
    // CopyFoglioFromId copies the selected modello's layout.
    [HttpPost("modelli/full")]
    public IActionResult CreateFull([FromBody] ModelloFullForm form)
    {
        _current.RequireModelliEventi(Perm.Insert);
        // ReservedId comes from reserve-id, so an id obtained there can be used for the insert.
        // CopyFoglioFromId selects the modello whose layout is copied.
        var result = _full.Create(form.Testata, form.Workflow, form.ReservedId, form.CopyFoglioFromId);
        return Ok(new { result.Id, result.GraphVersion, result.NodeIds, result.ResultIds, result.DuplicateDescription });
    }

    // EditItemModelli::ShowForm reserved-ID decision (pre-INSERT).
    [HttpPost("modelli/reserve-id")]
    public IActionResult ReserveId()
    {
        _current.RequireModelliEventi(Perm.Insert);
        return Ok(new { id = _write.ReserveId() });
    }

    // "Elimina": ElementDelete pre-check (mTrxModelloEvento::Delete).
    [HttpGet("modelli/{id:int}/elimina-precheck")]
    public IActionResult EliminaPrecheck(int id)
    {
        _current.RequireModelliEventi(Perm.Delete);
        var block = _write.DeleteBlockReason(id);
        // A null block reason means the modello can be deleted. The reason text is returned as it
        // is, so the client can show it.
        return Ok(new { deletable = block is null, reason = block });
    }

    [HttpDelete("modelli/{id:int}")]
    public IActionResult Delete(int id)
    {
        _current.RequireModelliEventi(Perm.Delete);
        _write.Delete(id);
        return NoContent();
    }

    // "Duplica": mTrxModelloEvento::Duplicate(true) (child disposizioni included).
    [HttpPost("modelli/{id:int}/duplica")]
    public IActionResult Duplica(int id)
    {
        _current.RequireModelliEventi(Perm.Insert);
        var newId = _write.Duplicate(id);
        return Ok(new { id = newId });
    }

    // EditModItemWorkflow generateWorkflow: saves the workflow graph of the modello.
    [HttpPut("modelli/{id:int}/workflow")]
    public IActionResult SaveWorkflow(int id, [FromBody] WorkflowGraphForm form)
    {
        _current.RequireModelliEventi(Perm.Update);
        var result = _workflow.SaveGraph(id, form);
        return Ok(new { result.GraphVersion, result.NodeIds, result.ResultIds });
    }

    // EditItemModelli "Webform" button / new-from-link panel setup_info.
    [HttpGet("modelli/{id:int}/web-link")]
    public IActionResult WebLink(int id)
    {
        _current.RequireModelliEventi(Perm.Execute);
        var model = _repo.FindModelloDetail(id);
        if (model == null) return NotFound();
        var link = _urlToken.GetForModello(id, BaseUrl());
        // Il pannello di avvio da link rispetta le opzioni di configurazione form del modello:
        // nascondi Ambito/Tipologia non ha senso se il campo non è presente nel modello.
        if (model.IdAmbito is null && link.Config.HideAmbito) link = link with { Config = link.Config with { HideAmbito = false } };
        if (model.IdTipologia is null && link.Config.HideTipologia) link = link with { Config = link.Config with { HideTipologia = false } };
        // Login anonimo only when the model is compatible with it.
        if (link.Config.AnonymousLogin && _creation.AnonymousIncompatibilityReason(id) != null)
            link = link with { Config = link.Config with { AnonymousLogin = false } };
        // Chiusura automatica solo se compatibile con il modello.
        var automaticClosureCompatible = _creation.ChiusuraAutomaticaIncompatibilityReason(id) == null;
        if (link.Config.ChiusuraAutomatica && !automaticClosureCompatible)
            link = link with { Config = link.Config with { ChiusuraAutomatica = false, EventoClosureEsito = "" } };
        // The compatibility flag is returned even when the closure is off, so the panel can decide
        // whether to offer the option at all.
        return Ok(link with { ChiusuraAutomaticaCompatible = automaticClosureCompatible });
    }

    // SetupLinkModello save. AVVIA is blocked while StartFromQmobile is off; what re-enables it is the
    // "Avviabile da link" checkbox, not this save.
    [HttpPut("modelli/{id:int}/web-link")]
    public IActionResult SaveWebLink(int id, [FromBody] UrlTokenConfig config, [FromQuery] bool force = false)
    {
        _current.RequireModelliEventi(Perm.Update);
        var model = _repo.FindModelloDetail(id);
        if (model == null) return NotFound();
        // Un link avviabile non può essere salvato per un modello non avviabile.
        if (!model.StartFromQmobile)
            throw ApiException.Validation("startFromQmobile", "Il modello non è avviabile da link: abilita prima «Avviabile da link».");
        if (config.AnonymousLogin)
        {
            var anonymousIncompatibility = _creation.AnonymousIncompatibilityReason(id);
            if (anonymousIncompatibility is not null)
                throw ApiException.Validation("anonymousLogin", anonymousIncompatibility);
        }
        // Regole di validità della chiusura automatica — autorità nel service (non solo nel pannello).
        if (config.ChiusuraAutomatica)
        {
            var automaticClosureIncompatibility = _creation.ChiusuraAutomaticaIncompatibilityReason(id);
            if (automaticClosureIncompatibility is not null)
                throw ApiException.Validation("chiusuraAutomatica", automaticClosureIncompatibility);
        }
        // Nascondi Ambito/Tipologia NON ammesso quando il campo non è presente nel modello salvato
        // (HideAmbito senza IdAmbito, HideTipologia senza IdTipologia): forzato a false.
        if (model.IdAmbito is null) config = config with { HideAmbito = false };
        if (model.IdTipologia is null) config = config with { HideTipologia = false };
        // This runs after the compatibility checks and the flag normalisation, so it validates the
        // config that will actually be stored.
        UrlTokenRules.ValidateContent(config, model.SupportPublicInfo);
        // force is passed through to the token service unchanged.
        var result = _urlToken.SaveForModello(id, config, BaseUrl(), force);
        // Compatibility is recomputed after the save, so the response reflects the modello's
        // current state.
        return Ok(result with { ChiusuraAutomaticaCompatible = _creation.ChiusuraAutomaticaIncompatibilityReason(id) == null });
    }

    // ----- Notify "Altri" scoped store (EditModItemWorkflow.js + EditItemDisposizioni.js) -----

    [HttpGet("modelli/{id:int}/workflow/steps/{stepId:int}/notifiche/altri")]
    public IActionResult StepNotificheAltri(int id, int stepId)
    {
        _current.RequireModelliEventi(Perm.Execute);
        DataVersionHttp.PublishVersion(this, _dispWrite.StepAltriRecipientsVersion(id, stepId));
        return Ok(_dispWrite.LoadStepAltriRecipients(id, stepId));
    }

    [HttpPost("modelli/{id:int}/workflow/steps/{stepId:int}/notifiche/altri")]
    public IActionResult SaveStepNotificheAltri(
        int id, int stepId, [FromBody] List<NotificaAltroRecipient>? recipients)
    {
        _current.RequireModelliEventi(Perm.Update);
        // A null body is treated as an empty list and passed to the store with the sent version.
        var saved = _dispWrite.SaveStepAltriRecipients(
            id, stepId, recipients ?? [], DataVersionHttp.SentVersion(this));
        // The version returned by the save is published, so the client can chain further edits
        // without re-reading.
        DataVersionHttp.PublishVersion(this, saved.Version);
        // notifyOthers in the response is the flag returned by the store after saving the
        // recipients.
        return Ok(new { notifyOthers = saved.NotifyOthers });
    }

    [HttpGet("modelli/{id:int}/disposizioni/{attId:int}/notifiche/altri")]
    public IActionResult DispNotificheAltri(int id, int attId)
    {
        _current.RequireModelliEventi(Perm.Execute);
        DataVersionHttp.PublishVersion(this, _dispWrite.DispAltriRecipientsVersion(id, attId));
        return Ok(_dispWrite.LoadDispAltriRecipients(id, attId));
    }

    [HttpPost("modelli/{id:int}/disposizioni/{attId:int}/notifiche/altri")]
    public IActionResult SaveDispNotificheAltri(
        int id, int attId, [FromBody] List<NotificaAltroRecipient>? recipients)
    {
        _current.RequireModelliEventi(Perm.Update);
        // A null body is treated as an empty list, the same as for workflow steps, and the sent
        // version is checked.
        var saved = _dispWrite.SaveDispAltriRecipients(
            id, attId, recipients ?? [], DataVersionHttp.SentVersion(this));
        DataVersionHttp.PublishVersion(this, saved.Version);
        return Ok(new { notifyOthers = saved.NotifyOthers });
    }

    // Picker dipendenti/contatti per l'editor destinatari
    // (AutocompleteDipendente/AutocompleteContatto: collaboratori/dipendenti/contatti attivi).
    [HttpGet("modelli/notifiche/dipendenti")]
    public IActionResult ModelloNotificaDipendenti()
    {
        _current.RequireModelliEventi(Perm.Execute);
        return Ok(_eventi.FindNotificaDipendenti());
    }

    [HttpGet("modelli/notifiche/contatti")]
    public IActionResult ModelloNotificaContatti()
    {
        _current.RequireModelliEventi(Perm.Execute);
        return Ok(_eventi.FindNotificaContatti());
    }
}
