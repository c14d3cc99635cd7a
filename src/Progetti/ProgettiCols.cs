namespace Syrilio.Progetti;

/// <summary>
/// Funzioni numeriche e di data condivise dal modulo Progetti.
/// </summary>
public static class ProgettiCols
{
    /// <summary>
    /// Lettura numerica difensiva di una colonna: accetta i tipi numerici comuni e,
    /// in alternativa, il testo interpretato con la cultura invariante; 0 se assente.
    /// </summary>
    public static decimal Dec(IDictionary<string, object?> row, string key)
    {
        // A missing key, null or DBNull all yield 0, so callers cannot tell them apart from a real
        // zero.
        if (!row.TryGetValue(key, out var v) || v == null || v is DBNull) return 0m;
        // Casting a double or float outside the decimal range, or NaN, throws OverflowException.
        // Text is parsed with NumberStyles.Any under the invariant culture, so "1,234.5" reads as
        // 1234.5, and unparsable text gives 0.
        return v switch
        {
            decimal d => d,
            double d => (decimal)d,
            float d => (decimal)d,
            int d => d,
            long d => d,
            short d => d,
            byte d => d,
            _ => decimal.TryParse(v.ToString()?.Trim(), System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out var p) ? p : 0m
        };
    }

    /// <summary>Arrotonda a 2 decimali simmetrico.</summary>
    public static decimal Round2(decimal v) => Math.Round(v, 2, MidpointRounding.AwayFromZero);

    /// <summary>Settimana ISO 8601; null se la data è assente.</summary>
    public static int? IsoWeek(DateTime? d)
        => d == null ? null : System.Globalization.ISOWeek.GetWeekOfYear(d.Value);

    /// <summary>
    /// In ritardo se <paramref name="dataFine"/> è successiva a <paramref name="dataFinePrev"/>.
    /// </summary>
    public static bool IsLate(DateTime? dataFine, DateTime? dataFinePrev)
        => dataFine.HasValue && dataFinePrev.HasValue && dataFine > dataFinePrev;

    /// <summary>
    /// Normalizza il flag di riesame: "Y" diventa "A", assente o vuoto diventa "N",
    /// altrimenti il valore resta invariato.
    /// </summary>
    public static string? NormalizeRiesame(string? riesame)
        => riesame is "Y" ? "A" : string.IsNullOrEmpty(riesame) ? "N" : riesame;
}
