/*
 * Exposes the projects API: the project tree, lookups, and detail, and CRUD for a project's
 * interfaces, requirements, phases, reviews and phase–interface links. Read endpoints check the
 * Execute grant through CurrentUser and then ProgettiAccess.EnsureCanOpen. Most writes go through
 * ProgettiEditGate, and the matching write service does the work. Create, CreateBlank, Duplica and
 * Sposta check grants directly instead. The gate's FaseContext is computed per request, and its
 * RicaviGate decides whether phase economic values are blanked. Several updates take the version
 * the client sent and publish the version returned by the service.
 */
using Microsoft.AspNetCore.Mvc;
using Syrilio.Articoli;
using Syrilio.Auth;
using Syrilio.Clifor;
using Syrilio.Common;
using Syrilio.Privilegi;

namespace Syrilio.Progetti;

[ApiController]
[Route("api/progetti")]
public sealed class ProgettiController : ControllerBase
{
    /// <summary>
    /// A fixed value passed as the first argument of the TreeRows and CartelleDoc queries.
    /// </summary>
    private const int ProfId = 0;

    private readonly ProgettiRepository _repo;
    private readonly ArticoloRepository _articoli;
    private readonly CliforRepository _clifor;
    /// <summary>
    /// Used only by Clienti, which builds a fresh visibility context on each call.
    /// </summary>
    private readonly VisibilityContextFactory _visibility;
    private readonly ProgettiAccess _access;
    /// <summary>
    /// The source of every grant, perspective and user-id check in this controller.
    /// </summary>
    private readonly CurrentUser _current;
    /// <summary>
    /// Holds the edit and delete checks and the phase edit context, so those rules live outside the
    /// controller.
    /// </summary>
    private readonly ProgettiEditGate _gate;
    private readonly ProgettiWriteService _write;
    private readonly InterfacceWriteService _interfacce;
    private readonly RequisitiWriteService _requisiti;
    private readonly FasiWriteService _fasi;
    private readonly RiesamiWriteService _riesami;
    private readonly InterfacceFasiWriteService _interfacceFasi;
    // Duplication form: overwrites the open draft.
    private readonly ProgettoDuplicaBozzaService _duplicaBozza;

    /// <summary>
    /// All dependencies arrive through injection and are stored without checks.
    /// </summary>
    public ProgettiController(
        ProgettiRepository repo, ArticoloRepository articoli, CliforRepository clifor,
        VisibilityContextFactory visibility, ProgettiAccess access, CurrentUser current,
        ProgettiEditGate gate, ProgettiWriteService write, InterfacceWriteService interfacce,
        RequisitiWriteService requisiti, FasiWriteService fasi, RiesamiWriteService riesami,
        InterfacceFasiWriteService interfacceFasi, ProgettoDuplicaBozzaService duplicaBozza)
    {
        _repo = repo; _articoli = articoli; _clifor = clifor;
        _visibility = visibility; _access = access; _current = current; _gate = gate;
        _write = write; _interfacce = interfacce; _requisiti = requisiti; _fasi = fasi; _riesami = riesami;
        _interfacceFasi = interfacceFasi; _duplicaBozza = duplicaBozza;
    }

    // ---- Tree ---------------------------------------------------------
    // A Pers1/Pers2 holder has the global view; otherwise visibility is
    // restricted. A node is duplicable when the Insert grant holds and the
    // perspective (or being the project's responsabile) allows it.
    [HttpGet]
    public List<ProgettoNode> Tree()
    {
        _current.RequireProgetti(Perm.Execute);
        int idPersonal = _current.RequireUser().Id;
        // The rows are already scoped to the calling user, and their IsResponsabile flag is reused
        // below.
        var rows = _repo.TreeRows(ProfId, idPersonal);
        var pers = _current.ProgettiPers();
        bool globalView = pers.Pers1 || pers.Pers2;
        // BuildNodes takes the global-view flag and the project structure, so non-global users see
        // a restricted tree.
        var nodes = ProgettiTreeVisibility.BuildNodes(rows, globalView, _repo.StrutturaProgetti());
        bool insert = _current.ProgettiPrivs().Insert;
        // For example, with Insert held, Pers1 and Pers2 false and Pers3 true, the flags are
        // recomputed; without Insert, the nodes return unchanged.
        if (!insert || (!globalView && !pers.Pers3))
            return nodes;   // no node can be duplicated
        // A hash set gives a constant-time lookup per node, and duplicate row ids collapse to one
        // entry.
        var respOf = rows.Where(r => r.IsResponsabile).Select(r => r.Id).ToHashSet();
        // The `with` expression copies each node and changes only CanDuplicate.
        return nodes.Select(n => n with
        {
            CanDuplicate = ProgettoDetail.ComputeCanDuplicate(insert, respOf.Contains(n.Id), pers),
        }).ToList();
    }

