using System.Globalization;

namespace Syrilio.Riferimenti.Domain;

/// <summary>
/// Rappresentazione canonica del valore di un Riferimento (come originariamente
/// il campo form caratteri). Compone in lettura (dal DB, formato tecnico) e in
/// scrittura (dalla forma utente, da normalizzare per salvare). Filtro e sort operano
/// sulla rappresentazione canonica; la conversione native avviene a fine (query).
/// Vedi §8.3.3 / §8.2.2 di specs/05_functional_spec.md.
/// </summary>
public static class RefValueCanon
{
    /// <summary>
    /// Invariant culture makes parsing and output ignore the server locale, so "1.5" always reads
    /// as one and a half.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>Forma utente (in input) → valore canonico da salvare.</summary>
    public static object? ToDb(int code, string? raw)
    {
        // Blank or whitespace-only input is stored as null, never as an empty string. Unparseable
        // numbers or dates throw FormatException from Parse.
        if (string.IsNullOrWhiteSpace(raw)) return null;
        var s = raw.Trim();
        // For code 3, any text other than Y, in any case, is stored as "N". Memo CRLF is collapsed
        // before LF is expanded, so "a\r\nb\rc" becomes "a\r\nb\r\nc" with no doubled breaks.
        return code switch
        {
            1  => int.Parse(s, Inv),
            2 or 16 => decimal.Parse(s, NumberStyles.Number, Inv),
            3  => s.Equals("Y", StringComparison.OrdinalIgnoreCase) ? "Y" : "N",
            6  => NormalizeNewlines(s)!, // EE4 M8: il memo va salvato con newline CRLF (pari al client.js legacy)
            7  => DateTime.Parse(s, Inv, DateTimeStyles.None),
            _  => s, // caratteri
        };
    }

    /// <summary>
    /// EE4 M8 — pari a MemoText.normalizeNewlines del legacy (riferimenti/src/js/client.js):
    /// normalizza ogni CR/LF a CRLF, così il DB riceve lo stesso formato del legacy. Idempotente.
    /// </summary>
    private static string? NormalizeNewlines(string s) =>
        s.Replace("\r\n", "\n").Replace('\r', '\n').Replace("\n", "\r\n");

    /// <summary>Valore DB → canonico (stringa), per la proiezione della read.</summary>
    public static string? FromDb(int code, object? v)
    {
        // DBNull from the row is treated like null. Dates lose their time part.
        if (v is null or DBNull) return null;
        return code switch
        {
            1  => Convert.ToInt32(v, Inv).ToString(Inv),
            2 or 16 => Convert.ToDecimal(v, Inv).ToString(Inv),
            3  => string.Equals(v.ToString()?.Trim(), "Y", StringComparison.OrdinalIgnoreCase) ? "Y" : "N",
            7  => Convert.ToDateTime(v, Inv).ToString("yyyy-MM-dd", Inv),
            _  => v.ToString()?.Trim(),
        };
    }
}
