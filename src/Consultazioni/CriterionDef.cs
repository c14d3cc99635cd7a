using System.Globalization;
using System.Text.Json;
using Syrilio.Common;

namespace Syrilio.Consultazioni;

/// <summary>
/// One criterion on a query result. Its <see cref="Kind"/> says how its value is read and turned
/// into conditions, and <see cref="Target"/> is the SQL expression it is applied to.
/// </summary>
public sealed class CriterionDef
{
    /// <summary>
    /// Every list defaults to an empty array so callers never need a null check on Options,
    /// DefaultOptions, OperatorLeft or OperatorRight.
    /// </summary>
    private CriterionDef(string name, CriterionKind kind, string target,
        bool defaultOn = false,
        IReadOnlyList<(string Key, string Sql)>? options = null,
        CriterionDefaultValue defaultValue = CriterionDefaultValue.None,
        string? lookupKey = null,
        IReadOnlyList<string>? defaultOptions = null,
        string? label = null,
        IReadOnlyList<string>? operatorLeft = null,
        IReadOnlyList<string>? operatorRight = null)
    {
        Name = name;
        Kind = kind;
        Target = target;
        DefaultOn = defaultOn;
        DefaultValue = defaultValue;
        Options = options ?? Array.Empty<(string, string)>();
        LookupKey = lookupKey;
        DefaultOptions = defaultOptions ?? Array.Empty<string>();
        Label = label;
        OperatorLeft = operatorLeft ?? Array.Empty<string>();
        OperatorRight = operatorRight ?? Array.Empty<string>();
    }

    public string Name { get; }
    public CriterionKind Kind { get; }
    public bool DefaultOn { get; }
    public CriterionDefaultValue DefaultValue { get; }

    /// <summary>
    /// The column or SQL predicate the criterion applies to. For a LIKE criterion a {0} placeholder
    /// is replaced with the parameter name; for an IdList {0} is replaced with the id list and {1}
    /// with the number of distinct ids. For an OptionSetAny it is the predicate used when nothing is
    /// selected.
    /// </summary>
    public string Target { get; }

    /// <summary>
    /// The selectable options of the set, pair, operator and result-mode kinds: each the key
    /// written in the filter body and the SQL predicate of that alternative. Empty for every other
    /// kind.
    /// </summary>
    public IReadOnlyList<(string Key, string Sql)> Options { get; }

    /// <summary>The lookup this criterion's values refer to, or null when it takes none.</summary>
    public string? LookupKey { get; }

    /// <summary>
    /// The options selected by default: every key of a <see cref="CriterionKind.TriStateSet"/>, the
    /// given ones of a <see cref="CriterionKind.PairFlag"/>. Empty for every other kind.
    /// </summary>
    public IReadOnlyList<string> DefaultOptions { get; }

    /// <summary>
    /// A result-mode criterion carries its modes as option keys with no SQL; the first mode is the
    /// fallback in ResolveResultMode, so the order of the modes matters.
    /// </summary>
    public static CriterionDef ResultMode(string name, params string[] modes)
    {
        return new CriterionDef(name, CriterionKind.ResultMode, "", false,
            modes.Select(mode => (mode, "")).ToArray(), CriterionDefaultValue.None, null, null, null);
    }

    /// <summary>
    /// Returns the chosen mode only when it matches a known option, ignoring case; a non-string,
    /// unknown or absent value falls back to the first mode, or to an empty string when there are
    /// no modes.
    /// </summary>
    public string ResolveResultMode(JsonElement value)
    {
        var fallbackMode = Options.Count > 0 ? Options[0].Key : "";
        if (value.ValueKind != JsonValueKind.String)
        {
            return fallbackMode;
        }

        var chosen = value.GetString();
        // The chosen text is returned as the caller wrote it, so "all" stays "all" even when the
        // option key is "ALL".
        return Options.Any(o => string.Equals(o.Key, chosen, StringComparison.OrdinalIgnoreCase)) ? chosen! : fallbackMode;
    }