    [HttpGet("lookups")]
    // Lookups for the form; with a project id the project must be openable.
    public ProgettiLookups Lookups([FromQuery] int id = 0)
    {
        _current.RequireProgetti(Perm.Execute);
        // An id of 0 means no project, so the open check is skipped.
        if (id != 0) _access.EnsureCanOpen(id);
        // The user id and the Personale pers1 flag shape which lookup values come back.
        return _repo.Lookups(id, 0, _current.RequireUser().Id,
            _current.HasPersonalePers1());
    }

    [HttpGet("articoli")]
    public List<Articolo> Articoli()
    {
        _current.RequireProgetti(Perm.Execute);
        // Returns the full article list, with no filtering beyond the Execute grant.
        return _articoli.FindAll();
    }

    [HttpGet("clienti")]
    public List<Clifor.Clifor> Clienti()
    {
        _current.RequireProgetti(Perm.Execute);
        // The picker is filtered by the visibility context of the current request.
        return _clifor.FindForPicker(_visibility.Create());
    }

    // Single article row for the popup/labels (the open article lives outside
    // the filtered list).
    [HttpGet("articoli/{id:int}")]
    public ActionResult<ArticoloDetail> Articolo(int id)
    {
        _current.RequireProgetti(Perm.Execute);
        // A null result from the repository becomes a 404.
        return _articoli.FindById(id) is { } a ? a : NotFound();
    }

    // ---- Detail -------------------------------------------------------

    [HttpGet("{id:int}")]
    // Needs Execute and the right to open the project.
    public ActionResult<ProgettoDetail> Detail(int id)
    {
        _current.RequireProgetti(Perm.Execute);
        // The open check runs before the record is loaded.
        _access.EnsureCanOpen(id);
        if (_repo.Detail(id) is not { } d) return NotFound();
        int idPersonal = _current.RequireUser().Id;
        var privs = _current.ProgettiPrivs();
        var pers = _current.ProgettiPers();
        // Responsabile status is a plain id comparison with the calling user.
        bool isResponsabile = d.IdResponsabile == idPersonal;
        // Interface-level membership: assigned referente, or sub-interface referente.
        var (referente, subRef) = _repo.InterfacciaMembership(id, idPersonal);
        // Capability flags are computed on the server from grants, perspectives and membership.
        // For example, CanPrintGantt copies pers.Print, and CanViewRicavi uses the same RicaviGate
        // as the phase endpoints.
        return d with
        {
            CanEdit = ProgettoDetail.ComputeCanEdit(privs.Update, isResponsabile, pers, referente, subRef),
            CanDelete = ProgettoDetail.ComputeCanDelete(privs.Delete, isResponsabile, pers),
            CanViewRicavi = _gate.FaseContext(id).RicaviGate,
            CanPrintGantt = pers.Print,
            CanDuplicate = ProgettoDetail.ComputeCanDuplicate(privs.Insert, isResponsabile, pers),
        };
    }

