/*
 * One block of mail connection settings (a user's NGT_USER_SMTP row or the company's
 * TAB_PARAMETRI_1 columns), as MailConnectionTester maps them and MailKitTransport uses them.
 * MailAccount pairs the settings with whether the company ones stand in for the user's.
 */
using Syrilio.Email;

namespace Syrilio.Opzioni;

public sealed record UserMailConnectionSettings(
    string FromAddress,
    string SmtpHost,
    int SmtpPort,
    bool SmtpAnonymous,
    string SmtpUser,
    string SmtpPassword,
    string SmtpUseTls,
    string SmtpAuthType,
    string ImapHost,
    int ImapPort,
    string ImapUser,
    string ImapPassword,
    string ImapUseTls,
    string SmtpSslMethod,
    string ImapSslMethod,
    string ImapAuthType,
    bool UseSmtpOnly,
    string ImapSentFolder,
    string ReplyTo)
{
    /// <summary>A copy of each sent mail goes to the IMAP sent folder unless "Usa solo SMTP" is set or no IMAP host is named.</summary>
    public bool CopiesToSent => !UseSmtpOnly && !string.IsNullOrWhiteSpace(ImapHost);

    /// <summary>User-level notes on settings the web handles differently from the former component.</summary>
    public IReadOnlyList<string> Notes => LegacyMailOptions.Notes(new LegacyMailOptions.Settings(
        SmtpUseTls, SmtpSslMethod, SmtpAuthType, ImapUseTls, ImapSslMethod, ImapAuthType, CopiesToSent));
}

/// <summary>The settings a user sends with; UsesCompanyDefaults when the company ones stand in.</summary>
public sealed record MailAccount(UserMailConnectionSettings Settings, bool UsesCompanyDefaults);
