namespace Syrilio.Organigrammi;

using System.Collections.Generic;
using Syrilio.Common;

/// <summary>
/// Organigramma head row: the id/parent for tree navigation, the display
/// label, the active flag and the revision note (DESCR_REVISIONE).
/// </summary>
public sealed record OrganigrammaHeader(
    int Id,
    int? IdPadre,
    string Descr,
    bool Attivo,
    string? Note)
{
    /// <summary>
    /// Note reads DESCR_REVISIONE, while Descr reads DESCR_ORGANIGRAMMA; Id defaults to 0 when the
    /// column is missing.
    /// </summary>
    public static OrganigrammaHeader FromRow(IDictionary<string, object?> r) => new(
        Id:       Cols.IntOr(r, "ID_ORGANIGRAMMA", 0),
        IdPadre:  Cols.Integer(r, "ID_ORGANIG_PADRE"),
        Descr:    Cols.Str(r, "DESCR_ORGANIGRAMMA"),
        Attivo:   Cols.IsY(r, "ATTIVO"),
        Note:     Cols.Str(r, "DESCR_REVISIONE"));
}