    [HttpPost]
    public IActionResult Create([FromBody] ProgettoCreateForm form)
    {
        // The wizard only writes when Insert is held AND Progetti admin rights
        // are granted; Pers flags don't gate it.
        _current.RequireProgetti(Perm.Insert);
        // The admin check runs after Insert, so both must hold.
        if (!_current.HasProgettiAdmin())
            throw ApiException.Forbidden("Attenzione! L'operazione non può essere eseguita in quanto non si possiedono i privilegi necessari");
        // Only the new id is returned to the caller.
        int id = _write.Create(form);
        return Ok(new { id });
    }

    // Create a blank project + its first interface (the optional first-run step).
    [HttpPost("blank")]
    public IActionResult CreateBlank([FromBody] ProgettoBlankInput input)
    {
        _current.RequireProgetti(Perm.Insert);
        if (!_current.HasProgettiAdmin())
            throw ApiException.Forbidden("Attenzione! L'operazione non può essere eseguita in quanto non si possiedono i privilegi necessari");
        // Unlike Create, the blank variant receives the calling user's id.
        int id = _write.CreateBlank(input, _current.RequireUser().Id);
        return Ok(new { id });
    }

    // Overwrite the open draft's header + CDATA from the user's duplication form.
    // Gate: Insert; without a Pers1/Pers2 perspective the user must be the
    // draft's responsabile (or otherwise allowed by the perspective).
    [HttpPost("{id:int}/duplica")]
    public IActionResult Duplica(int id, [FromBody] ProgettoDuplicaBozzaInput input)
    {
        _current.RequireProgetti(Perm.Insert);

        var pers = _current.ProgettiPers();
        bool isResponsabile = false;
        // With a global perspective the responsabile lookup is skipped, so project existence is
        // not checked here.
        if (!pers.Pers1 && !pers.Pers2)
        {
            // A null from ResponsabileOf ends the request as NotFound, so respid is never null
            // afterwards.
            int? respid = _repo.ResponsabileOf(id) ?? throw ApiException.NotFound("Progetto non trovato");
            isResponsabile = respid == _current.RequireUser().Id;
        }
        // true is passed for the Insert grant because RequireProgetti already demanded it above.
        if (!ProgettoDetail.ComputeCanDuplicate(true, isResponsabile, pers))
            throw ApiException.Forbidden("Attenzione! L'operazione non può essere eseguita in quanto non si possiedono i privilegi necessari");

        // Input is validated only after the permission check, and a null Cdata list becomes an
        // empty one.
        if (input?.Form == null) throw ApiException.Validation("form", "Dati della copia mancanti");
        // The DatiP privilege is passed to the save, and the returned id, which may differ from
        // the route id, is what the caller receives.
        int newId = _duplicaBozza.Save(id, input.Form, input.Cdata ?? new(), _current.RequireUser().Id,
            _current.ProgettiPrivs().DatiP);
        return Ok(new { id = newId });
    }

    // Wizard move: needs Update; the Pers1/2 and Pers3 perspectives are passed
    // on to the move.
    [HttpPost("{id:int}/sposta")]
    public IActionResult Sposta(int id, [FromBody] ProgettoSpostaInput input)
    {
        // Only the Update grant is checked here, not the edit gate. The perspective flags and a
        // literal 0 are passed on to Move.
        _current.RequireProgetti(Perm.Update);
        var pers = _current.ProgettiPers();
        _write.Move(id, input.IdProgettoPadre,
            _current.RequireUser().Id, pers.Pers1 || pers.Pers2, pers.Pers3, 0);
        return NoContent();
    }

    [HttpPut("{id:int}")]
    public IActionResult Update(int id, [FromBody] ProgettoHeaderForm form)
    {
        // The gate returns the user id that Update then records.
        int idPersonal = EnsureCanEditProject(id);
        _write.Update(id, form, idPersonal);
        return NoContent();
    }

    // Wizard precheck: delete allowed, or the block reason in error so the
    // caller can surface it first.
    [HttpGet("{id:int}/elimina-precheck")]
    public IActionResult EliminaPrecheck(int id)
    {
        // Uses the same gate as Delete, so the precheck never reports ok to someone who could not
        // delete.
        EnsureCanDeleteProject(id);
        var reason = _write.DeleteBlockReason(id);
        // For example, a block reason "x" yields { ok: false, error: "x" }, and a null reason
        // yields { ok: true, error: null }.
        return Ok(new { ok = reason == null, error = reason });
    }

