/*
 * Maps stored CDATA field type codes to an enum and turns field values into one canonical text
 * form. The enum ordinal indexes three parallel arrays: display labels, live value table names and
 * history value table names. FromCode turns a database code into a CdataType, and the extension
 * methods use that type to pick its tables. CdataValueCanon.FromInput (form text) and FromDb
 * (column values) produce the same strings, so input and stored values can be compared directly,
 * and absent values come back as null.
 */
namespace Syrilio.Cdata;

/// <summary>
/// Tipi dei campi CDATA: ordinale = indice nelle tabelle di mapping (valore e storia).
/// </summary>
public enum CdataType
{
    /// <summary>
    /// Member order is significant because each array below is read by (int)t, so inserting or
    /// reordering members shifts every label and table lookup.
    /// </summary>
    Integer,
    Float,
    Boolean,
    Combo,
    Text,
    Memo,
    Date,
    Module
}

public static class CdataTypeExtensions
{
    /// <summary>
    /// All three arrays hold eight entries in enum order, and a new enum member must be added to
    /// each of them at the same position.
    /// </summary>
    private static readonly string[] Labels =
        { "integer", "float", "boolean", "combo", "text", "memo", "date", "module" };

    private static readonly string[] ValueTables =
        { "CDATA_INTEGER_VALUES", "CDATA_FLOAT_VALUES", "CDATA_BOOLEAN_VALUES", "CDATA_COMBO_VALUES",
          "CDATA_TEXT_VALUES", "CDATA_MEMO_VALUES", "CDATA_DATE_VALUES", "CDATA_MODULE_VALUES" };

    private static readonly string[] HistValueTables =
        { "CDATA_HIST_INTEGER_VALUES", "CDATA_HIST_FLOAT_VALUES", "CDATA_HIST_BOOLEAN_VALUES", "CDATA_HIST_COMBO_VALUES",
          "CDATA_HIST_TEXT_VALUES", "CDATA_HIST_MEMO_VALUES", "CDATA_HIST_DATE_VALUES", "CDATA_HIST_MODULE_VALUES" };

    /// <summary>
    /// An enum value outside 0–7, such as (CdataType)8, throws IndexOutOfRangeException here
    /// instead of returning a default.
    /// </summary>
    public static string Label(this CdataType t) => Labels[(int)t];
    public static string ValueTable(this CdataType t) => ValueTables[(int)t];
    public static string HistValueTable(this CdataType t) => HistValueTables[(int)t];

    /// <summary>
    /// Any code other than 1–7 or 16, including 0 and negatives, maps to Module; code 16 maps to
    /// Float so computed fields use the float tables.
    /// </summary>
    public static CdataType FromCode(int code) => code switch
    {
        1 => CdataType.Integer,
        2 or 16 => CdataType.Float,   // 16 = computed: stessa tabella valori
        3 => CdataType.Boolean,
        4 => CdataType.Combo,
        5 => CdataType.Text,
        6 => CdataType.Memo,
        7 => CdataType.Date,
        _ => CdataType.Module
    };

    /// <summary>
    /// Only code 16 counts as computed; FromCode alone cannot tell it apart from code 2.
    /// </summary>
    public static bool IsComputed(int code) => code == 16;
}

