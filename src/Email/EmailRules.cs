/*
 * Rules of the e-mail composer, written from their callers (EmailService, EmailController,
 * EmailMessageFactory, EmailRepository, MailConnectionTester): address parsing, recipient lists,
 * the attachment size limit, the reply-to setting, attachment names and the inline images of the
 * HTML body.
 */
using System.Text.RegularExpressions;
using MimeKit;
using MimeKit.Utils;
using Syrilio.Common;

namespace Syrilio.Email;

public static class EmailRules
{
    /// <summary>At most this many recipients (to, cc and bcc together) per mail.</summary>
    public const int MaxRecipients = 25;

    /// <summary>25 MiB: the cap of one attachment and of all the attachments of a mail.</summary>
    public const long MaxAttachmentBytes = 26214400L;

    private static readonly ParserOptions Strict = new()
    {
        AllowAddressesWithoutDomain = false,
        AddressParserComplianceMode = RfcComplianceMode.Strict,
    };

    private static readonly Regex DataImage = new(
        """(<img\b[^>]*?\bsrc\s*=\s*)(["'])data:image/([a-zA-Z0-9.+-]+);base64,([^"']*)\2""",
        RegexOptions.IgnoreCase | RegexOptions.Singleline);

    /// <summary>The recipients of a mail, each list already checked.</summary>
    public sealed record Recipients(IReadOnlyList<EmailAddress> To, IReadOnlyList<EmailAddress> Cc, IReadOnlyList<EmailAddress> Bcc)
    {
        public int Count => To.Count + Cc.Count + Bcc.Count;
    }

    /// <summary>
    /// One mailbox with a local part and a domain ("Mario &lt;mario@ditta.it&gt;" is accepted); the
    /// address alone comes out, "" when the text is not one.
    /// </summary>
    public static bool TryAddress(string? value, out string address)
    {
        address = "";
        if (string.IsNullOrWhiteSpace(value)) return false;
        if (!MailboxAddress.TryParse(Strict, value.Trim(), out var mailbox)) return false;
        var at = mailbox.Address.LastIndexOf('@');
        if (at <= 0 || at == mailbox.Address.Length - 1) return false;
        address = mailbox.Address;
        return true;
    }

    /// <summary>
    /// Every address must parse; blank rows are skipped and a repeated address (any case, any
    /// list) is kept once, where it first appears. At least one and at most
    /// <see cref="MaxRecipients"/> recipients.
    /// </summary>
    public static Recipients ValidateRecipients(IReadOnlyList<EmailAddressInput>? to, IReadOnlyList<EmailAddressInput>? cc, IReadOnlyList<EmailAddressInput>? bcc)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        List<EmailAddress> List(IReadOnlyList<EmailAddressInput>? inputs, string field)
        {
            var result = new List<EmailAddress>();
            foreach (var input in inputs ?? [])
            {
                if (input is null || string.IsNullOrWhiteSpace(input.Email)) continue;
                if (!TryAddress(input.Email, out var address))
                    throw ApiException.Validation(field, $"Indirizzo email non valido: {input.Email.Trim()}");
                if (seen.Add(address)) result.Add(new EmailAddress(input.Name?.Trim() ?? "", address));
            }
            return result;
        }
        var recipients = new Recipients(List(to, "to"), List(cc, "cc"), List(bcc, "bcc"));
        if (recipients.Count == 0) throw ApiException.Validation("to", "Indicare almeno un destinatario.");
        if (recipients.Count > MaxRecipients)
            throw ApiException.Validation("to", $"Troppi destinatari: al massimo {MaxRecipients} per email.");
        return recipients;
    }

    /// <summary>Refuses more than <see cref="MaxAttachmentBytes"/> (one file or the sum of all).</summary>
    public static void ValidateAttachmentSize(long bytes)
    {
        if (bytes > MaxAttachmentBytes)
            throw ApiException.Validation("allegati", "Gli allegati superano la dimensione massima consentita (25 MB).");
    }

    /// <summary>The reply-to setting (one or more addresses) as bare addresses; what does not parse is left out.</summary>
    public static IReadOnlyList<string> ReplyTo(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return [];
        return value.Split([';', ','], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(part => TryAddress(part, out var address) ? address : null)
            .OfType<string>()
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// The name the user gave an attachment, file name only, keeping the extension of the stored
    /// file; a blank name keeps the stored one.
    /// </summary>
    public static string AttachmentName(string? requested, string original)
    {
        var name = Path.GetFileName((requested ?? "").Trim()).Trim();
        if (name.Length == 0) return original;
        var ext = Path.GetExtension(original);
        return ext.Length == 0 || name.EndsWith(ext, StringComparison.OrdinalIgnoreCase) ? name : name + ext;
    }

    /// <summary>
    /// Pulls the images embedded as data: URIs out of the HTML: each becomes an inline image and its
    /// src a cid: reference to it. An image whose base64 does not decode stays as it is.
    /// </summary>
    public static (string Html, IReadOnlyList<InlineImage> Images) ExtractInlineImages(string? html)
    {
        var images = new List<InlineImage>();
        var rewritten = DataImage.Replace(html ?? "", match =>
        {
            byte[] bytes;
            try { bytes = Convert.FromBase64String(match.Groups[4].Value); }
            catch (FormatException) { return match.Value; }
            var contentId = MimeUtils.GenerateMessageId();
            images.Add(new InlineImage(contentId, "image", match.Groups[3].Value.ToLowerInvariant(), bytes));
            return match.Groups[1].Value + match.Groups[2].Value + "cid:" + contentId + match.Groups[2].Value;
        });
        return (rewritten, images);
    }
}
