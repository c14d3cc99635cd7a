/*
 * Opens short-lived MailKit SMTP and IMAP connections from a user's mail settings, to test them or
 * to send a message and optionally append a copy to the IMAP sent folder. WithSmtp and WithImap
 * check host and port, build a client with the shared timeout, connect, authenticate when
 * configured, run the caller's action and disconnect. Guard wraps that sequence so other failures
 * become MailFailures errors, while ApiException and caller-requested cancellation pass through
 * unchanged. Send delivers by SMTP first and makes the IMAP copy in a separate connection, so a
 * failed copy comes back as a warning string instead of an error.
 */
using MailKit;
using MailKit.Net.Imap;
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;
using Syrilio.Common;
using Syrilio.Opzioni;

namespace Syrilio.Email;

/// <summary>
/// Trasporto condiviso di Comunicazioni e Archivi: stessi mittenti configurabili da ognuno dei due
/// moduli e stessa cartella "posta inviata", quindi anche la logica di connessione è un'unica copia.
/// </summary>
sealed class MailKitTransport
{
    /// <summary>
    /// Sent to the SMTP server as LocalDomain.
    /// </summary>
    internal const string ClientName = "SyrilioWeb";

    /// <summary>
    /// Given to each client as Timeout in milliseconds.
    /// </summary>
    readonly TimeSpan _timeout;

    /// <summary>
    /// 30 seconds, so each client's Timeout is 30000.
    /// </summary>
    public MailKitTransport()
        : this(TimeSpan.FromSeconds(30)) { }

    /// <param name="timeout">tempo massimo per l'apertura della connessione e la risposta SMTP</param>
    internal MailKitTransport(TimeSpan timeout)
    {
        _timeout = timeout;
    }

    /// <summary>
    /// The action does nothing: connecting, authenticating and disconnecting is the test, and any
    /// failure surfaces as an ApiException.
    /// </summary>
    public async Task TestSmtp(UserMailConnectionSettings s, CancellationToken ct)
    {
        await WithSmtp(s, (_, _) => Task.CompletedTask, ct);
    }

    public async Task<string> TestImap(UserMailConnectionSettings s, CancellationToken ct)
    {
        // Set inside the callback; if WithImap throws, the method throws too and this value is
        // never returned.
        var result = "";
        await WithImap(s, async (imap, token) =>
        {
            // With copies turned off, the sent folder is not looked up.
            if (!s.CopiesToSent)
                result = "Connessione IMAP riuscita (copia nella posta inviata disattivata: \"Usa solo SMTP\").";
            else
            {
                var sent = await SentFolder(imap, s.ImapSentFolder, token);
                // Quoted adds its own trailing space, so an empty folder name leaves no gap in the
                // message.
                result = sent is null
                    ? $"Connessione IMAP riuscita, ma la cartella posta inviata {Quoted(s.ImapSentFolder)}" +
                      "non è stata trovata sul server."
                    : $"Connessione IMAP riuscita. Le email inviate saranno copiate in \"{sent.FullName}\".";
            }
        }, ct);
        return result;
    }

    /// <summary>Avvisa se la copia nella posta inviata non è riuscita (l'invio invece è andato a buon fine).</summary>
    public async Task<string?> Send(UserMailConnectionSettings s, MimeMessage message, CancellationToken ct)
    {
        // If sending throws, the exception propagates and no IMAP copy is attempted.
        await WithSmtp(s, async (smtp, token) => await smtp.SendAsync(message, token), ct);
        // Null means no warning for the caller.
        if (!s.CopiesToSent) return null;

        try
        {
            await WithImap(s, async (imap, token) =>
            {
                // A missing folder throws an ApiException, which Guard rethrows unchanged and the
                // catch below turns into a warning.
                var sent = await SentFolder(imap, s.ImapSentFolder, token)
                    ?? throw ApiException.Validation("imap",
                        $"cartella posta inviata {Quoted(s.ImapSentFolder)}non trovata sul server");
                await sent.AppendAsync(message, MessageFlags.Seen, token);
            }, ct);
            return null;
        }
        catch (ApiException e)
        {
            // Only ApiException is caught, and Guard turns other failures into one, but
            // cancellation requested through ct still propagates.
            return "Email inviata, ma la copia nella posta inviata non è stata salvata: " + e.Message;
        }
    }

