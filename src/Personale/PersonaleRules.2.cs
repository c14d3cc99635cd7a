/*
 * Server-side checks for the personale add form. Validate runs every field rule against a
 * PersonaleForm and the flags of its tipo, gathers all failures as (field, message) pairs and
 * throws one validation ApiException listing them. Format checks on optional fields run only when
 * the field is non-blank. Required-field rules depend on the stato and on the tipo's StatoAttivo
 * and MatricolaRichiesta flags. IsValidCodiceFiscale and IsValidPhone supply the format tests,
 * TryParseDate feeds parsed dates back for the cross-field date checks, and ParseDate is a
 * separate throwing variant for single optional date parameters.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace Syrilio.Personale;

/// <summary>
/// Stateless validation of the personale add form (a partial source form).
/// "Add" does not require prior validation; this enforces the minimum legal shape server-side.
/// </summary>
public static class PersonaleRules
{
    private static readonly Regex EmailRx = new("^[^@\\s]+@[^@\\s]+\\.[^@\\s]+$", RegexOptions.Compiled);
    private static readonly Regex CapRx = new(@"^\d{5}$", RegexOptions.Compiled);
    /// <summary>
    /// Checks only the allowed characters; IsValidPhone enforces the minimum digit count
    /// separately.
    /// </summary>
    private static readonly Regex PhoneCharsRx = new(@"^[0-9+\-/().\s]+$", RegexOptions.Compiled);
    /// <summary>
    /// Lookup tables for characters at even zero-based indexes of the checksum: a letter adds its
    /// index in OddAlpha, a digit adds OddDigit[digit].
    /// </summary>
    private const string OddAlpha = "BAKPLCQDREVOSFTGUHMINJWZYX";
    private static readonly int[] OddDigit = { 1, 0, 5, 7, 9, 13, 15, 17, 19, 21 };

    /// <summary>
    /// Validates the Codice Fiscale checksum (carattere di controllo). Blank is allowed
    /// (the field is optional); a non-blank value must be 16 alphanumeric characters and
    /// pass the control character.
    /// </summary>
    public static bool IsValidCodiceFiscale(string? code)
    {
        // Trimming and upper-casing come first, so lower-case input and surrounding spaces are
        // accepted; null and blank input both return true on the next line.
        var cf = code?.Trim().ToUpperInvariant();
        if (string.IsNullOrEmpty(cf)) return true;
        if (cf.Length != 16) return false;
        // Only ASCII A–Z and 0–9 pass, which keeps the table lookups and character subtractions
        // below within range.
        foreach (var ch in cf)
            if (!(ch is >= '0' and <= '9') && !(ch is >= 'A' and <= 'Z')) return false;

        var sum = 0;
        // Only the first 15 characters are summed; the 16th is the control character being
        // checked.
        for (var i = 0; i < 15; i++)
        {
            var ch = cf[i];
            var isDigit = ch is >= '0' and <= '9';
            // Even zero-based indexes (the 1st, 3rd, … characters) use the lookup tables. Odd
            // indexes add the plain value, 0–9 for digits and 0–25 for letters, so 'C' adds 2 and
            // '7' adds 7.
            if (i % 2 == 0)
                sum += isDigit ? OddDigit[ch - '0'] : OddAlpha.IndexOf(ch);
            else
                sum += isDigit ? ch - '0' : ch - 'A';
        }

        // The sum modulo 26 is counted on from 'A': a sum of 27 gives 1, so the 16th character
        // must be 'B'.
        return (char)('A' + sum % 26) == cf[15];
    }

    /// <summary>Validates the add form against the tipo; throws a validation ApiException.</summary>
    public static void Validate(PersonaleForm f, TipoAnagrFlags tipo)
    {
        // Every rule appends here instead of throwing, so the caller gets all failures in one
        // exception; the same field can appear more than once.
        var errors = new List<(string field, string message)>();
        void add(string field, string message) => errors.Add((field, message));

        if (f.IdTipoAnagr is null || f.IdTipoAnagr <= 0) add("idTipoAnagr", "Il tipo è obbligatorio");
        if (string.IsNullOrWhiteSpace(f.Cognome)) add("cognome", "Il cognome è obbligatorio");
        if (string.IsNullOrWhiteSpace(f.Nome)) add("nome", "Il nome è obbligatorio");

        if (!string.IsNullOrWhiteSpace(f.Email) && !EmailRx.IsMatch(f.Email.Trim()))
            add("email", "Indirizzo e-mail non valido");
        if (!string.IsNullOrWhiteSpace(f.EmailSecondaria) && !EmailRx.IsMatch(f.EmailSecondaria.Trim()))
            add("emailSecondaria", "Indirizzo e-mail non valido");
        if (!string.IsNullOrWhiteSpace(f.Cap) && !CapRx.IsMatch(f.Cap.Trim()))
            add("cap", "Il CAP deve essere di 5 cifre");

        // IsValidCodiceFiscale also treats blank as valid, so the outer blank check only skips a
        // call that would pass anyway.
        if (!string.IsNullOrWhiteSpace(f.CodiceFiscale) && !IsValidCodiceFiscale(f.CodiceFiscale))
            add("codiceFiscale", "Codice fiscale non valido");

        if (!string.IsNullOrWhiteSpace(f.Telefono) && !IsValidPhone(f.Telefono))
            add("telefono", "Numero di telefono non valido");
        if (!string.IsNullOrWhiteSpace(f.Cellulare) && !IsValidPhone(f.Cellulare))
            add("cellulare", "Numero di cellulare non valido");
        if (!string.IsNullOrWhiteSpace(f.TelefonoAz) && !IsValidPhone(f.TelefonoAz))
            add("telefonoAz", "Numero di telefono non valido");
        if (!string.IsNullOrWhiteSpace(f.CellulareAz) && !IsValidPhone(f.CellulareAz))
            add("cellulareAz", "Numero di cellulare non valido");

        // Trimmed so " 1" counts as Attivo; a null Stato stays null, fails the pattern and gets
        // the required-stato message.
        var stato = f.Stato?.Trim();
        if (stato is not ("1" or "2" or "3"))
            add("stato", "Lo stato è obbligatorio (1 attivo, 2 cessato, 3 potenziale)");
        else if (stato == "1" && !tipo.StatoAttivo)
            add("stato", "Il tipo selezionato non ammette lo stato Attivo");

        if (tipo.MatricolaRichiesta && string.IsNullOrWhiteSpace(f.NroMatricola))
            add("nroMatricola", "Il numero di matricola è obbligatorio per questo tipo");

        // Parse failures are added to errors and return null, so an unparsable date drops out of
        // the cessation checks further down. The birth and probation dates are parsed only to
        // check their format.
        TryParseDate(f.DataNascita, "dataNascita", errors);
        var dataAssunz = TryParseDate(f.DataAssunzione, "dataAssunzione", errors);
        TryParseDate(f.DataScadenzaProva, "dataScadenzaProva", errors);
        var dataCessaz = TryParseDate(f.DataCessazione, "dataCessazione", errors);

        // A dipendente "in forza" must carry the full anagrafica block.
        if (stato == "1" && tipo.StatoAttivo && tipo.MatricolaRichiesta)
        {
            // Reached only when Attivo is both chosen and allowed, so an Attivo already rejected
            // above does not also collect these messages. A blank Cap skipped the format check
            // above, so it gets only this message.
            if (string.IsNullOrWhiteSpace(f.DataAssunzione)) add("dataAssunzione", "La data di assunzione è obbligatoria per i dipendenti in forza");
            if (string.IsNullOrWhiteSpace(f.Indirizzo)) add("indirizzo", "L'indirizzo è obbligatorio per i dipendenti in forza");
            if (string.IsNullOrWhiteSpace(f.Cap)) add("cap", "Il CAP è obbligatorio per i dipendenti in forza");
            if (string.IsNullOrWhiteSpace(f.Comune)) add("comune", "Il comune è obbligatorio per i dipendenti in forza");
            if (string.IsNullOrWhiteSpace(f.CodProvincia)) add("codProvincia", "La provincia è obbligatoria per i dipendenti in forza");
            if (string.IsNullOrWhiteSpace(f.DataNascita)) add("dataNascita", "La data di nascita è obbligatoria per i dipendenti in forza");
            if (string.IsNullOrWhiteSpace(f.LuogoNascita)) add("luogoNascita", "Il luogo di nascita è obbligatorio per i dipendenti in forza");
            if (string.IsNullOrWhiteSpace(f.StatoCivile)) add("statoCivile", "Lo stato civile è obbligatorio per i dipendenti in forza");
            if (f.IdTitoloDiStudio is null) add("idTitoloDiStudio", "Il titolo di studio è obbligatorio per i dipendenti in forza");
        }

        if (tipo.MatricolaRichiesta)
        {
            // Tests the raw string rather than the parsed date, so an unparsable value already
            // reported as invalid does not also get this message.
            if (stato == "2" && string.IsNullOrWhiteSpace(f.DataCessazione))
                add("dataCessazione", "La data di cessazione è obbligatoria per lo stato Cessato");
            // Uses the parsed value, so a cessation date on a non-Cessato record is rejected here
            // only if it parsed.
            if (stato != "2" && dataCessaz is not null)
                add("dataCessazione", "La data di cessazione richiede lo stato Cessato");
        }

        // Equal dates pass, but a cessation one day before the hiring date fails. The check is
        // skipped when either date is blank or unparsable.
        if (dataCessaz is not null && dataAssunz is not null && dataCessaz < dataAssunz)
            add("dataCessazione", "La data di cessazione deve essere successiva o uguale all'assunzione");

        // Throws once with all collected pairs; when nothing failed, the method returns normally.
        if (errors.Count > 0) throw Common.ApiException.ValidationMany(errors);
    }

    /// <summary>
    /// Non-throwing counterpart of ParseDate, used by Validate so that date errors join the shared
    /// list.
    /// </summary>
    private static DateTime? TryParseDate(string? iso, string field, List<(string, string)> errors)
    {
        if (string.IsNullOrWhiteSpace(iso)) return null;
        // The invariant culture makes the accepted formats independent of the server locale; ISO
        // strings such as yyyy-MM-dd parse.
        if (!DateTime.TryParse(iso, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d))
        {
            errors.Add((field, "Data non valida"));
            return null;
        }
        return d;
    }

    /// <summary>
    /// Parses an optional date parameter. Blank means "do not touch".
    /// Throws a validation ApiException on a non-blank invalid date.
    /// </summary>
    public static DateTime? ParseDate(string? iso, string field)
    {
        if (string.IsNullOrWhiteSpace(iso)) return null;
        if (!DateTime.TryParse(iso, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d))
            throw Common.ApiException.Validation(field, "Data non valida");
        return d;
    }

    /// <summary>
    /// Phone rule: blank is fine; otherwise digits plus
    /// +, -, /, parentheses, dot, whitespace (no letters), with at least 4 digits.
    /// </summary>
    private static bool IsValidPhone(string value)
    {
        // Callers pass only non-blank values. "+39 (02) 1234" has allowed characters and 8 digits,
        // so it passes; "12-3" has only 3 digits and fails; any letter fails the character check.
        var v = value.Trim();
        if (!PhoneCharsRx.IsMatch(v)) return false;
        var digits = 0;
        foreach (var ch in v) if (ch is >= '0' and <= '9') digits++;
        return digits >= 4;
    }
}
