/*
 * Tests the pure rules for incoming mail. A part is blocked first by size and then by extension. A
 * message is listed with its attachments, and already-archived ones are marked. The dedupe key
 * falls back from the Message-ID to the subject plus the received time.
 */
using Syrilio.PostaInArrivo;
using Xunit;

namespace Syrilio.Tests.PostaInArrivo;

public class PostaRulesTests
{
    /// <summary>
    /// The limit is 1 MiB, and only pdf and eml are allowed.
    /// </summary>
    static readonly PostaLimits Limits = new(1048576, ["pdf", "eml"]);

    /// <summary>
    /// Exactly 1048576 bytes passes and one byte more is blocked. The uppercase "PDF" passes, so
    /// the extension match ignores case. A name with no dot gets its own reason.
    /// </summary>
    [Theory]
    [InlineData("fattura.PDF", 1048576L, null)]
    [InlineData("fattura.pdf", 1048577L, "Supera la dimensione massima consentita (1 MB)")]
    [InlineData("foto.jpg", 10L, "Tipo di file non ammesso (jpg)")]
    [InlineData("LEGGIMI", 10L, "File senza estensione: tipo di file non ammesso")]
    public void A_part_is_blocked_by_size_before_type(string name, long bytes, string? reason)
        => Assert.Equal(reason, PostaRules.Blocco(name, bytes, Limits));

    [Fact]
    public void An_archived_attachment_is_not_selectable_again()
    {
        // The archived name " FATTURA.pdf " still matches fattura.pdf, despite the spaces and
        // case. The message itself is listed first as Ordine.eml.
        var parts = PostaRules.Parts("Ordine", 500, [new PostaAttachment("fattura.pdf", 100), new PostaAttachment("foto.jpg", 100)],
            [new PostaArchived(PostaRules.TipoAllegato, " FATTURA.pdf ", "Clienti e fornitori")], Limits);
        Assert.Equal(["Ordine.eml", "fattura.pdf", "foto.jpg"], parts.Select(p => p.Nome));
        // The archived PDF cannot be selected again. foto.jpg cannot be selected because jpg is
        // outside Limits.
        Assert.Equal([true, false, false], parts.Select(p => p.Selezionabile));
        Assert.Equal("Clienti e fornitori", parts[1].ArchiviataIn);
        Assert.Null(parts[1].Blocco);
    }

    /// <summary>
    /// A blank Message-ID gives "ERR" plus the subject plus the stamp without zero padding. For
    /// example, 2024-03-05 09:07:02 becomes 202435972.
    /// </summary>
    [Theory]
    [InlineData(" <abc@host> ", "Oggetto", "<abc@host>")]
    [InlineData("  ", "Oggetto", "ERROggetto202435972")]
    public void The_dedupe_key_is_the_message_id_or_subject_and_received_stamp(string? messageId, string subject, string key)
        => Assert.Equal(key, PostaRules.MessageKey(messageId, subject, new DateTime(2024, 3, 5, 9, 7, 2)));
}
