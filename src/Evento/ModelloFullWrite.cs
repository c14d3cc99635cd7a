/*
 * Creates and updates templates together with an optional workflow graph in one database
 * transaction. Both Create and Save validate the header first, and the graph only when a graph is
 * sent and the normalized workflow type is "C". The duplicate-description check runs on the open
 * connection before the transaction begins, and its result is only returned to the caller; it
 * never blocks the write. Save also runs either a three-way field merge (when Loaded is set) or a
 * snapshot-hash check. It removes the graph when a type C template changes to another type, then
 * re-syncs the calendar preview flag before committing.
 */
using System.Data;
using Dapper;
using Syrilio.Config;
using Syrilio.Common;

namespace Syrilio.Evento;

public sealed record ModelloFullCreateResult(
    int Id,
    string? GraphVersion,
    IReadOnlyDictionary<string, int>? NodeIds,
    IReadOnlyDictionary<string, int>? ResultIds,
    bool DuplicateDescription = false);

/// <summary>
/// Crea / salva il full-model: testata + workflow (solo per type C),
/// in un'unica transazione.
/// </summary>
public sealed class ModelloFullWriteService
{
    readonly IDbConnectionFactory _db;
    readonly ModelloWriteRepository _modelli;
    readonly WorkflowWriteRepository _workflow;

    public ModelloFullWriteService(IDbConnectionFactory db, ModelloWriteRepository modelli,
        WorkflowWriteRepository workflow)
    {
        _db = db; _modelli = modelli; _workflow = workflow;
    }

    /// <summary>
    /// Block types are trimmed and upper-cased before the structural checks, so padding or case
    /// differences do not fail them. The field checks get the raw nodes plus SupportPublicInfo, and
    /// errors from both validators are joined into one validation error.
    /// </summary>
    static void ValidateWorkflow(ModelloForm testata, WorkflowGraphForm workflow)
    {
        var nodes = workflow.Nodes.Select(n => new WorkflowRules.Node(
            n.Key, (n.BlockType ?? "").Trim().ToUpperInvariant(), n.Multiple, n.Description)).ToList();
        var edges = workflow.Edges.Select(e => new WorkflowRules.Edge(e.FromKey, e.ToKey)).ToList();
        var errors = WorkflowRules.Validate(nodes, edges)
            .Concat(WorkflowFieldRules.Validate(workflow.Nodes, workflow.Edges, testata.SupportPublicInfo))
            .ToList();
        if (errors.Count > 0) throw ApiException.Validation("workflow", string.Join("; ", errors));
    }

    /// <summary>
    /// With reservedId &gt; 0 the header is inserted under that ID, otherwise a new ID is
    /// generated. With copyFoglioFromId &gt; 0 the spreadsheet item and URL tokens of that template
    /// are copied to the new one inside the same transaction.
    /// </summary>
    public ModelloFullCreateResult Create(ModelloForm testata, WorkflowGraphForm? workflow,
        int reservedId = 0, int copyFoglioFromId = 0)
    {
        ModelloRules.Validate(testata, isCreate: true);
        var typeC = ModelloRules.NormalizeWorkflowType(testata.WorkflowType) == "C";
        if (workflow is not null && typeC) ValidateWorkflow(testata, workflow);

        using var conn = _db.Create();
        conn.Open();
        // A duplicate only sets DuplicateDescription in the result; the insert still goes ahead.
        var dup = ModelloWriteRepository.HasDuplicateDescription(conn, reservedId, testata.Descr);
        using var tx = conn.BeginTransaction();

        int id;
        if (reservedId > 0)
        {
            // Nuovo modello con ID già prenotato.
            id = reservedId;
            _modelli.InsertTestata(conn, tx, id, testata);
        }
        else
        {
            id = _modelli.CreateWithNewId(conn, tx, testata);
        }

        WorkflowSaveResult? res = null;
        // A workflow sent for a non-C type is ignored. Any exception here leaves the transaction
        // uncommitted, so disposing it rolls back the header insert as well.
        if (typeC && workflow is not null)
        {
            // SaveGraphCore restituisce null se il modello non esiste: 404.
            res = _workflow.SaveGraphCore(conn, tx, id, workflow, createMode: true);
            if (res is null)
                throw ApiException.NotFound($"Modello {id} inesistente");
        }

        if (copyFoglioFromId > 0)
        {
            Syrilio.FoglioCalcolo.FoglioCalcoloRepository.CopyItem(conn, tx, 15, copyFoglioFromId, id);
            QbwUrlTokenRepository.CopyForModello(conn, tx, copyFoglioFromId, id);
        }

        tx.Commit();
        return new ModelloFullCreateResult(id, res?.GraphVersion, res?.NodeIds, res?.ResultIds, dup);
    }

