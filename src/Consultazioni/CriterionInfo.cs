/*
 * Declares an immutable record holding a criterion's name, kind, options and default settings.
 */
namespace Syrilio.Consultazioni;
/// <summary>
/// The last three parameters can be omitted and then stay null.
/// </summary>
public sealed record CriterionInfo(
        string Name, string Kind, bool DefaultOn,
        IReadOnlyList<string> Options, string DefaultValue,
        string? LookupKey = null, string? Label = null,
        IReadOnlyList<string>? DefaultOptions = null);
