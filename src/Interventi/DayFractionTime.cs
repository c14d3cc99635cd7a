using System.Globalization;

namespace Syrilio.Interventi;

/// <summary>Times stored as a fraction of a 24h day (ORA_INIZIO/ORA_FINE), shown as HH:mm.</summary>
internal static class DayFractionTime
{
    /// <summary>0.25 gives "06:00"; null gives null.</summary>
    public static string? Format(double? fraction) =>
        fraction is double v ? TimeSpan.FromDays(v).ToString(@"hh\:mm", CultureInfo.InvariantCulture) : null;
}
