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
}
