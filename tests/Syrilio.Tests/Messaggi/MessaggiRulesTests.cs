/*
 * Tests the static MessaggiRules: trimming the notification feed, seeding reply recipients,
 * converting an HTML body to stored RTF, and rejecting an attachment whose content cannot be
 * decoded.
 */
using Syrilio.Common;
using Syrilio.Messaggi;
using Xunit;

namespace Syrilio.Tests.Messaggi;

public class MessaggiRulesTests
{
    private static MessaggioRow Row(int id) => new(id, 1, "Mittente", "Oggetto", DateTime.Today, "", false, false, 0, 0, false, false, 0);

    /// <summary>
    /// With max 2, two of the three messages are kept. When off, none are. Max 5 still yields only
    /// the three present. Display seconds 7 passes through.
    /// </summary>
    [Theory]
    [InlineData(true, 2, true, 2, 1)]
    [InlineData(false, 2, true, 0, 1)]
    [InlineData(true, 5, false, 3, 0)]
    public void Notification_feed_follows_the_user_options(bool notifyMessages, int max, bool notifyDiscussions, int messages, int discussions)
    {
        var feed = MessaggiRules.Feed(notifyMessages, max, notifyDiscussions, 7, [Row(1), Row(2), Row(3)], [Row(4)]);
        Assert.Equal((messages, discussions, 7), (feed.Messaggi.Count, feed.Discussioni.Count, feed.DisplaySeconds));
    }

    /// <summary>
    /// User 1, sender 2, recipients [1, 3, 2]: reply gives [2], replyAll gives [2, 3] with the user
    /// left out, and forward starts empty.
    /// </summary>
    [Theory]
    [InlineData("reply", new[] { 2 })]
    [InlineData("replyAll", new[] { 2, 3 })]
    [InlineData("forward", new int[0])]
    public void Reply_seed_addresses_the_sender_or_everyone_but_the_user(string mode, int[] expected)
        => Assert.Equal(expected, MessaggiRules.SeedRecipients(MessaggiRules.ParseSeedMode(mode), 1, 2, [1, 3, 2]));

    [Fact]
    public void Unknown_seed_mode_is_refused()
        => Assert.Equal("mode", Assert.Throws<ApiException>(() => MessaggiRules.ParseSeedMode("print")).Field);

    [Theory]
    [InlineData("ul")]
    [InlineData("ol")]
    public void Text_after_a_list_is_stored_apart_from_the_last_item(string list)
    {
        var (_, rtf) = MessaggiRules.StoredBody($"<{list}><li>Aula 1</li></{list}><p>20 posti</p>");
        // The paragraph after the list must start after a \par rather than join the last item.
        Assert.Contains(@"Aula 1\par 20 posti", rtf);
    }

    /// <summary>
    /// An address or link in angle brackets stays literal text. &lt;br/&gt; becomes \line, and the
    /// attributed &lt;p&gt; tag is dropped.
    /// </summary>
    [Theory]
    [InlineData("Scrivi a Mario <mario@example.com>", "Scrivi a Mario <mario@example.com>")]
    [InlineData("Vedi <https://example.com/a>", "Vedi <https://example.com/a>")]
    [InlineData("uno<br/>due", @"uno\line due")]
    [InlineData("<p class=\"a\">uno", @"\f0 uno}")]
    public void Address_in_angle_brackets_is_stored_as_text_and_a_tag_is_not(string testo, string stored)
        => Assert.Contains(stored, MessaggiRules.StoredBody(testo).Rtf);

    [Fact]
    public void Attachment_with_bad_content_is_refused()
        => Assert.Equal("allegati", Assert.Throws<ApiException>(() => MessaggiRules.Attachment(new("a.txt", "%%"))).Field);
}
