using System.Globalization;
using System.Text.RegularExpressions;

namespace Syrilio.Cdata;

/// <summary>
/// Parsing del campo CMB (direttive per tipo): maschera di testo senza il suffisso standard
/// (regex ;[01];.?\s*$), righe del memo, raggruppamento cifre per gli interi, decimali per i float.
/// </summary>
public static class CdataDirectives
{
    /// <summary>
    /// Matches ";", then 0 or 1, then ";", at most one more character and trailing whitespace, at
    /// the end only. Example: "000-000;1;_" becomes "000-000".
    /// </summary>
    private static readonly Regex StdMaskSuffix =
        new(@";[01];.?\s*$", RegexOptions.Compiled);

    /// <summary>Maschera di input per Text/Memo; null se dopo aver tolto il suffisso standard non resta nulla.</summary>
    public static string? TextMask(string? cmb)
    {
        if (string.IsNullOrWhiteSpace(cmb)) return null;
        string uc = StdMaskSuffix.Replace(cmb, string.Empty);
        // A CMB made only of the suffix, such as ";0;_", leaves an empty string and gives null.
        return uc.Length == 0 ? null : uc;
    }

    /// <summary>Righe del memo dal CMB (null = default).</summary>
    public static int? MemoRows(string? cmb) =>
        !string.IsNullOrWhiteSpace(cmb) && int.TryParse(cmb.Trim(),
            NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : null;

    /// <summary>Int: "HTS" disabilita il raggruppamento cifre (false), altrimenti null.</summary>
    public static bool? IntGrouping(string? cmb) =>
        string.Equals(cmb?.Trim(), "HTS", StringComparison.OrdinalIgnoreCase) ? false : null;

    /// <summary>
    /// Float: decimali visibili dal numero che segue il primo ";" (null se assente o non numerico).
    /// </summary>
    public static int? FloatDecimals(string? cmb)
    {
        if (string.IsNullOrWhiteSpace(cmb)) return null;
        // Only the first ";" counts: "x;2" gives 2, while "x;2;y" parses "2;y", fails and gives
        // null.
        int idx = cmb.IndexOf(';');
        if (idx < 0) return null;
        // A leading sign is accepted, so "x;-1" gives -1.
        return int.TryParse(cmb.Substring(idx + 1).Trim(),
            NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : null;
    }
}
