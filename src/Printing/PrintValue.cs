/*
 * Turns stored values into strings for printed records. Numbers get a decimal comma, flags become
 * Sì or No, and dates and times go through shared helpers. The string overloads parse the text
 * first and return it unchanged when parsing fails. The two field methods pick a formatter from a
 * custom-data type or a reference editor name.
 */
using System.Globalization;
using Syrilio.Cdata;
using Syrilio.Common;
using Syrilio.Riferimenti;

namespace Syrilio.Printing;

public static class PrintValue
{
    /// <summary>
    /// Only the decimal separator changes; the format string has no grouping, so 1234.5 prints as
    /// 1234,5.
    /// </summary>
    private static readonly NumberFormatInfo Comma = NumberFormatInfo.ReadOnly(new NumberFormatInfo
    {
        NumberDecimalSeparator = ","
    });

    /// <summary>
    /// Stored numbers must use a point and no thousands separator; "1,5" fails to parse and is
    /// printed as stored.
    /// </summary>
    private const NumberStyles Invariant = NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite |
        NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint;

    public static string? Number(decimal? value)
    {
        // Keeps at most four decimals and drops trailing zeros: 3.14159 gives 3,1416 and 2.50
        // gives 2,5.
        return value is null ? null : value.Value.ToString("0.####", Comma);
    }

    public static string? Number(double? value)
    {
        return value is null ? null : value.Value.ToString("0.####", Comma);
    }

    public static string? Number(string? stored)
    {
        if (string.IsNullOrWhiteSpace(stored)) return null;
        return decimal.TryParse(stored, Invariant, CultureInfo.InvariantCulture, out var number) ? Number(number) : stored;
    }

    public static string? Date(DateTime? value)
    {
        return value is null ? null : value.Value.ToItalianDate();
    }

    public static string? Date(string? stored)
    {
        return DateTime.TryParse(stored, CultureInfo.InvariantCulture, DateTimeStyles.None, out var date) ? date.ToItalianDate() : stored;
    }

    public static string? Time(double? dayFraction)
    {
        var part = TimeUtil.TimePart(dayFraction);
        // Null or a zero time part gives null, so midnight prints nothing.
        if (part is not > 0) return null;
        var local = TimeUtil.FractionOfDayToLocalTime(part);
        return local?.ToString("HH:mm", CultureInfo.InvariantCulture);
    }

    public static string? Flag(string? stored)
    {
        if (string.IsNullOrWhiteSpace(stored)) return null;
        var value = stored.Trim();
        // Any other non-blank value, such as "0" or "N", prints as No.
        return value == "1" || value.Equals("Y", StringComparison.OrdinalIgnoreCase) || value.Equals("true", StringComparison.OrdinalIgnoreCase) ? "Sì" : "No";
    }

    public static string? Cdata(CdataField field)
    {
        // A module field prints its label rather than its value; unknown types pass through
        // unformatted.
        return field.Type switch
        {
            "module" => field.Label,
            "date" => Date(field.Value),
            "float" or "integer" => Number(field.Value),
            "boolean" => Flag(field.Value),
            _ => field.Value
        };
    }

    public static string? Reference(RefField field, string? value)
    {
        return field.Editor switch
        {
            "date" => Date(value),
            "float" or "calc" or "int" => Number(value),
            "bool" => Flag(value),
            _ => value
        };
    }
}
