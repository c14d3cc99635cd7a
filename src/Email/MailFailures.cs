/*
 * Turns an exception raised while talking to an SMTP or IMAP server into an ApiException
 * validation error whose Italian message names the protocol and the host:port and says what to
 * check. Describe picks the message with a switch on the exception type, plus the socket error
 * code, the SMTP error code or words in the message where types alone are not enough. The first
 * matching arm wins, so a derived type must come before its base type. Reply formats an SMTP
 * server reply for those messages.
 */
using System.Net.Sockets;
using System.Security.Authentication;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Net.Smtp;
using MailKit.Security;
using Syrilio.Common;

namespace Syrilio.Email;

public static class MailFailures
{
    public static ApiException Describe(string protocol, string host, int port, Exception error)
    {
        // Host and port joined with a colon; only the "not found" message uses the bare host.
        var target = $"{host}:{port}";
        // The lowercased protocol, for example "SMTP" becoming "smtp", is the field key of the
        // validation error.
        var label = protocol.ToLowerInvariant();

        // For SslHandshakeException, a null ServerCertificate selects the TLS/port message and a
        // present one selects the invalid-certificate message. An IOException wrapping a
        // SocketException recurses with the inner exception, so it gets the same socket message as
        // an unwrapped one. Any unmatched exception falls to the last arm, which appends the raw
        // exception message.
        var text = error switch
        {
            SocketException socket => socket.SocketErrorCode switch
            {
                SocketError.AccessDenied =>
                    $"Connessione {protocol} a {target} bloccata dal sistema. Verificare firewall e autorizzazioni di rete.",
                SocketError.HostNotFound or SocketError.TryAgain or SocketError.NoData =>
                    $"Server {protocol} \"{host}\" non trovato. Verificare il nome dell'host.",
                _ => $"Impossibile connettersi al server {protocol} {target}. Verificare host, porta e rete.",
            },
            // più specifica di AuthenticationException, quindi la si cerca prima
            SslHandshakeException tls => tls.ServerCertificate is null
                ? $"Connessione sicura {protocol} a {target} non riuscita: il server non accetta TLS su questa porta " +
                  "o accetta solo un protocollo obsoleto. Verificare \"Usa TLS\" e la porta."
                : $"Il certificato del server {protocol} {target} non è valido (scaduto, autofirmato o intestato a un altro nome). " +
                  "La connessione è stata rifiutata per sicurezza.",
            System.Security.Authentication.AuthenticationException =>
                $"Connessione sicura {protocol} a {target} non riuscita. Verificare TLS e certificato del server.",
            MailKit.Security.AuthenticationException =>
                $"Accesso {protocol} rifiutato da {target}: verificare utente e password.",
            ServiceNotAuthenticatedException =>
                $"Il server {protocol} {target} richiede l'autenticazione: indicare utente e password.",
            NotSupportedException when error.Message.Contains("SASL", StringComparison.OrdinalIgnoreCase)
                || error.Message.Contains("authentication", StringComparison.OrdinalIgnoreCase) =>
                $"Il server {protocol} {target} non offre un metodo di autenticazione compatibile.",
            // l'interfaccia le intercetta a monte, ma il codice potrebbe chiamare MailKit direttamente
            NotSupportedException when error.Message.Contains("STARTTLS", StringComparison.OrdinalIgnoreCase) =>
                $"Il server {protocol} {target} non supporta STARTTLS, richiesto da \"Usa TLS\". Verificare l'impostazione o la porta.",
            SmtpCommandException smtp when smtp.ErrorCode == SmtpErrorCode.RecipientNotAccepted =>
                $"Destinatario {smtp.Mailbox?.Address} rifiutato dal server SMTP: {Reply(smtp)}",
            SmtpCommandException smtp when smtp.ErrorCode == SmtpErrorCode.SenderNotAccepted =>
                $"Mittente {smtp.Mailbox?.Address} rifiutato dal server SMTP: {Reply(smtp)}",
            SmtpCommandException smtp => $"Messaggio rifiutato dal server SMTP: {Reply(smtp)}",
            ImapCommandException imap => $"Il server IMAP {target} ha rifiutato il comando: {imap.ResponseText}",
            TimeoutException or OperationCanceledException =>
                $"Timeout durante la comunicazione {protocol} con {target}. Verificare host, porta e impostazione \"Usa TLS\".",
            // un SocketException può arrivare avvolto in una IOException
            System.IO.IOException { InnerException: SocketException wrapped } =>
                Describe(protocol, host, port, wrapped).Message,
            System.IO.IOException or ProtocolException or ServiceNotConnectedException =>
                $"Il server {protocol} {target} ha interrotto la comunicazione. Verificare porta e impostazione TLS.",
            _ => $"Errore {protocol} con {target}: {error.Message}",
        };

        // The error is returned, not thrown, so the caller decides whether to throw it.
        return ApiException.Validation(label, text);
    }

    /// <summary>
    /// Status code 550 with message "x" gives "550 x"; Trim drops the trailing space when the
    /// message is empty.
    /// </summary>
    private static string Reply(SmtpCommandException e) => $"{(int)e.StatusCode} {e.Message}".Trim();
}
