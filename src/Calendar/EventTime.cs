/*
 * Builds a local start and end from one row's day column and two fraction-of-day columns. The
 * result never has an end earlier than its start.
 */
using System.Collections.Generic;
using Syrilio.Common;

namespace Syrilio.Calendar;

/// <summary>Event-time decoding shared by both calendar sources.</summary>
public static class EventTime
{
    /// <summary>
    /// DTINIZIO / ORAINIZIO / ORAFINE → local start/end. A missing start time falls back to midnight;
    /// a missing end, or one not after the start, collapses to the start.
    /// </summary>
    public static (System.DateTime? Start, System.DateTime? End) Combine(
        IDictionary<string, object?> row, string dateCol, string startFractionCol, string endFractionCol)
    {
        var day = row.Dt(dateCol); if (day is null) return (null, null);
        var inizio = TimeUtil.FractionOfDayToLocalTime(row.Dbl(startFractionCol));
        var fine = TimeUtil.FractionOfDayToLocalTime(row.Dbl(endFractionCol));
        var start = day.Value.Date + (inizio is { } a ? a.ToTimeSpan() : System.TimeSpan.Zero);
        System.DateTime? end = fine is { } b ? day.Value.Date + b.ToTimeSpan() : null;
        // An end at or before the start is dropped and replaced by the start. For example, a start
        // of 10:00 with an end of 09:00 gives 10:00 for both values.
        if (end is { } e && e <= start) end = null;
        return (start, end ?? start);
    }
}
