/*
 * Enums classifying the kind of a query criterion and the default value a criterion may start
 * from.
 */
#nullable enable

namespace Syrilio.Consultazioni;

public enum CriterionKind
{
    PrefixLike, ContainsLike,
    Flag, FlagOff,
    DateFrom, DateTo,
    NumberFrom, NumberTo,
    IdList, TriStateSet,
    OptionSetAny, PairFlag,
    Operator, ResultMode
}

/// <summary>
/// None is the zero value, so an unset field of this type means no default.
/// </summary>
public enum CriterionDefaultValue { None, CurrentYearStart, CurrentYearEnd }
