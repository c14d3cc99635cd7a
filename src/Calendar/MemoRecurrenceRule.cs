/*
 * Checks that one occurrence of a repeating memo fits within the shortest gap its iCalendar-style
 * rule allows. Check asks GapDays for that gap in days; GapDays parses FREQ, INTERVAL and BYDAY
 * and uses WeeklyGap for sets of weekdays. When there is no estimate, Check returns no message.
 */
using System.Globalization;

namespace Syrilio.Calendar;

/// <summary>
/// Un memo ripetuto non deve durare più dell'intervallo tra due occorrenze:
/// conta la durata della singola occorrenza (inizio → fine del memo).
/// </summary>
public static class MemoRecurrenceRule
{
    public const string OccurrenceTooLong =
        "Il memo dura più del tempo tra una ripetizione e la successiva. «Fine» è la fine del singolo memo. Per far finire la ripetizione si usa «Fine ripetizione».";

    /// <summary>Null se l'occorrenza sta dentro l'intervallo.</summary>
    public static string? Check(DateTime inizio, DateTime fine, string rrule)
    {
        if (string.IsNullOrWhiteSpace(rrule)) return null;
        var gap = GapDays(rrule, inizio);
        // Only a strictly longer occurrence fails: a two-day memo under FREQ=DAILY;INTERVAL=2
        // passes.
        return gap is { } g && (fine - inizio).TotalDays > g ? OccurrenceTooLong : null;
    }

    /// <summary>Intervallo tra due occorrenze, in giorni; <c>null</c> senza stime.</summary>
    private static double? GapDays(string rrule, DateTime inizio)
    {
        // Keys are trimmed and upper-cased, and parts without '=' are skipped. A repeated key,
        // such as two FREQ parts, is left out, so that the encoder rejects the rule.
        var p = rrule.Split(';', StringSplitOptions.RemoveEmptyEntries)
            .Select(x => x.Split('=', 2)).Where(x => x.Length == 2)
            .GroupBy(x => x[0].Trim().ToUpperInvariant(), StringComparer.Ordinal).Where(g => g.Count() == 1)
            .ToDictionary(g => g.Key, g => g.First()[1].Trim(), StringComparer.Ordinal);
        // A missing, non-numeric or non-positive INTERVAL counts as 1.
        var n = p.TryGetValue("INTERVAL", out var i) && int.TryParse(i, NumberStyles.Integer,
            CultureInfo.InvariantCulture, out var v) && v > 0 ? v : 1;

        switch (p.GetValueOrDefault("FREQ")?.ToUpperInvariant())
        {
            case "DAILY": return n;
            // mese/anno non hanno una lunghezza fissa: il mese più corto (febbraio, 28 giorni),
            // l'anno più corto (365 giorni).
            case "MONTHLY": return 28d * n;
            case "YEARLY": return 365d * n;
            case "WEEKLY": break;
            default: return null;
        }
        // Tokens map to 0 for MO through 6 for SU; unknown tokens, including prefixed forms such
        // as 2MO, are dropped.
        var days = (p.GetValueOrDefault("BYDAY") ?? "")
            .Split(',', StringSplitOptions.RemoveEmptyEntries)
            .Select(d => Array.IndexOf(Weekdays, d.Trim().ToUpperInvariant()))
            .Where(i => i >= 0).Distinct().OrderBy(i => i).ToList();
        // Without BYDAY the memo's own weekday is used: Sunday (0) becomes 6 and Monday (1)
        // becomes 0.
        if (days.Count == 0) days.Add(((int)inizio.DayOfWeek + 6) % 7);
        return WeeklyGap(days, n);
    }

    private static readonly string[] Weekdays = ["MO", "TU", "WE", "TH", "FR", "SA", "SU"];

    /// <summary>Distanza minima tra due giorni consecutivi, ciclicamente, ogni n settimane.</summary>
    private static int WeeklyGap(List<int> days, int interval)
    {
        // This is the wrap-around gap from the last day to the first day of the next cycle. For a
        // weekly BYDAY=MO,TH it is 7-3+0=4, and the gap from MO to TH is 3, so the result is 3.
        var gap = 7 * interval - days[^1] + days[0];
        for (var k = 1; k < days.Count; k++) gap = Math.Min(gap, days[k] - days[k - 1]);
        return gap;
    }
}
