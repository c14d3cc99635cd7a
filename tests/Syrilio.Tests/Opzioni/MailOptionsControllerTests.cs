/*
 * Tests `MailOptionsController` against `FakeDb` result queues. It covers loading a user's mail
 * settings with company fallbacks, refusing saves on missing rights, bad ports or stale versions,
 * and how a blank password is resolved when saving. `Controller` signs the request with the given
 * kord and grants. `Company` and `Employee` are canned rows for the company settings and the
 * employee's from address.
 */
using System.Net;
using Syrilio.Opzioni;
using Syrilio.Tests.Support;
using Xunit;

namespace Syrilio.Tests.Opzioni;

public class MailOptionsControllerTests
{
    static MailOptionsController Controller(FakeDb db, int kord = 1, string grants = "EU") =>
        new(Signed.As(kord, grants), new MailOptionsRepository(db), null!);

    /// <summary>
    /// The company has an SMTP password but no IMAP password, which the loaded options report as
    /// configured and not configured.
    /// </summary>
    static readonly System.Data.DataTable Company = FakeDb.Rows("HOST,PORT,IS_ANONYMOUS,SMTP_PASSWORD,IMAP_HOST,IMAP_PORT,IMAP_PASSWORD,REPLY_TO",
        ["mail.ditta.it", 587, "n", "C1", "imap.ditta.it", 143, null, null]);
    static readonly System.Data.DataTable Employee = FakeDb.Rows("FromAddress", ["rossi@ditta.it"]);

    /// <summary>
    /// Only host, port, version and the copy flag vary. The password fields are left blank, so
    /// saving must decide which stored secret to keep.
    /// </summary>
    static MailOptionsForm Form(string? host, int? port, string version = "", bool copy = false) =>
        new("rossi@ditta.it", null, false, host, port, false, "rossi", "", null, null, null, "imap.altro.it", 993, null, null,
            null, null, null, null, copy, version);

    [Fact]
    public void A_user_without_own_settings_gets_the_company_ones_and_his_employee_address()
    {
        // The user query returns no row, so SMTP host and port come from the company, the from
        // address comes from the employee, and `UsesCompanyDefaults` is true.
        var o = Controller(new FakeDb().Then(FakeDb.Rows("ID_UTENTE"), Company, Employee)).LoadUser(7);
        Assert.Equal(("rossi@ditta.it", "mail.ditta.it", 587, true, false, true), (o.FromAddress, o.SmtpHost, o.SmtpPort, o.SmtpPasswordConfigured, o.ImapPasswordConfigured, o.UsesCompanyDefaults));
    }

    /// <summary>
    /// Grants "E" lack U and give 403. Port 70000 is out of range and names the field "smtpPort". A
    /// blank host skips the port check, so the stale "old" version then gives 409. Kord 3 saves the
    /// company settings and also fails on the version.
    /// </summary>
    [Theory]
    [InlineData(1, "E", "mail", 25, "403")]
    [InlineData(1, "EU", "mail", 70000, "smtpPort")]
    [InlineData(1, "EU", " ", 0, "409")]   // without a host any port passes; the version is checked
    [InlineData(3, "EU", "mail", 25, "409")]
    public void Saving_needs_update_a_valid_port_and_the_version_that_was_read(int kord, string grants, string host, int port, string outcome)
    {
        var db = new FakeDb { Transactions = true }.Then(0, 0, 0, FakeDb.Rows("ID_UTENTE"), Company, Employee);
        var controller = Controller(kord == 3 ? new FakeDb { Transactions = true }.Then(0, Company) : db, kord, grants);
        var e = Signed.Fails(() => { if (kord == 3) controller.SaveCompany(Form(host, port, "old")); else controller.SaveUser(7, Form(host, port, "old")); });
        if (outcome == "409") Assert.Equal(HttpStatusCode.Conflict, e.Status);
        else if (outcome == "403") Assert.Equal(HttpStatusCode.Forbidden, e.Status);
        else Assert.Equal(outcome, e.Field);
        // A refused save writes nothing to the user database.
        Assert.DoesNotContain(db.Log, l => l.Sql.TrimStart().StartsWith("UPDATE"));
    }

    [Fact]
    public void A_blank_password_takes_the_company_secret_for_the_same_host_else_keeps_the_user_one()
    {
        // The version is taken from a real load, so the save passes the concurrency check.
        var own = FakeDb.Rows("ID_UTENTE,HOST,PORT,SMTP_PASSWORD,IMAP_HOST,IMAP_PASSWORD", [7, "vecchio.it", 25, "U1", "imap.altro.it", "U2"]);
        var version = Controller(new FakeDb().Then(own, Employee)).LoadUser(7).Version;
        // The company host differs in case and surrounding spaces, yet still counts as the same
        // host as the form's. The SMTP secret therefore becomes C1. The IMAP host differs, so the
        // user's U2 is kept.
        var company = FakeDb.Rows("HOST,SMTP_PASSWORD,IMAP_HOST,IMAP_PASSWORD", [" MAIL.ditta.it ", "C1", "imap.ditta.it", "C2"]);
        var db = new FakeDb { Transactions = true }.Then(0, 0, 0, own, Employee, 1, FakeDb.Rows("SMTP_PASSWORD,IMAP_PASSWORD", ["U1", "U2"]), company, 1);
        Controller(db).SaveUser(7, Form("mail.ditta.it", 587, version, copy: true));
        var write = db.Log[^1].Args;
        Assert.Equal(("C1", "U2", "rossi@ditta.it"), (write["smtpPassword"], write["imapPassword"], db.Log[5].Args["fromAddress"]));
    }

    [Theory]
    [InlineData("mail.ditta.it", "mail.ditta.it", "altro.it", false)]            // the user moves to another host
    [InlineData("vecchio.ditta.it", "mail.ditta.it", "vecchio.ditta.it", true)]  // the company moved, the user did not
    public void A_copied_company_secret_stays_only_with_the_host_it_was_saved_for(string userHost, string companyHost, string host, bool kept)
    {
        // The stored SMTP secret equals the company's C1. It is kept only while the form's host
        // equals the host the user saved it for. When the user changes host, it is dropped, even
        // if the new host matches the company's. When only the company moved, it stays.
        var own = FakeDb.Rows("ID_UTENTE,HOST,PORT,SMTP_PASSWORD,IMAP_HOST,IMAP_PASSWORD", [7, userHost, 25, "C1", "imap.altro.it", "U2"]);
        var version = Controller(new FakeDb().Then(own, Employee)).LoadUser(7).Version;
        var company = FakeDb.Rows("HOST,SMTP_PASSWORD,IMAP_HOST,IMAP_PASSWORD", [companyHost, "C1", "imap.ditta.it", "C2"]);
        var db = new FakeDb { Transactions = true }.Then(0, 0, 0, own, Employee, 1,
            FakeDb.Rows("HOST,SMTP_PASSWORD,IMAP_HOST,IMAP_PASSWORD", [userHost, "C1", "imap.altro.it", "U2"]), company, 1);
        Controller(db).SaveUser(7, Form(host, 587, version));
        Assert.Equal((kept, "U2"), (Equals(db.Log[^1].Args["smtpPassword"], "C1"), db.Log[^1].Args["imapPassword"]));
    }
}
