/*
 * Reads fixed byte offsets from a stored recurrence blob and builds an RRULE by joining
 * semicolon-separated parts. ToRRule picks the frequency clause from the type byte. It hands
 * weekly day lists to MaskToDays and monthly or yearly positions to DayPattern, then appends a
 * COUNT or UNTIL limit. Several out-of-range fields make the whole result null instead of a
 * partial rule.
 */
using System.Collections.Immutable;
using System.Globalization;

namespace Syrilio.Calendar;

/// <summary>
/// Translates Delphi's TPLAGENDAEVENTO.RECORRENCIA blob to an RFC 5545 RRULE string.
/// Blob layout (40 bytes): Recurrence(Integer) DayNumber(Integer) DayType(Byte)
/// EndDate(Double) Day(Byte) Interval(Integer) RecurrenceType(Byte); remainder unused.
/// </summary>
public static class RecurrenceBlob
{
    private const int ExpectedLength = 40;

    internal const byte FixedDay = 0;
    internal const byte EveryDay = 1;
    internal const byte WeekDay = 2;
    internal const byte WeekEndDay = 3;
    /// <summary>
    /// Day types 4 through 10 name a single weekday: subtracting FirstWeekdayType indexes Days, so
    /// 4 gives SU and 10 gives SA.
    /// </summary>
    internal const byte FirstWeekdayType = 4;
    internal const byte LastDayType = 10;
    /// <summary>
    /// A dayNumber of 5 means the last occurrence, written as -1 in the rule.
    /// </summary>
    internal const int LastOrdinal = 5;

    // Index 0 of this table is Sunday; the week runs SU..SA.
    internal static readonly ImmutableArray<string> Days = ["SU", "MO", "TU", "WE", "TH", "FR", "SA"];
    internal static readonly ImmutableArray<string> WeekDays = ["MO", "TU", "WE", "TH", "FR"];
    internal static readonly ImmutableArray<string> WeekEndDays = ["SA", "SU"];

    // Blob doubles are Delphi TDateTime values (days since 1899-12-30)
    private static readonly DateTime DelphiEpoch = new(1899, 12, 30);

    /// <summary>
    /// Returns the RRULE equivalent of the blob's recurrence, or null when the blob is not a
    /// recognized recurrence (null/short blob, unknown RecurrenceType or out-of-range values).
    /// </summary>
    public static string? ToRRule(byte[]? blob)
    {
        // Shorter blobs would make the fixed-offset reads below throw, so they are rejected up
        // front; bytes past offset 22 are ignored.
        if (blob is null || blob.Length < ExpectedLength) return null;

        // Fields are packed with no padding, so the double starts at offset 9, right after the
        // one-byte dayType.
        int recurrence = BitConverter.ToInt32(blob, 0);
        int dayNumber = BitConverter.ToInt32(blob, 4);
        byte dayType = blob[8];
        double endDate = BitConverter.ToDouble(blob, 9);
        byte weekDayMask = blob[17];
        int interval = BitConverter.ToInt32(blob, 18);
        byte type = blob[22];

        var parts = new List<string>();
        switch (type)
        {
            case 0: // daily
                parts.Add("FREQ=DAILY");
                // Weekday-only daily repeats become a Monday-to-Friday day list and drop the
                // interval; otherwise an interval of 1 or less is left implicit.
                if (dayType == WeekDay)
                    parts.Add("BYDAY=" + string.Join(",", WeekDays));
                else if (interval > 1)
                    parts.Add(string.Create(CultureInfo.InvariantCulture, $"INTERVAL={interval}"));
                break;

            case 1: // weekly
                parts.Add("FREQ=WEEKLY");
                if (interval > 1)
                    parts.Add(string.Create(CultureInfo.InvariantCulture, $"INTERVAL={interval}"));
                var days = MaskToDays(weekDayMask);
                // A weekly rule with no days selected has no meaning, so the whole conversion
                // fails.
                if (days.Count == 0) return null;
                parts.Add("BYDAY=" + string.Join(",", days));
                break;

            case 2: // monthly
                parts.Add("FREQ=MONTHLY");
                if (interval > 1)
                    parts.Add(string.Create(CultureInfo.InvariantCulture, $"INTERVAL={interval}"));
                if (DayPattern(dayType, dayNumber) is not { } monthly) return null;
                parts.Add(monthly);
                break;

            case 3: // yearly
                parts.Add("FREQ=YEARLY");
                // In yearly mode interval holds the month number, not a step between years.
                if (interval is < 1 or > 12) return null; // month 1..12; out-of-range yields no RRULE
                parts.Add(string.Create(CultureInfo.InvariantCulture, $"BYMONTH={interval}"));
                if (DayPattern(dayType, dayNumber) is not { } yearly) return null;
                parts.Add(yearly);
                break;

            default:
                return null;
        }

        // A positive recurrence is an occurrence count and wins over the end date. Zero with a
        // positive end date gives UNTIL: endDate 2.5 is 1900-01-01 plus half a day, and the
        // fraction is dropped to give UNTIL=19000101T235959. A negative recurrence, or zero with
        // no end date, leaves the rule unbounded.
        if (recurrence > 0)
            parts.Add(string.Create(CultureInfo.InvariantCulture, $"COUNT={recurrence}"));
        else if (recurrence == 0 && endDate > 0)
            parts.Add(UntilPart(endDate));

        return string.Join(";", parts);
    }

    // TDateTime double -> inclusive end of day
    internal static string UntilPart(double endDate)
        => "UNTIL=" + DelphiEpoch.AddDays(endDate).ToString("yyyyMMdd", CultureInfo.InvariantCulture) + "T235959";

    // Monthly/yearly position clause; null when dayType/dayNumber are out of range
    internal static string? DayPattern(byte dayType, int dayNumber)
    {
        if (dayType == FixedDay)
        {
            if (dayNumber is < 1 or > 31) return null;
            return string.Create(CultureInfo.InvariantCulture, $"BYMONTHDAY={dayNumber}");
        }

        // Every non-fixed pattern uses dayNumber 1..5 as an ordinal, and day types above 10 have
        // no mapping.
        if (dayType > LastDayType || dayNumber is < 1 or > LastOrdinal)
            return null;

        string ordinal = dayNumber == LastOrdinal ? "-1" : dayNumber.ToString(CultureInfo.InvariantCulture);

        // EveryDay picks the nth day of the month, WeekDay and WeekEndDay pick the nth matching
        // day through BYSETPOS, and other types name one weekday; for example, dayType 5 with
        // dayNumber 5 gives BYDAY=-1MO, the last Monday.
        return dayType switch
        {
            EveryDay => "BYMONTHDAY=" + ordinal,
            WeekDay => "BYDAY=" + string.Join(",", WeekDays) + ";BYSETPOS=" + ordinal,
            WeekEndDay => "BYDAY=" + string.Join(",", WeekEndDays) + ";BYSETPOS=" + ordinal,
            _ => "BYDAY=" + ordinal + Days[dayType - FirstWeekdayType],
        };
    }

    // Bit0=Sunday ... Bit6=Saturday
    internal static List<string> MaskToDays(byte mask)
    {
        var days = new List<string>();
        // Bit i selects Days[i], so mask 0x22 (bits 1 and 5) yields MO,FR; bit 7 is ignored.
        for (int i = 0; i < 7; i++)
            if ((mask & (1 << i)) != 0) days.Add(Days[i]);
        return days;
    }
}