    /// <summary>
    /// Anything other than the string "AND", in any case, reads as "OR", so an absent or malformed
    /// value combines with OR.
    /// </summary>
    public static string ResolveOperator(JsonElement value)
    {
        return value.ValueKind == JsonValueKind.String
               && string.Equals(value.GetString(), "AND", StringComparison.OrdinalIgnoreCase)
            ? "AND"
            : "OR";
    }

    public string? Label { get; }

    /// <summary>This criterion with <paramref name="label"/> as its caption.</summary>
    public CriterionDef Captioned(string? label) => new(Name, Kind, Target, DefaultOn, Options, DefaultValue, LookupKey, DefaultOptions,
        label, OperatorLeft, OperatorRight);

    /// <summary>
    /// For an <see cref="CriterionKind.Operator"/>: the fields on its left side. Empty for every
    /// other kind.
    /// </summary>
    public IReadOnlyList<string> OperatorLeft { get; }

    public IReadOnlyList<string> OperatorRight { get; }

    /// <summary>
    /// A target with {0} is a full predicate that places the parameter itself; without it the
    /// target is a column compared with LIKE.
    /// </summary>
    private string Like(string paramName)
        => Target.Contains("{0}", StringComparison.Ordinal)
            ? $" AND {Target.Replace("{0}", "@" + paramName, StringComparison.Ordinal)}"
            : $" AND {Target} LIKE @{paramName}";

    public static CriterionDef PrefixLike(string name, string column, string? lookupKey = null)
    {
        return new CriterionDef(name, CriterionKind.PrefixLike, column, lookupKey: lookupKey);
    }

    public static CriterionDef ContainsLike(string name, string column)
    {
        return new CriterionDef(name, CriterionKind.ContainsLike, column);
    }

    public static CriterionDef Flag(string name, string predicate, bool defaultOn = false)
    {
        return new CriterionDef(name, CriterionKind.Flag, predicate, defaultOn: defaultOn);
    }

    public static CriterionDef FlagOff(string name, string predicate, bool defaultOn = false)
    {
        return new CriterionDef(name, CriterionKind.FlagOff, predicate, defaultOn: defaultOn);
    }

    public static CriterionDef Operator(string name, IReadOnlyList<string> left, IReadOnlyList<string> right)
    {
        return new CriterionDef(name, CriterionKind.Operator, "",
            options: new[] { ("OR", ""), ("AND", "") },
            operatorLeft: left, operatorRight: right);
    }

    public static CriterionDef DateFrom(string name, string column,
        CriterionDefaultValue defaultValue = CriterionDefaultValue.None)
    {
        return new CriterionDef(name, CriterionKind.DateFrom, column, defaultValue: defaultValue);
    }

    public static CriterionDef DateTo(string name, string column,
        CriterionDefaultValue defaultValue = CriterionDefaultValue.None)
    {
        return new CriterionDef(name, CriterionKind.DateTo, column, defaultValue: defaultValue);
    }

    public static CriterionDef NumberFrom(string name, string column)
    {
        return new CriterionDef(name, CriterionKind.NumberFrom, column);
    }

    public static CriterionDef NumberTo(string name, string column)
    {
        return new CriterionDef(name, CriterionKind.NumberTo, column);
    }

    public static CriterionDef IdList(string name, string column, string? lookupKey = null)
    {
        // With no lookup key given, the criterion's own name is used as its lookup.
        return new CriterionDef(name, CriterionKind.IdList, column, lookupKey: lookupKey ?? name);
    }

    /// <summary>
    /// A tri-state option set: no value constrains nothing, an empty selection matches no rows, and
    /// a selection matches any of the chosen options. Every option is selected by default.
    /// </summary>
    public static CriterionDef TriStateSet(string name, IReadOnlyList<(string Key, string Sql)> options)
    {
        return new CriterionDef(name, CriterionKind.TriStateSet, "", options: options,
            defaultOptions: options.Select(o => o.Key).ToList());
    }

    /// <summary>The tri-state option set with its options listed one by one.</summary>
    public static CriterionDef TriStateSet(string name, params (string Key, string Sql)[] options) =>
        TriStateSet(name, (IReadOnlyList<(string Key, string Sql)>)options);

