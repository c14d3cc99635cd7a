using System.Globalization;
using Syrilio.Common;

namespace Syrilio.Opzioni;

/// <summary>«App. Manager», Impostazioni - Utenti's «Modifica codice»: the validation of a user's new code
/// and the messages it reports.</summary>
public static class AppManUserRename
{
    /// <summary>The KEY column names any sort of user by its code.</summary>
    public const string Column = "COD_UTENTE";

    /// <summary>The text reported for a code entered more than once.</summary>
    public const string DuplicateMessage = "Sono stati inseriti 2 o più utenti con lo stesso codice";

    /// <summary>The COD_UTENTE among a user's current cells, or "" when it has none.</summary>
    public static string StoredCode(IEnumerable<KeyValuePair<string, object?>> current)
        => Convert.ToString(current.FirstOrDefault(pair => string.Equals(pair.Key, Column, StringComparison.OrdinalIgnoreCase)).Value, CultureInfo.InvariantCulture) ?? "";

    /// <summary>The rename target among the change's values: the COD_UTENTE it saves, or null
    /// when this user's code is absent or left as it stood.</summary>
    public static string? NewCode(string storedCode, IReadOnlyDictionary<string, object?> values)
    {
        // The key is matched in any case. A default pair (null Key) means the change has no
        // COD_UTENTE cell.
        var pair = values.FirstOrDefault(pair => string.Equals(pair.Key, Column, StringComparison.OrdinalIgnoreCase));
        if (pair.Key is null) return null;
        // A null value becomes "", which Problem then reports as a user without a name.
        var wanted = Convert.ToString(pair.Value, CultureInfo.InvariantCulture) ?? "";
        // The comparison is ordinal, so a change of letter case alone counts as a rename.
        return string.Equals(wanted, storedCode, StringComparison.Ordinal) ? null : wanted;
    }

    /// <summary>A <c>DOMAIN\user</c> code.</summary>
    public static bool IsWindowsAccount(string code) => code.Contains('\\');

    public static string WindowsAccountMissingMessage(string code) => $"L'account Windows '{code}' non esiste";

    public static string ReservedNameMessage(string code) => $"'{code}' è un nome riservato del database, scegli un altro codice.";

    /// <summary>The SQL Server error numbers for a login name it will not accept.</summary>
    public static bool IsLoginNameRefusal(int sqlErrorNumber) => sqlErrorNumber is
        15007 or 15023 or 15025 or 15062 or 15063 or 15151 or 15401 or 15405 or 15407;

    public static string RefusedLoginMessage(string code) => $"Il server non accetta '{code}' come login, scegli un altro codice.";

    /// <summary>The message for a login with administrative rights on the server or the database.</summary>
    public static string PrivilegedLoginMessage(string code) => $"Il login '{code}' ha diritti di amministrazione sul server o sul database. Solo un amministratore di sistema può assegnarlo a questo utente.";

    /// <summary>A reserved database user, whatever its case.</summary>
    public static bool IsReservedPrincipal(string code)
    {
        // The value is trimmed and lowered, so " DBO" or "Guest" also match.
        var key = code.Trim().ToLowerInvariant();
        return key is "dbo" or "guest" or "sys" or "information_schema" or "public";
    }

    /// <summary>The first failing rule's message, or null when the rename is allowed.</summary>
    public static string? Problem(string oldCode, string newCode, string? adminUserName, string prefix, bool currentUserIsSystemAdmin)
    {
        // The old code is checked first, so the administrator's code is refused whatever the new
        // one is.
        if (OpzioniRepository.IsProtectedAppManUser(oldCode, adminUserName))
            return "Il codice dell'amministratore non può essere modificato.";
        // Empty is tested before the format rule, so it gets its own message.
        if (newCode.Length == 0) return "Vi sono uno o più utenti senza nome.";
        if (OpzioniRepository.IsProtectedAppManUser(newCode, adminUserName))
            return $"{newCode} è già il nome utente dell'amministratore, scegli un altro nome.";
        if (!IsValidCode(newCode))
            return $"Per il codice utente è possibile utilizzare solo lettere, numeri, _ o -; non si possono usare spazi ed il primo carattere non deve essere un numero (valore errato \"{newCode}\").";
        // A DOMAIN\user carries no database prefix, and a system administrator may use any code.
        if (!IsWindowsAccount(newCode) && !currentUserIsSystemAdmin && !HasDatabasePrefix(newCode, prefix))
            return $"Il codice dell'utente \"{newCode}\" ha un prefisso non valido. Il prefisso valido è \"{ValidPrefix(prefix)}\"";
        return null;
    }

    /// <summary>The prefix + «_» this database's logins must carry, or "" when the database has none.</summary>
    public static string ValidPrefix(string? prefix) => string.IsNullOrWhiteSpace(prefix) ? "" : prefix.Trim() + "_";

    /// <summary>
    /// The code must be longer than the prefix. With prefix "abc", "abc_" alone fails and "ABC_x"
    /// passes.
    /// </summary>
    public static bool HasDatabasePrefix(string code, string prefix)
    {
        var valid = ValidPrefix(prefix);
        return valid.Length == 0 // no prefix configured - nothing to match
            || (code.Length > valid.Length && code.StartsWith(valid, StringComparison.OrdinalIgnoreCase));
    }

    // Letters (upper and lowercase, no accents), digits, \, _, - and .; the first character must not be
    // a digit; only a DOMAIN\user may also carry spaces and other letters.
    public static bool IsValidCode(string code)
    {
        // The first character may also be \, _, - or ., but never a digit.
        static bool Alpha(char c) => c is (>= 'a' and <= 'z') or (>= 'A' and <= 'Z') or '\\' or '_' or '-' or '.';
        if (code.Length == 0 || !Alpha(code[0])) return false;
        // A backslash anywhere in the code makes it a Windows account, which relaxes the later
        // characters.
        var windows = IsWindowsAccount(code);
        for (var i = 1; i < code.Length; i++)
        {
            var character = code[i];
            if (Alpha(character)) continue;
            if (character is not (>= '0' and <= '9')
                && !(windows && (character == ' ' || char.IsLetter(character)))) return false;
        }
        return true;
    }
}
