/*
 * Turns optional client dates into a half-open window at midnight. Unbounded fills missing ends
 * with fixed far dates. Resolve defaults to the current month or caps the span at MaxDays. Both
 * reject an empty or inverted window with 400.
 */
using Syrilio.Common;

namespace Syrilio.Calendar;

/// <summary>
/// Estremi della finestra del calendario operativo: <c>from</c>/<c>to</c> del client
/// diventano la mezzanotte del giorno indicato e la finestra è half-open
/// (<c>DATA_INIZIO &lt; window.To</c>).
/// </summary>
public static class CalendarRange
{
    public const int MaxDays = 92;

    /// <summary>
    /// Finestra «tutto»: estremi assenti → [1900-01-01, 2100-01-01), half-open a mezzanotte.
    /// </summary>
    public static Window Unbounded(DateOnly? from, DateOnly? to)
    {
        var f = from?.ToDateTime(TimeOnly.MinValue) ?? new DateTime(1900, 1, 1);
        var t = to?.ToDateTime(TimeOnly.MinValue) ?? new DateTime(2100, 1, 1);
        if (t <= f)
        {
            throw new ApiException(System.Net.HttpStatusCode.BadRequest, "VALIDATION", "Intervallo date non valido");
        }
        return new Window(f, t);
    }

    /// <summary>
    /// With no dates, the window runs from the 1st of today's month to the 1st of the next. With
    /// one end missing, the other end is moved by exactly MaxDays, so the span check always passes;
    /// for example, to alone gives [to minus 92 days, to). Equal from and to give an empty window
    /// and are rejected, so a single day needs to = from + 1.
    /// </summary>
    public static Window Resolve(DateOnly? from, DateOnly? to, DateOnly today)
    {
        if (from is null && to is null)
        {
            var monthStart = new DateTime(today.Year, today.Month, 1);
            return new Window(monthStart, monthStart.AddMonths(1));
        }
        DateTime? f = from?.ToDateTime(TimeOnly.MinValue);
        DateTime? t = to?.ToDateTime(TimeOnly.MinValue);
        f ??= t!.Value.AddDays(-MaxDays);
        t ??= f!.Value.AddDays(MaxDays);
        if (t <= f)
        {
            throw new ApiException(System.Net.HttpStatusCode.BadRequest, "VALIDATION", "Intervallo date non valido");
        }
        // Only spans over 92 days fail; exactly 92 is allowed.
        if ((t.Value - f.Value).TotalDays > MaxDays)
        {
            throw new ApiException(System.Net.HttpStatusCode.BadRequest, "VALIDATION", $"Intervallo troppo ampio: al massimo {MaxDays} giorni");
        }
        return new Window(f.Value, t.Value);
    }

    public readonly record struct Window(DateTime From, DateTime To);
}
