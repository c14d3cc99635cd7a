/*
 * Holds one project linked to a Clifor as an immutable record, built by FromRow from a dictionary
 * keyed by column name.
 */
namespace Syrilio.Clifor;

using Syrilio.Common;

/// <summary>
/// The three dates stay strings as the row gives them, with no parsing or format check.
/// </summary>
public sealed record CliforProgetto(
    int IdProgetto,
    string? CodProgetto,
    string? DescrProgetto,
    string? DescrTipoProgetto,
    string? DescrPriorita,
    string? Responsabile,
    string? DescrArticolo,
    string? DataInizio,
    string? DataFinePrev,
    string? DataFine)
{
    /// <summary>
    /// Responsabile is filled from the DESCR_DIPENDENTE column, not from a column of its own name.
    /// </summary>
    public static CliforProgetto FromRow(IDictionary<string, object?> r) => new(
        IdProgetto:        Cols.IntOr(r, "ID_PROGETTO"),
        CodProgetto:       Cols.Str(r, "COD_PROGETTO"),
        DescrProgetto:     Cols.Str(r, "DESCR_PROGETTO"),
        DescrTipoProgetto: Cols.Str(r, "DESCR_TIPO_PROGETTO"),
        DescrPriorita:     Cols.Str(r, "DESCR_PRIORITA"),
        Responsabile:      Cols.Str(r, "DESCR_DIPENDENTE"),
        DescrArticolo:     Cols.Str(r, "DESCR_ARTICOLO"),
        DataInizio:        Cols.Str(r, "DATA_INIZIO"),
        DataFinePrev:      Cols.Str(r, "DATA_FINE_PREV"),
        DataFine:          Cols.Str(r, "DATA_FINE"));
}
