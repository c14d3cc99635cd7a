using System.Text.Json.Serialization;

namespace Syrilio.Cdata;

/// <summary>
/// Definizione di un campo data aggiuntive (CDATA_FIELDS) con label e
/// opzioni risolti per il frontend: in Form.html ogni campo viene
/// renderizzato nella sua sezione secondo il controllo (input, select,
/// textarea, checkbox).
/// </summary>
public sealed record CdataField(
    int Id, string Name, string Type,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string Control,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    int? Columns,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    IReadOnlyList<string> Options, bool Computed, bool Mandatory, bool ReadOnly,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? Hint,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? Value,
    // attributi estesi
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? ModuleKind, [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? Label,
    /// <summary>Campo genitore per le combo a cascata (Varies).</summary>
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    int? DependsOn = null,
    /// <summary>Per ogni opzione (stesso indice di <see cref="Options"/>): l'id dell'opzione del campo genitore a cui è legata (null = sempre disponibile).</summary>
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    IReadOnlyList<int?>? OptionParents = null,
    /// <summary>Valori numerici delle opzioni (stesso indice di <see cref="Options"/>, null = non numerico).</summary>
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    IReadOnlyList<double?>? OptionValues = null,
    /// <summary>Maschera di inserimento (MASCHERA): lettere come da VB6, le altre letterali.</summary>
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? Mask = null,
    /// <summary>Righe di una casella di testo multiriga (RIGHE &gt; 1).</summary>
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    int? Rows = null,
    /// <summary>Campo di raggruppamento in griglia (RAGGRUPPA).</summary>
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    bool? Grouping = null,
    /// <summary>Cifre decimali di un numerico (DECIMALI).</summary>
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    int? Decimals = null,
    /// <summary>Valore minimo di un campo numerico (MIN_VALUE).</summary>
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    double? Min = null,
    /// <summary>Valore massimo di un campo numerico (MAX_VALUE).</summary>
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    double? Max = null,
    /// <summary>Formula di campo calcolato (FORMULA): espressione in { } e operatori di confronto; legge i valori di tabella/griglia del form già in memoria.</summary>
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? Formula = null,
    /// <summary>Calcolato a 0 se la formula è nulla (FRM_ATTR New_Zero).</summary>
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    bool? NullAsZero = null,
    /// <summary>Testo guida mostrato nel campo vuoto e sparito appena si scrive (PLACEHOLDER; solo al frontend).</summary>
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? Watermark = null);
