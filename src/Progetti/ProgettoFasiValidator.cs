/*
 * Checks a staged batch of project structure changes and returns every problem as a
 * section/id/field/message record. Validate makes no fact lookups when no section carries changes.
 * Otherwise a Run validates the interfacce first, because the effective interfacce map it returns
 * (existing, minus deleted, plus staged) feeds both the fase checks and the link checks.
 * ValidateFasi then stores the renumbered fase codes that ValidateLinks uses in its message
 * prefixes, so the order interfacce, fasi, links matters. Run caches prior fase rows across both
 * steps, so each fase is fetched at most once.
 */
using System.Globalization;
using Syrilio.Common;

namespace Syrilio.Progetti;

/// <summary>
/// Validates a staged structural batch (fasi, interfacce and their links):
/// collects every issue per section, in order - empty only if the save
/// would succeed.
/// </summary>
public static class ProgettoFasiValidator
{
    /// <summary>Section keys of the collected issues.</summary>
    public const string Fasi = "fasi";
    public const string Interfacce = "interfacce";
    public const string InterfacceFasi = "interfacceFasi";

    public static List<ProgettoChildIssue> Validate(ProgettoFasiStaged staged, IProgettoFasiFacts facts, FaseEditContext ctx)
    {
        var issues = new List<ProgettoChildIssue>();
        // A section counts only when it has at least one row or deletion. If every section is null
        // or empty, the empty list is returned without touching the facts.
        ProgettoInterfacceStaged? interf = staged.Interfacce is { } i && (i.Rows?.Count ?? 0) + (i.Deleted?.Count ?? 0) > 0 ? i : null;
        FasiBatchInput? fasi = staged.Fasi is { } f && ((f.Fasi?.Count ?? 0) + (f.DeletedIds?.Count ?? 0)) > 0 ? f : null;
        var links = staged.InterfacceFasi is { Count: > 0 } l ? l : null;
        if (interf == null && fasi == null && links == null)
        {
            return issues;
        }
        var run = new Run(facts, issues, staged.Testata, ctx);
        // This runs even when no interfacce are staged, so the existing ones still fill the map
        // used below.
        var interfacce = run.ValidateInterfacce(interf);
        if (fasi != null)
        {
            run.ValidateFasi(fasi, interfacce);
        }
        if (links != null)
        {
            run.ValidateLinks(links, interfacce);
        }
        return issues;
    }

    /// <summary>"Fase &lt;cod&gt;: " / "Fase &lt;DESCR_TIPO&gt;: " fallback - the prefix of a fase message.</summary>
    public static string FasePrefix(string cod, string? descrTipo) => FaseControllaRules.Label(cod, descrTipo) + ": ";

    /// <summary>"Interfaccia &lt;nro&gt;: " - the prefix of an interfaccia message.</summary>
    public static string InterfacciaPrefix(int nro) => "Interfaccia " + nro.ToString(CultureInfo.InvariantCulture) + ": ";

    /// <summary>
    /// One validation pass. It holds the shared issue list, the prior-row cache and the renumbered
    /// codes between the three steps.
    /// </summary>
    private sealed class Run
    {
        private readonly IProgettoFasiFacts _facts;
        private readonly List<ProgettoChildIssue> _issues;
        private readonly ProgettoTestataStaged? _testata;
        private readonly FaseEditContext _ctx;

        public Run(IProgettoFasiFacts facts, List<ProgettoChildIssue> issues, ProgettoTestataStaged? testata, FaseEditContext ctx)
        {
            _facts = facts;
            _issues = issues;
            _testata = testata;
            // When the header is staged, IsProjectResponsabile is recomputed against the staged
            // responsabile. For example, user 7 staging responsabile 7 counts as responsabile
            // whatever the stored project says.
            _ctx = testata == null ? ctx : ctx with { IsProjectResponsabile = testata.IdResponsabile == ctx.UserId };
        }

        private readonly Dictionary<int, FasePriorRow> _priors = new();
        /// <summary>
        /// Empty until ValidateFasi replaces it. When no fasi are staged, link prefixes fall back
        /// to the prior codes.
        /// </summary>
        private Dictionary<int, string> _cods = new();

        private void Add(string section, int id, string field, string message) => _issues.Add(new ProgettoChildIssue(section, id, field, message));

