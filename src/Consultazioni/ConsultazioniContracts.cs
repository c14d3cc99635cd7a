/*
 * Declares the kinds of search criterion and the default value a criterion may receive.
 */
namespace Syrilio.Consultazioni;

/// <summary>
/// Members have no explicit values, so they are numbered from 0 in declaration order. Inserting a
/// member shifts every later value; members without a summary are used as named.
/// </summary>
public enum CriterionKind
{
    /// <summary>Codice: prefisso con jolly.</summary>
    PrefixLike,
    /// <summary>Descrizione: contiene con jolly.</summary>
    ContainsLike,
    /// <summary>Flag: attivo.</summary>
    Flag,
    /// <summary>Flag: disattivo.</summary>
    FlagOff,
    /// <summary>Data da.</summary>
    DateFrom,
    /// <summary>Data a.</summary>
    DateTo,
    /// <summary>Numero da.</summary>
    NumberFrom,
    /// <summary>Numero a.</summary>
    NumberTo,
    /// <summary>Lista di identificativi.</summary>
    IdList,
    TriStateSet,
    /// <summary>Scelta sull'insieme: uno qualsiasi.</summary>
    OptionSetAny,
    PairFlag,
    Operator,
    ResultMode,
    Projection,
}

/// <summary>Il valore predefinito di un criterio.</summary>
public enum CriterionDefaultValue
{
    /// <summary>Nessuno: il dato non riceve mai il default.</summary>
    None,
    /// <summary>Inizio dell'anno corrente.</summary>
    CurrentYearStart,
    /// <summary>Fine dell'anno corrente.</summary>
    CurrentYearEnd,
    /// <summary>Primo giorno del mese corrente.</summary>
    RelativeMonthFirstDay,
    /// <summary>Il minimo: il campo si apre senza data, cioe' senza limite.</summary>
    Min,
}

/// <summary>Il calcolo dei valori predefiniti dei criteri.</summary>
public static class CriterionDefaultValues
{
    /// <summary>
    /// La data del default rispetto a <paramref name="today"/>; null per None e Min (nessuna data:
    /// una data minima in un "a data" escluderebbe ogni riga).
    /// </summary>
    public static DateTime? Resolve(this CriterionDefaultValue value, DateTime today) => value switch
    {
        CriterionDefaultValue.CurrentYearStart => new DateTime(today.Year, 1, 1),
        CriterionDefaultValue.CurrentYearEnd => new DateTime(today.Year, 12, 31),
        CriterionDefaultValue.RelativeMonthFirstDay => new DateTime(today.Year, today.Month, 1),
        _ => null,
    };
}
