/*
 * Drives sending mail through EmailController and the incoming box through PostaController, with
 * FakeDb answering the SQL in queue order and the stub server receiving SMTP and IMAP traffic.
 * Sending checks the module right first, then the JSON payload and its app, then the recipients.
 * The inbox needs the Pers5 grant and a mailbox of the user's own, and it marks messages already
 * archived. The rich-text conversions fail with a code when the right, the target column or
 * pending rows are lacking.
 */
using System.Net;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Primitives;
using MimeKit;
using Syrilio.Email;
using Syrilio.Messaggi;
using Syrilio.Opzioni;
using Syrilio.PostaInArrivo;
using Syrilio.Progetti;
using Syrilio.Stubs.Mail;
using Syrilio.Tests.Support;
using Syrilio.Upgrade;
using Xunit;
using static Syrilio.Tests.Signed;

namespace Syrilio.Tests.Email;

// Sending mail and the incoming box through their controllers, the SQL answered by FakeDb, the
// mail servers by the stand-in.
public class MailControllersTests
{
    /// <summary>
    /// The user holds the given grant on module 4, or none for an empty string, and the request
    /// form carries the payload field that the send action reads.
    /// </summary>
    static EmailController Email(FakeDb db, string grants, string payload)
    {
        var current = Http.Current(Http.Context(Http.Rossi), new Privs().Grant(4, grants == "" ? [] : [grants]));
        var service = new EmailService(current, new MailConnectionTester(db), new EmailRepository(db), null!, null!, null!, null!, null!);
        var http = Http.Context(Http.Rossi);
        http.Request.Form = new FormCollection(new Dictionary<string, StringValues> { ["payload"] = payload });
        return new EmailController(service, new EmailRepository(db), current, null!) { ControllerContext = new() { HttpContext = http } };
    }

    /// <summary>
    /// The subject carries surrounding spaces, which the sent mail trims.
    /// </summary>
    const string Payload = """{"kordApp":4,"to":[{"name":"Cliente","email":"cliente@esempio.it"}],"cc":[],"bcc":[],"subject":" Offerta ","html":"<p>Salve</p>"}""";

    [Fact]
    public async Task A_mail_is_sent_with_the_user_account_and_identity()
    {
        using var server = new MailServerStub();
        var db = new FakeDb().Then(
            FakeDb.Rows("HOST,PORT,IS_ANONYMOUS,USE_SMTP_ONLY,SMTP_USE_TLS", [server.Host, server.SmtpPort.ToString(), "Y", "Y", "NONE"]),
            "rossi@ditta.it",                                         // the user's sender address
            FakeDb.Rows("DESCR_UTENTE,E_MAIL", [" Mario Rossi ", "rossi@ditta.it"]),
            "Ditta", 0, 0);                                           // company name; no signature columns
        // The route app 4 matches the payload's kordApp.
        var result = await Email(db, "EMAIL", Payload).Send(4, CancellationToken.None);

        Assert.Equal(("Email inviata.", 1), (result.Message, result.Recipients));
        var mail = MimeMessage.Load(new MemoryStream(Assert.Single(server.Received).Raw));
        // The sender name is the user's DESCR_UTENTE with its spaces trimmed, and the subject is
        // trimmed too.
        Assert.Equal(("Mario Rossi", "rossi@ditta.it", "Offerta"), (mail.From.Mailboxes.Single().Name, mail.From.Mailboxes.Single().Address, mail.Subject));
        // The first query, for the SMTP settings, binds the current user's id 5.
        Assert.Equal(5, db.Log[0].Args["userId"]);
    }

    [Theory]
    [InlineData("", Payload, "403")]
    [InlineData("EMAIL", "{", "payload")]                                  // not JSON
    [InlineData("EMAIL", """{"kordApp":5,"to":[],"cc":[],"bcc":[],"subject":"","html":""}""", "payload")]   // another app
    [InlineData("EMAIL", """{"kordApp":4,"to":[],"cc":[],"bcc":[],"subject":"","html":""}""", "to")]        // nobody to send to
    public async Task Send_checks_the_right_then_the_payload_then_the_recipients(string grants, string payload, string outcome)
    {
        // With no grant the refusal is a 403; otherwise the field names the check that failed, and
        // a payload for app 5 fails on payload because the route is app 4.
        var e = await Assert.ThrowsAsync<Syrilio.Common.ApiException>(() => Email(new FakeDb(), grants, payload).Send(4, CancellationToken.None));
        if (outcome == "403") Assert.Equal(HttpStatusCode.Forbidden, e.Status);
        else Assert.Equal(outcome, e.Field);
    }

