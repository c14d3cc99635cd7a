/*
 * Exercises the archive controller and repository on a FakeDb whose queued answers reply, in call
 * order, to the permission checks and queries. Each answer list therefore also fixes how many
 * statements a path runs. Every test acts as the same user with privilege 12. Each test asserts
 * the HTTP outcome or result type, then the arguments bound on the logged statements, such as user
 * ids and folder rights. Repository methods for properties, copy sources, revisions and draft
 * distribution are also called directly.
 */
using System.Net;
using Microsoft.AspNetCore.Mvc;
using Syrilio.Common;
using Syrilio.Documenti;
using Syrilio.Documenti.Archivio;
using Syrilio.Tests.Support;
using Xunit;

namespace Syrilio.Tests.Documenti;

/// <summary>The document archive controller: folder and revision jobs after their queries.</summary>
public class DocArchivioControllerTests
{
    /// <summary>
    /// Grants privilege 12 as EXECUTE plus any extra flags such as EXPORT or PRINT; both
    /// repositories share one FakeDb, so all their statements land in one log.
    /// </summary>
    private static DocArchivioController Controller(FakeDb db, params string[] flags) => new(new DocArchivioRepository(db), null!,
        Http.Current(Http.Context(Http.Rossi), new Privs().Grant(12, ["EXECUTE", .. flags])), null!, null!, null!, null!, null!,
        new DocumentiRepository(db), null!, null!);

    /// <summary>
    /// Each answer list ends where the delete stops. A first 0 means no folder (NotFound), and a
    /// second 0 means no managing role (Forbidden). A non-zero third answer means the folder is not
    /// empty (Conflict). The five-answer case reaches the delete.
    /// </summary>
    [Theory]
    [InlineData(new object[] { 0 }, typeof(NotFoundResult), null)]
    [InlineData(new object[] { 1, 0 }, null, HttpStatusCode.Forbidden)]
    [InlineData(new object[] { 1, 1, 2 }, null, HttpStatusCode.Conflict)]
    [InlineData(new object[] { 1, 1, 0, 1, 1 }, typeof(NoContentResult), null)]
    public void An_empty_folder_is_deleted_by_whoever_manages_it(object[] answers, Type? result, HttpStatusCode? refused)
    {
        var db = new FakeDb { Transactions = true }.Then(answers);
        var c = Controller(db);
        // Refusals come as an ApiException carrying the status; the other cases return an action
        // result.
        if (refused is { } status) Assert.Equal(status, Assert.Throws<ApiException>(() => c.DeleteCartella(3)).Status);
        else Assert.IsType(result!, c.DeleteCartella(3));
        // Matching counts prove that the call stops right after the answer that decides it.
        Assert.Equal(answers.Length, db.Log.Count);
        // The first check binds folder 3 and profId 0.
        Assert.Equal((3, 0), ((int)db.Log[0].Args["idCartella"]!, (int)db.Log[0].Args["profId"]!));
    }

    [Fact]
    public void A_revision_file_is_downloaded_with_a_viewing_role_and_the_export_right()
    {
        // 1 passes the viewing-role check, then comes the revision's file row (id 70, pdf), then
        // the blob row with IsCompressed N.
        object[] Answers() => [1, FakeDb.Rows("IdFile,Estensione,DescrDocumento,CodDocumento", [70, "pdf", "Procedura", "P-1"]),
            FakeDb.Rows("DOCUMENT,IsCompressed", [new byte[] { 9 }, "N"])];
        // With the role check answering 0, the download is refused before any file query.
        Assert.Equal(HttpStatusCode.Forbidden, Assert.Throws<ApiException>(() => Controller(new FakeDb().Then(0)).DownloadRevisioneFile(4)).Status);
        var noExport = new FakeDb().Then(Answers());
        Assert.Equal(HttpStatusCode.Forbidden, Assert.Throws<ApiException>(() => Controller(noExport).DownloadRevisioneFile(4)).Status);
        // Without EXPORT all three queries still run before the refusal, so the export right is
        // checked after the file is read.
        Assert.Equal(3, noExport.Log.Count);
        var db = new FakeDb().Then(Answers());
        var file = Assert.IsType<FileContentResult>(Controller(db, "EXPORT").DownloadRevisioneFile(4));
        // The download name joins the description and the extension, and pdf maps to
        // application/pdf.
        Assert.Equal(("Procedura.pdf", "application/pdf"), (file.FileDownloadName, file.ContentType));
        // The revision query binds preferPublic as 0, and the blob is read by the file id 70 that
        // the previous row returned.
        Assert.Equal((4, 0, 70), ((int)db.Log[1].Args["idRevisione"]!, (int)db.Log[1].Args["preferPublic"]!, (int)db.Log[2].Args["idFile"]!));
    }

    [Fact]
    public void The_register_print_reads_the_selected_folders()
    {
        // A null answer gives an empty list; with folders 5, 5, 0 passed, the query binds
        // useCartelle as 1 and idCartelle1 as 5.
        var db = new FakeDb().Then(new object?[] { null });
        Assert.Empty(Assert.IsType<List<RegistroRow>>(Assert.IsType<OkObjectResult>(Controller(db, "PRINT").StampaRegistro(null, [5, 5, 0])).Value));
        Assert.Equal((1, 5), ((int)db.Log[0].Args["useCartelle"]!, (int)db.Log[0].Args["idCartelle1"]!));
    }

