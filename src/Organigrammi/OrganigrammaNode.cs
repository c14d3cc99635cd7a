namespace Syrilio.Organigrammi;

using System.Collections.Generic;
using Syrilio.Common;

/// <summary>
/// Node in the organigramma tree.
/// A node is "leaf" iff HasChildren = false.
/// </summary>
public sealed record OrganigrammaNode(
    int Id,
    int? IdPadre,
    string Descr,
    bool Attivo,
    bool HasChildren)
{
    /// <summary>
    /// Missing ID or HAS_CHILDREN columns fall back to 0, so such a node is treated as a leaf.
    /// IdPadre stays null when absent.
    /// </summary>
    public static OrganigrammaNode FromRow(IDictionary<string, object?> r) => new(
        Id:          Cols.IntOr(r, "ID_ORGANIGRAMMA", 0),
        IdPadre:     Cols.Integer(r, "ID_ORGANIG_PADRE"),
        Descr:       Cols.Str(r, "DESCR_ORGANIGRAMMA"),
        Attivo:      Cols.IsY(r, "ATTIVO"),
        HasChildren: Cols.IntOr(r, "HAS_CHILDREN", 0) != 0);
}
