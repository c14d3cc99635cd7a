/*
 * Creates and updates a template header together with its optional workflow graph, all inside one
 * database transaction. Create and Save first validate the header, and validate the graph only
 * when the workflow type normalizes to "C". They then check for a duplicate description on the
 * open connection before the transaction begins, write the header, and save or clear the graph.
 * Create can also copy spreadsheet items and URL tokens from another template. Save guards against
 * concurrent edits in one of two ways: a per-field merge against the values the client loaded, or
 * a snapshot-hash comparison. Any exception thrown before Commit leaves the transaction
 * uncommitted.
 */
using System.Data;
using System.Linq;
using Dapper;
using Syrilio.Common;
using Syrilio.Config;
using Syrilio.FoglioCalcolo;

namespace Syrilio.Evento;

/// <summary>
/// GraphVersion and both maps are null when no graph was saved. DuplicateDescription is only
/// reported back to the caller and never stops the write.
/// </summary>
public sealed record ModelloFullCreateResult(
    int Id,
    string? GraphVersion,
    System.Collections.Generic.IReadOnlyDictionary<string, int>? NodeIds,
    System.Collections.Generic.IReadOnlyDictionary<string, int>? ResultIds,
    bool DuplicateDescription = false
);

/// <summary>Scritture testata + workflow.</summary>
public sealed class ModelloFullWriteService
{
    private readonly IDbConnectionFactory _db;
    private readonly ModelloWriteRepository _modelli;
    private readonly WorkflowWriteRepository _workflow;

    public ModelloFullWriteService(
        IDbConnectionFactory db,
        ModelloWriteRepository modelli,
        WorkflowWriteRepository workflow)
    {
        _db = db;
        _modelli = modelli;
        _workflow = workflow;
    }

    /// <summary>Modello nuovo (workflow opzionale).</summary>
    public ModelloFullCreateResult Create(ModelloForm testata, WorkflowGraphForm? workflow,
        int reservedId = 0, int copyFoglioFromId = 0)
    {
        // Validation runs before any connection is opened, so input that fails it never reaches
        // the database.
        ModelloRules.Validate(testata, isCreate: true);
        var isWorkflow = ModelloRules.NormalizeWorkflowType(testata.WorkflowType) == "C";
        // In Create, a graph posted for a template whose type is not "C" is neither validated nor
        // saved.
        if (workflow != null && isWorkflow)
            ValidateWorkflow(testata, workflow);

        using var conn = _db.Create();
        conn.Open();
        var duplicate = ModelloWriteRepository.HasDuplicateDescription(conn, reservedId, testata.Descr);
        using var tx = conn.BeginTransaction();
        int id;
        // A positive reservedId is used as the new row's id; otherwise the repository assigns one.
        if (reservedId > 0)
        {
            id = reservedId;
            _modelli.InsertTestata(conn, tx, id, testata);
        }
        else
        {
            id = _modelli.CreateWithNewId(conn, tx, testata);
        }

        WorkflowSaveResult? saveResult = null;
        if (isWorkflow && workflow != null)
        {
            // createMode: true because a new template has no existing graph to keep. Null means
            // the template row is missing.
            saveResult = _workflow.SaveGraphCore(conn, tx, id, workflow, createMode: true);
            if (saveResult == null) throw ApiException.NotFound($"Modello {id} inesistente");
        }

        // The copy runs inside the same transaction, so a failure here leaves the new header and
        // graph uncommitted as well.
        if (copyFoglioFromId > 0)
        {
            FoglioCalcoloRepository.CopyItem(conn, tx, 15, copyFoglioFromId, id);
            QbwUrlTokenRepository.CopyForModello(conn, tx, copyFoglioFromId, id);
        }

        tx.Commit();
        return new ModelloFullCreateResult(id, saveResult?.GraphVersion, saveResult?.NodeIds, saveResult?.ResultIds, duplicate);
    }

