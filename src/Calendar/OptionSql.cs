/*
 * Holds SQL fragments that callers append to an existing WHERE clause, so each one starts with
 * AND.
 */
namespace Syrilio.Calendar;

/// <summary>Fragment builders shared by the impegni sources.</summary>
internal static class OptionSql
{
    /// <summary>Predicate that matches no row.</summary>
    public const string Never = " AND 1 = 2";

    /// <summary>Filters opened/closed activities on a nullable column.</summary>
    public static string OpenClosed(bool open, bool closed, string nullableCol)
    {
        var filter = "";
        // With open true and closed false, only the IS NULL test is added. With both false, the
        // two tests together match nothing. With both true, the result is empty.
        if (!open) filter += $" AND {nullableCol} IS NOT NULL";
        if (!closed) filter += $" AND {nullableCol} IS NULL";
        return filter;
    }
}