    [Fact]
    public void An_obsolete_document_keeps_a_code_that_an_active_document_also_uses()
    {
        // The row shows folder 3 and state O, followed by answers 0 and 1 for the checks after the
        // read.
        var db = new FakeDb { Transactions = true }.Then(FakeDb.Rows("IdCartella,Stato", [3, "O"]), 0, 1);
        var result = new DocArchivioRepository(db).SaveProprieta(8, new("P-1", "Procedura", null, false, "O", null), 5, true);
        Assert.Equal(DocProprietaStatus.Success, result.Status);
        // The last statement is the document update, so the shared code did not stop the save.
        Assert.StartsWith("UPDATE DOC_DOCUMENTI", db.Log[^1].Sql);
    }

    [Fact]
    public void A_new_document_from_a_template_copies_the_templates_own_file()
    {
        // Revision 9 is flagged as a template with no alternate file, so its own file row (70,
        // docx) and its blob follow.
        var db = new FakeDb().Then(FakeDb.Rows("IdRevisione,Modello,IdFileAlt", [9, "Y", null]),
            FakeDb.Rows("IdFile,Estensione,DescrDocumento,CodDocumento", [70, "docx", "Lettera", "M-1"]), FakeDb.Rows("DOCUMENT,IsCompressed", [new byte[] { 4 }, "N"]));
        var src = new DocArchivioRepository(db).ResolveCopySource(8, 5, false, false, fromModello: true);
        // ExtWithDot carries the leading dot, and the file query is bound to the template's
        // revision 9.
        Assert.Equal((DocCopySourceStatus.Ok, ".docx", 9), (src.Status, src.ExtWithDot, (int)db.Log[1].Args["idRevisione"]!));
        // The file query takes the revision's main file column as IdFile.
        Assert.Contains("DR.ID_DOC_FILE AS IdFile", db.Log[1].Sql);
    }

    [Fact]
    public void A_plain_revision_of_a_document_whose_type_keeps_no_file_is_created_without_one()
    {
        // In order: the document row (folder 3, type 2), a passing 1, a null, the type's location
        // row with GestioneFile N, two nulls, new revision id 50 and a final 1.
        var db = new FakeDb { Transactions = true }.Then(FakeDb.Rows("IdCartella,IdTipo", [3, 2]), 1, null,
            FakeDb.Rows("IdUbicazione,GestioneFile", [1, "N"]), null, null, 50, 1);
        var result = new DocArchivioRepository(db).CreateRevision(new(8, DocRevisionOrigine.Normale, null!, null), 5, true);
        Assert.Equal((DocCreateStatus.Success, (int?)50), (result.Status, result.IdRevisione));
        // The type keeps no file, so the last statement binds idFile as null.
        Assert.Null(db.Log[^1].Args["idFile"]);
    }

    [Fact]
    public void Revisions_are_listed_only_with_a_viewing_role_on_the_document()
    {
        var db = new FakeDb().Then(0);
        Assert.Equal(HttpStatusCode.Forbidden, Assert.Throws<ApiException>(() => Controller(db).Revisioni(8)).Status);
        // A 0 role answer refuses the listing; the check binds document 8, user 5 and isAdmin 0.
        Assert.Equal((8, 5, 0), ((int)db.Log[0].Args["idDocumento"]!, (int)db.Log[0].Args["userId"]!, (int)db.Log[0].Args["isAdmin"]!));
    }

    [Theory]
    [InlineData(true, new object[] { 1 }, "M")]
    [InlineData(false, new object[] { 1, 1 }, "E")]
    public void A_draft_recipient_sent_without_a_mode_is_saved_with_the_default_mode(bool interno, object[] checks, string tipo)
    {
        // The draft is not distributed and can be sent. The spread checks are one answer for an
        // internal recipient and two for an external one, and the last answer returns the draft
        // note.
        var db = new FakeDb { Transactions = true }.Then([FakeDb.Rows("Distribuita,Conservata,CanSend", ["N", null, true]), .. checks,
            1, 1, 10, 1, new[] { FakeDb.Rows("NOTE", ["Bozza"]) }]);
        // The internal case sends one internal recipient with a null mode; the other case sends
        // one external recipient.
        var input = new DocDistribuzioneCreateInput(null, interno ? [new(7, null!, 1, null)] : [], interno ? [] : [new(9, null, null!, 1, null)]);
        var result = new DocArchivioRepository(db).UpdateDistribuzioneDraft(6, input, 5, true, new(5, 7, false, false, false, false, false, true, false));
        Assert.Equal(DocDistribuzioneWriteStatus.Success, result.Status);
        // The second-to-last statement writes the recipient with the default mode: M for internal
        // recipients, E for external ones.
        Assert.Equal(tipo, db.Log[^2].Args["tipo"]);
    }

    [Fact]
    public void Mail_data_and_distribution_recipients_are_read_under_the_callers_folder_rights()
    {
        // The queued answers cover the mail read and the recipients read; every logged statement
        // must bind the caller's id 5.
        var db = new FakeDb().Then(null, null, 1, null, null);
        var c = Controller(db);
        Assert.Empty(c.Mail(8).Recipients);
        Assert.Empty(c.Destinatari(6).Interni);
        Assert.All(db.Log, l => Assert.Equal(5, l.Args["userId"]));
    }
}