    /// <summary>Aggiorna testata e, se fornito, il grafo.</summary>
    public ModelloFullSaveResult Save(int id, ModelloForm testata, WorkflowGraphForm? workflow)
    {
        ModelloRules.Validate(testata, isCreate: false);
        var isWorkflow = ModelloRules.NormalizeWorkflowType(testata.WorkflowType) == "C";
        if (workflow != null && isWorkflow)
            ValidateWorkflow(testata, workflow);
        // The client's Loaded values choose which repository load is used; a null result means the
        // template does not exist.
        var current = testata.Loaded != null
            ? _modelli.LoadForMerge(id)
            : _modelli.LoadEditable(id);
        if (current == null) throw ApiException.NotFound($"Modello {id} inesistente");

        // Risoluzione campi (opt-in): merge per campo rispetto all'ultimo caricato.
        if (testata.Loaded != null)
        {
            var currentForm = ModelloWriteRepository.FormOf(current);
            // If a graph is posted and the stored type differs from the type the client loaded,
            // the save fails as a conflict on the WorkflowType field instead of merging.
            if (workflow != null && ModelloRules.NormalizeWorkflowType(currentForm.WorkflowType)
                != ModelloRules.NormalizeWorkflowType(testata.Loaded.WorkflowType))
                throw FieldMerge.Conflict(new[] { ModelloRules.MergedFields["WorkflowType"] });
            testata = ModelloRules.Merge(testata, testata.Loaded, currentForm);
            // The merge can take WorkflowType from the stored record, so the flag is recomputed
            // after it.
            isWorkflow = ModelloRules.NormalizeWorkflowType(testata.WorkflowType) == "C";
        }
        else if (testata.SnapshotHash == null
                 || !testata.SnapshotHash.Equals(ModelloSnapshot.Hash(current)))
        {
            throw ApiException.Conflict("Record modificato da un altro utente");
        }

        // The stored type comes from the raw WORKFLOW_TYPE column, and a non-string value counts
        // as null. The change guard runs only when the normalized types differ.
        var currentType = current.TryGetValue("WORKFLOW_TYPE", out var cwt) ? cwt as string : null;
        if (ModelloRules.NormalizeWorkflowType(currentType) != ModelloRules.NormalizeWorkflowType(testata.WorkflowType))
            ModelloRules.GuardWorkflowTypeChange(currentType, testata.WorkflowType,
                _modelli.HasLinkedEventi(id), _modelli.HasDisposizioni(id));

        using var conn = _db.Create();
        conn.Open();
        var duplicate = ModelloWriteRepository.HasDuplicateDescription(conn, id, testata.Descr);
        using var tx = conn.BeginTransaction();
        // Zero affected rows means the row changed or disappeared after it was loaded.
        var affected = _modelli.Update(conn, tx, id, testata, current);
        if (affected == 0) throw ApiException.Conflict("Record modificato da un altro utente");

        WorkflowSaveResult? saveResult = null;
        // A type other than "C" clears any stored graph, even if a graph was posted. Type "C" with
        // no posted graph leaves the stored graph untouched.
        if (!isWorkflow)
        {
            _workflow.ClearGraph(conn, tx, id);
        }
        else if (workflow != null)
        {
            // createMode: false checks the posted graph version against the stored one.
            saveResult = _workflow.SaveGraphCore(conn, tx, id, workflow, createMode: false);
            if (saveResult == null) throw ApiException.NotFound($"Modello {id} inesistente");
        }

        tx.Commit();
        return new ModelloFullSaveResult(saveResult?.GraphVersion, saveResult?.NodeIds, saveResult?.ResultIds, duplicate);
    }

    /// <summary>
    /// Block types are trimmed and uppercased, with null becoming empty, before the structural
    /// rules run. Errors from the structural and field rules are joined with "; " into one
    /// validation error keyed "workflow".
    /// </summary>
    private static void ValidateWorkflow(ModelloForm testata, WorkflowGraphForm workflow)
    {
        var nodes = workflow.Nodes.Select(n => new WorkflowRules.Node(
            n.Key, (n.BlockType ?? "").Trim().ToUpperInvariant(), n.Multiple, n.Description)).ToList();
        var edges = workflow.Edges.Select(e => new WorkflowRules.Edge(e.FromKey, e.ToKey)).ToList();
        var errors = WorkflowRules.Validate(nodes, edges)
            .Concat(WorkflowFieldRules.Validate(workflow.Nodes, workflow.Edges, testata.SupportPublicInfo))
            .ToList();
        if (errors.Count > 0)
            throw ApiException.Validation("workflow", string.Join("; ", errors));
    }
}
