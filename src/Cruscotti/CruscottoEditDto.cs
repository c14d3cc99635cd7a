/*
 * Maps a CRU_QUERY row into the edit form record, with fallbacks for missing values; SnapshotHash
 * is left null here.
 */
using Syrilio.Common;

namespace Syrilio.Cruscotti;

/// <summary>DTO per la modifica di un cruscotto; SnapshotHash è valorizzato dal repository dopo la lettura.</summary>
public sealed record CruscottoEditDto(
    int Id, string Titolo, string? Descrizione, string Grouping, char TypeLetter,
    bool Dashboard, bool Cruscotto, string? CharacterSet, string DecimalSep, int? QAppCommandId,
    bool Hidden, string? SnapshotHash)
{
    /// <summary>
    /// A missing or empty group becomes "&lt;nessuno&gt;". TIPO_TYPE 3 or a null value (read as 0)
    /// maps to 'P'. Cruscotto is true only when CHART_VIEW starts with "data:image", and an empty
    /// DEC_SEP becomes ".".
    /// </summary>
    public static CruscottoEditDto FromRow(IDictionary<string, object?> r) => new(
        Cols.IntOr(r, "ID_QUERY", 0),
        Cols.Str(r, "TITOLO_QUERY") ?? "",
        Cols.Str(r, "DESCR_QUERY"),
        Cols.Str(r, "DESCR_GRUPPO") is { Length: > 0 } g ? g : "<nessuno>",
        Cols.IntOr(r, "TIPO_TYPE", 0) == 1 ? 'V' : (Cols.IntOr(r, "TIPO_TYPE", 0) == 2 ? 'C' : 'P'),   // 1→'V' 2→'C' altrimenti 'P'
        Cols.IsY(r, "IS_COMP_DASH_BOARD"),
        (Cols.Str(r, "CHART_VIEW") is { } c && c.StartsWith("data:image")),
        Cols.Str(r, "CODICE_QUERY"), Cols.Str(r, "DEC_SEP") is { Length: > 0 } d ? d : ".",
        Cols.Integer(r, "ID_QAPP_COMMAND"),
        Cols.IsY(r, "HIDDEN"),
        null);
}
