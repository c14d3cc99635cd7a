/*
 * Builds connection settings aimed at the stub server's host and its SMTP and IMAP ports, with TLS
 * off and one user and password for both protocols; the optional parameters change the
 * credentials, the sent folder and the SMTP-only switch.
 */
using Syrilio.Opzioni;
using Syrilio.Stubs.Mail;

namespace Syrilio.Tests.Email;

/// <summary>Connection settings pointing at the mail stand-in, as a NGT_USER_SMTP row would name it.</summary>
static class MailTestSettings
{
    public static UserMailConnectionSettings For(MailServerStub server, string user = "ufficio", string password = "segreta",
        string sentFolder = "Sent", bool smtpOnly = false) =>
        new(FromAddress: "ufficio@ditta.it", SmtpHost: server.Host, SmtpPort: server.SmtpPort, SmtpAnonymous: false,
            SmtpUser: user, SmtpPassword: password, SmtpUseTls: "NONE", SmtpAuthType: "",
            ImapHost: server.Host, ImapPort: server.ImapPort, ImapUser: user, ImapPassword: password, ImapUseTls: "NONE",
            SmtpSslMethod: "", ImapSslMethod: "", ImapAuthType: "", UseSmtpOnly: smtpOnly, ImapSentFolder: sentFolder, ReplyTo: "");
}
