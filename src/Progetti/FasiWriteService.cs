using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Syrilio.Common;

namespace Syrilio.Progetti
{
    /// <summary>Write side delle fasi (port di FasiManagement.chiudi/elimina/sposta/duplica
    /// e della parte fase di FasiController.updateBatch): transazioni sopra il repository
    /// scrivente e ricalcolo automatico dell'avanzamento.</summary>
    public class FasiWriteService
    {
        /// <summary>Messaggi funzionali Java (FasiManagement.elimina e updateBatch).</summary>
        internal const string MsgTipoFaseNonValido = "Tipo di fase non valido";
        internal const string MsgTipoFaseNonAttivo = "Tipo di fase non valido o non attivo";
        internal const string MsgResponsabileNonInterfaccia = "Il responsabile della fase deve essere un dipendente tra le interfacce del progetto";
        internal const string MsgDeleteCompleted = "Non è possibile eliminare una fase con avanzamento al 100%";
        internal const string MsgDeleteClosed = "Non è possibile eliminare una fase chiusa (data fine impostata)";
        internal const string MsgDeleteDefault = "La fase predefinita del progetto non può essere eliminata";
        internal const string MsgDeleteWithChildren = "Non è possibile eliminare fasi con figli";
        internal const string MsgCantDeleteFase = "Non è possibile eliminare questa fase perché ha:";
        internal const string RelatedReminders = "Promemoria collegati";
        internal const string RelatedActivities = "Attività collegate";
        internal const string RelatedCosts = "Costi collegati";
        internal const string RelatedRevenues = "Ricavi collegati";

        /// <summary>Lista vuota usata per i tipi di fase senza checklist: nessun
        /// riesame viene creato.</summary>
        private static readonly List<ChecklistTemplateRow> NoTemplates = new();

        private readonly FasiWriteRepository _repo;
        private readonly FasiStructuralOpsRepository _structural;
        private readonly ProgettoHeaderSideEffectsRepository? _sideEffects;

        public FasiWriteService(FasiWriteRepository repo, FasiStructuralOpsRepository structural,
            ProgettoHeaderSideEffectsRepository? sideEffects = null)
        {
            _repo = repo;
            _structural = structural;
            _sideEffects = sideEffects;
        }

        /// <summary>Port di FasiManagement.chiudi (primo ramo): aggiorna una singola
        /// fase nella propria transazione (assicura la fase predefinita, aggiorna la
        /// fase, ricalcola l'avanzamento e assicura l'interfaccia del
        /// responsabile per tutte le fasi).</summary>
        public virtual void UpdateFase(int idProgetto, int idFase, FaseEditInput input, FaseEditContext ctx)
        {
            using var conn = _repo.OpenConnection();
            using var tx = conn.BeginTransaction();
            _structural.EnsureDefaultFase(conn, tx, idProgetto);
            UpdateFaseCore(conn, tx, idProgetto, idFase, input, ctx);
            RecalcAvanzamento(conn, tx, idProgetto);
            _structural.EnsureResponsabileInterfaccia(conn, tx, idProgetto);
            tx.Commit();
        }

