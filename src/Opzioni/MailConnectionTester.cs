/*
 * Runs mail diagnostics (an SMTP connection test, an IMAP connection test, or sending a test
 * message) against mail settings. The settings come from a user's personal row in NGT_USER_SMTP,
 * from the company row in TAB_PARAMETRI_1, or from an unsaved form draft laid over one of them.
 * Test chooses the settings source and passes the result to TestSettings, which dispatches on the
 * kind through one shared MailKitTransport. Rows are read as dynamic dictionaries and converted by
 * Map, which trims text, parses ports with defaults and decrypts stored passwords. LoadAccount and
 * LoadOwnImap apply the same loading rules for other callers.
 */
using System.Data;
using System.Globalization;
using Dapper;
using MimeKit;
using Syrilio.Common;
using Syrilio.Config;
using Syrilio.Email;

namespace Syrilio.Opzioni;

/// <summary>Shared mail diagnostics for personal and company settings, using the same test core.</summary>
public sealed class MailConnectionTester(IDbConnectionFactory db)
{
    /// <summary>
    /// One static transport with a 15-second timeout is shared by every tester instance and every
    /// call.
    /// </summary>
    private static readonly MailKitTransport TestTransport = new(TimeSpan.FromSeconds(15));

    /// <summary>Tests or sends with the in-memory draft when given, keeping the saved passwords where the draft leaves them blank.</summary>
    public async Task<string?> Test(
        int? userId,
        string kind,
        string? recipient,
        MailOptionsForm? draft,
        CancellationToken ct
    )
    {
        // The kind is checked before any database read, so an invalid kind fails without opening a
        // connection. The comparison ignores case, so "SMTP" is accepted.
        if (
            !(
                kind.Equals("smtp", StringComparison.OrdinalIgnoreCase)
                || kind.Equals("imap", StringComparison.OrdinalIgnoreCase)
                || kind.Equals("mail", StringComparison.OrdinalIgnoreCase)
            )
        )
            throw ApiException.Validation("kind", "Tipo di test email non valido");
        // Without a draft, a user gets their usable personal settings or else the company ones,
        // and a missing user means company settings. With a draft, the user's personal row serves
        // as the base only when CopyCompanyPasswords is false, even if that row lacks a host or
        // port. Otherwise, or when the user has no row, the company settings are the base.
        // ApplyDraft takes only the passwords from the base.
        var settings =
            draft is null
                ? userId is { } saved
                    ? (await LoadAccount(saved)).Settings
                    : await LoadCompany()
                : ApplyDraft(
                    (
                        userId is { } id
                            && draft.CopyCompanyPasswords == false
                            && await LoadOwn(id, requireUsable: false) is { } own
                            ? own
                            : null
                    )
                        ?? await LoadCompany(),
                    draft
                );
        return await TestSettings(settings, kind, recipient, ct);
    }

    /// <summary>Tests the SMTP or IMAP server, or sends a one-off test mail, to verify a single settings block.</summary>
    internal static async Task<string?> TestSettings(
        UserMailConnectionSettings settings,
        string kind,
        string? recipient,
        CancellationToken ct
    )
    {
        // Lowering with the invariant culture makes the match case-insensitive, consistent with
        // the check in Test.
        switch (kind.ToLowerInvariant())
        {
            // A null result means no host is configured for this test, which is not treated as an
            // error, and the transport is never called.
            case "smtp" when string.IsNullOrWhiteSpace(settings.SmtpHost):
                return null;
            case "smtp":
                await TestTransport.TestSmtp(settings, ct);
                return WithNotes("Connessione SMTP riuscita.", settings);
            case "imap" when string.IsNullOrWhiteSpace(settings.ImapHost):
                return null;
            case "imap":
                // The string returned by TestImap becomes the success message itself.
                var folders = await TestTransport.TestImap(settings, ct);
                return WithNotes(folders, settings);
            case "mail" when string.IsNullOrWhiteSpace(settings.SmtpHost):
                return null;
            case "mail":
                // The recipient is validated before the sender, and either failure throws a
                // validation error naming its field.
                var to = NormalizeMailAddress(
                    recipient,
                    nameof(recipient),
                    "Indirizzo email destinatario obbligatorio"
                );
                var from = NormalizeMailAddress(
                    settings.FromAddress,
                    "fromAddress",
                    "Indirizzo email utente obbligatorio per la mail di test"
                );
                var message = new MimeMessage();
                message.From.Add(MailboxAddress.Parse(from));
                message.To.Add(MailboxAddress.Parse(to));
                message.Subject = "Syrilio - Mail di test";
                message.Body = new TextPart("plain")
                {
                    Text = "Configurazione email verificata da Syrilio.",
                };
                // A non-null result from Send is appended to the success text, and a null result
                // leaves the plain message.
                var sentFolder = await TestTransport.Send(settings, message, ct);
                return WithNotes(
                    sentFolder is null
                        ? "Mail di test inviata."
                        : "Mail di test inviata. " + sentFolder,
                    settings
                );
            // This is reached only when TestSettings is called directly with an unknown kind,
            // because Test already rejects such kinds.
            default:
                throw ApiException.Validation("kind", "Tipo di test email non valido");
        }
    }

