/*
 * Validates a staff form against the flags of its type, gathering every failure as a field/message
 * pair and throwing one validation exception at the end. Optional fields are format-checked only
 * when filled. Stato must be 1, 2 or 3. Address, birth and hire data become mandatory for an
 * active record whose type requires a matricola. The cessation date is tied to stato 2 and may not
 * precede hiring. A throwing date parser and the tax-code checksum are also exposed.
 */
using System.Text.RegularExpressions;
using Syrilio.Common;

namespace Syrilio.Personale;

/// <summary>
/// Pure validation rules for the Personale form. No I/O — everything the service
/// resolves first (the tipologia flags) is passed in, everything else is derived here. The full
/// list of errors is gathered and surfaced as one validation exception.
/// </summary>
public static class PersonaleRules
{
    const int PhoneMaxLength = 30;

    /// <summary>
    /// Requires exactly one @, non-blank text before it, a dot after it, and no whitespace
    /// anywhere; it is matched against the trimmed value.
    /// </summary>
    static readonly Regex EmailRx   = new(@"^[^@\s]+@[^@\s]+\.[^@\s]+$", RegexOptions.Compiled);
    /// <summary>
    /// Matches only exactly five digits, tested after trimming.
    /// </summary>
    static readonly Regex CapRx     = new(@"^\d{5}$", RegexOptions.Compiled);

    public static void Validate(PersonaleForm f, TipoAnagrFlags tipo)
    {
        var errors = new List<(string field, string message)>();

        // The `is not > 0` pattern rejects null as well as zero and negatives.
        if (f.IdTipoAnagr is not > 0) errors.Add(("idTipoAnagr", "Il tipo è obbligatorio"));
        if (string.IsNullOrWhiteSpace(f.Cognome)) errors.Add(("cognome", "Il cognome è obbligatorio"));
        if (string.IsNullOrWhiteSpace(f.Nome))    errors.Add(("nome",    "Il nome è obbligatorio"));

        // A blank value passes here; the rules further down decide whether it is required.
        if (!string.IsNullOrWhiteSpace(f.Email) && !EmailRx.IsMatch(f.Email.Trim()))
            errors.Add(("email", "Indirizzo e-mail non valido"));
        if (!string.IsNullOrWhiteSpace(f.EmailSecondaria) && !EmailRx.IsMatch(f.EmailSecondaria.Trim()))
            errors.Add(("emailSecondaria", "Indirizzo e-mail non valido"));
        if (!string.IsNullOrWhiteSpace(f.Cap) && !CapRx.IsMatch(f.Cap.Trim()))
            errors.Add(("cap", "Il CAP deve essere di 5 cifre"));
        if (!string.IsNullOrWhiteSpace(f.CodiceFiscale) && !IsValidCodiceFiscale(f.CodiceFiscale))
            errors.Add(("codiceFiscale", "Codice fiscale non valido"));

        // Phone fields are limited to PhoneMaxLength characters.
        foreach (var (field, value) in new[] { ("telefono", f.Telefono), ("cellulare", f.Cellulare), ("telefonoAz", f.TelefonoAz), ("cellulareAz", f.CellulareAz) })
            if (value is not null && value.Length > PhoneMaxLength)
                errors.Add((field, $"Massimo {PhoneMaxLength} caratteri"));

        // Trimming lets " 1 " count as "1"; null stays null and fails the pattern on the next
        // line.
        var stato = f.Stato?.Trim();
        // The Attivo check sits in the else branch, so a missing stato yields one error, not two.
        if (stato is not ("1" or "2" or "3")) errors.Add(("stato", "Lo stato è obbligatorio (1 attivo, 2 cessato, 3 potenziale)"));
        else if (stato == "1" && !tipo.StatoAttivo) errors.Add(("stato", "Il tipo selezionato non ammette lo stato Attivo"));

        // Applies whatever the stato is.
        if (tipo.MatricolaRichiesta && string.IsNullOrWhiteSpace(f.NroMatricola))
            errors.Add(("nroMatricola", "Il numero di matricola è obbligatorio per questo tipo"));

        // Every date is parsed so that bad formats are reported, but only the hire and cessation
        // dates are kept for the order check.
        TryParseDate(f.DataNascita, "dataNascita", errors);
        var dataAssunzione = TryParseDate(f.DataAssunzione, "dataAssunzione", errors);
        TryParseDate(f.DataScadenzaProva, "dataScadenzaProva", errors);
        var dataCessazione = TryParseDate(f.DataCessazione, "dataCessazione", errors);

        // All mandatory only for a dipendente still in force.
        if (stato == "1" && tipo.StatoAttivo && tipo.MatricolaRichiesta)
        {
            // These checks test the raw strings, so a filled but unparseable date gets only the
            // "Data non valida" error from parsing.
            if (string.IsNullOrWhiteSpace(f.DataAssunzione)) errors.Add(("dataAssunzione", "La data di assunzione è obbligatoria per i dipendenti in forza"));
            if (string.IsNullOrWhiteSpace(f.Indirizzo))      errors.Add(("indirizzo", "L'indirizzo è obbligatorio per i dipendenti in forza"));
            if (string.IsNullOrWhiteSpace(f.Cap))            errors.Add(("cap", "Il CAP è obbligatorio per i dipendenti in forza"));
            if (string.IsNullOrWhiteSpace(f.Comune))         errors.Add(("comune", "Il comune è obbligatorio per i dipendenti in forza"));
            if (string.IsNullOrWhiteSpace(f.CodProvincia))   errors.Add(("codProvincia", "La provincia è obbligatoria per i dipendenti in forza"));
            if (string.IsNullOrWhiteSpace(f.DataNascita))    errors.Add(("dataNascita", "La data di nascita è obbligatoria per i dipendenti in forza"));
            if (string.IsNullOrWhiteSpace(f.LuogoNascita))   errors.Add(("luogoNascita", "Il luogo di nascita è obbligatorio per i dipendenti in forza"));
            if (string.IsNullOrWhiteSpace(f.StatoCivile))    errors.Add(("statoCivile", "Lo stato civile è obbligatorio per i dipendenti in forza"));
            // Only null is rejected here; any id value is accepted.
            if (f.IdTitoloDiStudio is null)                  errors.Add(("idTitoloDiStudio", "Il titolo di studio è obbligatorio per i dipendenti in forza"));
        }

        if (tipo.MatricolaRichiesta)
        {
            // Tests the raw text, so a malformed date under stato 2 reports only the parse error.
            if (stato == "2" && string.IsNullOrWhiteSpace(f.DataCessazione))
                errors.Add(("dataCessazione", "La data di cessazione è obbligatoria per lo stato Cessato"));
            // dataCessazione is null both when blank and when unparseable, so only a valid date
            // triggers this.
            if (stato != "2" && dataCessazione is not null)
                errors.Add(("dataCessazione", "La data di cessazione richiede lo stato Cessato"));
        }
        // Runs for every type. Example: hired 2020-05-01 and ceased 2020-04-30 fails, while a
        // cessation on the same day passes.
        if (dataCessazione is not null && dataAssunzione is not null && dataCessazione < dataAssunzione)
            errors.Add(("dataCessazione", "La data di cessazione deve essere successiva o uguale all'assunzione"));

        // Errors keep the order of the checks, and one field can appear more than once, for
        // example dataCessazione.
        if (errors.Count > 0) throw ApiException.ValidationMany(errors);
    }