    [HttpDelete("{id:int}")]
    public IActionResult Delete(int id)
    {
        EnsureCanDeleteProject(id);
        // The block reason is not consulted here. Callers are expected to run the precheck first.
        _write.Delete(id);
        return NoContent();
    }

    private void EnsureCanDeleteProject(int id)
    {
        // Wrapping the gate keeps a single place to change the delete rule.
        _gate.EnsureCanDelete(id);
    }

    private int EnsureCanEditProject(int id)
    {
        // Wrapping the gate keeps a single place to change the edit rule, and it returns the
        // gate's user id.
        return _gate.EnsureCanEdit(id);
    }

    // ---- Interfacce ---------------------------------------------------

    [HttpGet("{id:int}/interfacce")]
    public List<ProgettoInterfaccia> Interfacce(int id)
    {
        _current.RequireProgetti(Perm.Execute);
        // Listing interfaces needs only the right to open the project.
        _access.EnsureCanOpen(id);
        return _repo.Interfacce(id);
    }

    [HttpPost("{id:int}/interfacce")]
    public IActionResult CreateInterfaccia(int id, [FromBody] ProgettoInterfacciaForm form)
    {
        EnsureCanEditProject(id);
        // The new interface id comes from the service, and the project id scopes the insert.
        int newId = _interfacce.Create(id, form);
        return Ok(new { id = newId });
    }

    [HttpPut("{id:int}/interfacce/{idInterf:int}")]
    public IActionResult UpdateInterfaccia(int id, int idInterf, [FromBody] ProgettoInterfacciaForm form)
    {
        EnsureCanEditProject(id);
        // The client's version goes into the update, and the version the service returns is
        // published back.
        this.PublishVersion(_interfacce.Update(id, idInterf, form, this.SentVersion()));
        return NoContent();
    }

    [HttpDelete("{id:int}/interfacce")]
    public IActionResult DeleteInterfacce(int id, [FromBody] InterfacceDeleteInput input)
    {
        EnsureCanEditProject(id);
        // A null Ids list becomes empty, and Versions is passed through as sent.
        _interfacce.Delete(id, input.Ids ?? new(), input.Versions);
        return NoContent();
    }

    // A fornitore's contact persons. Needs only a conto id and the progetti
    // Execute grant.
    [HttpGet("contatti")]
    public List<ContattoInterfLookup> Contatti([FromQuery] int idConto)
    {
        _current.RequireProgetti(Perm.Execute);
        // No project open check applies here, so any conto id can be queried.
        return _repo.ContattiDelConto(idConto);
    }

    [HttpGet("cartelle-doc")]
    public List<CartellaNode> CartelleDoc()
    {
        // The application-wide subtrees come only for a holder of Documenti
        // pers1.
        _current.RequireProgetti(Perm.Execute);
        // The Documenti pers1 flag decides whether application-wide subtrees are included.
        return _repo.CartelleDoc(ProfId, _current.RequireUser().Id,
            _current.HasDocumentiPers1());
    }

    // ---- Requisiti ---------------------------------------------------

    [HttpGet("{id:int}/requisiti")]
    public List<ProgettoRequisito> Requisiti(int id)
    {
        _current.RequireProgetti(Perm.Execute);
        _access.EnsureCanOpen(id);
        // Requirements are returned as the repository orders them.
        return _repo.Requisiti(id);
    }

    [HttpPost("{id:int}/requisiti")]
    public IActionResult CreateRequisito(int id, [FromBody] ProgettoRequisitoCreateInput input)
    {
        // The edit gate precedes any write to requirements.
        EnsureCanEditProject(id);
        // Anchored insert: BeforeId null = append.
        int newId = _requisiti.Create(id,
            new ProgettoRequisitoForm(input.IdTipoRequisito, input.DescrRequisito),
            input.BeforeId);
        return Ok(new { id = newId });
    }

