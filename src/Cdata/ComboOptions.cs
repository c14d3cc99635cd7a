/*
 * Parses the field_help text of a combo custom field into a control type, a column count, an
 * optional dependency field id and a list of options. An optional leading bracket block sets the
 * control and its settings. The text after it is split on semicolons, and ParseOption turns each
 * token into a label, an optional parent index and an optional numeric value.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace Syrilio.Cdata;

/// <summary>Un'opzione di combo dati-aggiuntivi: etichetta, indice padre opzionale (<c>A@n</c>)
/// e valore opzionale (<c>(A,x)</c>).</summary>
public sealed record ComboOption(string Label, int? ParentIndex, double? Value);

/// <summary>Specifica di una combo dati-aggiuntivi letta da CDATA.field_help: tipo di controllo,
/// colonne, opzioni e campo da cui dipende (opzionale).</summary>
public sealed record ComboSpec(string Control, int Columns, IReadOnlyList<ComboOption> Options, int? DependsOn)
{
    private static readonly Regex ColumnsRx = new(@"columns\s*=\s*(\d+)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex DependsOnRx = new(@"dependson\s*=\s*(\d+)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    public const int DefaultColumns = 2;

    /// <summary>
    /// Builds a new list of labels on every access.
    /// </summary>
    public IReadOnlyList<string> Labels => Options.Select(o => o.Label).ToList();

    /// <summary>Parsa la sintassi HACK di CDATA.field_help (Data_Mask.inc, compresso):
    /// "[dropdown] a;b;c", "[radiogroup/columns=2] x;y", "[checkgroup/columns=3/dependson=12]
    /// (a;b)". null o vuoto → select piatta senza opzioni.</summary>
    public static ComboSpec Parse(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
            return new ComboSpec("select", DefaultColumns, [], null);

        var control = "select";
        int columns = DefaultColumns;
        int? dependsOn = null;
        string rest = raw;

        // Without a closing ']', the whole string, bracket included, is treated as the option
        // list.
        if (raw.StartsWith('['))
        {
            int close = raw.IndexOf(']');
            if (close > 0)
            {
                string spec = raw[1..close];
                rest = raw[(close + 1)..];
                // A bracket holding only digits, such as "[7]", marks a computed field: the rest
                // of the text is ignored and no options are returned.
                if (Regex.IsMatch(spec, @"^\d+$"))
                    return new ComboSpec("computed", 1, [], null);
                var specLower = spec.ToLowerInvariant();
                // Any other control name, "dropdown" included, keeps the default "select". If both
                // words appear, radiogroup wins.
                if (specLower.Contains("radiogroup")) control = "radiogroup";
                else if (specLower.Contains("checkgroup")) control = "checkgroup";

                var cm = ColumnsRx.Match(spec);
                if (cm.Success) columns = int.Parse(cm.Groups[1].Value);
                var dm = DependsOnRx.Match(spec);
                if (dm.Success) dependsOn = int.Parse(dm.Groups[1].Value);
            }
        }

        var options = rest.Split(';')
            .Select(s => s.Trim())
            .Where(s => s.Length > 0)
            .Select(ParseOption)
            .DistinctBy(o => (o.Label, o.ParentIndex))
            .ToList();

        return new ComboSpec(control, columns, options, dependsOn);
    }

    /// <summary>"A" / "A@n" / "(A,x)" / "(A@n)" → label, valore e indice padre.</summary>
    internal static ComboOption ParseOption(string token)
    {
        // Only a token wrapped in parentheses can carry a value after its first comma. "A,B"
        // without parentheses stays a single label.
        bool paren = token.Length >= 2 && token[0] == '(' && token[^1] == ')';
        string body = paren ? token[1..^1] : token;

        string label = body;
        double? value = null;
        int splitAt = body.IndexOf(',');
        if (paren && splitAt >= 0)
        {
            label = body[..splitAt];
            string v = body[(splitAt + 1)..].Trim();
            // A value that fails to parse stays null, while the label still ends at the comma.
            if (double.TryParse(v.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out double d)
                || double.TryParse(v, NumberStyles.Any, CultureInfo.InvariantCulture, out d))
                value = d;
        }

        int? parent = null;
        // Text after the first '@' is cut from the label even if it is not a valid integer. For
        // example, "(Rosso@2,1.5)" gives label "Rosso", parent 2 and value 1.5.
        int at = label.IndexOf('@');
        if (at >= 0)
        {
            if (int.TryParse(label[(at + 1)..].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int p))
                parent = p;
            label = label[..at];
        }
        return new ComboOption(label.Trim(), parent, value);
    }
}
