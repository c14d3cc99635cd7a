/*
 * Builds a SQL Server expression that sets a date column's midnight to the time column's hour and
 * minute, or to 09:00 plus minutesWhenNull when the time is null.
 */
namespace Syrilio.Calendar;

internal static class InterventiSql
{
    public static string DateAtTime(string dateCol, string timeCol, int minutesWhenNull = 0)
    {
        string datePart = $"CAST(FLOOR(CAST({dateCol} AS FLOAT)) AS DATETIME)";
        // Seconds are dropped, so 14:45:50 gives the date at 14:45.
        string withTime = $"DATEADD(minute, DATEPART(minute, {timeCol}), DATEADD(hour, DATEPART(hour, {timeCol}), {datePart}))";
        // 540 = 09:00: il fallback quando l'ora non è compilata.
        string noTime = $"DATEADD(minute, {540 + minutesWhenNull}, {datePart})";
        return $"CASE WHEN {timeCol} IS NULL THEN {noTime} ELSE {withTime} END";
    }
}
