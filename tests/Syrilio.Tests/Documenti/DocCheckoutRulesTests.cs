/*
 * Covers checkout rules: which checkouts count as browser edits, that the downgrade and check-in
 * statements have balanced parentheses, and the plan for when a public PDF is made automatically.
 */
using Syrilio.Documenti;
using Syrilio.Documenti.Archivio;
using Syrilio.Tests.Support;
using Xunit;

namespace Syrilio.Tests.Documenti;

public class DocCheckoutRulesTests
{
    /// <summary>
    /// web qualifies, but web-dl and a desktop name do not; ".DOCX" passes, so case and a leading
    /// dot are ignored, and pdf does not.
    /// </summary>
    [Theory]
    [InlineData("web", ".DOCX", true)]
    [InlineData("web-dl", "docx", false)]   // a download checkout holds the lock but is no browser edit
    [InlineData("web", "pdf", false)]
    [InlineData("PC-UFFICIO", "docx", false)]
    public void Only_a_browser_checkout_of_an_editable_file_is_an_OnlyOffice_edit(string computer, string ext, bool expected) =>
        Assert.Equal(expected, DocRevisionCheckout.IsOnlyOfficeEdit(computer, ext));

    [Fact]
    public void The_web_checkout_downgrade_and_check_in_queries_close_every_parenthesis()
    {
        // Two null answers mean the caller owns no checkout, so both calls report NotOwned.
        var db = new FakeDb { Transactions = true }.Then(null, null);
        var repo = new DocArchivioRepository(db);
        Assert.Equal(DocCheckoutStatus.NotOwned, repo.DowngradeCheckoutToDownload(4, 5, false).Status);
        Assert.Equal(DocCheckoutStatus.NotOwned, repo.CheckinRevision(4, 5, false, "docx", [1]));
        // Equal counts of '(' and ')' on each logged statement catch SQL left unclosed in either
        // query.
        Assert.All(db.Log, l => Assert.Equal(l.Sql.Count(c => c == '('), l.Sql.Count(c => c == ')')));
    }

    /// <summary>
    /// Without PDF creation or a convertible file the plan is None. Auto-substitution gives
    /// AfterSubstitution only when substitution is allowed, and BeforeApproval otherwise. Asking
    /// for approval as well needs verificaEApprova, or the plan is None.
    /// </summary>
    [Theory]
    [InlineData(true, false, false, true, false, true, DocAutoPdfMoment.BeforeApproval)]
    [InlineData(true, true, false, true, false, true, DocAutoPdfMoment.AfterSubstitution)]
    [InlineData(true, true, false, true, false, false, DocAutoPdfMoment.BeforeApproval)]
    [InlineData(false, false, false, true, false, true, DocAutoPdfMoment.None)]
    [InlineData(true, false, false, false, false, true, DocAutoPdfMoment.None)]
    [InlineData(true, false, false, true, true, true, DocAutoPdfMoment.None)]   // approval asked, type does not verify-and-approve
    [InlineData(true, false, true, true, true, true, DocAutoPdfMoment.BeforeApproval)]
    public void The_public_pdf_is_planned_before_approval_or_after_substitution(bool creazionePdf, bool autoSubstitute,
        bool verificaEApprova, bool convertible, bool requireAlsoApprove, bool canSubstitute, DocAutoPdfMoment expected)
    {
        // Only the flags vary; the approval right, main file 9, docx, 100 and the title stay
        // fixed.
        var src = new DocAutoPdfSource(creazionePdf, autoSubstitute, verificaEApprova, CanApprova: true, MainFileId: 9, "docx", 100, "Titolo");
        Assert.Equal(expected, DocAutoPdfPlan.Decide(src, requireAlsoApprove, convertible, canSubstitute));
    }
}
