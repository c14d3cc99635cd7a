/*
 * Maps a TAB_STATI row to a record; a null state code becomes empty.
 */
using Syrilio.Common;

namespace Syrilio.Localita;
public sealed record Stato(string Cod, string? Descr) {
  public static Stato FromRow(IDictionary<string, object?> r) => new(
    Cols.Str(r, "COD_STATO") ?? "", Cols.Str(r, "DESCR_STATO"));
}