    [HttpPut("{id:int}/requisiti/{idRequisito:int}")]
    public IActionResult UpdateRequisito(int id, int idRequisito, [FromBody] ProgettoRequisitoForm form)
    {
        EnsureCanEditProject(id);
        this.PublishVersion(_requisiti.Update(id, idRequisito, form, this.SentVersion()));
        return NoContent();
    }

    [HttpPost("{id:int}/requisiti/{idRequisito:int}/move")]
    public IActionResult MoveRequisito(int id, int idRequisito, [FromBody] ProgettoRequisitoMoveInput input)
    {
        EnsureCanEditProject(id);
        // Only the exact, case-sensitive strings "up" and "down" are accepted. Anything else, null
        // included, raises a validation error.
        bool up = input.Direction switch
        {
            "up" => true,
            "down" => false,
            _ => throw ApiException.Validation("direction", "Direzione non valida"),
        };
        // The move happens only after both the gate and the direction check succeed.
        _requisiti.Move(id, idRequisito, up);
        return NoContent();
    }

    [HttpDelete("{id:int}/requisiti/{idRequisito:int}")]
    public IActionResult DeleteRequisito(int id, int idRequisito)
    {
        EnsureCanEditProject(id);
        // Delete sends the client's version but publishes none back.
        _requisiti.Delete(id, idRequisito, this.SentVersion());
        return NoContent();
    }

    // ---- Fasiciclo ---------------------------------------------------

    [HttpGet("{id:int}/fasi")]
    public List<ProgettoFase> Fasi(int id)
    {
        _current.RequireProgetti(Perm.Execute);
        _access.EnsureCanOpen(id);
        // The repository rows include economic values until the gate below strips them.
        var rows = _repo.Fasi(id);
        // Without RicaviGate the economic values are blanked in the payload,
        // not just hidden in the UI.
        return FaseContext(id).RicaviGate
            ? rows
            : rows.Select(f => f.WithRicaviHidden()).ToList();
    }

    // Single phase edit, checked against the phase edit context (RicaviGate
    // included).
    [HttpPut("{id:int}/fasi/{idFase:int}")]
    public IActionResult UpdateFase(int id, int idFase, [FromBody] FaseEditInput input)
    {
        EnsureCanEditProject(id);
        // The phase context travels into the service, so the update follows the same RicaviGate as
        // the reads.
        _fasi.UpdateFase(id, idFase, input, FaseContext(id));
        return NoContent();
    }

    [HttpPost("{id:int}/fasi")]
    public IActionResult CreateFasi(int id, [FromBody] FaseAddInput input)
    {
        EnsureCanEditProject(id);
        // The response reports what the service added.
        var added = _fasi.AddFasi(id, input);
        return Ok(new { added });
    }

    [HttpDelete("{id:int}/fasi/{idFase:int}")]
    public IActionResult DeleteFase(int id, int idFase)
    {
        EnsureCanEditProject(id);
        _fasi.DeleteFase(id, idFase);
        return NoContent();
    }

    [HttpPost("{id:int}/fasi/{idFase:int}/sposta")]
    public IActionResult SpostaFase(int id, int idFase, [FromBody] FaseMoveInput input)
    {
        EnsureCanEditProject(id);
        _fasi.MoveFase(id, idFase, input);
        return NoContent();
    }

    [HttpPost("{id:int}/fasi/{idFase:int}/duplica")]
    public IActionResult DuplicaFase(int id, int idFase, [FromBody] FaseDuplicaInput input)
    {
        EnsureCanEditProject(id);
        // Only the destination parent id is taken from the body.
        var added = _fasi.DuplicateFase(id, idFase, input.IdFasePadreDest);
        return Ok(new { added });
    }

    // ---- Fasi batch editor ----------

    [HttpGet("{id:int}/fasi/batch")]
    public FasiBatchView FasiBatch(int id)
    {
        _current.RequireProgetti(Perm.Execute);
        _access.EnsureCanOpen(id);
        var rows = _repo.Fasi(id);
        // Applies the same economic blanking as Fasi, so the batch editor never sees hidden
        // values.
        var gated = FaseContext(id).RicaviGate ? rows : rows.Select(f => f.WithRicaviHidden()).ToList();
        // The baseline from the service is returned together with the rows.
        return new FasiBatchView(gated, _fasi.Baseline(id));
    }

