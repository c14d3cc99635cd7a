/*
 * Positional record whose instances compare by value across all thirteen components.
 */
namespace Syrilio.Progetti
{
    /// <summary>
    /// The last three parameters default to false, false and null when omitted.
    /// </summary>
    public sealed record ProgettoNode(
        int    Id,
        int?   ParentId,
        string Cod,
        string Descr,
        string Label,
        bool   Closed,
        string ColorHex,
        bool   CanOpen,
        bool   Grayed,
        bool   HasChildren,
        bool   CanDuplicate = false,
        bool   IsResponsabile = false,
        int?   IdTipoProgetto = null);
}