        /// <summary>Nucleo condiviso da UpdateFase e updateBatch (fase esistente):
        /// porta Java di controlli e regole prima del write.</summary>
        private void UpdateFaseCore(
            IDbConnection conn,
            IDbTransaction tx,
            int idProgetto,
            int idFase,
            FaseEditInput input,
            FaseEditContext ctx)
        {
            var row = _repo.LoadEditable(conn, tx, idFase);
            if (row == null || Cols.IntOr(row, "ID_PROGETTO", -1) != idProgetto)
                throw ApiException.NotFound("Fase non trovata");

            var prior = PriorForm(row);
            var prevPerc = Cols.Str(row, "AVANZAMENTO_MANUALE") ?? "";
            // A row with no phase type is treated as a changed responsible person; this flag is
            // passed on to the edit and validation rules.
            var changedResp = Cols.Integer(row, "ID_TIPO_FASE") is null;
            var riesame = Cols.Str(row, "RIESAME") ?? "";

            // Se cambia il tipo di fase, notifica e descrizione del tipo
            // vengono prese dal nuovo tipo.
            var form = Normalize(input, prior);
            bool? effectiveTimeTracking = null;
            string? effectiveTipoChecklist = Cols.Str(row, "DESCR_TIPO_FASE");
            // Notification and checklist description switch to the new type only when the type
            // really changes to a non-null value.
            if (form.IdTipoFase != prior.IdTipoFase && form.IdTipoFase is int idTipo)
            {
                if (!_structural.LoadTipiFase(conn, tx, new[] { idTipo }).TryGetValue(idTipo, out var tipo))
                    throw ApiException.Validation("idTipoFase", MsgTipoFaseNonValido);
                effectiveTimeTracking = tipo.Notifica;
                effectiveTipoChecklist = tipo.Descr;
            }

            // effectiveTimeTracking stays null when the type is unchanged, which leaves the
            // decision to the rules.
            form = FaseEditRules.Resolve(form, prior, changedResp, riesame, prevPerc, ctx, effectiveTimeTracking);

            var (projDataInizio, projDataFine) = _repo.ProjectDates(conn, tx, idProgetto)
                ?? throw ApiException.NotFound("Progetto non trovato");
            FaseControllaRules.Validate(
                form, Cols.Str(row, "COD_FASE") ?? "", effectiveTipoChecklist,
                !changedResp, projDataInizio, projDataFine);

            // Verifica dell'ownership dell'interfaccia responsabile: se il
            // responsabile non è cambiato il controllo è saltato (Java).
            if (form.IdResponsabile is int idResp && idResp != prior.IdResponsabile
                && !_repo.IsInterfacciaDipendente(conn, tx, idProgetto, idResp))
            {
                throw ApiException.Validation("idResponsabile", MsgResponsabileNonInterfaccia);
            }

            // Zero updated rows means the row changed after LoadEditable, so this is reported as a
            // concurrency conflict.
            if (_repo.UpdateFase(conn, tx, idFase, form, row) == 0)
                throw ApiException.Conflict("Record modificato da un altro utente");
        }

        /// <summary>Port di FasiManagement.chiudi (ramo creazione): crea una fase
        /// per ciascun tipo della lista sotto la fase padre indicata (o alla radice
        /// se null) con i riesami presi dalle checklist template del tipo; infine
        /// rinumera l'albero e assicura l'interfaccia del responsabile. Tutto in una
        /// transazione; restituisce gli idFase creati nell'ordine di `tipoIds`.</summary>
        public virtual List<int> AddFasi(int idProgetto, FaseAddInput input)
        {
            var tipoIds = input.TipoIds ?? new List<int>();
            if (tipoIds.Count == 0)
                throw ApiException.Validation("tipoIds", "Nessun tipo di fase selezionato");

            using var conn = _structural.OpenConnection();
            using var tx = conn.BeginTransaction();
            _structural.EnsureDefaultFase(conn, tx, idProgetto);

            var (projectOpen, projectResponsabile) = _structural.ProjectResponsabileDipendente(conn, tx, idProgetto);
            if (!projectOpen)
                throw ApiException.NotFound("Progetto non trovato");

            var tree = _structural.LoadTreeForUpdate(conn, tx, idProgetto);
            // The parent must exist in this project's tree and must not be the default phase; when
            // it is missing, Find returns null and the check also fails.
            if (input.IdFasePadre is int padre
                && tree.Find(n => n.IdFase == padre)?.IsDefault != false)
            {
                throw ApiException.Validation("idFasePadre", "La fase padre non è una fase valida del progetto");
            }

            // Tipi caricati e validati prima di qualunque inserimento.
            var tipiById = _structural.LoadTipiFase(conn, tx, tipoIds);
            // All types are checked before any insert, so one invalid type rejects the whole
            // request.
            foreach (var idTipo in tipoIds)
            {
                if (!tipiById.TryGetValue(idTipo, out var tipo) || !tipo.Attivo)
                    throw ApiException.Validation("tipoIds", MsgTipoFaseNonAttivo);
            }

            // Nodi dell'albero esistente; le fasi nuove vengono accodate dopo
            // l'ultima sequenza per la rinumerazione.
            var nodes = tree.Select(n => new FaseTreeOperations.FaseNode(
                n.IdFase, n.IdFasePadre, n.Sequenza, n.IsDefault)).ToList();
            // New phases are numbered after the current highest sequence; for example, with a
            // maximum of 7, two new phases get 8 and 9 before renumbering.
            var lastNumeroFase = tree.Count == 0 ? 0 : tree.Max(n => n.Sequenza);
            // Template cachati per tipo checklist (Java llMapTipoFaseTemplates).
            var templatesCache = new Dictionary<int, List<ChecklistTemplateRow>>();
            var createdIds = new List<int>();

            foreach (var idTipo in tipoIds)
            {
                // The indexer cannot fail here because the loop above checked every id; a repeated
                // type id creates one phase per occurrence.
                var tipo = tipiById[idTipo];
                var idFase = _structural.NextId(conn, tx, "PRGN_ID_FASE");

                InsertOneTypedFase(conn, tx, idProgetto, idFase, input.IdFasePadre, tipo,
                    projectResponsabile, templatesCache);
                nodes.Add(new FaseTreeOperations.FaseNode(
                    idFase, input.IdFasePadre, ++lastNumeroFase, false));
                createdIds.Add(idFase);
            }

            PersistRenumber(conn, tx, tree, nodes);
            _structural.EnsureResponsabileInterfaccia(conn, tx, idProgetto);
            tx.Commit();
            return createdIds;
        }

