using System.Globalization;

namespace Syrilio.QappCommands.Domain;

/// <summary>
/// Regole pure della ricerca dei comandi PT e TA: quali elementi hanno
/// senso, come si legge il filtro. Senza effetti collaterali, quindi
/// testabili fuori dall'host.
/// </summary>
public static class QappTaRules
{
    /// <summary>
    /// Solo questi KORD possono avere figli.
    /// </summary>
    public static bool IsTreeKord(int kord) => kord is 22 or 38;

    /// <summary>
    /// Ids del filtro (semicolon-separated): <c>null</c> quando manca.
    /// </summary>
    public static IReadOnlyList<int>? FilterIds(string? filter)
    {
        // Null or empty means no filter and returns null; a filter made only of separators returns
        // an empty list instead.
        if (string.IsNullOrEmpty(filter))
            return null;

        var result = new List<int>();
        foreach (var part in filter.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // Parts that are not integers are skipped without error, so "3;x;5" gives [3, 5];
            // duplicates are kept.
            if (int.TryParse(part, NumberStyles.Integer, CultureInfo.InvariantCulture, out var id))
                result.Add(id);
        }

        return result;
    }
}
