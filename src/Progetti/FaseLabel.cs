using System.Globalization;

namespace Syrilio.Progetti;

/// <summary>
/// Composes the display label of a fase: its code (or its sequence when the code is blank)
/// and the type description, followed by the first line of the trimmed description,
/// cut to 50 characters.
/// </summary>
public static class FaseLabel
{
    /// <summary>
    /// A default fase shows only its code, empty when null.
    /// </summary>
    public static string Compose(string? codFase, int? sequenza, string? descrTipoFase, string? descrFase, bool isDefault)
    {
        if (isDefault)
        {
            return codFase ?? "";
        }

        var left = !string.IsNullOrWhiteSpace(codFase)
            ? codFase
            : (sequenza is { } n ? n.ToString(CultureInfo.InvariantCulture) : null) + " ";
        var label = left + " " + descrTipoFase;

        // An empty or blank description adds no separator.
        var tooltip = ShortDescr(descrFase);
        if (tooltip.Length > 0)
        {
            label += " - " + tooltip;
        }

        return label;
    }

    private static string ShortDescr(string? descrFase)
    {
        if (string.IsNullOrWhiteSpace(descrFase))
        {
            return "";
        }

        var s = descrFase.Trim();
        // Cut to 50 before taking the first line, so a line break past 50 characters has no
        // effect.
        if (s.Length > 50)
        {
            s = s[..50];
        }

        var cr = s.IndexOf('\r');
        if (cr >= 0)
        {
            s = s[..cr];
        }

        var lf = s.IndexOf('\n');
        if (lf >= 0)
        {
            s = s[..lf];
        }

        return s;
    }
}