        /// <summary>Inserisce una fase del tipo indicato (notifica dal tipo,
        /// riesame "A" se il tipo ha template di checklist) e i relativi riesami
        /// dalle checklist template, cachate per tipo checklist.</summary>
        private void InsertOneTypedFase(
            IDbConnection conn,
            IDbTransaction tx,
            int idProgetto,
            int idFase,
            int? idFasePadre,
            TipoFaseRow tipo,
            int? idResponsabile,
            Dictionary<int, List<ChecklistTemplateRow>> templatesCache)
        {
            List<ChecklistTemplateRow> templates;
            // A checklist type of 0 means no templates, so no review rows are created and the
            // review field is "N".
            if (tipo.IdTipoCklist != 0)
            {
                // Templates are loaded once per checklist type and reused for later phases of the
                // same checklist.
                if (!templatesCache.TryGetValue(tipo.IdTipoCklist, out templates!))
                    templatesCache[tipo.IdTipoCklist] = templates = _structural.ChecklistTemplates(
                        conn, tx, tipo.IdTipoCklist);
            }
            else templates = NoTemplates;

            _structural.InsertFase(conn, tx, idFase, idProgetto, idFasePadre, tipo.Id,
                idResponsabile, tipo.Notifica ? "Y" : "N",
                templates.Count > 0 ? "A" : "N");

            // Review rows are numbered from 1 in template order.
            var rownum = 0;
            foreach (var template in templates)
            {
                _structural.InsertRiesame(conn, tx, _structural.NextId(conn, tx, "PRGN_ID_RIGA_RIESAME"),
                    idProgetto, idFase, ++rownum, template.RifNorma, template.DescrDomanda);
            }
        }

        /// <summary>Port di FasiManagement.verificaControlli: promemoria, attività,
        /// costi e ricavi collegati bloccano la cancellazione; il messaggio elenca
        /// solo i collegamenti presenti. Null se non ce n'è nessuno.</summary>
        internal static string? ReferencesMessage(FaseReferenceFlags refs)
        {
            var lines = new List<string>();
            if (refs.Promemoria) lines.Add(RelatedReminders);
            if (refs.Attivita) lines.Add(RelatedActivities);
            if (refs.Costi) lines.Add(RelatedCosts);
            if (refs.Ricavi) lines.Add(RelatedRevenues);
            return lines.Count > 0
                ? MsgCantDeleteFase + string.Concat(lines.Select(l => "\n- " + l))
                : null;
        }

