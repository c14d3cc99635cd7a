namespace Syrilio.Riferimenti.Domain;

/// <summary>
/// Reference CDATA field types. The code decides which value table holds a value.
/// Type 16 (calculated) is stored in the float table but is never editable.
/// </summary>
public static class RefFieldType
{
    /// <summary>
    /// The 'and' binds before the 'or', so the known codes are 1 through 7 plus 16. Code 16 is
    /// known and has tables and an editor kind, but IsReadOnly keeps it uneditable.
    /// </summary>
    public static bool IsKnown(int code) => code is >= 1 and <= 7 or 16;

    /// <summary>Live value table for a known type code; throws on unknown.</summary>
    public static string ValueTable(int code) => code switch
    {
        1 => "REFDATA_INTEGER_VALUES",
        2 or 16 => "REFDATA_FLOAT_VALUES",
        3 => "REFDATA_BOOLEAN_VALUES",
        4 => "REFDATA_COMBO_VALUES",
        5 => "REFDATA_TEXT_VALUES",
        6 => "REFDATA_MEMO_VALUES",
        7 => "REFDATA_DATE_VALUES",
        _ => throw new ArgumentOutOfRangeException(nameof(code), code, "Unknown REF CDATA type code"),
    };

    /// <summary>History value table for a known type code; throws on unknown.</summary>
    public static string HistoryTable(int code) => code switch
    {
        1 => "REFCDATA_HIST_INTEGER_VALUES",
        2 or 16 => "REFCDATA_HIST_FLOAT_VALUES",
        3 => "REFCDATA_HIST_BOOLEAN_VALUES",
        4 => "REFCDATA_HIST_COMBO_VALUES",
        5 => "REFCDATA_HIST_TEXT_VALUES",
        6 => "REFCDATA_HIST_MEMO_VALUES",
        7 => "REFCDATA_HIST_DATE_VALUES",
        _ => throw new ArgumentOutOfRangeException(nameof(code), code, "Unknown REF CDATA type code"),
    };

    /// <summary>Calculated fields (16): never editable, regardless of SOLO_LETTURA.</summary>
    public static bool IsReadOnly(int code) => code == 16;

    /// <summary>Editor kind for a known type code; throws on unknown.</summary>
    public static string EditorKind(int code) => code switch
    {
        1 => "int",
        2 => "float",
        3 => "bool",
        4 => "combo",
        5 => "text",
        6 => "memo",
        7 => "date",
        16 => "calc",
        _ => throw new ArgumentOutOfRangeException(nameof(code), code, "Unknown REF CDATA type code"),
    };
}
