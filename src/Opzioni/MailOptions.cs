// File: Api/Opzioni/MailOptions.cs
//
// Summary:
// Represents the safe, editable mail configuration state returned to the UI.
// Secrets are intentionally never returned in clear text. SMTP and IMAP passwords
// are exposed only as separate configured flags.
namespace Syrilio.Opzioni
{
    /// <summary>
    /// Sealed positional record, so equality compares every field, Version included. Passwords
    /// appear only as configured flags. The TLS, SSL and auth settings are free strings, and
    /// Version defaults to empty when omitted.
    /// </summary>
    public sealed record MailOptions(
        string FromAddress,
        string ReplyTo,
        bool UseSmtpOnly,
        string SmtpHost,
        int? SmtpPort,
        bool SmtpAnonymous,
        string SmtpUser,
        bool SmtpPasswordConfigured,
        string SmtpUseTls,
        string SmtpSslMethod,
        string SmtpAuthType,
        string ImapHost,
        int? ImapPort,
        string ImapUser,
        bool ImapPasswordConfigured,
        string ImapUseTls,
        string ImapSslMethod,
        string ImapAuthType,
        string ImapSentFolder,
        bool UsesCompanyDefaults,
        string Version = "");
}