        /// <summary>Port di FasiManagement.elimina (fase esistente): valida, elimina
        /// riesami e interfacce, cancella la fase e rinumera l'albero.</summary>
        public virtual void DeleteFase(int idProgetto, int idFase)
        {
            using var conn = _structural.OpenConnection();
            using var tx = conn.BeginTransaction();
            _structural.EnsureDefaultFase(conn, tx, idProgetto);

            var prior = DeleteFaseCore(conn, tx, idProgetto, idFase);

            // The deleted phase is dropped from the tree; renumbering then writes only the codes
            // that shifted.
            var nodes = prior.Where(n => n.IdFase != idFase)
                .Select(n => new FaseTreeOperations.FaseNode(
                    n.IdFase, n.IdFasePadre, n.Sequenza, n.IsDefault)).ToList();
            PersistRenumber(conn, tx, prior, nodes);
            tx.Commit();
        }

        /// <summary>Nucleo condiviso da DeleteFase e updateBatch: valida
        /// (FasiManagement.elimina) ed elimina riesami, interfacce e la fase;
        /// restituisce l'albero prima della cancellazione
        /// (usato per la rinumerazione).</summary>
        private List<FaseTreeRow> DeleteFaseCore(IDbConnection conn, IDbTransaction tx, int idProgetto, int idFase)
        {
            var row = _structural.LoadFaseForDelete(conn, tx, idFase);
            if (row == null || row.IdProgetto != idProgetto)
                throw ApiException.NotFound("Fase non trovata");

            // The checks run in a fixed order, so only the first failing rule is reported.
            if (row.Perc == 100)
                throw ApiException.Validation("eliminazione", MsgDeleteCompleted);
            if (row.DataFine != null)
                throw ApiException.Validation("eliminazione", MsgDeleteClosed);
            if (row.IsDefault)
                throw ApiException.Validation("eliminazione", MsgDeleteDefault);

            // The tree is loaded after the row checks, and its state from before the deletion is
            // returned for renumbering.
            var prior = _structural.LoadTreeForUpdate(conn, tx, idProgetto);
            if (prior.Any(n => n.IdFasePadre == idFase))
                throw ApiException.Validation("eliminazione", MsgDeleteWithChildren);

            var refMsg = ReferencesMessage(_structural.LoadFaseReferences(conn, tx, idFase));
            if (refMsg != null)
                throw ApiException.Validation("eliminazione", refMsg);

            // Reviews and interfaces are deleted before the phase itself.
            _structural.DeleteRiesamiOfFase(conn, tx, idFase);
            _structural.DeleteInterfacceOfFase(conn, tx, idFase);
            if (_structural.DeleteFase(conn, tx, idFase) == 0)
                throw ApiException.Conflict("Record modificato da un altro utente");
            return prior;
        }

        /// <summary>Port di FasiManagement.sposta: con modalità non valida nessun
        /// write; valida lo spostamento sull'albero, aggiorna il padre e
        /// rinumera.</summary>
        public virtual void MoveFase(int idProgetto, int idFase, FaseMoveInput input)
        {
            // An invalid mode is rejected before any connection is opened, so nothing is written.
            var mode = input.Mode switch
            {
                "child" => FaseTreeOperations.MoveMode.Child,
                "sibling" => FaseTreeOperations.MoveMode.Sibling,
                _ => throw ApiException.Validation("mode", "Modalità di spostamento non valida"),
            };

            using var conn = _structural.OpenConnection();
            using var tx = conn.BeginTransaction();
            _structural.EnsureDefaultFase(conn, tx, idProgetto);

            var prior = _structural.LoadTreeForUpdate(conn, tx, idProgetto);
            var nodes = prior.Select(n => new FaseTreeOperations.FaseNode(
                n.IdFase, n.IdFasePadre, n.Sequenza, n.IsDefault)).ToList();

            var result = FaseTreeOperations.ValidateMove(idFase, input.IdFaseTarget, mode, nodes);
            // ValidateMove is expected to return the moved node with its new parent; First throws
            // if that node is missing.
            var newParent = result.First(n => n.Id == idFase).ParentId;

            if (_structural.UpdateFaseParent(conn, tx, idFase, newParent) == 0)
                throw ApiException.Conflict("Record modificato da un altro utente");
            // The nodes from ValidateMove are passed to renumbering, not the tree as loaded, so
            // codes follow the new position.
            PersistRenumber(conn, tx, prior, result);
            tx.Commit();
        }

