/*
 * Turns one row of the project picker tree into an immutable node. It precomputes the phase label
 * shown by the picker from the row's phase code, sequence and descriptions. A caller-supplied flag
 * records whether the node can be chosen.
 */
using Syrilio.Common;

namespace Syrilio.Progetti;

/// <summary>
/// Riga di REG_PROGETTO_PICKER_TREE: uno nodo dell'albero del picker
/// progetto. Separato dal RegProgetto di PROGETTI perche' include la
/// label di fase gia' pronta per la UI del picker, composta dai campi
/// della riga.
/// </summary>
public sealed record RegProgettoPickerNode(
    string Tipo,
    string Chiave,
    string Padre,
    int IdProgetto,
    int? IdFase,
    string? CodProgetto,
    string? DescrProgetto,
    string? CodFase,
    string? DescrTipoFase,
    string? Descrizione,
    string FaseLabel,
    string? Riesame,
    int? Sequenza,
    string? DataInizio,
    string? DataFine,
    bool Selectable)
{
    /// <summary>
    /// The row carries no selectable column, so this flag comes only from the caller and defaults
    /// to true.
    /// </summary>
    public static RegProgettoPickerNode FromRow(
        IDictionary<string, object?> r,
        bool selectable = true)
    {
        // These three values are read once into locals because each one fills its own property and
        // is also passed to FaseLabel.Compose.
        string? descrTipoFase = Cols.Str(r, "DESCR_TIPO_FASE");
        string? codFase = Cols.Str(r, "COD_FASE");
        int? sequenza = Cols.Integer(r, "SEQUENZA");

        // The last argument to Compose is true exactly when descrTipoFase is null. In that case
        // the DESCR_FASE value passed just before it is the only description available for the
        // label.
        return new RegProgettoPickerNode(
            Tipo: Cols.Str(r, "TIPO")!,
            Chiave: Cols.Str(r, "CHIAVE")!,
            Padre: Cols.Str(r, "PADRE")!,
            IdProgetto: Cols.IntOr(r, "ID_PROGETTO", 0),
            IdFase: Cols.Integer(r, "ID_FASE"),
            CodProgetto: Cols.Str(r, "COD_PROGETTO"),
            DescrProgetto: Cols.Str(r, "DESCR_PROGETTO"),
            CodFase: codFase,
            DescrTipoFase: descrTipoFase,
            Descrizione: Cols.Str(r, "DESCRIZIONE"),
            FaseLabel: Syrilio.Progetti.FaseLabel.Compose(
                codFase,
                sequenza,
                descrTipoFase,
                Cols.Str(r, "DESCR_FASE"),
                descrTipoFase is null),
            Riesame: Cols.Str(r, "RIESAME"),
            Sequenza: sequenza,
            DataInizio: IsoDateTime.FromDbValue(
                r.TryGetValue("DATA_INIZIO", out var diVal) ? diVal : null),
            DataFine: IsoDateTime.FromDbValue(
                r.TryGetValue("DATA_FINE", out var dfVal) ? dfVal : null),
            Selectable: selectable);
    }
}
