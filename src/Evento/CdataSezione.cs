/*
 * Maps one database row dictionary into a section record, reading its id, name and visibility flag
 * through the shared Cols helpers.
 */
using Syrilio.Common;

namespace Syrilio.Evento;

/// <summary>CdataSezione.</summary>
public sealed record CdataSezione(int Id, string Nome, bool Visibile)
{
    public static CdataSezione FromRow(IDictionary<string, object> r) =>
        new(Cols.IntOr(r, "ID_CDATA_SEC"), Cols.Str(r, "CDATA_SECTION_NAME"),
            Cols.IsY(r, "VISIBLE"));
}
