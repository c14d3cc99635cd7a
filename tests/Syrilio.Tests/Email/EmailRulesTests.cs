/*
 * Checks EmailRules: parsing a single address, merging the To, Cc and Bcc lists, the limits that
 * refuse a list, the attachment size cap and the name given to a renamed archive attachment.
 */
using Syrilio.Common;
using Syrilio.Email;
using Xunit;

namespace Syrilio.Tests.Email;

public class EmailRulesTests
{
    [Theory]
    [InlineData("Mario Rossi <mario.rossi@ditta.it>", true, "mario.rossi@ditta.it")]
    [InlineData(" mario@ditta.it ", true, "mario@ditta.it")]
    [InlineData("mario", false, "")]
    [InlineData("mario@", false, "")]
    public void An_address_is_one_mailbox_with_a_domain(string text, bool ok, string address)
    {
        // A display-name form yields the bare address and surrounding spaces are trimmed; on
        // failure the out value is the empty string.
        Assert.Equal(ok, EmailRules.TryAddress(text, out var parsed));
        Assert.Equal(address, parsed);
    }

    [Fact]
    public void A_repeated_address_is_sent_once_where_it_first_appears()
    {
        var recipients = EmailRules.ValidateRecipients(
            [new("Mario", "mario@ditta.it"), new("", " ")], [new("", "MARIO@ditta.it"), new("", "anna@ditta.it")], null);
        Assert.Equal(2, recipients.Count);
        Assert.Equal("Mario", recipients.To.Single().Name);
        Assert.Equal("anna@ditta.it", recipients.Cc.Single().Address);
    }

    [Theory]
    [InlineData(0, null, "to")]
    [InlineData(1, "non-un-indirizzo", "cc")]
    [InlineData(26, null, "to")]
    public void Recipient_lists_are_refused(int count, string? badCc, string field)
    {
        // No To address, one malformed Cc address or 26 To addresses are each refused on the field
        // named.
        var to = Enumerable.Range(1, count).Select(i => new EmailAddressInput("", $"u{i}@ditta.it")).ToList();
        var cc = badCc is null ? [] : new List<EmailAddressInput> { new("", badCc) };
        var ex = Assert.Throws<ApiException>(() => EmailRules.ValidateRecipients(to, cc, []));
        Assert.Equal(field, ex.Field);
    }

    [Theory]
    [InlineData(26214400L, false)]
    [InlineData(26214401L, true)]
    public void Attachments_are_capped_at_25_MB(long bytes, bool refused)
    {
        // 26214400 bytes is exactly 25 × 1024 × 1024 and passes; one byte more is refused.
        var ex = Record.Exception(() => EmailRules.ValidateAttachmentSize(bytes));
        Assert.Equal(refused, ex is ApiException);
    }

    /// <summary>
    /// A bare name gets the original's extension, a folder path is stripped while the given
    /// extension is kept, and a blank name falls back to the original.
    /// </summary>
    [Theory]
    [InlineData("Offerta", "doc12.pdf", "Offerta.pdf")]
    [InlineData("cartella/Offerta.PDF", "doc12.pdf", "Offerta.PDF")]
    [InlineData("  ", "doc12.pdf", "doc12.pdf")]
    public void A_renamed_archive_attachment_keeps_its_type(string requested, string original, string expected)
        => Assert.Equal(expected, EmailRules.AttachmentName(requested, original));
}
