namespace Syrilio.Evento.Workflow;

public sealed record EventoExecCtx(int? InserterDipId, int? ResponsibleDipId, bool ResponsibleIsFunction);

public sealed record ResolvedExecutor(int? DipId, bool IsFunction, bool NeedsManualPick);

/// <summary>
/// Executor of a workflow step by executor type:
/// M (manual) → the step's registered dip, else manual pick |
/// I (inserter) → inserter | R (responsible) → responsible, with its
/// function flag | P → manual pick, not valid on the first step.
/// Any missing executor needs a manual pick.
/// </summary>
public static class ExecutorResolver
{
    /// <summary>
    /// Codes are matched case-sensitively and untrimmed, and any other value, null included, needs
    /// a manual pick. The guarded P arm comes first, so P throws only on the first step.
    /// </summary>
    public static ResolvedExecutor Resolve(WfStep step, EventoExecCtx ctx, bool isFirstStep) => step.ExecutorType switch
    {
        "M" => step.IdDipendente is { } id ? new ResolvedExecutor(id, step.IsFunction, false) : new ResolvedExecutor(null, false, true),
        "I" => new ResolvedExecutor(ctx.InserterDipId, false, ctx.InserterDipId is null),
        "R" => new ResolvedExecutor(ctx.ResponsibleDipId, ctx.ResponsibleIsFunction, ctx.ResponsibleDipId is null),
        "P" when !isFirstStep => new ResolvedExecutor(null, false, true),
        "P" => throw new InvalidOperationException("Executor type P is not valid on the first step"),
        _ => new ResolvedExecutor(null, false, true)
    };
}