        /// <summary>Port di FasiManagement.duplica: duplica la fase (con interfacce
        /// e riesami secondo il piano di duplicazione) sotto la fase di
        /// destinazione indicata, rinumera l'albero e assicura l'interfaccia del
        /// responsabile. Restituisce gli id delle fasi duplicate.</summary>
        public virtual List<int> DuplicateFase(int idProgetto, int idFase, int? idFasePadreDest)
        {
            using var conn = _structural.OpenConnection();
            using var tx = conn.BeginTransaction();
            _structural.EnsureDefaultFase(conn, tx, idProgetto);

            var prior = _structural.LoadTreeForUpdate(conn, tx, idProgetto);
            if (prior.Find(n => n.IdFase == idFase) is null)
                throw ApiException.NotFound("Fase non trovata");
            if (prior.Find(n => n.IdFase == idFase)!.IsDefault)
                throw ApiException.Validation("idFase", "La fase predefinita del progetto non può essere duplicata");
            // A destination that is missing or is the default phase is rejected; a null
            // destination is allowed through.
            if (idFasePadreDest is int dest
                && prior.Find(n => n.IdFase == dest) is not { IsDefault: false })
            {
                throw ApiException.Validation("idFasePadreDest", "La fase di destinazione non è una fase valida del progetto");
            }

            // Sorgenti duplicabili del progetto (DUPLICABLE_* Java).
            var fasi = _structural.LoadDuplicableFasi(conn, tx, idProgetto);
            var interfacce = _structural.LoadDuplicableInterfFasi(conn, tx, idProgetto);
            var riesami = _structural.LoadDuplicableRiesami(conn, tx, idProgetto);
            // Duplicated phases get sequences after the current maximum, or after 0 for an empty
            // tree.
            var lastNumeroFase = prior.Count == 0 ? 0 : prior.Max(n => n.Sequenza);

            // Piano di duplicazione con nuovi id dalle sequenze, applicato
            // nella stessa transazione.
            var plan = FaseDuplicationPlan.Build(idFase, idFasePadreDest, fasi, interfacce,
                riesami, lastNumeroFase, seq => _structural.NextId(conn, tx, seq));

            // Phases are inserted before their interfaces and reviews, which refer to them.
            foreach (var f in plan.Fasi)
                _structural.InsertDuplicatedFase(conn, tx, idProgetto, f);
            foreach (var r in plan.InterfacceFasi)
                _structural.InsertDuplicatedInterfFase(conn, tx, idProgetto, r);
            foreach (var r in plan.Riesami)
                _structural.InsertDuplicatedRiesame(conn, tx, idProgetto, r);

            var nodes = prior.Select(n => new FaseTreeOperations.FaseNode(
                n.IdFase, n.IdFasePadre, n.Sequenza, n.IsDefault)).ToList();
            nodes.AddRange(plan.Fasi.Select(f => new FaseTreeOperations.FaseNode(
                f.IdFase, f.IdFasePadre, f.Sequenza, false)));
            PersistRenumber(conn, tx, prior, nodes);
            _structural.EnsureResponsabileInterfaccia(conn, tx, idProgetto);
            tx.Commit();
            return plan.Fasi.Select(f => f.IdFase).ToList();
        }

