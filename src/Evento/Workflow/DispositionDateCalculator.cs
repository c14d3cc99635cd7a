namespace Syrilio.Evento.Workflow;

/// <summary>
/// Next predicted date of a disposition: <paramref name="delayDays"/> days
/// after today when counted from execution, otherwise after the stored
/// predicted date.
/// </summary>
public static class DispositionDateCalculator
{
    /// <summary>
    /// AddDays keeps the time of day of the chosen base. Example: day 10 plus a delay of 7 gives
    /// day 17.
    /// </summary>
    public static DateTime Next(bool fromExecution, int delayDays,
                                DateTime predictedBase, DateTime today)
        => (fromExecution ? today : predictedBase).AddDays(delayDays);
}
