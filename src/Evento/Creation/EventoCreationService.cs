/*
 * Creates eventi from a modello inside one database transaction, and answers the availability and
 * validation questions a creation form asks beforehand. The read-only methods each open their own
 * connection, and most of them load the modello through the repository first. Create checks the
 * input, then numbers the evento, inserts its row and copies the modello's riferimenti,
 * disposizioni, costs, Cdata, documenti and spreadsheet, all under one transaction.
 * ValidateMandatoryData checks the supplied Cdata values, and ApplySuppliedCdata writes them with
 * the same skip rules. Notifications are sent only after the commit.
 */
using System.Data;
using Dapper;
using Syrilio.Cdata;
using Syrilio.Common;
using Syrilio.Config;
using Syrilio.Riferimenti;

namespace Syrilio.Evento.Creation;

/// <summary>
/// Online event-creation service. The creation runs in one transaction;
/// on any failure before the commit every effect (event counter included) rolls back.
/// </summary>
public sealed class EventoCreationService
{
    /// <summary>
    /// Repositories are shared by every method; each call passes in its own connection, and a
    /// transaction where one is needed.
    /// </summary>
    private readonly IDbConnectionFactory _db;
    private readonly EventoCreationRepository _repo;
    private readonly RiferimentiRepository _riferimenti;
    private readonly CdataRepository _cdataRead;
    private readonly CdataWriteRepository _cdataWrite;

    public EventoCreationService(
        IDbConnectionFactory db, EventoCreationRepository repo,
        RiferimentiRepository? riferimenti = null,
        CdataRepository? cdataRead = null, CdataWriteRepository? cdataWrite = null)
    {
        _db = db;
        _repo = repo;
        // Optional repositories default to new instances built on the same connection factory, so
        // callers only need to supply the ones they replace.
        _riferimenti = riferimenti ?? new RiferimentiRepository(db);
        _cdataRead = cdataRead ?? new CdataRepository(db, new CdataModuleLabel(db));
        _cdataWrite = cdataWrite ?? new CdataWriteRepository(db);
    }

    /// <summary>P1: save the supplied Cdata values (online form).</summary>
    private void ApplySuppliedCdata(IDbConnection conn, IDbTransaction tx,
        int idEvento, IReadOnlyList<CdataValueIn>? values, bool allowReadonly = false)
    {
        if (values == null || values.Count == 0) return;
        var defs = _cdataWrite.LoadDefs(14, conn, tx);
        foreach (var v in values)
        {
            // Unknown field ids, computed fields and read-only fields are skipped silently rather
            // than rejected; read-only fields pass only when allowReadonly is set.
            if (!defs.TryGetValue(v.FieldId, out var d) || d.Computed || (d.ReadOnly && !allowReadonly)) continue;
            var raw = (v.Value ?? "").Trim();
            if (raw.Length == 0) continue; // blank = empty
            // Create calls this after CopyCdataFromTemplate, so a supplied value upserts over the
            // template's copied value for the same field.
            _cdataWrite.Upsert(idEvento, v.FieldId, d.Type.ValueTable(),
                CdataWriteService.ToStored(d, raw), conn, tx);
        }
    }

    /// <summary>P1/P2 availability: mandatory refs + sections for the modello.</summary>
    public MandatoryDataResult ResolveMandatoryData(int modelloId, int userId, bool hasDatiP)
    {
        using var conn = _db.Create();
        conn.Open();
        var m = LoadCreatableModello(conn, modelloId);
        var refs = _riferimenti.MandatoryTypesForTemplate(m.Id);
        // The field filter relies on && binding tighter than ||. It keeps mandatory, editable,
        // still-empty fields, plus every computed field for display. Sections are then dropped
        // unless they hold at least one mandatory editable field, so a section with only computed
        // fields is not returned.
        var cdata = _cdataRead.ForModelloEvento(m.Id, userId, hasDatiP)
            .Select(s => new CdataSection(s.Id, s.Name, s.Fields.Where(f =>
                f.Mandatory && !f.ReadOnly && !f.Computed && string.IsNullOrWhiteSpace(f.Value)
                || f.Computed).ToList()))
            // only sections the creation path can actually valorize
            .Where(s => s.Fields.Any(f => f.Mandatory && !f.ReadOnly && !f.Computed)).ToList();

        // P2 prefill (online): modello refs of a mandatory type that have a destination.
        var mandatoryTypeIds = refs.Select(t => t.TypeId).ToHashSet();
        // With no mandatory types the owner lookup is skipped. Otherwise only rows whose
        // DestinationId is a positive value become prefill entries; null or zero destinations are
        // left out.
        var prefill = mandatoryTypeIds.Count == 0 ? new List<MandatoryRefPrefill>() :
            _riferimenti.ForOwner(RiferimentiRepository.TemplateKord, m.Id).Categories
                .Where(c => mandatoryTypeIds.Contains(c.TypeId))
                .SelectMany(c => c.Rows.Where(r => r.DestinationId is > 0)
                    .Select(r => new MandatoryRefPrefill(
                        c.TypeId, r.DestinationId!.Value, r.DestinationDescr,
                        r.ContactId, r.ContactDescr, r.Values, r.Id))).ToList();

        return new MandatoryDataResult(refs, cdata, prefill);
    }

