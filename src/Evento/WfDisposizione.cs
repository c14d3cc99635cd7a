namespace Syrilio.Evento
{
    /// <summary>
    /// Risposta di WfDisposizione della procedura di Workflow.
    /// </summary>
    public sealed record WfDisposizione(
        int Id,
        string Description,
        int? ExecutorId,
        bool ExecutorIsFunction,
        double? StartTime,
        double? EndTime,
        int DelayDays);
}
