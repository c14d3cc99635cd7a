namespace Syrilio.Consultazioni;

using System;
using System.Globalization;

/// <summary>
/// Metadato di una anagrafica CDATA spontanea del database di Syrilio ("dati extra" / custom data):
/// riga dell&rsquo;elenco per il picker <i>Dati extra</i>.
/// </summary>
public sealed record CdataFieldMeta(int Id, string Name, string SectionName, int Type);

/// <summary>
/// Campo collegato a un'anagrafica CDATA nel contesto di una consultazione: id, nome e tipo,
/// senza la sezione.
/// </summary>
public sealed record RefCdataFieldMeta(int Id, string Name, int Type);

/// <summary>Un campo CDATA selezionato in uno dei blocchi (PAGE/ROW/COLUMN) di una consultazione. <see cref="Caption"/> e' l'intestazione della colonna (vedi <see cref="CdataColumnSql.Label"/>).</summary>
public sealed record CdataColumnSelection(
    CdataFieldMeta Field,
    int Kord,
    string RecordIdExpression,
    string OutputName,
    string? Caption);

/// <summary>
/// Frammenti SQL per leggere i campi CDATA come colonne di una consultazione, tramite le
/// funzioni scalari <c>sf_Get*CustomData</c> del database.
/// </summary>
public static class CdataColumnSql
{
    /// <summary>Funzione del database che legge un valore CDATA del tipo indicato.</summary>
    public static string FunctionFor(int cdataType) => cdataType switch
    {
        1 => "sf_GetIntCustomData",
        2 or 16 => "sf_GetFloatCustomData",
        3 => "sf_GetBooleanCustomData",
        4 => "sf_GetComboCustomData",
        5 => "sf_GetTextCustomData",
        6 => "sf_GetMemoCustomData",
        7 => "sf_GetDateCustomData",
        _ when IsModuleType(cdataType) => "sf_GetModuleCustomData",
        _ => throw new ArgumentOutOfRangeException(nameof(cdataType), cdataType, "Unknown CDATA_TYPE")
    };

    /// <summary>I tipi modulo (8-15, 17, 18) passano anche il tipo alla funzione del database.</summary>
    public static bool IsModuleType(int cdataType) => cdataType is (>= 8 and <= 15) or 17 or 18;

    /// <summary>Etichetta "Nome - Sezione" del campo.</summary>
    public static string Label(CdataFieldMeta f) => f.Name.Trim() + " - " + f.SectionName.Trim();

    /// <summary>Nome di output generico <c>CDATA_&lt;ID&gt;</c>.</summary>
    public static string OutputName(CdataFieldMeta f) => "CDATA_" + f.Id.ToString(CultureInfo.InvariantCulture);

    /// <summary>Colonna da aggiungere alla SELECT, con l'alias fra parentesi quadre.</summary>
    public static string Column(CdataFieldMeta f, int kord, string recordIdExpression, string? outputName = null)
    {
        // Resolved first so an unknown type throws ArgumentOutOfRangeException before any SQL text
        // is built. Types 2 and 16 both read through the float function.
        string function = FunctionFor(f.Type);
        // Invariant culture keeps the numbers written into the SQL independent of the current
        // culture.
        string kordText = kord.ToString(CultureInfo.InvariantCulture);
        string idText = f.Id.ToString(CultureInfo.InvariantCulture);
        // Module types add the type as a fourth argument. Type 9 with kord 1 and id 42 gives
        // "1,<record id>,42,9", while type 5 gives "1,<record id>,42".
        string args = IsModuleType(f.Type)
            ? $"{kordText},{recordIdExpression},{idText},{f.Type.ToString(CultureInfo.InvariantCulture)}"
            : $"{kordText},{recordIdExpression},{idText}";
        // The leading comma lets the fragment be appended after an existing select list. Doubling
        // "]" keeps the alias inside its brackets, so "A]B" becomes [A]]B]. recordIdExpression is
        // inserted as given, so it must already be a valid SQL expression.
        return $", dbo.{function}({args}) AS [{(outputName ?? OutputName(f)).Replace("]", "]]")}]";
    }
}

/// <summary>
/// Voce del picker <i>Dati extra</i>: un'anagrafica CDATA spontanea, il blocco (PAGE/ROW/COLUMN,
/// <c>KORD</c>) e l'espressione SQL dell'ID della scheda da usare per quel blocco.
/// </summary>
public sealed record ConsultazioneCdataSource(string Key, string Label, int Kord, string RecordIdExpression);

/// <summary>
/// Una colonna/campo da aggiungere a <c>SELECT_TXT</c> (multi tabella / report flat) o a
/// <c>COLUMN_TXT</c> (un blocco CDATA): nome, intestazione e, facoltativi, larghezza,
/// allineamento, visibilita' e cella; poi i dati di sola presentazione che vanno al client con i
/// metadati della colonna: formato del valore, stile e allineamento della cella, colonna chiave
/// del record (<see cref="Key"/>) e colonna di dettaglio (<see cref="Dettaglio"/>).
/// </summary>
public sealed record ColumnSpec(
    string Name,
    string Caption,
    int? Width = null,
    string? Alignment = null,
    bool Visible = true,
    string? Cell = null,
    string? Format = null,
    string? Style = null,
    string? CellAlign = null,
    bool? Key = null,
    bool? Dettaglio = null);
