/*
 * Maps a column-keyed row dictionary to a TipoAnagr record; a missing id becomes 0 and the three
 * flags are read through Cols.IsY.
 */
using Syrilio.Common;
namespace Syrilio.Personale;
using static Syrilio.Common.Cols;

public sealed record TipoAnagr(
    int Id,
    string? Descr,
    bool StatoAttivo,
    bool MatricolaRichiesta,
    bool ShowCustomData)
{
    public static TipoAnagr FromRow(IDictionary<string, object?> r) => new(
        Cols.IntOr(r, "ID_TIPO_ANAGR", 0),
        Cols.Str(r, "DESCR_TIPO_ANAGR"),
        Cols.IsY(r, "STATO_ATTIVO"),
        Cols.IsY(r, "MATRICOLA"),
        Cols.IsY(r, "SHOW_CUSTOMDATA"));
}
