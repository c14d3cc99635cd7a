using System.Collections.Generic;
using System.Linq;

namespace Syrilio.Evento.Workflow;

/// <summary>
/// Represents a step in the workflow.
/// </summary>
public sealed record WfStep(
    int Id,
    string BlockType,
    string ExecutorType,
    int? IdDipendente,
    bool IsFunction,
    int DelayDays,
    int? IdGravita,
    bool DateFromExecution,
    bool Multiple);

/// <summary>
/// Represents a flow in the workflow.
/// Links a step + result to the next step and controls stop/start behavior.
/// </summary>
public sealed record WfFlow(
    int IdStep,
    int IdResult,
    int? IdNextStep,
    bool IsStop,
    bool IsStart,
    int DelayDays,
    int? IdGravita,
    int PublicStatusSelectionType = 0,
    int? IdEvaPublicStatus = null);

/// <summary>
/// Represents a result option for a step in the workflow.
/// </summary>
public sealed record WfResult(
    int Id,
    int IdStep,
    string Descr,
    bool Multiple);

/// <summary>
/// A complete workflow definition: steps, flows, and results.
/// </summary>
public sealed record WfDefinition(
    IReadOnlyList<WfStep> Steps,
    IReadOnlyList<WfFlow> Flows,
    IReadOnlyList<WfResult> Results)
{
    /// <summary>Finds a step by ID, or null.</summary>
    public WfStep? Step(int id) => Steps.FirstOrDefault(s => s.Id == id);

    /// <summary>Finds the flow for a given step + result combination.</summary>
    public WfFlow? Flow(int stepId, int resultId)
        => Flows.FirstOrDefault(f => f.IdStep == stepId && f.IdResult == resultId);

    /// <summary>Gets all valid results for a step.</summary>
    public IReadOnlyList<WfResult> ResultsFor(int stepId)
        => Results.Where(r => r.IdStep == stepId).ToList();

    /// <summary>Finds the first flow marked with IsStart = true.</summary>
    public WfFlow? StartFlow()
        => Flows.FirstOrDefault(f => f.IsStart);
}