    /// <param name="id">ID del modello da aggiornare (viene da URL, non dal body).</param>
    /// <param name="testata">Dati testata + workflowType. Vedi <see cref="ModelloForm.Loaded"/>
    /// per il customer field merge: se presente, calcola il merge invece di applicare
    /// direttamente.</param>
    /// <param name="workflow">Workflow grafico (opzionale, solo type C). Se <c>null</c>, il
    /// grafico esistente resta invariato.</param>
    public ModelloFullSaveResult Save(int id, ModelloForm testata, WorkflowGraphForm? workflow)
    {
        ModelloRules.Validate(testata, isCreate: false);
        var typeC = ModelloRules.NormalizeWorkflowType(testata.WorkflowType) == "C";
        if (workflow is not null && typeC) ValidateWorkflow(testata, workflow);

        // The merge path and the plain path load the record differently, but both yield a
        // column-keyed dictionary, read below for WORKFLOW_TYPE and the snapshot hash.
        var editable = testata.Loaded is null
            ? _modelli.LoadEditable(id)
            : _modelli.LoadForMerge(id);
        if (editable is null) throw ApiException.NotFound($"Modello {id} inesistente");

        // Con customer field merge: `testata` è il nuovo valore del client, `Loaded`
        // il suo punto di partenza, base = stato attuale del record.
        if (testata.Loaded is not null)
        {
            var baseForm = ModelloWriteRepository.FormOf(editable);
            // A graph cannot be saved when the stored workflow type differs from the one the
            // client started from. That case is reported as a merge conflict on WorkflowType.
            if (workflow is not null &&
                ModelloRules.NormalizeWorkflowType(baseForm.WorkflowType)
                != ModelloRules.NormalizeWorkflowType(testata.Loaded.WorkflowType))
            {
                throw FieldMerge.Conflict(new[] { ModelloRules.MergedFields["WorkflowType"] });
            }
            testata = ModelloRules.Merge(testata, testata.Loaded, baseForm);
            // This is recomputed because the merged type can differ from the value the client
            // sent.
            typeC = ModelloRules.NormalizeWorkflowType(testata.WorkflowType) == "C";
        }
        else if (testata.SnapshotHash is null
            || !testata.SnapshotHash.Equals(ModelloSnapshot.Hash(editable)))
        {
            throw ApiException.Conflict("Record modificato da un altro utente");
        }

        var oldType = editable.TryGetValue("WORKFLOW_TYPE", out var tObj) ? tObj as string : null;
        // The guard runs only when the normalized type actually changes, and is told whether
        // linked events or dispositions exist.
        if (ModelloRules.NormalizeWorkflowType(oldType) != ModelloRules.NormalizeWorkflowType(testata.WorkflowType))
            ModelloRules.GuardWorkflowTypeChange(
                oldType, testata.WorkflowType, _modelli.HasLinkedEventi(id), _modelli.HasDisposizioni(id));

        using var conn = _db.Create();
        conn.Open();
        var dup = ModelloWriteRepository.HasDuplicateDescription(conn, id, testata.Descr);
        using var tx = conn.BeginTransaction();

        var rows = _modelli.Update(conn, tx, id, testata, editable);
        // The record was loaded before this connection opened, so zero affected rows is also
        // treated as a concurrent edit.
        if (rows == 0) throw ApiException.Conflict("Record modificato da un altro utente");

        WorkflowSaveResult? res = null;
        if (!typeC)
        {
            // Non più type C: il grafico va rimosso solo se il modello era C.
            if (ModelloRules.NormalizeWorkflowType(oldType) == "C")
                _workflow.ClearGraph(conn, tx, id);
        }
        else if (workflow is not null)
        {
            // SaveGraphCore restituisce null se il modello non esiste: 404.
            res = _workflow.SaveGraphCore(conn, tx, id, workflow, createMode: false);
            if (res is null)
                throw ApiException.NotFound($"Modello {id} inesistente");
        }
        // typeC senza workflow: il grafico (nodi/archi/tag), se c'è, resta com'è.

        // Riallinea PREVIEW_ON_CALENDAR degli eventi del modello.
        ModelloPreviewSync.Apply(conn, tx, id);

        // The preview sync runs before this commit, so it shares the transaction with the header
        // and graph writes.
        tx.Commit();
        return new ModelloFullSaveResult(res?.GraphVersion, res?.NodeIds, res?.ResultIds, dup);
    }
}