    [HttpPost("{id:int}/fasi/batch")]
    public FasiBatchView SaveFasiBatch(int id, [FromBody] FasiBatchInput input)
    {
        EnsureCanEditProject(id);
        // The context is computed once and reused both for the save and for blanking the response
        // rows.
        var ctx = FaseContext(id);
        var result = _fasi.Batch(id, input, ctx);
        // Rows are reread after the batch so that the response reflects the saved state.
        var rows = _repo.Fasi(id);
        var gated = ctx.RicaviGate ? rows : rows.Select(f => f.WithRicaviHidden()).ToList();
        // The baseline comes from the batch result rather than from a new Baseline call.
        return new FasiBatchView(gated, result.Baseline);
    }

    // The editor's context — one definition shared with every other fasi
    // endpoint.
    private FaseEditContext FaseContext(int id) => _gate.FaseContext(id);

    // ---- Riesami editor -------------------

    [HttpGet("{id:int}/fasi/{idFase:int}/riesami")]
    public RiesamiEditorView Riesami(int id, int idFase)
    {
        _current.RequireProgetti(Perm.Execute);
        _access.EnsureCanOpen(id);
        // Loading reviews needs only the open right, not the edit gate.
        return _riesami.Load(id, idFase);
    }

    [HttpPut("{id:int}/fasi/{idFase:int}/riesami")]
    public IActionResult SaveRiesami(int id, int idFase, [FromBody] RiesamiSaveInput input)
    {
        // Project edit rights are the gate; with Known set only the delta is saved.
        EnsureCanEditProject(id);
        // A non-null Known selects the delta path, which sends no version and returns the edits as
        // a string.
        if (input.Known != null)
        {
            var delta = _riesami.SaveDelta(id, idFase, input);
            return Ok(new { edits = delta.ToString() });
        }
        // The full save is used when Known is null and carries the client's version.
        _riesami.Save(id, idFase, input, this.SentVersion());
        return NoContent();
    }

    // ---- Fasi ↔ interfacce ------------------

    [HttpGet("{id:int}/interfacce-fasi")]
    public List<FaseInterfaccia> InterfacceFasi(int id)
    {
        _current.RequireProgetti(Perm.Execute);
        _access.EnsureCanOpen(id);
        // The phase–interface links are returned for the whole project.
        return _repo.InterfacceFasi(id);
    }

    // Links the given interfaces to one phase.
    [HttpPost("{id:int}/fasi/{idFase:int}/interfacce")]
    public IActionResult CreateFaseInterfacce(int id, int idFase, [FromBody] FaseInterfacceAddInput input)
    {
        EnsureCanEditProject(id);
        // A null interface list becomes empty before it reaches the service.
        var added = _interfacceFasi.AddInterfacce(id, idFase, input.IdInterfacce ?? new());
        return Ok(new { added });
    }

    [HttpPut("{id:int}/fasi/{idFase:int}/interfacce/{idInterf:int}")]
    public IActionResult UpdateFaseInterfaccia(int id, int idFase, int idInterf, [FromBody] FaseInterfacciaEditInput input)
    {
        EnsureCanEditProject(id);
        // The client's version goes in, and the returned version is published, as with interface
        // updates.
        this.PublishVersion(_interfacceFasi.UpdateInterfaccia(id, idFase, idInterf, input, this.SentVersion()));
        return NoContent();
    }

    [HttpDelete("{id:int}/fasi/{idFase:int}/interfacce/{idInterf:int}")]
    public IActionResult DeleteFaseInterfaccia(int id, int idFase, int idInterf)
    {
        EnsureCanEditProject(id);
        // Deleting sends the client's version and returns no content.
        _interfacceFasi.DeleteInterfaccia(id, idFase, idInterf, this.SentVersion());
        return NoContent();
    }
}
