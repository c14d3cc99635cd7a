/*
 * Builds an event number from the trimmed class code, an optional code and an optional year,
 * separated by spaces, followed by a slash and the counter padded to four digits.
 */
using System.Text;

namespace Syrilio.Evento.Creation;

public static class NroEvento
{
    /// <summary>Formula: codClasse [code] [anno] / counter (4 cifre).</summary>
    public static string Build(string codClasse, string code, int? anno, int counter)
    {
        var sb = new StringBuilder(codClasse.Trim());
        if (!string.IsNullOrWhiteSpace(code)) sb.Append(' ').Append(code.Trim());
        if (anno != null) sb.Append(' ').Append(anno.Value.ToString(System.Globalization.CultureInfo.InvariantCulture));
        // Example: "AB", "X", null, 7 gives "AB X/0007"; counters above 9999 keep all their
        // digits.
        return sb.Append('/').Append(counter.ToString("0000", System.Globalization.CultureInfo.InvariantCulture)).ToString();
    }
}
