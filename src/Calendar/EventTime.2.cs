/*
 * Builds an event's start and end times from a row's date column and two day-fraction columns.
 */
using static Syrilio.Common.Cols;

namespace Syrilio.Calendar;

public static class EventTime
{
    /// Combina la colonna data con le frazioni di giorno di inizio e fine.
    public static (DateTime? start, DateTime? end) Combine(IDictionary<string, object?> row,
        string dateCol, string startFractionCol, string endFractionCol)
    {
        var date = row.Dt(dateCol);
        if (date is null) return default;
        var ti = Syrilio.Common.TimeUtil.FractionOfDayToLocalTime(row.Dbl(startFractionCol));
        var tf = Syrilio.Common.TimeUtil.FractionOfDayToLocalTime(row.Dbl(endFractionCol));
        var start = date.Value.Date + (ti?.ToTimeSpan() ?? TimeSpan.Zero);
        DateTime? end = tf is null ? null : date.Value.Date + tf.Value.ToTimeSpan();
        // An end at or before the start is dropped, so the end falls back to the start.
        if (end is not null && end <= start) end = null;
        return (start, end ?? start);
    }
}
