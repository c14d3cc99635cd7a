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
    /// <summary>
    /// Keys must match the row's column names exactly. MATRICOLA feeds MatricolaRichiesta.
    /// </summary>
    public static TipoAnagr FromRow(IDictionary<string, object?> r) => new(
        IntOr(r, "ID_TIPO_ANAGR", 0),
        Str(r, "DESCR_TIPO_ANAGR"),
        IsY(r, "STATO_ATTIVO"),
        IsY(r, "MATRICOLA"),
        IsY(r, "SHOW_CUSTOMDATA"));
}