        /// <summary>Port di FasiController.updateBatch: se il client invia la
        /// baseline (checksum), viene confrontata con quella attuale prima di
        /// qualunque modifica per rilevare modifiche concorrenti. Le modifiche
        /// avvengono in una transazione unica: delete, poi insert, poi update; i
        /// riferimenti temporanei (id negativi) verso fasi nuove sono risolti con
        /// gli id reali assegnati negli insert. Dopo le modifiche: rinumerazione,
        /// avanzamento ricalcolato, interfaccia responsabile assicurata ed
        /// eventuali note di storia del progetto; il checksum finale torna al
        /// client.</summary>
        public virtual FasiBatchResult Batch(int idProgetto, FasiBatchInput input, FaseEditContext ctx)
        {
            // Port di initStaticParameters: i parametri di storia sono letti una
            // sola volta per l'intera richiesta.
            var storia = _sideEffects?.StoriaParams();

            using var conn = _structural.OpenConnection();
            using var tx = conn.BeginTransaction();
            // The id returned here is passed to the reconcile plan as idProject.
            var idProject = _structural.EnsureDefaultFase(conn, tx, idProgetto);

            var baseline = input.Baseline;
            if (baseline != null
                && FasiBaseline.Hash(_structural.BaselineTokens(conn, tx, idProgetto)) != baseline)
            {
                throw ApiException.Conflict("Le fasi sono state modificate da un altro utente");
            }

            var tree = _structural.LoadTreeForUpdate(conn, tx, idProgetto);
            var plan = FasiReconcilePlan.Build(input.Fasi, input.DeletedIds, tree, idProject);

            // I cambi di responsabile sono rilevati prima di qualunque modifica,
            // confrontando il responsabile salvato con quello richiesto.
            var changedResp = new List<(string Fase, string Prev, string New)>();
            if (storia is { CambioResp: true })
            {
                foreach (var fase in plan.Updates)
                {
                    if (tree.Find(n => n.IdFase == fase.Id) is { IsDefault: true }) continue;
                    // A phase that no longer loads is skipped here; its missing row is reported
                    // later by UpdateFaseCore as not found.
                    if (_repo.LoadEditable(conn, tx, fase.Id) is not { } row) continue;
                    if (Cols.Integer(row, "ID_RESPONSABILE") != fase.IdResponsabile)
                    {
                        changedResp.Add((
                            ((Cols.Str(row, "COD_FASE") ?? "") + " " + (Cols.Str(row, "DESCR_TIPO_FASE") ?? "")).Trim(),
                            Cols.Str(row, "DESCR_DIPENDENTE") ?? "",
                            fase.IdResponsabile?.ToString() ?? ""));
                    }
                }
            }

            // Deletes run before inserts and updates, each with the same checks as a single
            // delete; any failure rolls back the whole batch.
            foreach (var fase in plan.DeleteOrder)
                DeleteFaseCore(conn, tx, idProgetto, fase);

            var tempToReal = new Dictionary<int, int>();
            // The project's responsible person is loaded only when there are phases to insert.
            if (plan.InsertOrder.Count > 0)
            {
                var (projectOpen, projectResponsabile) = _structural.ProjectResponsabileDipendente(conn, tx, idProgetto);
                if (!projectOpen)
                    throw ApiException.NotFound("Progetto non trovato");

                // Every phase in InsertOrder is assumed to carry a type id; a null IdTipoFase
                // throws here instead of a validation error.
                var tipoIds = plan.InsertOrder.Select(f => f.IdTipoFase!.Value).Distinct().ToList();
                var tipiById = _structural.LoadTipiFase(conn, tx, tipoIds);
                foreach (var idTipo in tipoIds)
                {
                    if (!tipiById.TryGetValue(idTipo, out var tipo) || !tipo.Attivo)
                        throw ApiException.Validation("idTipoFase", MsgTipoFaseNonAttivo);
                }

                // Java llMapTipoFaseTemplates: i template sono cachati per tipo
                // checklist tra gli insert dello stesso batch.
                var templatesCache = new Dictionary<int, List<ChecklistTemplateRow>>();

                foreach (var fase in plan.InsertOrder)
                {
                    var idFase = _structural.NextId(conn, tx, "PRGN_ID_FASE");
                    // The temporary id is mapped before ResolveParent runs, so InsertOrder must
                    // list a new parent before any new child that refers to it.
                    tempToReal[fase.Id] = idFase;
                    int? parent = ResolveParent(fase.IdFasePadre, tempToReal);
                    InsertOneTypedFase(conn, tx, idProgetto, idFase, parent,
                        tipiById[fase.IdTipoFase!.Value], projectResponsabile, templatesCache);
                    // The responsible person falls back to the project's responsible person when
                    // the client sends none, so UpdateFaseCore sees a value on every insert.
                    var edit = fase.ToEditInput() with { IdResponsabile = fase.IdResponsabile ?? projectResponsabile };
                    // The row just inserted is run through the same checks and update as an
                    // existing phase, so inserts and edits follow the same rules.
                    UpdateFaseCore(conn, tx, idProgetto, idFase, edit, ctx);
                }
            }

            var priorById = tree.ToDictionary(n => n.IdFase);
            foreach (var fase in plan.Updates)
            {
                // La fase predefinita non accetta mai update dal batch
                // (port di `!fase.isDefault()`).
                if (priorById[fase.Id].IsDefault) continue;

                int? parent = ResolveParent(fase.IdFasePadre, tempToReal);
                // The parent is written only when it actually changes; zero affected rows means
                // the phase was deleted or changed by someone else.
                if (parent != priorById[fase.Id].IdFasePadre
                    && _structural.UpdateFaseParent(conn, tx, fase.Id, parent) == 0)
                {
                    throw ApiException.Conflict("Record modificato da un altro utente");
                }
                UpdateFaseCore(conn, tx, idProgetto, fase.Id, fase.ToEditInput(), ctx);
            }

            // FinalNodes uses the real ids from tempToReal, so renumbering runs after all inserts
            // and parent moves are done.
            PersistRenumber(conn, tx, tree, plan.FinalNodes(tempToReal));
            RecalcAvanzamento(conn, tx, idProgetto);
            _structural.EnsureResponsabileInterfaccia(conn, tx, idProgetto);

            // Note di storia del progetto, una per fase, nella stessa
            // transazione del batch.
            if (_sideEffects != null && storia != null && ProgettoStoriaRules.Enabled(storia) && ctx.UserId > 0)
            {
                if (storia.InserimentoFase)
                {
                    foreach (var fase in plan.InsertOrder)
                    {
                        _sideEffects.InsertStoriaPromemoria(conn, tx, idProgetto, storia.IdTipoPromemoria,
                            storia.IdStatoPromemoria, "Inserimento nuova fase:\r\n" + fase.DescrFase, ctx.UserId);
                    }
                }
                if (storia.EliminazioneFase)
                {
                    foreach (var fase in plan.DeleteOrder)
                    {
                        _sideEffects.InsertStoriaPromemoria(conn, tx, idProgetto, storia.IdTipoPromemoria,
                            storia.IdStatoPromemoria, $"Eliminazione fase:\r\nID fase: {fase}", ctx.UserId);
                    }
                }
                if (storia.CambioResp)
                {
                    foreach (var (fase, prev, nuovo) in changedResp)
                    {
                        _sideEffects.InsertStoriaPromemoria(conn, tx, idProgetto, storia.IdTipoPromemoria,
                            storia.IdStatoPromemoria,
                            $"Modifica responsabile fase:\r\n{fase}\r\nResponsabile precedente: {prev}\r\nNuovo responsabile: {nuovo}",
                            ctx.UserId);
                    }
                }
            }

            // The new token is computed inside the transaction, after every change, so the client
            // gets the baseline that matches the committed state.
            var token = FasiBaseline.Hash(_structural.BaselineTokens(conn, tx, idProgetto));
            tx.Commit();
            return new FasiBatchResult(token);
        }