    async Task WithSmtp(UserMailConnectionSettings s, Func<SmtpClient, CancellationToken, Task> action, CancellationToken ct)
    {
        // Both checks run before any client is created; ports must be between 1 and 65535.
        if (string.IsNullOrWhiteSpace(s.SmtpHost))
            throw ApiException.Validation("smtpHost", "Host SMTP obbligatorio");
        if (s.SmtpPort is < 1 or > 65535)
            throw ApiException.Validation("smtpPort", "Porta SMTP non valida");

        // The using disposes the client even when Guard throws.
        using var smtp = new SmtpClient
        {
            Timeout = (int)_timeout.TotalMilliseconds,
            // come SfSMTP.LocalDomain: identificazione fissa verso il server
            // il rilevamento automatico risponde al reverse DNS e sul server aziendale non c'è
            // → l'indirizzo risolto diventa l'identificazione e viene bocciato
            LocalDomain = ClientName,
        };
        // la revoca richiede la rete e per i certificati aziendali non restituisce mai una risposta
        smtp.CheckCertificateRevocation = false;
        await Guard("SMTP", s.SmtpHost, s.SmtpPort, ct, async () =>
        {
            await smtp.ConnectAsync(s.SmtpHost.Trim(), s.SmtpPort,
                LegacyMailOptions.Tls(s.SmtpUseTls, SecureSocketOptions.StartTlsWhenAvailable), ct);
            // Authentication runs only when the settings ask for it and the server advertises it;
            // otherwise the message goes out unauthenticated.
            if (LegacyMailOptions.SmtpAuthenticates(s.SmtpAnonymous, s.SmtpAuthType, s.SmtpUser)
                && smtp.Capabilities.HasFlag(SmtpCapabilities.Authentication))
            {
                var credential = new System.Net.NetworkCredential(s.SmtpUser.Trim(), s.SmtpPassword);
                // LOGIN is forced only when preferred and offered by the server; otherwise MailKit
                // chooses the mechanism from the credential.
                if (LegacyMailOptions.PrefersLogin(s.SmtpAuthType)
                    && smtp.AuthenticationMechanisms.Contains("LOGIN"))
                    await smtp.AuthenticateAsync(new SaslMechanismLogin(credential), ct);
                else
                    await smtp.AuthenticateAsync(credential, ct);
            }
            await action(smtp, ct);
            // Disconnect comes after the action, so a failing action skips it and the client is
            // only disposed.
            await smtp.DisconnectAsync(true, ct);
        });
    }

    internal async Task WithImap(UserMailConnectionSettings s, Func<ImapClient, CancellationToken, Task> action, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(s.ImapHost))
            throw ApiException.Validation("imapHost", "Host IMAP obbligatorio");
        if (s.ImapPort is < 1 or > 65535)
            throw ApiException.Validation("imapPort", "Porta IMAP non valida");

        using var imap = new ImapClient
        {
            Timeout = (int)_timeout.TotalMilliseconds,
        };
        // la revoca richiede la rete e per i certificati aziendali non restituisce mai una risposta
        imap.CheckCertificateRevocation = false;
        await Guard("IMAP", s.ImapHost, s.ImapPort, ct, async () =>
        {
            await imap.ConnectAsync(s.ImapHost.Trim(), s.ImapPort,
                LegacyMailOptions.Tls(s.ImapUseTls, SecureSocketOptions.None), ct);
            // With no user name the session stays unauthenticated.
            if (!string.IsNullOrWhiteSpace(s.ImapUser))
                await imap.AuthenticateAsync(s.ImapUser.Trim(), s.ImapPassword, ct);
            await action(imap, ct);
            await imap.DisconnectAsync(true, ct);
        });
    }

    static async Task<MailKit.IMailFolder?> SentFolder(ImapClient imap, string? configured, CancellationToken ct)
    {
        if (!string.IsNullOrWhiteSpace(configured))
        {
            // A wrong configured name is swallowed so that the special-use lookup below still gets
            // a chance.
            try { return await imap.GetFolderAsync(configured.Trim(), ct); }
            catch (MailKit.FolderNotFoundException) { }
        }
        // The Sent special folder is asked for only when the server reports SPECIAL-USE or XLIST;
        // otherwise no folder is found.
        return (imap.Capabilities & (ImapCapabilities.SpecialUse | ImapCapabilities.XList)) != 0
            ? imap.GetFolder(SpecialFolder.Sent)
            : null;
    }

    static async Task Guard(string protocol, string host, int port, CancellationToken ct, Func<Task> action)
    {
        // ApiException is rethrown first so validation errors from the action keep their message,
        // and an OperationCanceledException is rethrown only when ct was cancelled, so a client
        // timeout of that type is described as a timeout.
        try { await action(); }
        catch (ApiException) { throw; }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception e) { throw MailFailures.Describe(protocol, host.Trim(), port, e); }
    }

    /// <summary>
    /// "Sent" becomes "\"Sent\" " with a trailing space; null or blank becomes "".
    /// </summary>
    static string Quoted(string? name) => string.IsNullOrWhiteSpace(name) ? "" : $"\"{name.Trim()}\" ";
}
