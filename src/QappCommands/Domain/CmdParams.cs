/*
 * Turns an optional JSON object of command settings into an immutable CmdParams record, or null
 * when the text is blank, is not valid JSON, or its root is not an object. Read walks a fixed list
 * of keys and passes each through a typed helper (Str, Bool, Int, Styles). Every helper finds its
 * key through TryGet, so absent or ill-typed values become neutral defaults instead of errors.
 */
using System.Text.Json;

namespace Syrilio.QappCommands.Domain;

public sealed record CmdParams(
    string Destination,
    string CustomHook,
    string UrlCommand,
    string SupportedApp,
    bool Silent,
    bool Async,
    bool Popup,
    bool Modal,
    int Width,
    int Height,
    bool ForbidClosure,
    bool Browser,
    bool AskForPermission,
    bool RequireConfirmation,
    bool Refresh,
    bool ShowInTools,
    bool ExecuteAlways,
    bool ConfigFormDefined,
    bool DirectFileDownload,
    string ReportFileExtension,
    IReadOnlyList<string> Styles);

public static class CmdParamsReader
{
    /// <summary>
    /// Used by Int when "width" is absent or not an integer, so a missing width gives 600 and a
    /// missing height gives 800.
    /// </summary>
    public const int DefaultWidth = 600;
    public const int DefaultHeight = 800;

    public static CmdParams? Read(string? json)
    {
        // Null, empty or whitespace-only input ends here without parsing.
        if (string.IsNullOrWhiteSpace(json))
            return null;
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // A valid array or scalar root such as [1] also yields null, because the helpers below
            // need an object.
            if (root.ValueKind != JsonValueKind.Object)
                return null;
            return new CmdParams(
                Str(root, "destination"),
                Str(root, "customHook"),
                Str(root, "urlCommand"),
                Str(root, "supportedApp"),
                Bool(root, "silent"),
                Bool(root, "async"),
                Bool(root, "popup"),
                Bool(root, "modal"),
                Int(root, "width", DefaultWidth),
                Int(root, "height", DefaultHeight),
                Bool(root, "forbidClosure"),
                Bool(root, "Browser"),
                Bool(root, "Ask For Permission"),
                Bool(root, "requireConfirmation"),
                Bool(root, "refresh"),
                Bool(root, "showInTools"),
                Bool(root, "executeAlways"),
                Bool(root, "configFormDefined"),
                Bool(root, "directFileDownload"),
                Str(root, "reportFileExtension"),
                Styles(root));
        }
        catch (JsonException)
        {
            // Only parse failures are caught; the helpers themselves never throw on bad values and
            // fall back to defaults instead.
            return null;
        }
    }

    private static bool TryGet(JsonElement root, string key, out JsonElement value)
    {
        // An exact-case match is tried first; the loop below is the case-insensitive fallback,
        // where the first matching property in document order wins, so "SILENT" is found for key
        // "silent".
        if (root.TryGetProperty(key, out value))
            return true;
        foreach (var prop in root.EnumerateObject())
        {
            if (string.Equals(prop.Name, key, StringComparison.OrdinalIgnoreCase))
            {
                value = prop.Value;
                return true;
            }
        }
        value = default;
        return false;
    }

    private static string Str(JsonElement root, string key)
    {
        if (!TryGet(root, key, out var e))
            return "";
        // Strings are trimmed, and numbers keep their raw JSON text (5.0 stays "5.0"); booleans,
        // objects and null give "".
        return e.ValueKind switch
        {
            JsonValueKind.String => e.GetString()?.Trim() ?? "",
            JsonValueKind.Number => e.GetRawText(),
            _ => "",
        };
    }

    private static bool Bool(JsonElement root, string key)
    {
        if (!TryGet(root, key, out var e))
            return false;
        // Numbers count as true only when they fit an Int32 and are non-zero, so 1 is true but 1.5
        // or a value beyond Int32 is false.
        return e.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.Number => e.TryGetInt32(out var n) && n != 0,
            JsonValueKind.String => ParseBool(e.GetString()),
            _ => false,
        };
    }

    private static bool ParseBool(string? text)
    {
        var t = text?.Trim();
        // bool.TryParse ignores case, so " TRUE " becomes true; otherwise "0" is false, "2" is
        // true, and any other text is false.
        if (bool.TryParse(t, out var b)) return b;
        return int.TryParse(t, System.Globalization.NumberStyles.Integer,
                   System.Globalization.CultureInfo.InvariantCulture, out var n)
               && n != 0;
    }

    private static int Int(JsonElement root, string key, int fallback)
    {
        if (!TryGet(root, key, out var e))
            return fallback;
        // A string such as "640" is parsed with the invariant culture; "640px", 640.5 or an
        // overflowing number all return the fallback.
        return e.ValueKind switch
        {
            JsonValueKind.Number => e.TryGetInt32(out var n) ? n : fallback,
            JsonValueKind.String => int.TryParse(e.GetString(), System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out var n) ? n : fallback,
            _ => fallback,
        };
    }

    private static IReadOnlyList<string> Styles(JsonElement root)
    {
        // A missing or non-array "styles" gives an empty list, never null.
        if (!TryGet(root, "styles", out var e) || e.ValueKind != JsonValueKind.Array)
            return Array.Empty<string>();
        var list = new List<string>();
        foreach (var item in e.EnumerateArray())
        {
            if (item.ValueKind == JsonValueKind.String)
            {
                // Plain string entries are kept untrimmed, and empty strings are skipped.
                if (item.GetString() is { Length: > 0 } s)
                    list.Add(s);
                continue;
            }
            // Object entries contribute their "styleName"; this lookup is exact-case, unlike
            // TryGet, and any other entry kind is ignored.
            if (item.ValueKind == JsonValueKind.Object
                && item.TryGetProperty("styleName", out var sn)
                && sn.ValueKind == JsonValueKind.String)
            {
                if (sn.GetString() is { Length: > 0 } s)
                    list.Add(s);
            }
        }
        return list;
    }
}
