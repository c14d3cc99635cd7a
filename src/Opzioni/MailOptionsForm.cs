namespace Syrilio.Opzioni;

/// <summary>
/// Configurazioni SMTP/IMAP per l'invio e l'archiviazione delle email.
/// </summary>
public sealed record MailOptionsForm(
    string? FromAddress,
    string? ReplyTo,
    bool UseSmtpOnly,
    string? SmtpHost,
    int? SmtpPort,
    bool SmtpAnonymous,
    string? SmtpUser,
    string? SmtpPassword,
    string? SmtpUseTls,
    string? SmtpSslMethod,
    string? SmtpAuthType,
    string? ImapHost,
    int? ImapPort,
    string? ImapUser,
    string? ImapPassword,
    string? ImapUseTls,
    string? ImapSslMethod,
    string? ImapAuthType,
    string? ImapSentFolder,
    bool CopyCompanyPasswords = false,
    string Version = "");
