/*
 * Maps a TAB_PROVINCE row to a record, turning a null province code into an empty string.
 */
using Syrilio.Common;

namespace Syrilio.Localita;

public sealed record Provincia(string Cod, string? Descr, string? CodStato) {
  public static Provincia FromRow(IDictionary<string, object?> r) => new(
    Cols.Str(r, "COD_PROVINCIA") ?? "",
    Cols.Str(r, "DESCR_PROVINCIA"),
    Cols.Str(r, "COD_STATO"));
}