        // ---------------------------------------------------------------
        // Interfacce: returns the effective id map (existing + staged):
        // id -> null (intestata) or dipendente id.
        // ---------------------------------------------------------------
        public Dictionary<int, int?> ValidateInterfacce(ProgettoInterfacceStaged? staged)
        {
            var result = new Dictionary<int, int?>();
            foreach (var (id, dip) in _facts.Interfacce())
            {
                result[id] = dip;
            }

            if (staged == null)
            {
                return result;
            }

            // Duplicate deletion ids are collapsed before the single candidate query.
            var deleted = (staged.Deleted ?? new List<int>()).Distinct().ToList();
            if (deleted.Count > 0)
            {
                var candidates = _facts.InterfDeleteCandidates(deleted);
                var blockMsg = ProgettoInterfacceRules.DeleteBlockMessage(candidates);
                if (blockMsg != null)
                {
                    // A block yields one issue for the whole deletion, attached to the first
                    // blocked candidate's id.
                    Add(Interfacce, candidates.First(c => c.Blocked).IdInterf, Interfacce, blockMsg);
                }

                // Ids leave the map even when the deletion is blocked, so new links to them fail
                // below.
                foreach (var id in deleted)
                {
                    result.Remove(id); // an id deleted here reads as deleted below
                }
            }

            var typeFlags = new Dictionary<int, InterfTipoFlags>();
            foreach (var row in staged.Rows ?? new List<StagedInterfacciaRow>())
            {
                var prefix = InterfacciaPrefix(row.Nro);
                InterfTipoFlags? flags = null;
                // Type flags are fetched once per type id, and a null result is cached too. A row
                // with no type keeps flags null.
                if (row.Form.IdTipoInterf is { } tipo && !typeFlags.TryGetValue(tipo, out flags))
                {
                    typeFlags[tipo] = flags = _facts.InterfTipo(tipo);
                }

                if (flags == null)
                {
                    // Such a row is skipped entirely and never enters the map, so links to it are
                    // rejected.
                    Add(Interfacce, row.Id, "idTipoInterf", prefix + "Il tipo di interfaccia non è valido");
                    continue;
                }

                var form = ProgettoInterfacceRules.Normalize(row.Form, flags);
                // These are the dipendenti chosen by every other interfaccia now in the map:
                // existing ones not deleted, plus staged rows already processed. Later staged rows
                // are not yet included.
                var otherPicks = result.Where(kv => kv.Key != row.Id && kv.Value is { }).Select(kv => kv.Value!.Value).ToList();
                foreach (var (field, message) in ProgettoInterfacceRules.Collect(form, flags, otherPicks))
                {
                    Add(Interfacce, row.Id, field, prefix + message);
                }

                // Recorded even when issues were added, so later rows and the responsabile check
                // see the staged dipendente.
                result[row.Id] = form.IdDipendente;
            }

            return result;
        }

