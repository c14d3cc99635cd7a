/*
 * Returns a new start and end: the clicked moment, and that moment plus the memo's original
 * duration.
 */
namespace Syrilio.Calendar;

/// <summary>
/// Il memo si incolla *dove lo si tocca*, mantenendo la sua durata.
/// </summary>
public static class MemoPasteDates
{
    public static (DateTime Inizio, DateTime Fine) At(DateTime sourceInizio, DateTime sourceFine, DateTime clicked)
        => (clicked, clicked + (sourceFine - sourceInizio));
}