    /// <summary>
    /// For example, with Notes ["a","b"] the message "ok" becomes "ok Nota: a; b.".
    /// </summary>
    private static string WithNotes(string message, UserMailConnectionSettings settings) =>
        settings.Notes.Count == 0 ? message : message + " Nota: " + string.Join("; ", settings.Notes) + ".";

    /// <summary>Overlays form columns; a blank posted password keeps the saved one for the same host ("empty = unchanged" convention).</summary>
    internal static UserMailConnectionSettings ApplyDraft(UserMailConnectionSettings saved, MailOptionsForm form) =>
        new(
            form.FromAddress?.Trim() ?? "",
            form.SmtpHost?.Trim() ?? "",
            form.SmtpPort ?? 25,
            form.SmtpAnonymous,
            form.SmtpUser?.Trim() ?? "",
            string.IsNullOrEmpty(form.SmtpPassword)
                ? SameHost(form.SmtpHost, saved.SmtpHost) ? saved.SmtpPassword : ""
                : form.SmtpPassword,
            form.SmtpUseTls ?? "",
            form.SmtpAuthType ?? "",
            form.ImapHost?.Trim() ?? "",
            form.ImapPort ?? 143,
            form.ImapUser?.Trim() ?? "",
            string.IsNullOrEmpty(form.ImapPassword)
                ? SameHost(form.ImapHost, saved.ImapHost) ? saved.ImapPassword : ""
                : form.ImapPassword,
            form.ImapUseTls ?? "",
            form.SmtpSslMethod ?? "",
            form.ImapSslMethod ?? "",
            form.ImapAuthType ?? "",
            form.UseSmtpOnly,
            form.ImapSentFolder?.Trim() ?? "",
            form.ReplyTo?.Trim() ?? ""
        );

    /// <summary>
    /// Both sides are trimmed, compared without case, and null is treated as empty. Two blank hosts
    /// therefore match, and the saved password is kept.
    /// </summary>
    private static bool SameHost(string? posted, string? saved) =>
        string.Equals(posted?.Trim() ?? "", saved?.Trim() ?? "", StringComparison.OrdinalIgnoreCase);

    /// <summary>Trims then rejects a missing or unparsable recipient/sender address.</summary>
    internal static string NormalizeMailAddress(string? value, string field, string requiredMessage)
    {
        // A whitespace-only value counts as missing. The returned value is the address produced by
        // EmailRules, not the raw input.
        if (string.IsNullOrWhiteSpace(value))
            throw ApiException.Validation(field, requiredMessage);
        if (!EmailRules.TryAddress(value.Trim(), out var address))
            throw ApiException.Validation(field, "Indirizzo email non valido");
        return address;
    }

    /// <summary>
    /// The flag passed to MailAccount is true when the personal row was missing or unusable and
    /// company settings were used instead.
    /// </summary>
    internal async Task<MailAccount> LoadAccount(int userId)
    {
        var own = await LoadOwn(userId, requireUsable: true);
        return new MailAccount(own ?? await LoadCompany(), own is null);
    }

    /// <summary>Personal settings for the user when they name an IMAP host, otherwise <see langword="null"/>.</summary>
    internal async Task<UserMailConnectionSettings?> LoadOwnImap(int userId)
    {
        // Because usability is not required, a row with an IMAP host but no SMTP host or port
        // still qualifies.
        var own = await LoadOwn(userId, requireUsable: false);
        return own is null || string.IsNullOrWhiteSpace(own.ImapHost) ? null : own;
    }

    private async Task<UserMailConnectionSettings?> LoadOwn(int userId, bool requireUsable)
    {
        using var conn = db.Create();
        // Dapper returns null when there is no row and throws when the user has more than one row.
        dynamic? row = await conn.QuerySingleOrDefaultAsync<dynamic>(
            "SELECT * FROM NGT_USER_SMTP WHERE ID_UTENTE=@userId",
            new { userId }
        );
        if (row is null)
            return null;
        // Dapper's dynamic rows implement IDictionary, so this cast lets Text look up columns by
        // name.
        IDictionary<string, object?> cells = row;
        if (requireUsable && !UsableUserRow(cells))
            return null;
        // For personal settings, the sender address comes from the user's registry email, not from
        // the SMTP row.
        return Map(cells, await UserEmail(conn, userId));
    }

