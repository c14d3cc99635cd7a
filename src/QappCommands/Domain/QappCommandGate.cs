using System.Globalization;

namespace Syrilio.QappCommands.Domain;

/// <summary>
/// Whether a command may be shown and run where it is asked for: the same conditions the command
/// queries put in SQL (ACTIVE 'Y', PRIV_EXECUTE 'Y', NEEDED_PRIVILEGE 'N' or the matching
/// PRIV_PERSn, FILTER blank, '0' or naming the record's filter id), plus its destination and the
/// app it is meant for.
/// </summary>
public static class QappCommandGate
{
    public static bool IsVisible(QappCommandRow row, CmdParams? parameters, QappGateContext gate)
        => parameters is not null
           && string.Equals(parameters.Destination, gate.Destination, StringComparison.OrdinalIgnoreCase)
           && IsForSyrilio(parameters.SupportedApp)
           && row.Active
           && HasPrivilege(row)
           && (gate.IgnoreFilter || FilterAllows(row.Filter, gate.FilterId));

    /// <summary>A blank supported app means every app; otherwise one of the listed apps must be Syrilio.</summary>
    public static bool IsForSyrilio(string? supportedApp)
        => string.IsNullOrWhiteSpace(supportedApp)
           || supportedApp.Split([';', ','], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
               .Any(app => string.Equals(app, "Syrilio", StringComparison.OrdinalIgnoreCase));

    /// <summary>PRIV_EXECUTE, and the PRIV_PERSn named by NEEDED_PRIVILEGE ('N' needs none).</summary>
    internal static bool HasPrivilege(QappCommandRow row)
        => row.PrivExecute && row.NeededPrivilege.Trim() switch
        {
            "N" => true,
            "1" => row.Pers1,
            "2" => row.Pers2,
            "3" => row.Pers3,
            "4" => row.Pers4,
            "5" => row.Pers5,
            _ => false,
        };

    /// <summary>A blank or '0' filter lets every record through; otherwise the record's filter id
    /// must be one item of the semicolon list.</summary>
    internal static bool FilterAllows(string? filter, int? filterId)
    {
        if (string.IsNullOrWhiteSpace(filter) || filter.Trim() == "0") return true;
        return filterId is int id && (QappTaRules.FilterIds(filter) ?? []).Contains(id);
    }
}

/// <summary>Calendar appointment commands: <c>destination=IC</c>.</summary>
public static class QappIcRules
{
    public static bool IsIcCommand(CmdParams parameters) =>
        parameters is not null && string.Equals(parameters.Destination, "IC", StringComparison.Ordinal);
}

/// <summary>Documents list both command groups on a record not saved yet.</summary>
public static class QappDocumentiRules
{
    public static bool ListsEveryGroupWithoutRecord(int kord) => kord == QappKords.Documenti;
}

/// <summary>
/// The custom hooks (<c>destination=CH</c>, <c>customHook</c>) a command may declare, the modules
/// each one belongs to, and which of them run as commands.
/// </summary>
public static class QappHookRules
{
    public const int MaxAttivita = 200;

    /// <summary>Record hooks of every host module.</summary>
    private static readonly string[] RecordHooks = ["AfterLoad", "BeforeLoadLinks", "AfterSave"];

    /// <summary>Hooks tied to one module.</summary>
    private static readonly Dictionary<string, int> ModuleHooks = new(StringComparer.Ordinal)
    {
        ["ChiudiDisposizoine"] = QappKords.Eventi,
        ["DisplayChiudiDisposizione"] = QappKords.Eventi,
        ["ChiudiDisposizioneConfirmation"] = QappKords.Eventi,
        ["ChiudiEvento"] = QappKords.Eventi,
        ["ChiudiIntervento"] = QappKords.Interventi,
        ["ConfermaAttivita"] = QappKords.Progetti,
        ["ApprovaDocumento"] = QappKords.Documenti,
    };

    /// <summary>The two close-check hooks answer a question; they are not run as commands.</summary>
    private static readonly HashSet<string> CheckHooks = new(StringComparer.Ordinal)
    {
        "DisplayChiudiDisposizione", "ChiudiDisposizioneConfirmation",
    };

    /// <summary>The hook's name as written here, matched ignoring case and blanks; null when unknown.</summary>
    public static string? Canonical(string? hook)
    {
        var name = hook?.Trim();
        if (string.IsNullOrEmpty(name)) return null;
        return RecordHooks.Concat(ModuleHooks.Keys)
            .FirstOrDefault(known => string.Equals(known, name, StringComparison.OrdinalIgnoreCase));
    }

    public static bool AcceptsKord(string hook, int kord)
        => ModuleHooks.TryGetValue(hook, out var module)
            ? module == kord
            : RecordHooks.Contains(hook) && (QappRcRules.IsHostKord(kord) || kord == QappKords.Documenti);

    public static bool IsRunHook(string hook) => !CheckHooks.Contains(hook);

    /// <summary>A command declaring this hook for this module, active and meant for Syrilio.</summary>
    public static bool IsCandidate(QappCommandRow row, CmdParams? parameters, string hook, int kord)
        => parameters is not null
           && row.Active
           && row.KordId == kord
           && string.Equals(parameters.Destination, QappDestinations.CustomHook, StringComparison.OrdinalIgnoreCase)
           && string.Equals(Canonical(parameters.CustomHook), hook, StringComparison.Ordinal)
           && QappCommandGate.IsForSyrilio(parameters.SupportedApp);

    /// <summary>The user's privileges on the command and its filter on the record.</summary>
    public static bool IsGranted(QappCommandRow row, CmdParams? parameters, int? filterId)
        => parameters is not null && QappCommandGate.HasPrivilege(row) && QappCommandGate.FilterAllows(row.Filter, filterId);

    public static string Caption(QappCommandRow row)
        => string.IsNullOrWhiteSpace(row.Caption) ? row.QappName : row.Caption;

    /// <summary>Ids of the activities, repeats dropped; null when none, any is not positive or more
    /// than <see cref="MaxAttivita"/> remain.</summary>
    public static IReadOnlyList<long>? NormalizeAttivitaIds(IReadOnlyList<long>? ids)
    {
        if (ids is null || ids.Count == 0 || ids.Any(id => id <= 0)) return null;
        var distinct = ids.Distinct().ToList();
        return distinct.Count > MaxAttivita ? null : distinct;
    }
}
