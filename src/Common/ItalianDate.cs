/*
 * Turns a DateTime into fixed day/month/year text, either with or without a 24-hour time.
 */
namespace Syrilio.Common;

/// <summary>Day-first date formatting, independent of the server's culture.</summary>
public static class ItalianDate
{
    /// <summary>
    /// Day 5 of month 3 prints as 05/03 plus the four-digit year; the time is dropped.
    /// </summary>
    public static string ToItalianDate(this DateTime value) =>
        value.ToString("dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// HH is the 24-hour clock, so 3 PM prints as 15:00; seconds are dropped.
    /// </summary>
    public static string ToItalianDateTime(this DateTime value) =>
        value.ToString("dd/MM/yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture);
}