    /// <summary>P5 availability (resolve-executors): pending initial dispositions of the
    /// modello without a real executor. HasData=false when none is pending.</summary>
    public DisposizioniExecutorsResult ResolveDisposizioniExecutors(int modelloId)
    {
        using var conn = _db.Create();
        conn.Open();
        var m = LoadCreatableModello(conn, modelloId);
        // Non-workflow modelli list every disposizione lacking an executor. Workflow modelli ("C")
        // yield at most one row, for the first step, and only when that step needs a manual
        // executor.
        var pending = m.WorkflowType != "C"
            ? _repo.DisposizioniMissingExecutor(conn, null, m.Id)
            : _repo.FirstStepNeedsManualExecutor(conn, null, m.Id)
                ? new List<DispExecRow> { new(-1, _repo.FirstStepDescr(conn, null, m.Id)) } // id fittizio
                : new List<DispExecRow>();
        // The employee and function lists are loaded only when something is pending, so
        // HasData=false comes with null lists.
        return pending.Count == 0 ? new(false, pending, null, null)
            : new(true, pending, _repo.ActiveDipendenti(conn, null), _repo.ActiveFunzioni(conn, null));
    }

    /// <summary>P3: mandatory-data errors plus the format errors of the supplied Cdata values,
    /// thrown together.</summary>
    public void ValidateMandatoryData(EventoCreationInput input, int userId, bool hasDatiP)
    {
        var data = ResolveMandatoryData(input.ModelloId, userId, hasDatiP);
        // Mandatory-data errors and Cdata format errors go into one list, so the client gets every
        // problem in a single validation response.
        var errors = MandatoryDataValidator.Validate(data.Refs, data.Cdata, input);
        if (input.Cdata is { Count: > 0 })
        {
            using var conn = _db.Create();
            conn.Open();
            var defs = _cdataWrite.LoadDefs(14, conn, null!);
            foreach (var v in input.Cdata)
            {
                var raw = (v.Value ?? "").Trim();
                // These skip rules match ApplySuppliedCdata, except that read-only fields are
                // always skipped here regardless of AllowReadonlyCdata.
                if (raw.Length == 0 || !defs.TryGetValue(v.FieldId, out var d) || d.ReadOnly || d.Computed)
                    continue;
                // The converted value is discarded; the conversion runs only so that its
                // ApiException becomes an error. The error is keyed by the field the exception
                // names, or by the field id as text.
                try { CdataWriteService.ToStored(d, raw); }
                catch (ApiException ex) { errors.Add(new(ex.Field ?? v.FieldId.ToString(), ex.Message)); }
            }
        }
        if (errors.Count > 0) throw ApiException.ValidationMany(
            errors.Select(e => (e.Field, e.Message)).ToList());
    }

    /// <summary>Reason the automatic closure cannot be used for this modello, null = compatible.</summary>
    public string? ChiusuraAutomaticaIncompatibilityReason(int modelloId)
    {
        using var conn = _db.Create();
        conn.Open();
        var m = _repo.LoadModello(conn, null, modelloId)
            ?? throw ApiException.NotFound("Modello non trovato.");
        // Each matching check overwrites reason, so only the last failing one is reported. For
        // example, a workflow modello that also has disposizioni reports the disposizioni reason.
        string? reason = null;
        if (_repo.HasMandatoryOnClosureCdata(conn, null, m.Id))
            reason = "Il modello contiene dei dati personalizzati obbligatori alla chiusura dell'evento";
        if (m.WorkflowType == "C")
            reason = "Il modello è di tipo workflow";
        if (_repo.HasAnyDisposizione(conn, null, m.Id))
            reason = "Il modello ha una o più disposizioni";
        return reason == null ? null : reason + ", non è possibile utilizzare la chiusura automatica.";
    }

