/*
 * Tests the static MessaggiPolicy rules: the warning or refusal when the main document is
 * obsolete, which toolbar buttons are enabled per box, which links need a visibility check, and
 * which recipients are not authorized. It also tests MessaggiRules.RequireCompose on empty input.
 */
using Syrilio.Common;
using Syrilio.Messaggi;
using Xunit;

namespace Syrilio.Tests.Messaggi;

public class MessaggiPolicyTests
{
    [Theory]
    [InlineData(false, true, null)]
    [InlineData(true, true, MessaggiPolicy.ObsoleteWarning)]
    public void Obsolete_main_document_opens_with_a_warning_with_pers2(bool obsoleto, bool pers2, string? warning)
    {
        var asked = false;
        // The pers2 callback sets asked, so the test sees that the right is looked up only for an
        // obsolete document.
        Assert.Equal(warning, MessaggiPolicy.ObsoleteOpenWarning(obsoleto, () => (asked = true) && pers2));
        Assert.Equal(obsoleto, asked);
    }

    [Fact]
    public void Obsolete_main_document_is_refused_without_pers2()
    {
        // Obsolete without pers2 throws ObsoleteRefused instead of warning.
        var e = Assert.Throws<ApiException>(() => MessaggiPolicy.ObsoleteOpenWarning(true, () => false));
        Assert.Equal(MessaggiPolicy.ObsoleteRefused, e.Message);
    }

    [Theory]
    [InlineData(MessaggiBox.Ricevuti, true, false, true, true, true, true)]
    [InlineData(MessaggiBox.Inviati, false, false, true, false, true, true)]
    [InlineData(MessaggiBox.DiscussioniAperte, true, false, false, false, false, true)]
    [InlineData(MessaggiBox.DiscussioniAperte, true, true, true, false, false, true)]
    public void Toolbar_follows_box_selection_and_discussion_right(MessaggiBox box, bool read, bool canCreate,
        bool @new, bool reply, bool forward, bool delete)
    {
        var t = MessaggiPolicy.Toolbar(box, true, read, canCreate);
        // Reply and ReplyAll always match, and Refresh is always on. In open discussions, New
        // follows canCreate, while reply and forward stay off.
        Assert.Equal((@new, reply, reply, forward, true, delete), (t.New, t.Reply, t.ReplyAll, t.Forward, t.Refresh, t.Delete));
    }

    [Theory]
    [InlineData(true, false, false)]
    [InlineData(false, true, false)]
    [InlineData(false, false, true)]
    public void Only_links_neither_inherited_nor_trusted_are_checked(bool inherited, bool trusted, bool check)
    {
        // Builds the set with the link (5, 120) or an empty set.
        HashSet<(int, int)> Set(bool has) => has ? [(5, 120)] : [];
        Assert.Equal(check, MessaggiPolicy.LinkNeedsVisibilityCheck((5, 120), Set(inherited), Set(trusted)));
    }

    [Fact]
    public void Recipients_must_be_eligible_or_already_in_the_source_discussion()
        => Assert.Equal([9], MessaggiPolicy.UnauthorizedRecipients([1, 2, 9, 9], new HashSet<int> { 1 }, new HashSet<int> { 2 }));

    [Theory]
    [InlineData(new int[0], "Oggetto", "destinatari")]
    [InlineData(new[] { 3 }, " ", "testo")]
    public void Compose_without_recipients_or_content_is_refused(int[] recipients, string oggetto, string field)
    {
        // No recipients fails on "destinatari". A blank subject with no body fails on "testo".
        var e = Assert.Throws<ApiException>(() => MessaggiRules.RequireCompose(recipients, oggetto, null));
        Assert.Equal(field, e.Field);
    }
}
