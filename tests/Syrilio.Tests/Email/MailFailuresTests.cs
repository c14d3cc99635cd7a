/*
 * Checks that MailFailures.Describe turns host-not-found, refused-connection, timeout and other
 * failures into one Italian message naming host and port, reported on a field that is the protocol
 * name in lower case.
 */
using System.Net.Sockets;
using Syrilio.Email;
using Xunit;

namespace Syrilio.Tests.Email;

public class MailFailuresTests
{
    /// <summary>
    /// A refused connection is recognised even when wrapped in an IOException, and any other
    /// exception contributes its own message.
    /// </summary>
    public static TheoryData<Exception, string> Failures => new()
    {
        { new SocketException((int)SocketError.HostNotFound), "Server SMTP \"mail.ditta.it\" non trovato. Verificare il nome dell'host." },
        { new IOException("read", new SocketException((int)SocketError.ConnectionRefused)), "Impossibile connettersi al server SMTP mail.ditta.it:25. Verificare host, porta e rete." },
        { new TimeoutException(), "Timeout durante la comunicazione SMTP con mail.ditta.it:25. Verificare host, porta e impostazione \"Usa TLS\"." },
        { new InvalidOperationException("boh"), "Errore SMTP con mail.ditta.it:25: boh" },
    };

    [Theory]
    [MemberData(nameof(Failures))]
    public void Connection_failures_become_one_message_on_the_protocol_field(Exception error, string message)
    {
        var ex = MailFailures.Describe("SMTP", "mail.ditta.it", 25, error);
        Assert.Equal(("smtp", message), (ex.Field, ex.Message));
    }
}