    public void AutoCloseEvento(int idEvento, int modelloId, string esito, int userId)
    {
        // The outcome must parse as a positive integer once trimmed. For example, " 3 " gives
        // status 3, while null, "0" or "abc" return without doing anything.
        if (!int.TryParse((esito ?? string.Empty).Trim(), out var status) || status <= 0) return;
        // An incompatible modello is also a silent no-op rather than an error. This check opens
        // its own connection before the one used for the update.
        if (ChiusuraAutomaticaIncompatibilityReason(modelloId) != null) return;
        using var conn = _db.Create();
        conn.Open();
        _repo.AutoCloseEvento(conn, null, idEvento, status, userId);
    }

    /// <summary>P1 compatibility: reason the "anonymous user"
    /// creation mode cannot be used for this modello, null = compatible.</summary>
    public string? AnonymousIncompatibilityReason(int modelloId)
    {
        using var conn = _db.Create();
        conn.Open();
        var m = _repo.LoadModello(conn, null, modelloId)
            ?? throw ApiException.NotFound("Modello non trovato.");
        // As in the closure check, later failures overwrite earlier ones, so the anonymous-login
        // check has the highest priority among the reasons.
        string? reason = null;
        if (m.WorkflowType == "C" && !_repo.FirstStepExecutorIsManualOrResponsabile(conn, null, m.Id))
            reason = "L'esecutore della prima disposizione non è definito nel workflow; il tipo di esecutore dovrebbe essere Manuale o Responsabile";
        if (m.IdUtenteResp is not > 0)
            reason = "Il responsabile del modello non è definito";
        if (MandatoryRefsMissingValues(conn, m.Id))
            reason = "Il modello ha dei tipi riferimento obbligatori e non ci sono riferimenti";
        if (!_repo.AnonymousUserCanLogin(conn, null))
            reason = "L'utente anonimo non è in grado di effettuare il login, controllare Attivo e Login";
        return reason == null ? null : reason + ", non è possibile utilizzare un utente anonimo.";
    }

    /// <summary>P5: information on the first workflow step of the modello.</summary>
    public FirstDispPreview? FirstDisposizioneInfo(int modelloId)
    {
        using var conn = _db.Create();
        conn.Open();
        return _repo.FirstStepInfo(conn, null, modelloId);
    }

    public int? DipendenteOfUser(int userId)
    {
        using var conn = _db.Create();
        conn.Open();
        return _repo.DipendenteOfUser(conn, null, userId);
    }

    /// <summary>P3 availability (resolve-responsabile): status, resolved user, candidates and the all-users list.</summary>
    public ResolveResponsabileResult ResolveResponsabile(int modelloId, int creatingUserId)
    {
        using var conn = _db.Create();
        conn.Open();
        var m = LoadCreatableModello(conn, modelloId);
        var hasResp = m.IdUtenteResp is > 0;
        // A direct responsable is passed along with whether it is an active linked user, and with
        // no candidates. A function responsable is passed with its member list instead, which is
        // empty when no function id is set.
        var res = !m.RespIsFunction
            ? ResponsabileResolver.Resolve(m.IdUtenteResp, false,
                hasResp && _repo.UserActiveAndLinked(conn, null, m.IdUtenteResp!.Value), [], creatingUserId)
            : ResponsabileResolver.Resolve(m.IdUtenteResp, true, false,
                !hasResp ? [] : _repo.FunctionMembers(conn, null, m.IdUtenteResp!.Value), creatingUserId);
        // The full user list is loaded only when the resolver asks for a manual pick.
        var all = res.Status == RespStatus.NeedsUserPick ? _repo.ActiveUsers(conn, null) : null;
        // The status is returned as its enum name.
        return new(res.Status.ToString(), res.IdUtente, res.Candidates, all);
    }