    /// <summary>
    /// An option set whose selection matches any of the chosen options; no value or an empty
    /// selection applies <paramref name="emptyPredicate"/>, or nothing when there is none.
    /// </summary>
    public static CriterionDef OptionSetAny(string name, IReadOnlyList<(string Key, string Sql)> options,
        string? emptyPredicate = null) =>
        new(name, CriterionKind.OptionSetAny, emptyPredicate ?? "", options: options);

    /// <summary>The option set with its options listed one by one and no empty predicate.</summary>
    public static CriterionDef OptionSetAny(string name, params (string Key, string Sql)[] options) =>
        OptionSetAny(name, (IReadOnlyList<(string Key, string Sql)>)options);

    /// <summary>
    /// A projection switch: a flag that only selects an optional column of the tab (see
    /// <see cref="ConsultazioneOptionalColumn"/>) and adds no condition.
    /// </summary>
    public static CriterionDef Projection(string name) => new(name, CriterionKind.Projection, "");

    /// <summary>
    /// A yes/no pair: selecting exactly one side applies its predicate, selecting none or both
    /// applies nothing. <paramref name="opensWith"/> are its default options, both sides when none
    /// are given.
    /// </summary>
    public static CriterionDef PairFlag(string name, string yesPredicate, string noPredicate, params string[] opensWith) =>
        new(name, CriterionKind.PairFlag, "",
            options: new[] { ("si", yesPredicate), ("no", noPredicate) },
            defaultOptions: opensWith.Length > 0 ? opensWith : new[] { "si", "no" });

