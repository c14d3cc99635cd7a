namespace Syrilio.Evento.Workflow;

/// <summary>Risultato dell'avanzamento: end-of-flow oppure step successivo (+ gravità).</summary>
public sealed record AdvanceDecision(bool Stop, int? NextStepId, int? IdGravita);

/// <summary>Calcolo dello step successivo del motore WKF: esito → (Stop | NextStep, IdGravita).</summary>
public static class WorkflowAdvancer
{
    /// <summary>
    /// Se il flow porta a NextStep (non Stop) → continua; altrimenti (Stop, o flow assente,
    /// o nessun NextStep) → termina, e la Gravità di risoluzione è quella del flow (fallback allo step corrente).
    /// </summary>
    public static AdvanceDecision Decide(WfDefinition wf, int currentStepId, int resultId)
    {
        // When no flow row exists for this step and outcome, the workflow ends instead of failing.
        var fl = wf.Flow(currentStepId, resultId);
        if (fl == null) return new AdvanceDecision(true, null, wf.Step(currentStepId)?.IdGravita);
        // Gravità falls back to the current step only when stopping. A continuing decision carries
        // the flow's gravità as is, which may be null.
        return fl.IsStop || fl.IdNextStep is null
            ? new AdvanceDecision(true, null, fl.IdGravita ?? wf.Step(currentStepId)?.IdGravita)
            : new AdvanceDecision(false, fl.IdNextStep, fl.IdGravita);
    }
}