    /// <summary>
    /// When the user has several registry rows, the one with the lowest ID_DIPENDENTE wins. No row
    /// yields "".
    /// </summary>
    internal static async Task<string> UserEmail(IDbConnection conn, int userId) =>
        await conn.ExecuteScalarAsync<string>(
            "SELECT TOP (1) E_MAIL FROM PER_ANAGRAFICA WHERE ID_UTENTE=@userId ORDER BY ID_DIPENDENTE",
            new { userId }
        ) ?? "";

    /// <summary>A personal row is usable only when it names both an SMTP host and a port.</summary>
    internal static bool UsableUserRow(IDictionary<string, object?> row) =>
        Text(row, "HOST").Length > 0 && Text(row, "PORT").Length > 0;

    private async Task<UserMailConnectionSettings> LoadCompany()
    {
        using var conn = db.Create();
        // QuerySingleAsync throws unless the parameters table holds exactly one row.
        dynamic row = await conn.QuerySingleAsync<dynamic>(
            """
            SELECT SMTP_EMAIL_FROM,HOST,PORT,
            IS_ANONYMOUS,SMTP_USER_NAME,SMTP_PASSWORD,USE_SMTP_ONLY,SMTP_USE_TLS,SMTP_SSL_OPTIONS_METHOD,SMTP_AUTH_TYPE,
            IMAP_HOST,IMAP_PORT,IMAP_USER_NAME,IMAP_PASSWORD,IMAP_USE_TLS,IMAP_SSL_OPTIONS_METHOD,IMAP_AUTH_TYPE,
            IMAP_SENT_FOLDER,REPLY_TO FROM TAB_PARAMETRI_1
            """
        );
        IDictionary<string, object?> cells = row;
        // For company settings, the sender address is taken from the SMTP_EMAIL_FROM column.
        return Map(cells, Text(cells, "SMTP_EMAIL_FROM"));
    }

    private static UserMailConnectionSettings Map(IDictionary<string, object?> row, string fromAddress)
    {
        // An empty or unparsable value falls back to the default: "587" gives 587, while "" gives
        // 25 for SMTP or 143 for IMAP.
        int Port(string name, int fallback) =>
            int.TryParse(Text(row, name), NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed)
                ? parsed
                : fallback;
        string Password(string name)
        {
            var text = Text(row, name);
            // An empty stored password stays empty and is never passed to decryption.
            if (text.Length == 0)
                return "";
            try
            {
                return LegacyMailCrypt.Decrypt(text);
            }
            catch
            {
                // Any decryption failure becomes a validation error that names the column, and the
                // original exception is discarded.
                throw ApiException.Validation(name, "Password email configurata non valida");
            }
        }
        // Only "Y", in any case, counts as true; "N", "1" and empty all give false.
        bool Y(string name) => Text(row, name).Equals("Y", StringComparison.OrdinalIgnoreCase);
        // The constructor is positional, so this argument order must match the record's parameters
        // exactly, as in ApplyDraft.
        return new UserMailConnectionSettings(
            fromAddress.Trim(),
            Text(row, "HOST"),
            Port("PORT", 25),
            Y("IS_ANONYMOUS"),
            Text(row, "SMTP_USER_NAME"),
            Password("SMTP_PASSWORD"),
            Text(row, "SMTP_USE_TLS"),
            Text(row, "SMTP_AUTH_TYPE"),
            Text(row, "IMAP_HOST"),
            Port("IMAP_PORT", 143),
            Text(row, "IMAP_USER_NAME"),
            Password("IMAP_PASSWORD"),
            Text(row, "IMAP_USE_TLS"),
            Text(row, "SMTP_SSL_OPTIONS_METHOD"),
            Text(row, "IMAP_SSL_OPTIONS_METHOD"),
            Text(row, "IMAP_AUTH_TYPE"),
            Y("USE_SMTP_ONLY"),
            Text(row, "IMAP_SENT_FOLDER"),
            Text(row, "REPLY_TO")
        );
    }

    /// <summary>
    /// A missing column, null or DBNull gives "". Any other value is converted with the invariant
    /// culture and trimmed, so an integer 587 becomes "587".
    /// </summary>
    private static string Text(IDictionary<string, object?> row, string name) =>
        row.TryGetValue(name, out var value) && value is not null and not DBNull
            ? Convert.ToString(value, CultureInfo.InvariantCulture)?.Trim() ?? ""
            : "";
}
