/*
 * Builds an immutable folder record from a column-keyed row, reading id, parent id, description
 * and path.
 */
using Syrilio.Common;

namespace Syrilio.Progetti;

public sealed record CartellaNode(int Id, int? ParentId, string? Descr, string? Path)
{
    /// <summary>
    /// A missing or unreadable ID_CARTELLA falls back to 0, while ParentId can stay null.
    /// </summary>
    public static CartellaNode FromRow(IDictionary<string, object?> r) => new(
        Cols.IntOr(r, "ID_CARTELLA", 0),
        Cols.Integer(r, "ID_PADRE"),
        Cols.Str(r, "DESCR_CARTELLA"),
        Cols.Str(r, "PATH"));
}