/// <summary>
/// Canonicalizzazione dei valori.
/// Canonico Boolean = <c>Y</c>/<c>N</c>, Float = formato invariant (punto come separatore), Date = yyyy-MM-dd, Integer/Module intero.
/// Vuoto/null → null (riga assente, non stringa vuota).
/// </summary>
public static class CdataValueCanon
{
    /// <summary>Valore pulito dal form → canonico da scrivere in DB. Vuoto → null.</summary>
    public static string? FromInput(CdataType type, string? raw)
    {
        // Null and whitespace-only input both trim to empty, so the caller gets null, meaning no
        // row rather than an empty value.
        string t = (raw ?? string.Empty).Trim();
        if (t.Length == 0) return null;
        switch (type)
        {
            case CdataType.Boolean:
                // Any text other than "true" becomes N, so "yes" or "1" are stored as N.
                return string.Equals(t, "true", StringComparison.OrdinalIgnoreCase) ? "Y" : "N";
            case CdataType.Integer:
            case CdataType.Module:
                // Text that does not parse is returned trimmed but unchanged, e.g. " 007 " gives
                // "7" while "abc" stays "abc".
                return int.TryParse(t, System.Globalization.NumberStyles.Integer,
                        System.Globalization.CultureInfo.InvariantCulture, out int i)
                    ? i.ToString(System.Globalization.CultureInfo.InvariantCulture) : t;
            case CdataType.Float:
                // The comma becomes a dot, so "1,50" parses and formats as "1.5" (trailing zeros
                // dropped, at most 12 decimals); double is tried next for values outside decimal's
                // range.
                if (decimal.TryParse(t.Replace(',', '.'), System.Globalization.NumberStyles.Any,
                        System.Globalization.CultureInfo.InvariantCulture, out var dm))
                    return dm.ToString("0.############", System.Globalization.CultureInfo.InvariantCulture);
                if (double.TryParse(t.Replace(',', '.'), System.Globalization.NumberStyles.Any,
                        System.Globalization.CultureInfo.InvariantCulture, out var dd))
                    return Num(dd);
                return t;
            case CdataType.Date:
                return DateOnly.TryParse(t, System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.None, out var d)
                    ? d.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) : t;
            default:
                return t;
        }
    }

    /// <summary>Valore letto da DB (colonna sparsa) → canonico. Boolean: <c>Y</c> → Y, altro → N; Date → yyyy-MM-dd; numeri → invariant.</summary>
    public static string? FromDb(CdataType type, object? value)
    {
        // A database null behaves like empty form input.
        if (value == null || value is DBNull) return null;
        switch (type)
        {
            case CdataType.Boolean:
                // Unlike FromInput, an empty or non-Y column gives N rather than null.
                return string.Equals(value.ToString()?.Trim(), "Y", StringComparison.OrdinalIgnoreCase) ? "Y" : "N";
            case CdataType.Date:
                if (value is DateTime dt)
                    return dt.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
                // Any time part is dropped, keeping only the date.
                if (DateTime.TryParse(value.ToString(), System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.None, out var p))
                    return p.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
                return NullIfEmpty(value);
            case CdataType.Float:
                if (value is decimal dm)
                    return dm.ToString("0.############", System.Globalization.CultureInfo.InvariantCulture);
                if (value is double dd)
                    return Num(dd);
                // No comma-to-dot replacement happens here, unlike FromInput.
                return double.TryParse(value.ToString(), System.Globalization.NumberStyles.Any,
                        System.Globalization.CultureInfo.InvariantCulture, out var d) ? Num(d) : NullIfEmpty(value);
            case CdataType.Integer:
            case CdataType.Module:
                if (value is int n) return n.ToString(System.Globalization.CultureInfo.InvariantCulture);
                // NumberStyles.Any accepts "5.0" as 5, but "5.5" fails and is returned trimmed.
                return int.TryParse(value.ToString(), System.Globalization.NumberStyles.Any,
                        System.Globalization.CultureInfo.InvariantCulture, out var x)
                    ? x.ToString(System.Globalization.CultureInfo.InvariantCulture) : NullIfEmpty(value);
            default:
                return NullIfEmpty(value);
        }
    }

    private static string? NullIfEmpty(object value)
    {
        // Whitespace-only values are treated as absent.
        string t = value.ToString()?.Trim() ?? string.Empty;
        return t.Length == 0 ? null : t;
    }

    /// <summary>Doppio→stringa senza notazione scientifica, punto come separatore (non localizzato).</summary>
    private static string Num(double d) => d.ToString("0.############", System.Globalization.CultureInfo.InvariantCulture);
}