        private static int? ResolveParent(int? parent, IReadOnlyDictionary<int, int> tempToReal)
            => parent is { } p ? (p < 0 ? tempToReal[p] : p) : null;

        /// <summary>Baseline stabile dell'albero fasi per il controllo di
        /// concorrenza (Java baselineToken).</summary>
        public virtual string Baseline(int idProgetto)
        {
            using var conn = _structural.OpenConnection();
            return FasiBaseline.Hash(_structural.BaselineTokens(conn, null, idProgetto));
        }

        /// <summary>Ricalcolo di FasiHelper.refreshFasiNumerations: scrive solo le
        /// righe la cui numerazione è effettivamente cambiata.</summary>
        private void PersistRenumber(
            IDbConnection conn,
            IDbTransaction tx,
            IReadOnlyList<FaseTreeRow> prior,
            IReadOnlyList<FaseTreeOperations.FaseNode> nodes)
        {
            var priorById = prior.ToDictionary(n => n.IdFase, n => (n.Sequenza, n.Livello, n.CodFase));
            foreach (var number in FaseTreeOperations.Renumber(nodes))
            {
                // A node missing from the prior tree, such as a new phase, is always written;
                // existing nodes are written only when the sequence, level or code differs.
                if (!priorById.TryGetValue(number.Id, out var old)
                    || old.Sequenza != number.Sequenza
                    || old.Livello != number.Livello
                    || !string.Equals(old.CodFase, number.CodFase, StringComparison.Ordinal))
                {
                    _structural.UpdateFaseNumber(conn, tx, number.Id, number.Sequenza, number.Livello, number.CodFase);
                }
            }
        }

