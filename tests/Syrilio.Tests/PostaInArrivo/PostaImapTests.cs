/*
 * Tests PostaImap against an in-process MailServerStub whose INBOX holds three messages. The first
 * is already seen, the second carries a PDF attachment, and the third comes from another domain.
 * The tests cover paged listing from the newest message, search over sender and subject, the
 * unread count, and reading mail newer than a UID cursor while UIDVALIDITY is unchanged. They also
 * cover downloading messages by UID and the NotFound error for a UID that does not exist.
 */
using MimeKit;
using Syrilio.Common;
using Syrilio.PostaInArrivo;
using Syrilio.Stubs.Mail;
using Syrilio.Tests.Email;
using Xunit;

namespace Syrilio.Tests.PostaInArrivo;

public class PostaImapTests
{
    /// <summary>
    /// Builds a plain-text message from the given sender to a fixed recipient, optionally attaching
    /// the bytes as fattura.pdf.
    /// </summary>
    static MimeMessage Mail(string subject, string from, byte[]? attachment = null)
    {
        var message = new MimeMessage { Subject = subject };
        message.From.Add(new MailboxAddress("Fornitore", from));
        message.To.Add(new MailboxAddress("", "ufficio@ditta.it"));
        var body = new BodyBuilder { TextBody = "Testo di " + subject };
        if (attachment is not null) body.Attachments.Add("fattura.pdf", attachment, new ContentType("application", "pdf"));
        message.Body = body.ToMessageBody();
        return message;
    }

    /// <summary>
    /// The assertions below rely on the messages getting UIDs 1, 2 and 3 in delivery order. Only
    /// the first is delivered as seen.
    /// </summary>
    static MailServerStub Inbox()
    {
        var server = new MailServerStub("ufficio", "segreta");
        server.Deliver("INBOX", Mail("Ordine 1", "a@fornitore.it"), seen: true);
        server.Deliver("INBOX", Mail("Fattura marzo", "b@fornitore.it", "%PDF-1.4"u8.ToArray()));
        server.Deliver("INBOX", Mail("Ordine 2", "c@altro.it"));
        return server;
    }

    [Fact]
    public async Task The_list_pages_from_the_newest_and_searches_sender_and_subject()
    {
        using var server = Inbox();
        var settings = MailTestSettings.For(server, "ufficio", "segreta");
        var imap = new PostaImap();

        // Page 0 of size 2 holds the two newest messages, UIDs 3 and 2. Totale still counts all
        // three.
        var page = await imap.List(settings, 0, 2, null, CancellationToken.None);
        Assert.Equal((server.UidValidity("INBOX"), 3), (page.UidValidity, page.Totale));
        Assert.Equal(["Ordine 2", "Fattura marzo"], page.Messaggi.Select(m => m.Oggetto));
        Assert.Equal([false, true], page.Messaggi.Select(m => m.Allegati));

        var found = await imap.List(settings, 0, 100, "fornitore.it", CancellationToken.None);
        Assert.Equal([2u, 1u], found.Messaggi.Select(m => m.Uid));
        Assert.Equal(2, await imap.Unread(settings, CancellationToken.None));
    }

    /// <summary>
    /// After UID 1 the cursor yields 3 then 2, and after UID 3 it yields nothing. A UIDVALIDITY one
    /// higher than the server's gives null, meaning the cursor no longer applies.
    /// </summary>
    [Theory]
    [InlineData(false, 1u, new uint[] { 3, 2 })]
    [InlineData(false, 3u, new uint[0])]
    [InlineData(true, 0u, null)]
    public async Task Newer_mail_follows_the_cursor_until_the_mailbox_is_renumbered(bool otherValidity, uint afterUid, uint[]? uids)
    {
        using var server = Inbox();
        var validity = server.UidValidity("INBOX") + (otherValidity ? 1u : 0u);
        var rows = await new PostaImap().Newer(MailTestSettings.For(server, "ufficio", "segreta"), validity, afterUid, CancellationToken.None);
        Assert.Equal(uids, rows?.Select(r => r.Uid).ToArray());
    }

    [Fact]
    public async Task A_downloaded_mail_gives_its_attachments_and_a_gone_uid_is_not_found()
    {
        using var server = Inbox();
        var settings = MailTestSettings.For(server, "ufficio", "segreta");
        var imap = new PostaImap();
        var validity = server.UidValidity("INBOX");

        var mail = Assert.Single(await imap.Messages(settings, validity, [2], CancellationToken.None));
        // The dedupe key is the Message-ID wrapped in angle brackets.
        Assert.Equal("<" + mail.Message.MessageId + ">", mail.Chiave);
        var file = Assert.Single(PostaMime.Attachments(mail.Message));
        // 8 is the length of the "%PDF-1.4" bytes attached in Inbox.
        Assert.Equal(("fattura.pdf", 8), (file.Nome, file.Bytes.Length));

        // UID 9 was never delivered, so the download reports NotFound.
        var ex = await Assert.ThrowsAsync<ApiException>(() => imap.Messages(settings, validity, [9], CancellationToken.None));
        Assert.Equal(System.Net.HttpStatusCode.NotFound, ex.Status);
    }
}
