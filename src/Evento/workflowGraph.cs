/*
 * Records for an editable workflow graph. Each node carries its block type, executor, optional
 * times, layout box and attached results, notification, checklist and dispositions. The graph adds
 * a version string, edges, an in-progress count and the step and result ids in use.
 */
using System.Collections.Generic;

namespace Syrilio.Evento;

public sealed record WorkflowEditNode(
    int Id,
    string BlockType,
    string Description,
    bool Multiple,
    string ExecutorType,
    int? ExecutorId,
    bool ExecutorIsFunction,
    string ExecutorDescription,
    int? IdTipoAttivita,
    double? OrarioInizio,
    double? OrarioFine,
    double X,
    double Y,
    double Width,
    double Height,
    List<WorkflowEditResult> Results,
    WfNotify Notify,
    List<WfDomanda> Checklist,
    List<WfDisposizione> Disposizioni);

public sealed record WorkflowEditGraph(
    string GraphVersion,
    List<WorkflowEditNode> Nodes,
    List<WorkflowEditEdge> Edges,
    int InCorsoCount,
    List<int> UsedStepIds,
    List<int> UsedResultIds);
