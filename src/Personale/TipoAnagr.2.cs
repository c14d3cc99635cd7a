/*
 * Holds one personnel-type row as an immutable record, built from a column-name dictionary such as
 * the rows the personnel repository reads.
 */
namespace Syrilio.Personale;

using Syrilio.Common;

/// <summary>A PER_TIPI_ANAGR row.</summary>
public sealed record TipoAnagr(
    int Id, string? Descr, string? StatoAttivo, string? Matricola, string? ShowCustomData)
{
    /// <summary>
    /// Reads the five columns that TipiAnagrAttivi selects, so the keys here must match those
    /// SELECT column names.
    /// </summary>
    public static TipoAnagr FromRow(IReadOnlyDictionary<string, object?> r) =>
        new(Cols.IntOr(r, "ID_TIPO_ANAGR"), Cols.Str(r, "DESCR_TIPO_ANAGR"),
            Cols.Str(r, "STATO_ATTIVO"), Cols.Str(r, "MATRICOLA"), Cols.Str(r, "SHOW_CUSTOMDATA"));
}