    /// <summary>P4 (workflow): employees/functions assignable to the FIRST step of the modello.</summary>
    public ResolveFirstExecutorResult ResolveFirstExecutor(int modelloId)
    {
        using var conn = _db.Create();
        conn.Open();
        var m = LoadCreatableModello(conn, modelloId);
        // Only workflow modelli can require a manual first executor; every other case returns
        // false with null lists.
        var manual = m.WorkflowType == "C" && _repo.FirstStepNeedsManualExecutor(conn, null, m.Id);
        return manual
            ? new(true, _repo.ActiveDipendenti(conn, null), _repo.ActiveFunzioni(conn, null))
            : new(false, null, null);
    }

    /// <summary>
    /// Atomic creation of an evento from a modello: event number, evento row, copied
    /// riferimenti, disposizioni, costs, Cdata, documenti, spreadsheet and public access handle.
    /// Any failure before the commit rolls back every effect.
    /// </summary>
    public EventoCreationResult Create(EventoCreationInput input, int userId)
    {
        using var conn = _db.Create();
        conn.Open();
        var m = _repo.LoadModello(conn, null, input.ModelloId)
            ?? throw ApiException.NotFound("Modello non trovato.");
        // Create loads the modello itself instead of using LoadCreatableModello. Here a hidden
        // class comes back from Validate as its single error, rather than being thrown by
        // EnsureClasseVisible.
        var errors = EventoCreationValidator.Validate(m, input);
        if (errors.Count > 0)
            throw ApiException.ValidationMany(errors.Select(e => (e.Field, e.Message)).ToList());

        // The ! operators are backed by Validate, which has already rejected a missing or zero
        // value when the modello does not fix one.
        var idAmbito = m.IdAmbito ?? input.IdAmbito!.Value;
        var idTipologia = m.IdTipologia ?? input.IdTipologia!.Value;
        var idUserResp = input.IdUtenteResp!.Value;

        // user-supplied values must refer to active records
        if (!_repo.AmbitoIsActive(conn, null, idAmbito))
            throw ApiException.Validation("idAmbito", "L'ambito selezionato non è attivo.");
        // These checks run before the transaction starts, so a rejected request never consumes an
        // evento id or counter.
        if (!_repo.UserActiveAndLinked(conn, null, idUserResp))
            throw ApiException.Validation("idUtenteResp", "Il responsabile deve essere un utente attivo collegato a un dipendente.");
        if (m.WorkflowType == "C" && _repo.FirstStepNeedsManualExecutor(conn, null, m.Id))
        {
            if (input.IdExecFirstDisp is not > 0)
                throw ApiException.Validation("idExecFirstDisp", "Il primo step del workflow richiede un esecutore: selezionarlo.");
            if (!_repo.ExecutorValid(conn, null, input.IdExecFirstDisp.Value, input.ExecFirstDispIsFunction))
                throw ApiException.Validation("idExecFirstDisp", "L'esecutore selezionato non è valido.");
        }
        var idEntry = _repo.DipendenteOfUser(conn, null, userId);

        // Title fallback: the input title, then the modello's DescrTitolo, then DescrTemplate. For
        // example, a blank input title with DescrTitolo "X" gives "X".
        var titolo = !string.IsNullOrWhiteSpace(input.Titolo) ? input.Titolo!
            : !string.IsNullOrWhiteSpace(m.DescrTitolo) ? m.DescrTitolo! : m.DescrTemplate;

        // There is no explicit Rollback. An exception skips Commit, and the finally disposes the
        // uncommitted transaction.
        var tx = conn.BeginTransaction();
        try
        {
            var id = Sequences.NextId(conn, tx, "EVAN_ID_EVENTO");

            // code segment of the event number: ambito code for 'A', tipologia code for 'T'
            var nrKey = m.OpzioniCodice switch
            {
                "A" => _repo.CodAmbito(conn, tx, idAmbito),
                "T" => _repo.CodTipologia(conn, tx, m.IdClasse, idTipologia),
                _ => null,
            };
            // The counter is taken inside the transaction, so a failed creation does not advance
            // it. It is keyed by class, code option, ambito, tipologia and year.
            var counter = EvaCounters.Next(conn, tx, m.IdClasse, m.OpzioniCodice, m.CodAnno,
                idAmbito, idTipologia, input.DataEvento.Year);
            // The year goes into the number only when CodAnno is set; otherwise null is passed.
            var nro = NroEvento.Build(m.CodClasse, nrKey, m.CodAnno ? input.DataEvento.Year : null, counter);

            // detailed description; null html => copy from the modello template
            var useModello = input.DescrEventoHtml == null;
            var descrHtml = useModello ? m.DescrEventoHtml : input.DescrEventoHtml;
            // The plain description is copied only when the modello's HTML is used. A
            // client-supplied HTML description gets a null plain description, with its text form
            // derived below.
            var descrEvento = useModello ? m.DescrEvento : null;
            var descrEventoText = descrHtml == null ? null : NoteHtml.ToPlainText(descrHtml);

            // The evento row is inserted first; every later step writes rows keyed by the same id.
            _repo.InsertTestata(conn, tx, id, nro, m, idAmbito, idTipologia, idUserResp, idEntry,
                userId, input.DataEvento, titolo, descrEvento, descrHtml, descrEventoText);
            _repo.CopyRiferimentiFromTemplate(conn, tx, id, m, input.MandatoryRefs);
            if (input.SourceRef is { } src)
                _repo.AttachSourceReference(conn, tx, id, src);

            // Workflow modelli get only their first disposition, with the chosen executor. Other
            // modelli copy all template disposizioni, using the executors supplied for the pending
            // ones.
            if (m.WorkflowType == "C")
                _repo.CreateFirstWorkflowDisposition(conn, tx, id, m, input.DataEvento, userId,
                    idEntry, idUserResp, input.IdExecFirstDisp, input.ExecFirstDispIsFunction, input.FirstDisp);
            else
                _repo.CopyDisposizioniFromTemplate(conn, tx, id, m, input.DataEvento, userId, idEntry, idUserResp,
                    input.DisposizioniExecutors);
            _repo.CopyCostiFromTemplate(conn, tx, id, m, userId, idEntry);
            _repo.CopyCdataFromTemplate(conn, tx, id, m);
            ApplySuppliedCdata(conn, tx, id, input.Cdata, input.AllowReadonlyCdata); // P1: Cdata valorizzati dal client
            _repo.CopyDocumentiFromTemplate(conn, tx, id, m);
            _repo.CopyFoglioCalcoloFromTemplate(conn, tx, id, m);
            // The status is recomputed after all disposizioni and copies are written, so it
            // reflects them.
            DisposizioniWriteRepository.RecomputeStatus(conn, tx, id);

            // public access handle
            var publicRef = _repo.CreatePublicInfo(conn, tx, id, m);

            // The parent link is made inside the transaction, so a failed link undoes the whole
            // creation.
            if (input.ParentDomandaId is { } parentId)
                _repo.LinkChildToParent(conn, tx, id, parentId);

            tx.Commit();

            // side effects AFTER commit: a notification failure must never undo the creation
            try { _repo.SendCreationNotifications(conn, id, m.IdClasse, idAmbito, idTipologia, idUserResp, userId, nro, titolo, input.DataEvento); }
            catch { /* deliberately non-fatal */ }

            // The notifications run on the same connection with no transaction, after Commit.
            return new(id, nro, publicRef);
        }
        finally { tx.Dispose(); }
    }

    /// <summary>Load the modello or fail (not found / hidden class).</summary>
    private ModelloCreationInfo LoadCreatableModello(IDbConnection conn, int modelloId)
    {
        // Missing modello gives NotFound; an existing modello in a hidden class throws a
        // validation error.
        var m = _repo.LoadModello(conn, null, modelloId)
            ?? throw ApiException.NotFound("Modello non trovato.");
        EventoCreationValidator.EnsureClasseVisible(m.ClasseHidden);
        return m;
    }

    private bool MandatoryRefsMissingValues(IDbConnection conn, int modelloId)
    {
        var mandatory = _riferimenti.MandatoryTypesForTemplate(modelloId);
        if (mandatory.Count == 0) return false;
        // A type counts as filled when at least one row has a positive DestinationId; a null
        // destination compares false. For example, mandatory types {1,2} with only type 1 filled
        // returns true.
        var filledTypeIds = _riferimenti.ForOwner(RiferimentiRepository.TemplateKord, modelloId).Categories
            .Where(c => c.Rows.Any(r => r.DestinationId > 0))
            .Select(c => c.TypeId).ToHashSet();
        return mandatory.Any(t => !filledTypeIds.Contains(t.TypeId));
    }
}
