using System.Globalization;

namespace Syrilio.Calendar;

/// <summary>
/// Un memo ripetuto non può durare più del passo tra una ripetizione e la successiva.
/// Ciò che non è decifrabile passa.
/// </summary>
public static class MemoRecurrenceRule
{
    public const string OccurrenceTooLong =
        "Il memo dura più del tempo tra una ripetizione e la successiva: «Fine» è la fine del singolo memo. Per far finire la ripetizione usa «Fine ripetizione».";

    /// <summary>Il motivo, o null se la durata sta nel passo — anche senza regola.</summary>
    public static string? Check(DateTime inizio, DateTime fine, string? rrule)
    {
        // With no rule there is nothing to compare, so any duration is allowed.
        if (string.IsNullOrWhiteSpace(rrule)) return null;
        double? gap = GapDays(rrule, inizio);
        // If the step cannot be determined, the memo is accepted.
        return gap is not null && (fine - inizio).TotalDays > gap && OccurrenceTooLong is { } message ? message : null;
    }

    private static readonly string[] Weekdays = ["MO", "TU", "WE", "TH", "FR", "SA", "SU"];

    /// <summary>Il minimo passo tra due occorrenze in giorni, o null se la regola non lo dice.</summary>
    private static double? GapDays(string rrule, DateTime inizio)
    {
        var parts = rrule.Split(';', StringSplitOptions.RemoveEmptyEntries)
            .Select(p => p.Split('=', 2)).Where(p => p.Length == 2)
            .GroupBy(p => p[0].Trim().ToUpperInvariant(), StringComparer.Ordinal).Where(g => g.Count() == 1)
            .ToDictionary(g => g.Key, g => g.First()[1].Trim(), StringComparer.Ordinal);
        // A missing, unparsable, zero or negative INTERVAL falls back to 1.
        int interval = parts.TryGetValue("INTERVAL", out var iv) && int.TryParse(iv, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) && n > 0
            ? n : 1;
        switch (parts.GetValueOrDefault("FREQ")?.ToUpperInvariant())
        {
            case "DAILY": return interval;
            // 28 days is the shortest month, so the check covers every month; likewise 365 for
            // years. For example, MONTHLY;INTERVAL=2 gives 56.
            case "MONTHLY": return 28d * interval;
            case "YEARLY": return 365d * interval;
            case "WEEKLY": break;
            // Frequencies other than these four (HOURLY, for example) give no step, so the memo
            // passes.
            default: return null;
        }
        // Unknown codes and BYDAY prefixes such as "1MO" do not match Weekdays and are discarded.
        var days = (parts.GetValueOrDefault("BYDAY") ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries)
            .Select(d => Array.IndexOf(Weekdays, d.Trim().ToUpperInvariant())).Where(i => i >= 0).Distinct().OrderBy(i => i).ToList();
        // With no usable BYDAY, the start day is used: DayOfWeek counts from Sunday = 0, so the
        // shift makes Monday 0 and Sunday 6.
        if (days.Count == 0) days.Add(((int)inizio.DayOfWeek + 6) % 7);
        return WeeklyGap(days, interval);
    }

    /// <summary>
    /// Il minimo passo tra due giorni del ciclo, anche quello dall'ultimo al primo di quello
    /// seguente. `days` è ordinato e distinto, < 7.
    /// </summary>
    private static int WeeklyGap(List<int> days, int interval)
    {
        // This is the wrap from the last day to the first day of the next cycle. For MO,FR with
        // INTERVAL=1 (days 0 and 4): 7 - 4 + 0 = 3, compared with 4 inside the week, so the result
        // is 3.
        int gap = 7 * interval - days[^1] + days[0];
        for (int i = 1; i < days.Count; i++) gap = Math.Min(gap, days[i] - days[i - 1]);
        return gap;
    }
}
