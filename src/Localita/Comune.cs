/*
 * Maps one TAB_COMUNI row into a record; ID_COMUNE is read through Cols.IntOr with fallback 0, and
 * DESCR_COMUNE is taken as non-null without a runtime check.
 */
using Syrilio.Common;

namespace Syrilio.Localita;

public sealed record Comune(int Id, string Descr, string? CodProvincia,
                                   string? Cap, string? CodStato) {
  public static Comune FromRow(IDictionary<string, object?> r) => new(
    Cols.IntOr(r, "ID_COMUNE", 0),
    Cols.Str(r, "DESCR_COMUNE")!,
    Cols.Str(r, "COD_PROVINCIA"),
    Cols.Str(r, "CAP"),
    Cols.Str(r, "COD_STATO"));
}
