namespace Syrilio.Cruscotti;

/// <summary>Sezione del documento di proprietà: tipo e coppie chiave/valore.</summary>
public sealed record DxSection(string Type, IReadOnlyDictionary<string, string> Keys);

/// <summary>Lettura di un documento di proprietà in formato INI con intestazioni <c>[percorso: tipo]</c>.</summary>
public static class DxPropertyStore
{
    /// <summary>Sezioni per percorso; le righe <c>chiave=valore</c> fuori da una sezione sono ignorate.</summary>
    public static IReadOnlyDictionary<string, DxSection> Parse(string? text)
    {
        var result = new Dictionary<string, DxSection>(StringComparer.Ordinal);
        if (string.IsNullOrEmpty(text)) return result;
        // Lines before the one holding the first bracket are skipped; leading key lines never reach a section.
        var start = text.IndexOf('[');
        if (start < 0) return result;
        start = text.LastIndexOf('\n', start) + 1;
        string? path = null; string type = "";
        Dictionary<string, string>? keys = null;
        // A section with no key lines is still recorded, with an empty dictionary; a repeated path
        // overwrites the earlier section.
        void Flush() { if (path != null) result[path] = new DxSection(type, keys ?? new Dictionary<string, string>(StringComparer.Ordinal)); }
        foreach (var raw in text.Substring(start).Split('\n'))
        {
            var line = raw.TrimEnd('\r').Trim();
            // Blank lines and a lone "=" are skipped.
            if (line.Length == 0 || line == "=") continue;
            if (line.StartsWith("[") && line.EndsWith("]"))
            {
                Flush();
                var inner = line[1..^1];
                // The path and type are split at the first ": ". Without it, the whole header is
                // the path and the type is empty.
                var sep = inner.IndexOf(": ", StringComparison.Ordinal);
                path = sep >= 0 ? inner[..sep] : inner;
                type = sep >= 0 ? inner[(sep + 2)..] : "";
                keys = new Dictionary<string, string>(StringComparer.Ordinal);
                continue;
            }
            var eq = line.IndexOf('=');
            // Lines with no "=" or with an empty key are dropped. Values split at the first "=",
            // so a value can contain further "=" signs.
            if (eq > 0 && keys != null)
            {
                var k = line[..eq];
                var v = line[(eq + 1)..];
                if (v.Length >= 2 && v[0] == '"' && v[^1] == '"') v = v[1..^1]; // solo i doppi apici attorno
                // A repeated key in the same section keeps the last value.
                keys[k] = v;
            }
        }
        Flush();
        return result;
    }

}
