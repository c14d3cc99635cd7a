/*
 * Field kinds with explicit stored values; CalcFloat is 16, so the values are not consecutive.
 */
#nullable enable

namespace Syrilio.Riferimenti.Domain;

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
