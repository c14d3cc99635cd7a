/*
 * Sends a built message through MailKitTransport to the stub server and checks what arrives: the
 * envelope recipients, Reply-To, a text body, an inline image turned into a cid part, the
 * attachment and a read copy in the sent folder. Bad credentials and refused recipients raise
 * ApiException, while a sent folder the server lacks only yields a warning after delivery.
 */
using MimeKit;
using Syrilio.Common;
using Syrilio.Email;
using Syrilio.Stubs.Mail;
using Xunit;

namespace Syrilio.Tests.Email;

public class MailKitTransportTests
{
    static readonly MailKitTransport Transport = new(TimeSpan.FromSeconds(10));

    /// <summary>
    /// The HTML embeds a PNG as a data URI so that the factory's handling of inline images is
    /// exercised; To, Cc and Bcc hold one address each.
    /// </summary>
    static MimeMessage Message(string to = "cliente@esempio.it") => EmailMessageFactory.Create(new(
        new EmailAddress("Ufficio", "ufficio@ditta.it"),
        EmailRules.ReplyTo("risposte@ditta.it"),
        EmailRules.ValidateRecipients([new("Cliente", to)], [new("", "copia@esempio.it")], [new("", "nascosto@esempio.it")]),
        "Offerta",
        "<p>Buongiorno,<br>in allegato l'offerta.</p><img src=\"data:image/png;base64,iVBORw0KGgo=\">",
        [new EmailAttachment("offerta.pdf", "%PDF-1.4"u8.ToArray(), "application/pdf")]));

    [Fact]
    public async Task A_sent_mail_reaches_every_recipient_and_is_copied_to_sent()
    {
        using var server = new MailServerStub();
        var warning = await Transport.Send(MailTestSettings.For(server), Message(), CancellationToken.None);

        Assert.Null(warning);
        var mail = Assert.Single(server.Received);
        // The SMTP envelope lists the To, Cc and Bcc addresses in that order.
        Assert.Equal(["cliente@esempio.it", "copia@esempio.it", "nascosto@esempio.it"], mail.To);
        var received = MimeMessage.Load(new MemoryStream(mail.Raw));
        Assert.Equal("risposte@ditta.it", received.ReplyTo.Mailboxes.Single().Address);
        // A plain-text body is derived from the HTML.
        Assert.Contains("in allegato l'offerta.", received.TextBody);
        var image = received.BodyParts.OfType<MimePart>().Single(p => p.ContentType.MediaType == "image");
        // The data URI is replaced by an image part that the HTML references through its
        // Content-ID.
        Assert.Contains("cid:" + image.ContentId, received.HtmlBody);
        Assert.Equal("offerta.pdf", received.Attachments.OfType<MimePart>().Single().FileName);
        var copy = Assert.Single(server.Messages("Sent"));
        // The copy appended over IMAP is flagged as read.
        Assert.Contains("\\Seen", copy.Flags);
    }

    [Theory]
    [InlineData("segreta", null)]
    [InlineData("sbagliata", "Accesso SMTP rifiutato")]
    public async Task Credentials_are_checked_by_the_server(string password, string? error)
    {
        using var server = new MailServerStub("ufficio", "segreta");
        var send = () => Transport.Send(MailTestSettings.For(server, "ufficio", password), Message(), CancellationToken.None);
        if (error is null) Assert.Null(await send());
        else Assert.StartsWith(error, (await Assert.ThrowsAsync<ApiException>(send)).Message);
    }

    [Fact]
    public async Task A_refused_recipient_is_reported_by_address()
    {
        using var server = new MailServerStub();
        server.RejectedRecipients.Add("sconosciuto@esempio.it");
        var ex = await Assert.ThrowsAsync<ApiException>(() =>
            Transport.Send(MailTestSettings.For(server), Message("sconosciuto@esempio.it"), CancellationToken.None));
        // The server's 550 code is kept in the message, and nothing is delivered.
        Assert.StartsWith("Destinatario sconosciuto@esempio.it rifiutato dal server SMTP: 550", ex.Message);
        Assert.Empty(server.Received);
    }

    [Fact]
    public async Task A_missing_sent_folder_only_warns_after_the_mail_is_sent()
    {
        using var server = new MailServerStub();
        // The stub has no folder named Archivio, so the mail goes out and Send returns a warning
        // instead of failing.
        var warning = await Transport.Send(MailTestSettings.For(server, sentFolder: "Archivio"), Message(), CancellationToken.None);
        Assert.Single(server.Received);
        Assert.Equal("Email inviata, ma la copia nella posta inviata non è stata salvata: cartella posta inviata \"Archivio\" non trovata sul server", warning);
    }
}
