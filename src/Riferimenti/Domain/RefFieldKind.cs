/*
 * Custom field types with their stored codes; CalcFloat is 16, so the values are not contiguous.
 */
namespace Syrilio.Riferimenti.Domain;

/// <summary>
/// <c>CDATA_DEF_TYPE_TAB</c> nei valori stabili del campo.
/// </summary>
public enum RefFieldKind
{
    Int = 1,
    Float = 2,
    Boolean = 3,
    Combo = 4,
    Text = 5,
    Memo = 6,
    Date = 7,
    CalcFloat = 16,
}
