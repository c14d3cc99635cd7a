/*
 * Builds role list entries from rows keyed by column name.
 */
using Syrilio.Common;

namespace Syrilio.Evento;

/// <summary>Voce della lista ruoli.</summary>
public sealed record ResponsabileItem(int Id, string Descr, bool IsFunction)
{
    /// <summary>
    /// IsFunction comes from Cols.IsY on IS_FUNCTION, and ID passes 0 as the IntOr fallback.
    /// </summary>
    public static ResponsabileItem FromRow(System.Collections.Generic.IDictionary<string, object?> r) => new(
        Cols.IntOr(r, "ID", 0), Cols.Str(r, "DESCR"), Cols.IsY(r, "IS_FUNCTION"));
}
