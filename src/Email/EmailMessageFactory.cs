/*
 * Turns an EmailDraft into a MimeKit MimeMessage. It sets sender, reply-to, recipients and
 * subject, then pulls inline images out of the HTML as linked resources. The cleaned HTML becomes
 * both the HTML body and a plain-text alternative, and attachments are added with their stated
 * content type when it parses.
 */
using MimeKit;
using Syrilio.Common;

namespace Syrilio.Email;

public sealed record EmailAttachment(string FileName, byte[] Bytes, string? ContentType = null);

public sealed record EmailDraft(EmailAddress From, IReadOnlyList<string> ReplyTo, EmailRules.Recipients Recipients, string Subject, string Html, IReadOnlyList<EmailAttachment> Attachments);

public static class EmailMessageFactory
{
    public static MimeMessage Create(EmailDraft draft)
    {
        var message = new MimeMessage();
        message.From.Add(new MailboxAddress(draft.From.Name, draft.From.Address));
        // MailboxAddress.Parse throws on a reply-to string it cannot parse.
        foreach (var value in draft.ReplyTo) message.ReplyTo.Add(MailboxAddress.Parse(value));
        message.To.AddRange(draft.Recipients.To.Select(Mailbox));
        message.Cc.AddRange(draft.Recipients.Cc.Select(Mailbox));
        message.Bcc.AddRange(draft.Recipients.Bcc.Select(Mailbox));
        message.Subject = draft.Subject;
        // The rewritten HTML returned here, not draft.Html, feeds both bodies.
        var (html, images) = EmailRules.ExtractInlineImages(draft.Html);
        var builder = new BodyBuilder { HtmlBody = Document(html), TextBody = NoteHtml.ToPlainText(html) };
        for (var i = 0; i < images.Count; i++)
        {
            var image = images[i];
            // Names count from 1, giving immagine1.png, immagine2.jpeg and so on; the ContentId
            // set below lets the HTML's references point at each resource.
            var resource = builder.LinkedResources.Add($"immagine{i + 1}.{image.MediaSubtype}", image.Bytes, new(image.MediaType, image.MediaSubtype));
            resource.ContentId = image.ContentId;
        }
        foreach (var attachment in draft.Attachments)
        {
            // If the stated type is missing or unparseable, MimeKit guesses it from the file name.
            if (attachment.ContentType is not null && ContentType.TryParse(attachment.ContentType, out var type))
                builder.Attachments.Add(attachment.FileName, attachment.Bytes, type);
            else builder.Attachments.Add(attachment.FileName, attachment.Bytes);
        }
        message.Body = builder.ToMessageBody();
        return message;
    }

    private static MailboxAddress Mailbox(EmailAddress address) => new(address.Name, address.Address);
    /// <summary>
    /// A fragment like "&lt;p&gt;Ciao&lt;/p&gt;" is wrapped in a full UTF-8 document, while text
    /// already containing "&lt;html" in any case is left as it is.
    /// </summary>
    private static string Document(string fragment) => fragment.Contains("<html", StringComparison.OrdinalIgnoreCase) ? fragment : "<!DOCTYPE html><html><head><meta charset=\"utf-8\"></head><body>" + fragment + "</body></html>";
}