        // ---------------------------------------------------------------
        // The fasi reconcile batch (stagedFasi arm).
        // ---------------------------------------------------------------
        public void ValidateFasi(FasiBatchInput input, Dictionary<int, int?> interfacce)
        {
            var tree = _facts.Tree();
            // The root is the smallest default fase id, or 0 when the tree has no default fase.
            var rootId = tree.Where(n => n.IsDefault).Select(n => n.IdFase).DefaultIfEmpty(0).Min();
            FasiReconcilePlan plan;
            try
            {
                plan = FasiReconcilePlan.Build(input.Fasi, input.DeletedIds, tree, rootId);
            }
            catch (ApiException ex)
            {
                // If the plan cannot be built, the result is a single issue with id 0 and the
                // field falling back to the section name, and no further fase checks run.
                Add(Fasi, 0, ex.Field ?? Fasi, ex.Message);
                return;
            }

            // Inserted ids are mapped to themselves for renumbering. The result gives the final
            // COD_FASE per id for inserted and existing nodes alike.
            _cods = FaseTreeOperations.Renumber(plan.FinalNodes(plan.InsertOrder.ToDictionary(f => f.Id, f => f.Id))).ToDictionary(n => n.Id, n => n.CodFase);
            // Priors of deleted and updated fasi are fetched in one batch for prefixes and edit
            // checks.
            LoadPriors(plan.DeleteOrder.Concat(plan.Updates.Select(f => f.Id)));

            (DateTime? start, DateTime? end) = _testata == null
                ? _facts.ProjectDates() ?? (null, null)
                : (_testata.DataInizio?.Date, _testata.DataFine?.Date);
            // The dates above come from the staged header truncated to the day when one is staged,
            // otherwise from the database, or both null. The intestate (null) interfacce add no
            // dipendente here.
            var dipendenti = interfacce.Values.OfType<int>().ToHashSet();

            // delete eligibility, per deleted fase in delete order
            var gone = new HashSet<int>();
            // The conditions are checked in priority order, and only the first failing one is
            // reported for each fase.
            foreach (var id in plan.DeleteOrder)
            {
                var row = _facts.FaseForDelete(id);
                // Fasi that are not found or belong to another project are skipped without an
                // issue.
                if (row == null)
                {
                    continue;
                }

                string? msg;
                if (row.Perc == 100)
                {
                    msg = "Non è possibile eliminare una fase con avanzamento al 100%";
                }
                else if (row.DataFine != null)
                {
                    msg = "Non è possibile eliminare una fase chiusa (data fine impostata)";
                }
                else if (row.IsDefault)
                {
                    msg = "La fase predefinita del progetto non può essere eliminata";
                }
                else if (tree.Any(n => n.IdFasePadre == id && !gone.Contains(n.IdFase)))
                {
                    // A child blocks its parent unless it was handled earlier in the delete order.
                    // Deleting a whole subtree therefore relies on children preceding parents.
                    msg = "Non è possibile eliminare fasi con figli";
                }
                else
                {
                    msg = FasiWriteService.ReferencesMessage(_facts.FaseReferences(id));
                }

                if (msg != null)
                {
                    _priors.TryGetValue(id, out var codPrior);
                    // The multi-line reference message is flattened onto one line. For example,
                    // "Usata da:\n- a\n- b" becomes "Usata da: a, b".
                    Add(Fasi, id, "eliminazione", FasePrefix(codPrior?.CodFase ?? "", codPrior?.DescrTipoFase) + msg.Replace(":\n- ", ": ").Replace("\n- ", ", "));
                }

                // Added even when blocked, so a blocked child is not also reported against its
                // parent as a remaining child.
                gone.Add(id);
            }

            if (plan.InsertOrder.Count > 0)
            {
                // The default responsabile for new fasi comes from the stored project when no
                // header is staged. Otherwise it is the dipendente of the staged responsabile, or
                // null when there is none.
                var resp = _testata == null
                    ? _facts.ProjectResponsabileDipendente()
                    : _testata.IdResponsabile is { } idResponsabile ? _facts.UtenteDipendente(idResponsabile) : null;
                // Types for all inserts are fetched in one call, by distinct type id.
                var tipiFase = _facts.TipiFase(plan.InsertOrder.Select(f => f.IdTipoFase!.Value).Distinct().ToList());
                var checklists = new Dictionary<int, bool>();
                foreach (var f in plan.InsertOrder)
                {
                    var cod = _cods.GetValueOrDefault(f.Id, "");
                    // For an unknown type, tipo is null, so the prefix falls back to the code
                    // alone.
                    if (!tipiFase.TryGetValue(f.IdTipoFase!.Value, out var tipo) || !tipo.Attivo)
                    {
                        Add(Fasi, f.Id, "idTipoFase", FasePrefix(cod, tipo?.Descr) + "Tipo di fase non valido o non attivo");
                        continue;
                    }

                    if (tipo.IdTipoCklist != 0 && !checklists.ContainsKey(tipo.IdTipoCklist))
                    {
                        checklists[tipo.IdTipoCklist] = _facts.ChecklistHasTemplates(tipo.IdTipoCklist);
                    }

                    // The value is "A" when the checklist type has templates. It is "N" when it
                    // has none or IdTipoCklist is 0, since the missing key reads as false.
                    var check = checklists.GetValueOrDefault(tipo.IdTipoCklist) ? "A" : "N";
                    // A synthetic prior for a new fase, carrying the default responsabile, the
                    // type's notifica and the type id.
                    var effective = new FaseEditForm(
                        "", resp, null, null, null, null, 0, true, tipo.Notifica, true, false,
                        0m, 0m, 0m, 0m, tipo.Id);
                    // An insert without its own responsabile inherits the default one.
                    var editInput = f.ToEditInput() with { IdResponsabile = f.IdResponsabile ?? resp };
                    // New fasi are never treated as default, take their riesame from the checklist
                    // check, and start with manuale "Y".
                    CheckEdit(f.Id, effective, false, check, "Y", cod, tipo.Descr, editInput, start, end, dipendenti);
                }
            }

            var tredById = tree.ToDictionary(n => n.IdFase);
            foreach (var f in plan.Updates)
            {
                // The default fase and fasi without a prior row are skipped. The indexer requires
                // every updated id to be present in the loaded tree.
                if (tredById[f.Id].IsDefault || !_priors.TryGetValue(f.Id, out var prior))
                {
                    continue;
                }

                CheckEdit(f.Id, prior.Form, prior.Form.IdTipoFase == null, prior.Riesame, prior.Manuale,
                    _cods.GetValueOrDefault(f.Id, prior.CodFase), prior.DescrTipoFase, f.ToEditInput(), start, end, dipendenti);
            }
        }

