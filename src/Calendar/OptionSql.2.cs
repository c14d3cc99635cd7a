namespace Syrilio.Calendar;

/// SQL condition per i toggle aperto/chiuso. `nullableCol` è la colonna
/// nullable che decide lo stato: NULL = aperto, valorizzato = chiuso.
internal static class OptionSql
{
    /// <summary>
    /// Always-false condition for when neither open nor closed is wanted.
    /// </summary>
    public const string Never = " AND 1 = 2";

    /// `nullableCol` = colonna che vale NULL quando aperto, NOT NULL when closed.
    public static string OpenClosed(bool open, bool closed, string nullableCol)
    {
        // Both flags true adds nothing; both false yields IS NOT NULL AND IS NULL, matching no
        // row.
        var sql = "";
        if (!open) sql += $" AND {nullableCol} IS NOT NULL";
        if (!closed) sql += $" AND {nullableCol} IS NULL";
        return sql;
    }
}
