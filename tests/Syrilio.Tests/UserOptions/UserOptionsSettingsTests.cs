/*
 * Exercises the refresh and company-signature endpoints of UserOptionsController over a scripted
 * database. It reads defaults when no row exists and saves only with valid minutes and the version
 * last read. It also checks a signature preview whose placeholders are filled with HTML-encoded
 * values, and that saving the company signature is forbidden.
 */
using System.Net;
using Syrilio.Tests.Support;
using Syrilio.UserOptions;
using Xunit;

namespace Syrilio.Tests.UserOptions;

public class UserOptionsSettingsTests
{
    static UserOptionsController Controller(FakeDb db) => new(Signed.As(1, "E"), new UserOptionsRepository(db), null!, null!, null!);
    static System.Data.DataTable Refresh(params object?[][] rows) => FakeDb.Rows("Enabled,Minutes", rows);

    [Theory]
    [InlineData(0, false, "minutes")]
    [InlineData(15, false, "409")]
    [InlineData(15, true, "saved")]
    public void Refresh_settings_default_without_a_row_and_save_against_the_version_read(int minutes, bool sameVersion, string outcome)
    {
        // An empty table stands for no stored row, for which enabled with 30 minutes is expected.
        var read = Controller(new FakeDb().Then(Refresh())).Refresh();
        Assert.Equal((true, 30), (read.Enabled, read.Minutes));

        // Results are consumed in order: the third logged command carries the enabled and minutes
        // parameters, and the last table is what the save reads back.
        var db = new FakeDb { Transactions = true }.Then(Refresh(), 1, 1, Refresh(["N", 15]));
        var input = new RefreshSettings(false, minutes, sameVersion ? read.Version : "old");
        if (outcome == "saved")
        {
            var saved = Controller(db).SaveRefresh(input);
            Assert.Equal((false, 15), (saved.Enabled, saved.Minutes));
            Assert.NotEqual(read.Version, saved.Version);
            Assert.Equal(("N", 15), ((string)db.Log[2].Args["enabled"]!, (int)db.Log[2].Args["minutes"]!));
        }
        else
        {
            // Minutes of 0 is refused on the minutes field and a stale version with status 409,
            // and neither case logs an UPDATE.
            var e = Signed.Fails(() => Controller(db).SaveRefresh(input));
            Assert.Equal(outcome, outcome == "409" ? ((int)e.Status).ToString() : e.Field);
            Assert.DoesNotContain(db.Log, l => l.Sql.StartsWith("UPDATE"));
        }
    }

    [Fact]
    public void Company_signature_preview_fills_the_placeholders_encoded_and_its_save_is_refused()
    {
        // The four scripted results answer the preview's commands in order. The expected output
        // shows each inserted value HTML-encoded, so "A & B" appears as "A &amp; B".
        var db = new FakeDb().Then(1, FakeDb.Rows("Html,Company", ["<html><body>[2] - [1] &lt;[3]&gt;</body></html>", "N"]), "A & B",
            FakeDb.Rows("Name,Email", ["Rossi <x>", "r@ditta.it"]));
        var preview = Controller(db).CompanySignature();
        Assert.Equal("Rossi &lt;x&gt; - A &amp; B &lt;r@ditta.it&gt;", preview.Html);
        // The save is refused with Forbidden even with nothing scripted, so no command is needed
        // before the refusal.
        Assert.Equal(HttpStatusCode.Forbidden, Signed.Fails(() => Controller(new FakeDb()).SaveCompanySignature(new("x", false, ""))).Status);
    }
}