        private void CheckEdit(int id, FaseEditForm prior, bool isDefault, string riesame, string priorManuale, string cod, string? descrTipo,
            FaseEditInput input, DateTime? inizio, DateTime? fine, HashSet<int> dipendenti)
        {
            // Normalize merges the edit input over the prior form.
            var form = FasiWriteService.Normalize(input, prior);
            bool? notifica = null;
            // Only a change to a non-null type triggers a lookup. The new type's Notifica and
            // Descr then drive the rules and the prefix, and Attivo is not checked on this path.
            if (form.IdTipoFase != prior.IdTipoFase && form.IdTipoFase is { } tipo)
            {
                if (!_facts.TipiFase(new[] { tipo }).TryGetValue(tipo, out var flags))
                {
                    Add(Fasi, id, "idTipoFase", FasePrefix(cod, descrTipo) + "Tipo di fase non valido");
                    return;
                }

                notifica = flags.Notifica;
                descrTipo = flags.Descr;
            }

            var prefix = FasePrefix(cod, descrTipo);

            var editCollected = new List<(string Field, string Message)>();
            var resolved = FaseEditRules.ResolveCollect(form, prior, isDefault, riesame, priorManuale, _ctx, editCollected, notifica);
            foreach (var (field, message) in editCollected)
            {
                Add(Fasi, id, field, prefix + message);
            }

            // These messages are added without the prefix, since Collect receives the code and
            // type label itself.
            foreach (var (field, message) in FaseControllaRules.Collect(resolved, cod, descrTipo, !isDefault, inizio, fine))
            {
                Add(Fasi, id, field, message);
            }

            // a changed responsabile must be a dipendente among the project's interfacce
            if (resolved.IdResponsabile is { } resp && resp != prior.IdResponsabile && !dipendenti.Contains(resp))
            {
                // An unchanged responsabile passes even when it is not among the interfacce
                // dipendenti.
                Add(Fasi, id, "idResponsabile", prefix + "Il responsabile della fase deve essere un dipendente tra le interfacce del progetto");
            }
        }

        // ---------------------------------------------------------------
        // childInterfacceFasi links (stagedInterfacceFasi arm).
        // ---------------------------------------------------------------
        public void ValidateLinks(List<StagedInterfFaseLink> links, Dictionary<int, int?> interfacce)
        {
            LoadPriors(links.Select(l => l.IdFase));
            foreach (var link in links)
            {
                _priors.TryGetValue(link.IdFase, out var prior);
                var prefix = FasePrefix(_cods.GetValueOrDefault(link.IdFase, prior?.CodFase ?? ""), prior?.DescrTipoFase);
                // Only new links are checked against the map. A non-positive id or an interfaccia
                // deleted or rejected above fails.
                if (link.IsNew && (link.IdInterf <= 0 || !interfacce.ContainsKey(link.IdInterf)))
                {
                    Add(InterfacceFasi, link.IdFase, "idInterfacce", prefix + "L'interfaccia selezionata non appartiene al progetto");
                }

                if (InterfacceFasiRules.NoteError(link.Note) is { } noteMsg)
                {
                    Add(InterfacceFasi, link.IdFase, "note", prefix + noteMsg);
                }
            }
        }

        private void LoadPriors(IEnumerable<int> ids)
        {
            // Non-positive and already cached ids are skipped, and the rest are fetched with a
            // single Fasi call.
            var missing = ids.Where(id => id > 0 && !_priors.ContainsKey(id)).Distinct().ToList();
            if (missing.Count == 0)
            {
                return;
            }

            foreach (var (id, prior) in _facts.Fasi(missing))
            {
                _priors[id] = prior;
            }
        }
    }
}
