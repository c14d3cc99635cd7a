namespace Syrilio.Riferimenti;

/// <summary>Nomi delle tabelle dei valori dei riferimenti, una per tipo di dato.</summary>
public static class RefValueTables
{
    /// <summary>Tabelle dei valori correnti, da unire per leggere quadro.values.</summary>
    public static readonly string[] All =
    [
        "REFDATA_INTEGER_VALUES", "REFDATA_FLOAT_VALUES", "REFDATA_BOOLEAN_VALUES",
        "REFDATA_COMBO_VALUES", "REFDATA_TEXT_VALUES", "REFDATA_MEMO_VALUES", "REFDATA_DATE_VALUES",
    ];

    /// <summary>Tabelle storiche, da unire per leggere quadro_storico.values.</summary>
    internal static readonly string[] History =
    [
        "REFCDATA_HIST_INTEGER_VALUES", "REFCDATA_HIST_FLOAT_VALUES", "REFCDATA_HIST_BOOLEAN_VALUES",
        "REFCDATA_HIST_COMBO_VALUES", "REFCDATA_HIST_TEXT_VALUES", "REFCDATA_HIST_MEMO_VALUES",
        "REFCDATA_HIST_DATE_VALUES",
    ];
}

/// <summary>Chiave composta (Id, Kord) che individua il proprietario di un riferimento.</summary>
public sealed record RefOwner(int Id, int Kord);

/// <summary>Un campo del quadro.</summary>
public sealed record RefField(
    int FieldId, string Name, int TypeCode, string Editor, bool Mandatory, bool ReadOnly,
    decimal? Min, decimal? Max, string CmbValue, int Width, int Sequenza);

/// <summary>Una clausola del quadro.</summary>
public sealed record RefRow(
    int Id, int? DestinationId, string DestinationDescr, int? ContactId, string ContactDescr,
    IReadOnlyDictionary<int, string?> Values)
{
    /// <summary>
    /// Version sits outside the positional parameters, so it can be set only through an object
    /// initializer or a with expression, and Deconstruct does not return it. As a record member it
    /// still counts in equality: two rows with the same positional values but different Version
    /// strings compare unequal, and a with copy keeps it unless it is reassigned.
    /// </summary>
    public string Version { get; init; }
}

/// <summary>
/// Una categoria del riferimento: un quadro tipizzato con i suoi campi e le sue righe.
/// </summary>
public sealed record RefCategory(
    int TypeId,
    string Name,
    int DestKord,
    bool IsCommon,
    int Sequenza,
    IReadOnlyList<RefField> Fields,
    IReadOnlyList<RefRow> Rows,
    bool ShowIntervento = false,
    int DescrWidth = 0,
    int DetailWidth = 0,
    int CdataZoom = 100);
