namespace Syrilio.Common;

/// <summary>Conversioni tra frazioni di giorno e orari.</summary>
public static class TimeUtil
{
    private const int MinutesPerDay = 1440;

    public static TimeOnly? FractionOfDayToLocalTime(double? fraction)
    {
        if (!fraction.HasValue) return null;
        var value = fraction.Value;
        if (value < 0) value = 0;
        if (value > 1) value -= Math.Floor(value);
        var minutes = (int)Math.Round(value * MinutesPerDay, MidpointRounding.AwayFromZero);
        if (minutes >= MinutesPerDay) minutes = MinutesPerDay - 1;
        return new TimeOnly(minutes / 60, minutes % 60);
    }

    /// <summary>The time part of a stored day value (its fraction after the whole days); null stays null.</summary>
    public static double? TimePart(double? value) =>
        value is null ? null : value.Value - Math.Floor(value.Value);

    public static double FractionOfDay(DateTime time) =>
        (time.Hour * 60 + time.Minute) / (double)MinutesPerDay;
}
