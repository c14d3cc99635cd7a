/*
 * Tests MailConnectionTester against the stub mail server. Each test kind connects with the given
 * credentials, but only the "mail" kind delivers a message, and a blank host skips the test.
 * ApplyDraft decides which password a draft form is tested with.
 */
using Syrilio.Opzioni;
using Syrilio.Stubs.Mail;
using Xunit;

namespace Syrilio.Tests.Email;

public class MailConnectionTesterTests
{
    [Theory]
    [InlineData("smtp", "Connessione SMTP riuscita.")]
    [InlineData("imap", "Connessione IMAP riuscita. Le email inviate saranno copiate in \"Sent\".")]
    [InlineData("mail", "Mail di test inviata.")]
    public async Task Each_test_kind_reaches_the_server(string kind, string message)
    {
        using var server = new MailServerStub("ufficio", "segreta");
        var result = await MailConnectionTester.TestSettings(
            MailTestSettings.For(server, "ufficio", "segreta"), kind, "collega@ditta.it", CancellationToken.None);
        Assert.Equal(message, result);
        // Only the mail test sends to the recipient; the SMTP and IMAP tests only connect.
        Assert.Equal(kind == "mail" ? 1 : 0, server.Received.Count);
    }

    [Fact]
    public async Task Without_a_host_nothing_is_tested()
    {
        using var server = new MailServerStub();
        // A host of only spaces counts as no host.
        var settings = MailTestSettings.For(server) with { SmtpHost = " " };
        var outcome = MailOptionsController.Outcome("smtp",
            await MailConnectionTester.TestSettings(settings, "smtp", null, CancellationToken.None));
        Assert.True(outcome.Skipped);
    }

    [Theory]
    [InlineData("mail.ditta.it", "", "salvata")]
    [InlineData("MAIL.ditta.it ", "", "salvata")]
    [InlineData("altro.ditta.it", "", "")]
    [InlineData("altro.ditta.it", "nuova", "nuova")]
    public void A_blank_draft_password_keeps_the_saved_one_only_for_the_same_host(string host, string typed, string expected)
    {
        using var server = new MailServerStub();
        // The saved settings hold host mail.ditta.it and password "salvata". A blank typed
        // password reuses it when the draft host matches after trimming and ignoring case;
        // otherwise it stays blank, and a typed password always wins.
        var saved = MailTestSettings.For(server) with { SmtpHost = "mail.ditta.it", SmtpPassword = "salvata" };
        var draft = new MailOptionsForm("ufficio@ditta.it", null, false, host, 587, false, "ufficio", typed, null, null, null,
            null, null, null, null, null, null, null, null);
        Assert.Equal(expected, MailConnectionTester.ApplyDraft(saved, draft).SmtpPassword);
    }
}