        /// <summary>Port di FasiManagement.chiudi (ricalcolo): calcola l'avanzamento
        /// automatico delle fasi e scrive perc_avanzamento solo se diverso dal
        /// valore attuale. Le ore preventivate sono arrotondate a 2 decimali
        /// (half up) prima del calcolo.</summary>
        public virtual void RecalcAvanzamento(IDbConnection conn, IDbTransaction tx, int idProgetto)
        {
            foreach (var row in _repo.AutoRecalcRows(conn, tx, idProgetto))
            {
                var percAuto = FaseTreeOperations.AvanzamentoAuto(
                    Round2(row.OreLavoroPrev) + Round2(row.OreInterf), row.OreConsuntivate);
                // The value is written only when it differs, which avoids rewriting rows that did
                // not change.
                if (percAuto != row.Perc)
                    _repo.UpdatePercAvanzamento(conn, tx, row.IdFase, percAuto);
            }
        }

        private static decimal Round2(decimal v)
            => Math.Round(v, 2, MidpointRounding.AwayFromZero);

        /// <summary>Normalizza l'input (descrizione null ⇒ vuota, date troncate al
        /// giorno); ricavi previsti e tipo di fase restano quelli attuali se non
        /// indicati.</summary>
        internal static FaseEditForm Normalize(FaseEditInput i, FaseEditForm prior) =>
            new(
                i.DescrFase ?? string.Empty,
                i.IdResponsabile,
                i.DataInizioPrev?.Date,
                i.DataFinePrev?.Date,
                i.DataInizio?.Date,
                i.DataFine?.Date,
                i.PercAvanzamento,
                i.AvanzamentoManuale,
                i.Notifica,
                i.VisualizzaGantt,
                i.Sospesa,
                i.OreLavoroPrev,
                i.CostoOrario,
                i.AltriCosti,
                i.RicaviPrevisti ?? prior.RicaviPrevisti,
                i.IdTipoFase ?? prior.IdTipoFase);

        internal static FaseEditForm PriorForm(IDictionary<string, object> r) =>
            new(
                Cols.Str(r, "DESCR_FASE") ?? string.Empty,
                Cols.Integer(r, "ID_RESPONSABILE"),
                Cols.Dt(r, "DATA_INIZIO_PREV"),
                Cols.Dt(r, "DATA_FINE_PREV"),
                Cols.Dt(r, "DATA_INIZIO"),
                Cols.Dt(r, "DATA_FINE"),
                Cols.IntOr(r, "PERC_AVANZAMENTO", 0),
                Cols.IsY(r, "AVANZAMENTO_MANUALE"),
                Cols.IsY(r, "NOTIFICA"),
                Cols.IsY(r, "VISUALIZZA_GANTT"),
                Cols.IsY(r, "SOSPESA"),
                FasiWriteRepository.Dec(r, "ORE_LAVORO_PREV"),
                FasiWriteRepository.Dec(r, "COSTO_ORARIO"),
                FasiWriteRepository.Dec(r, "ALTRI_COSTI"),
                FasiWriteRepository.Dec(r, "RICAVI_PREVISTI"),
                Cols.Integer(r, "ID_TIPO_FASE"));
    }
}
