namespace Syrilio.UserOptions;

using Syrilio.Common;

/// <summary>Regole di dominio per le opzioni dell'utente – pure, senza I/O, facilmente testabili.</summary>
public static class UserOptionsRules
{
    /// <summary>Sostituisce [1], [2] e [3] con azienda, utente ed email; i valori sostituiti sono codificati in HTML per l'anteprima.</summary>
    public static string SignaturePreview(string html, string company, string user, string email)
        => System.Text.RegularExpressions.Regex.Replace(html, @"\[([123])\]", match =>
        {
            // The pattern captures only 1, 2 or 3, so the default arm always means [3]; a null
            // value becomes an empty string.
            var value = match.Groups[1].Value switch { "1" => company ?? "", "2" => user ?? "", _ => email ?? "" };
            // Codifica in HTML PRIMA di inserire nel risultato: [1], [2], [3] sono gli unici
            // segnaposto e il valore sostituito non viene riscansionato, quindi "[2]" in un nome
            // utente non può iniettare il campo email e un nome utente con markup finisce esposto.
            return System.Net.WebUtility.HtmlEncode(value);
        });

    public static void ValidateRefresh(int minutes)
    {
        // Both bounds are inclusive: 1 and 1440 pass, 0 and 1441 throw.
        if (minutes is < 1 or > 1440)
            throw ApiException.Validation("minutes", "Indicare un intervallo da 1 a 1440 minuti.");
    }

    /// <summary>
    /// Checks run in order and stop at the first failure, so only one field error is reported per
    /// call.
    /// </summary>
    public static void ValidatePassword(string user, string old, string fresh, string confirmation, bool complex, int minimum)
    {
        if (string.IsNullOrEmpty(old) || old.Length > 128)
            throw ApiException.Validation("oldPassword", "Inserire la password attuale.");
        if (string.IsNullOrEmpty(fresh))
            throw ApiException.Validation("newPassword", "La nuova password non può essere vuota.");
        if (fresh.Length > 128)
            throw ApiException.Validation("newPassword", "La nuova password è troppo lunga.");
        if (fresh != confirmation)
            throw ApiException.Validation("confirmation", "Le nuove password non coincidono.");
        if (fresh == old)
            throw ApiException.Validation("newPassword", "La nuova password deve essere diversa dalla precedente.");
        // These rules apply only when complex is set. The username match ignores case, and a
        // minimum of zero or less disables the length rule.
        if (complex && (fresh.Length < minimum || fresh.Equals(user, StringComparison.OrdinalIgnoreCase)
                        || !fresh.Any(char.IsUpper) || !fresh.Any(char.IsLower) || !fresh.Any(char.IsDigit)))
            throw ApiException.Validation("newPassword", $"Usare almeno {minimum} caratteri, una maiuscola, una minuscola e una cifra; la password deve essere diversa dal nome utente.");
    }
}