    // ---- Incoming mail ----

    static MimeMessage Mail(string id, string subject)
    {
        var m = new MimeMessage { Subject = subject, MessageId = id, Body = new TextPart("plain") { Text = "x" } };
        m.From.Add(new MailboxAddress("Fornitore", "a@fornitore.it"));
        return m;
    }

    /// <summary>
    /// The user holds the grants on module 10. The settings callback gives the stub's credentials,
    /// or null when no server is passed, and the limits allow 1 MiB attachments of type pdf only.
    /// </summary>
    static PostaController Posta(MailServerStub? server, FakeDb db, string grants) => new(new PostaService(
        As(10, grants), new PostaAccess(Grants(new() { [10] = grants }), db), new PostaImap(), new PostaRepository(db), null!,
        _ => Task.FromResult<UserMailConnectionSettings?>(server is null ? null : MailTestSettings.For(server, "ufficio", "segreta")),
        () => new PostaLimits(1 << 20, ["pdf"]), null!, (_, _) => false));

    [Fact]
    public async Task The_inbox_lists_the_mail_and_marks_what_is_already_archived()
    {
        using var server = new MailServerStub("ufficio", "segreta");
        server.Deliver("INBOX", Mail("a1@fornitore.it", "Ordine"));
        server.Deliver("INBOX", Mail("a2@fornitore.it", "Fattura"));
        // The first answer, 1, lets the mailbox check pass; the archived row's key is the first
        // message's Message-ID in angle brackets.
        var db = new FakeDb().Then(1, FakeDb.Rows("Chiave,Tipo,Allegato,Kord,ItemId,Descr", ["<a1@fornitore.it>", "E", "", 5, 3, "ACME"]));

        var page = await Posta(server, db, "5").List(0, 10, null, CancellationToken.None);

        // The later delivery comes first, and only the message whose id matches the archived key
        // is marked.
        Assert.Equal([("Fattura", false), ("Ordine", true)], page.Messaggi.Select(m => (m.Oggetto, m.Archiviata)));
        Assert.Equal(5, db.Log[0].Args["userId"]);
    }

    [Theory]
    [InlineData("", true, 0)]       // no Pers5: refused before any query
    [InlineData("5", false, 1)]     // no mailbox of one's own
    public async Task The_inbox_needs_pers5_and_an_own_mailbox(string grants, bool hasImap, int queries)
    {
        var db = new FakeDb().Then(hasImap ? 1 : 0);
        var e = await Assert.ThrowsAsync<Syrilio.Common.ApiException>(() => Posta(null, db, grants).Unread(CancellationToken.None));
        // Without grants the refusal costs no query; with grant 5, only the mailbox query runs
        // before the 403.
        Assert.Equal((HttpStatusCode.Forbidden, queries), (e.Status, db.Log.Count));
    }

    // ---- Rich-text conversions of message texts and project notes ----

    [Theory]
    [InlineData("messaggi", "E", 2, 1, "FORBIDDEN")]
    [InlineData("messaggi", "U", 1, 1, "HTML_COLUMN_MISSING")]
    [InlineData("messaggi", "U", 2, 0, "ALREADY_DONE")]
    [InlineData("progetti", "E", 2, 1, "FORBIDDEN")]
    [InlineData("progetti", "U", 2, 0, "ALREADY_DONE")]
    public void Conversions_need_update_a_target_column_and_pending_rows(string module, string grants, int columns, int pending, string code)
    {
        // For messaggi the first answer is the count of HTML columns found and the second the
        // pending rows; for progetti both answers are the pending count.
        var rtf = new RtfUpgradeRepository(new FakeDb().Then(module == "messaggi" ? columns : pending, pending));
        Func<IActionResult> convert = module == "messaggi"
            ? new MessaggioTestoHtmlController(rtf, null!, As(10, grants)).Convert
            : new ProgettoNoteHtmlController(rtf, null!, As(38, grants)).Convert;
        Assert.Equal(code, Fails(() => convert()).Code);
    }
}
