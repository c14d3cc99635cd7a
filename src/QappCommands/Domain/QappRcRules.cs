namespace Syrilio.QappCommands.Domain;

/// <summary>
/// Regole per l'esecuzione di comandi RC, pure e senza effetti collaterali,
/// così testabili fuori dall'host.
/// </summary>
public static class QappRcRules
{
    /// <summary>Tetto di guid ammessi in una singola chiamata (prassi storica).</summary>
    public const int MaxGuids = 200;

    /// <summary>
    /// KORD trattati come host di applicazione: un RC di quei tipi
    /// con un solo guid apre la scheda di quell'oggetto.
    /// </summary>
    public static bool IsHostKord(int kord) => kord is 4 or 5 or 6 or 7 or 14 or 22 or 23 or 38 or 46;

    /// <summary>Comando RC: <c>destination=RC</c> e non visibile nei Tools.</summary>
    public static bool IsRcCommand(CmdParams parameters) =>
        parameters is not null &&
        string.Equals(parameters.Destination, "RC", StringComparison.Ordinal) &&
        !parameters.ShowInTools;

    /// <summary>
    /// Lo stile del comando soddisfa la riga: almeno uno stile espanso sul
    /// comando e tutti gli stili della riga compresi in quell'insieme. Le righe
    /// senza stile (categoria documentale) non passano.
    /// </summary>
    public static bool StylesMatch(IReadOnlyList<string> commandStyles, IEnumerable<string> rowStyleIds)
    {
        // Blank command styles are dropped; if nothing is left, no row can match.
        var styles = commandStyles
            .Select(s => s.Trim())
            .Where(s => s.Length > 0)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (styles.Count == 0)
            return false;

        var any = false;
        // An empty row style list leaves any false, so rows without styles are rejected.
        foreach (var raw in rowStyleIds)
        {
            var style = raw?.Trim();
            // One blank or unknown style rejects the whole row; case is ignored on both sides.
            if (string.IsNullOrEmpty(style) || !styles.Contains(style))
                return false;

            any = true;
        }

        return any;
    }

    /// <summary>
    /// Guid vuoti o troppi → <c>null</c> (il chiamante riporta errore).
    /// Guid doppi collassano in uno solo.
    /// </summary>
    public static IReadOnlyList<string>? NormalizeGuids(IEnumerable<string>? guids)
    {
        // A null input and an input with no ids both give null, so callers see a single rejection
        // value.
        if (guids is null)
            return null;

        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var list = new List<string>();
        foreach (var raw in guids)
        {
            var guid = raw?.Trim();
            // A single blank id rejects the whole list instead of being skipped.
            if (string.IsNullOrEmpty(guid))
                return null;

            // Duplicates are checked before the cap, so 250 ids with only 200 distinct values
            // still pass.
            if (!seen.Add(guid))
                continue;

            // The cap counts distinct ids; the 201st distinct id returns null rather than
            // truncating.
            if (list.Count == MaxGuids)
                return null;

            list.Add(guid);
        }

        return list.Count == 0 ? null : list;
    }
}