    /// <summary>
    /// Returns null for blank or unparseable text, adding an error only in the second case; any
    /// format the invariant culture parses is accepted.
    /// </summary>
    static DateTime? TryParseDate(string? iso, string field, List<(string field, string message)> errors)
    {
        if (string.IsNullOrWhiteSpace(iso)) return null;
        if (!DateTime.TryParse(iso, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var d))
        {
            errors.Add((field, "Data non valida"));
            return null;
        }
        return d;
    }

    /// <summary>
    /// Applies the same parsing as TryParseDate but throws a single-field validation error instead
    /// of collecting it.
    /// </summary>
    public static DateTime? ParseDate(string? iso, string field)
    {
        if (string.IsNullOrWhiteSpace(iso)) return null;
        if (!DateTime.TryParse(iso, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var d))
            throw ApiException.Validation(field, "Data non valida");
        return d;
    }

    // Italian tax-code checksum.
    static readonly int[] OddDigit = { 1, 0, 5, 7, 9, 13, 15, 17, 19, 21 };
    /// <summary>
    /// A letter's index in this string is its value at odd positions, looked up with IndexOf.
    /// </summary>
    const string OddAlpha = "BAKPLCQDREVOSFTGUHMINJWZYX";

    /// <summary>
    /// Blank counts as valid, matching Validate's skip of empty fields. Otherwise the code must
    /// have 16 characters after trimming and uppercasing, and the last one must equal the check
    /// letter computed from the first 15.
    /// </summary>
    public static bool IsValidCodiceFiscale(string? code)
    {
        var cf = code?.Trim().ToUpperInvariant();
        if (string.IsNullOrEmpty(cf)) return true;        // optional
        if (cf.Length != 16) return false;
        // Only ASCII A–Z and 0–9 pass; lowercase input was already uppercased.
        foreach (var ch in cf) if ((ch < '0' || ch > '9') && (ch < 'A' || ch > 'Z')) return false;

        var sum = 0;
        for (var i = 0; i < 15; i++)
        {
            var ch = cf[i];
            var isDigit = ch >= '0' && ch <= '9';
            // i is 0-based, so even i are the 1-based odd positions. A digit uses OddDigit at its
            // value, and a letter uses its OddAlpha index.
            if (i % 2 == 0)     // odd positions (1-based): lookup table
                sum += isDigit ? OddDigit[ch - '0'] : OddAlpha.IndexOf(ch);
            else                // even positions (1-based): numeric value, letter A = 0
                sum += isDigit ? ch - '0' : ch - 'A';
        }
        // The sum modulo 26 selects a letter A–Z; for example, a sum of 53 gives 53 % 26 = 1, so
        // the 16th character must be 'B'.
        return (char)('A' + sum % 26) == cf[15];
    }
}