    /// <summary>
    /// Emits the criterion's predicate for a retriever. The set and pair kinds are resolved by
    /// their own exact option matching.
    /// </summary>
    /// <param name="value">The criterion value; an absent, null or empty value contributes no
    /// condition.</param>
    /// <param name="parameters">Receives the bound values, keyed by <paramref name="paramName"/>.</param>
    /// <param name="paramName">Unique query parameter name (without the "@").</param>
    public string Emit(JsonElement value, IDictionary<string, object?> parameters, string paramName)
    {
        // The set and pair kinds are resolved before IsAbsent, because for them an empty array has
        // its own meaning rather than "no condition".
        if (Kind == CriterionKind.TriStateSet)
        {
            return EmitOptionSet(value, emptyMeansNoRows: true);
        }

        if (Kind == CriterionKind.OptionSetAny)
        {
            return EmitOptionSet(value, emptyMeansNoRows: false);
        }

        if (Kind == CriterionKind.PairFlag)
        {
            return EmitPairFlag(value);
        }

        // FlagOff is also handled before IsAbsent, since IsAbsent treats false as absent and would
        // drop the very value that turns this flag on.
        if (Kind == CriterionKind.FlagOff)
        {
            // Inverse-logic flag: false adds the constraint, while no value or true contributes
            // nothing.
            if (value.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
            {
                return "";
            }

            return AsBool(value) ? "" : $" AND ({Target})";
        }

        if (IsAbsent(value))
        {
            return "";
        }

        switch (Kind)
        {
            // A false flag, like an absent one, adds nothing; only true adds the predicate.
            case CriterionKind.Flag:
                return AsBool(value) ? $" AND ({Target})" : "";
            case CriterionKind.IdList:
            {
                var ids = AsIntList(value);
                // A list made only of nulls leaves no ids and adds no condition.
                if (ids.Count == 0)
                {
                    return "";
                }

                // The ids are written into the SQL as invariant-culture integers rather than
                // bound, which is only possible because AsIntList admits nothing but parsed ints.
                var list = string.Join(",", ids.Select(i => i.ToString(CultureInfo.InvariantCulture)));
                if (!Target.Contains("{0}", StringComparison.Ordinal))
                {
                    return $" AND {Target} IN ({list})";
                }

                // {1} gets the distinct count, so a list such as [3,3,5] writes "3,3,5" for {0}
                // and 2 for {1}.
                return $" AND ({Target.Replace("{0}", list, StringComparison.Ordinal)
                    .Replace("{1}", ids.Distinct().Count().ToString(CultureInfo.InvariantCulture),
                        StringComparison.Ordinal)})";
            }
            case CriterionKind.DateFrom:
                parameters[paramName] = AsDate(value);
                return $" AND {Target} >= @{paramName}";
            case CriterionKind.DateTo:
                // The upper date bound is exclusive on the next day, so a DateTo of 2 March
                // matches every time on 2 March, up to but not including 00:00 on 3 March.
                parameters[paramName] = AsDate(value).AddDays(1);
                return $" AND {Target} < @{paramName}";
            case CriterionKind.NumberFrom:
                parameters[paramName] = AsDecimal(value);
                return $" AND {Target} >= @{paramName}";
            case CriterionKind.NumberTo:
                parameters[paramName] = AsDecimal(value);
                // Unlike DateTo, the upper number bound is inclusive.
                return $" AND {Target} <= @{paramName}";
            case CriterionKind.PrefixLike:
                // The user's text is bound unescaped, so % or _ typed by the user act as LIKE
                // wildcards.
                parameters[paramName] = AsString(value) + "%";
                return Like(paramName);
            case CriterionKind.ContainsLike:
                parameters[paramName] = "%" + AsString(value) + "%";
                return Like(paramName);
            // These kinds only steer how the query is run or combined and add no condition of
            // their own.
            case CriterionKind.ResultMode:
            case CriterionKind.Operator:
            case CriterionKind.Projection:
                return "";
            default:
                // Defensive: a CriterionKind added without a matching case here would otherwise be
                // dropped from the query silently. TriStateSet and OptionSetAny resolve earlier.
                throw new ArgumentOutOfRangeException(nameof(Kind), Kind, "Unhandled CriterionKind");
        }
    }

    /// <summary>
    /// The selection of a set kind, resolved by an exact key match. No value constrains nothing for
    /// a TriStateSet and applies the empty predicate for an OptionSetAny; an empty selection matches
    /// no rows for a TriStateSet and applies the empty predicate for an OptionSetAny.
    /// </summary>
    private string EmitOptionSet(JsonElement value, bool emptyMeansNoRows)
    {
        if (value.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
        {
            // No value: a TriStateSet adds nothing, an OptionSetAny applies its empty predicate
            // when it has one.
            return emptyMeansNoRows || Target.Length == 0 ? "" : $" AND ({Target})";
        }

        if (value.ValueKind != JsonValueKind.Array)
        {
            throw Invalid(value, "un elenco di opzioni");
        }

        var selected = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var element in value.EnumerateArray())
        {
            // Null entries are skipped, so [null] counts as an empty selection.
            if (element.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined)
            {
                continue;
            }

            if (element.ValueKind != JsonValueKind.String)
            {
                throw Invalid(value, "un elenco di opzioni");
            }

            var option = element.GetString()!;
            if (!Options.Any(o => string.Equals(o.Key, option, StringComparison.OrdinalIgnoreCase)))
            {
                throw Invalid(value, "una delle opzioni previste (" +
                                     string.Join(", ", Options.Select(o => o.Key)) + ")");
            }

            selected.Add(option);
        }

        // Predicates follow the order of Options, not the order of the selection; matching ignores
        // case because the set uses a case-insensitive comparer.
        var predicates = Options.Where(o => selected.Contains(o.Key)).Select(o => $"({o.Sql})").ToList();
        if (predicates.Count == 0)
        {
            // An empty OptionSetAny selection reads like no value at all.
            return emptyMeansNoRows ? " AND 1 = 2" : Target.Length == 0 ? "" : $" AND ({Target})";
        }

        return $" AND ({string.Join(" OR ", predicates)})";
    }

    /// <summary>
    /// A paired flag reduces to the predicate of its single selected side; no selection or a
    /// selection of both sides adds no condition.
    /// </summary>
    private string EmitPairFlag(JsonElement value)
    {
        if (value.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
        {
            return "";
        }

        if (value.ValueKind != JsonValueKind.Array)
        {
            throw Invalid(value, "un elenco di opzioni");
        }

        var selected = new List<string>();
        foreach (var element in value.EnumerateArray())
        {
            if (element.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined)
            {
                continue;
            }

            if (element.ValueKind != JsonValueKind.String)
            {
                throw Invalid(value, "un elenco di opzioni");
            }

            var option = element.GetString()!;
            if (!Options.Any(o => string.Equals(o.Key, option, StringComparison.OrdinalIgnoreCase)))
            {
                throw Invalid(value, "una delle opzioni previste (" +
                                     string.Join(", ", Options.Select(o => o.Key)) + ")");
            }

            // Duplicates are collapsed ignoring case, so ["si","SI"] counts as one side and still
            // applies its predicate.
            if (!selected.Contains(option, StringComparer.OrdinalIgnoreCase))
            {
                selected.Add(option);
            }
        }

        if (selected.Count != 1)
        {
            return "";
        }

        var sql = Options.First(o => string.Equals(o.Key, selected[0], StringComparison.OrdinalIgnoreCase)).Sql;
        return $" AND ({sql})";
    }

    /// <summary>
    /// A value contributes no condition when it is absent, null, a blank string, an empty array or
    /// false. Any other value is a constraint to apply.
    /// </summary>
    private static bool IsAbsent(JsonElement v) => v.ValueKind switch
    {
        JsonValueKind.Undefined or JsonValueKind.Null => true,
        JsonValueKind.String => string.IsNullOrWhiteSpace(v.GetString()),
        JsonValueKind.Array => v.GetArrayLength() == 0,
        JsonValueKind.False => true,
        _ => false,
    };

    private ApiException Invalid(JsonElement v, string expected) =>
        ApiException.Validation(Name, $"Valore non valido per il criterio '{Name}': atteso {expected}.");

    /// <summary>
    /// Numbers count as true when non-zero; a number that is not a 32-bit integer, such as 1.5, is
    /// rejected.
    /// </summary>
    private bool AsBool(JsonElement v) => v.ValueKind switch
    {
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        JsonValueKind.String => IsTruthy(v.GetString()),
        JsonValueKind.Number when v.TryGetInt32(out var n) => n != 0,
        _ => throw Invalid(v, "un valore logico"),
    };

    /// <summary>
    /// Only "true", "Y" (any case) and "1" are true; any other string, including "yes", is false
    /// rather than an error.
    /// </summary>
    private static bool IsTruthy(string? s) =>
        string.Equals(s, "true", StringComparison.OrdinalIgnoreCase)
        || string.Equals(s, "Y", StringComparison.OrdinalIgnoreCase)
        || s == "1";

    private string AsString(JsonElement v) => v.ValueKind switch
    {
        JsonValueKind.String => v.GetString() ?? "",
        JsonValueKind.Number => v.GetRawText(),
        _ => throw Invalid(v, "un testo"),
    };

    private List<int> AsIntList(JsonElement v)
    {
        if (v.ValueKind != JsonValueKind.Array)
        {
            throw Invalid(v, "un elenco di identificativi");
        }

        var result = new List<int>();
        foreach (var e in v.EnumerateArray())
        {
            if (e.ValueKind == JsonValueKind.Null)
            {
                continue;
            }

            // An id outside the Int32 range, as a number or a string, is rejected rather than
            // truncated.
            if (e.ValueKind == JsonValueKind.Number && e.TryGetInt32(out var n))
            {
                result.Add(n);
            }
            else if (e.ValueKind == JsonValueKind.String && int.TryParse(e.GetString(),
                         NumberStyles.Integer, CultureInfo.InvariantCulture, out var m))
            {
                result.Add(m);
            }
            else
            {
                throw Invalid(v, "un elenco di identificativi interi");
            }
        }

        return result;
    }

    private decimal AsDecimal(JsonElement v)
    {
        if (v.ValueKind == JsonValueKind.Number && v.TryGetDecimal(out var d))
        {
            return d;
        }

        if (v.ValueKind == JsonValueKind.String && decimal.TryParse(v.GetString(),
                NumberStyles.Number, CultureInfo.InvariantCulture, out var p))
        {
            return p;
        }

        throw Invalid(v, "un numero");
    }

    private DateTime AsDate(JsonElement v)
    {
        // Any time and offset in the text are dropped: only the calendar date of the given local
        // offset is kept.
        if (v.ValueKind == JsonValueKind.String &&
            DateTimeOffset.TryParse(v.GetString(), CultureInfo.InvariantCulture, DateTimeStyles.None, out var d))
        {
            return d.Date;
        }

        throw Invalid(v, "una data");
    }
}
