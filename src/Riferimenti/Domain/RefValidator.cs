using System.Globalization;

namespace Syrilio.Riferimenti.Domain;

/// <summary>
/// Definizione tipizzata di un campo personalizzato:
/// identificativo, codice di tipo, obbligatorieta', sola lettura,
/// limiti facoltativi e nome.
/// </summary>
public sealed record RefFieldDef(
    int FieldId,
    int TypeCode,
    bool Mandatory,
    bool ReadOnly,
    decimal? Min,
    decimal? Max,
    string Name = "");

/// <summary>
/// Valida i valori dei campi personalizzati: obbligatorieta', formato per
/// tipo (intero, decimale, data) e limiti; il messaggio cita il campo.
/// </summary>
public static class RefValidator
{
    /// <summary>
    /// Primo problema sui campi personalizzati della riga, null se la riga e' ammissibile:
    ///
    /// valore vuoto e campo obbligatorio                  -> "Il campo ... è obbligatorio"
    ///
    /// tipo 1 e valore non intero                         -> "Valore non valido per il campo"
    ///
    /// tipo 2 o 16 e valore non decimale                  -> "Valore non valido per il campo"
    ///
    /// tipo 7 e valore non data                           -> "Valore non valido per il campo"
    ///
    /// tipo 1, 2 o 16 con Min/Max e valore numerico:
    ///     valore minore di Min o maggiore di Max         -> "Valore fuori dai limiti"
    ///
    /// ReadOnly non entra qui.
    /// </summary>
    public static string? Validate(
        IReadOnlyList<RefFieldDef> defs,
        IReadOnlyDictionary<int, string> values)
    {
        // Fields are checked in defs order and the first failure is returned. Later fields are not
        // examined.
        foreach (var def in defs)
        {
            // Il nome puo' arrivare nullo, si ripiega sul generico.
            var quale = string.IsNullOrWhiteSpace(def.Name)
                ? ""
                : $" «{def.Name.Trim()}»";

            // A missing key counts as empty, the same as a whitespace-only value. An empty
            // optional field skips every later check.
            values.TryGetValue(def.FieldId, out string? value);
            var vuoto = string.IsNullOrWhiteSpace(value);

            // Obbligatorio mancante: messaggio di campo.
            if (def.Mandatory && vuoto)
            {
                return quale.Length > 0
                    ? $"Il campo{quale} è obbligatorio"
                    : "Il campo personalizzato è obbligatorio";
            }

            // Intero
            if (!vuoto && def.TypeCode == 1 &&
                !int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out _))
            {
                // Integer parsing rejects decimals, thousands separators and values outside the
                // int range.
                return "Valore non valido per il campo" + quale;
            }

            // Valuta e comunicazione con unita' di misura: decimali
            if (!vuoto && def.TypeCode is (2 or 16) &&
                !decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out _))
            {
                // Invariant culture takes '.' as the decimal point and ',' as a thousands
                // separator. "1,234.5" reads as 1234.5, and "1,5" reads as 15.
                return "Valore non valido per il campo" + quale;
            }

            // Data
            if (!vuoto && def.TypeCode == 7 &&
                !DateTime.TryParse(
                    value,
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.None,
                    out _))
            {
                // Dates are read with invariant culture rules, not the user's locale.
                return "Valore non valido per il campo" + quale;
            }

            // Limiti Min/Max sui tipi numerici
            if (!vuoto && (def.Min.HasValue || def.Max.HasValue) && def.TypeCode is (1 or 2 or 16) &&
                decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out var numero))
            {
                var fuori = quale.Length > 0
                    ? "Valore fuori dai limiti per il campo" + quale
                    : "Valore fuori dai limiti";
                // Bounds are inclusive: with Max 10, 10 passes and 10.5 fails.
                if (def.Min is { } min && numero < min) return fuori;
                if (def.Max is { } max && numero > max) return fuori;
            }
        }

        // Null means every field passed, including when defs is empty.
        return null;
    }
}
