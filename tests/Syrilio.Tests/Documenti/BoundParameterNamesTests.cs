/*
 * Guards statements against parameter-name mismatches. Each test runs one repository or controller
 * call on a FakeDb that replies with queued answers. It then reads the bound arguments back from
 * the log by name, so each assertion proves both the name and the value that was bound.
 */
using Syrilio.Documenti;
using Syrilio.Documenti.Archivio;
using Syrilio.Evento;
using Syrilio.Tests.Support;
using Xunit;

namespace Syrilio.Tests.Documenti;

/// <summary>Statements whose parameters were bound under other names than they read (FakeDb refuses an unbound one, as the server does).</summary>
public class BoundParameterNamesTests
{
    [Fact]
    public void The_folder_tree_of_the_common_archive_reads_with_the_source_rights()
    {
        // One null answer is queued for the folder query.
        var db = new FakeDb().Then(new object?[] { null });
        // Privilege 12 granted as EXECUTE lets the call through; the null collaborators are not
        // touched by the folder listing, or the call would fail.
        var c = new DocArchivioController(new DocArchivioRepository(db), null!, Http.Current(Http.Context(Http.Rossi), new Privs().Grant(12, "EXECUTE")),
            null!, null!, null!, null!, null!, null!, null!, null!);
        c.Cartelle(DocArchiveSource.Common);
        // The common source is bound as 1, both for the read-rights check and as the source
        // filter.
        Assert.Equal((1, 1), ((int)db.Log[0].Args["sourceRead"]!, (int)db.Log[0].Args["source"]!));
    }

    [Fact]
    public void Saved_editor_files_and_public_files_are_looked_up_by_their_ids()
    {
        // The two null answers give neither lookup a row, so the save reports 0 and the delete
        // reports NotFound.
        var db = new FakeDb { Transactions = true }.Then(null, null);
        var repo = new DocArchivioRepository(db);
        Assert.Equal(0, repo.SaveOnlyOfficeFile(56, "docx", [1]));
        Assert.Equal(DocRevisionDeleteStatus.NotFound, repo.DeleteRevisionPublicFile(4, 5, false));
        // Log[0] is the save's lookup and Log[1] is the delete's, and each is keyed by its own id
        // name.
        Assert.Equal((56, 4), ((int)db.Log[0].Args["idFile"]!, (int)db.Log[1].Args["idRev"]!));
    }

    [Fact]
    public void Folder_roles_auto_distribution_and_document_tags_versions_read_their_key()
    {
        // Each of the three version reads gets two result sets: a P column holding 1 and an empty
        // X set.
        var db = new FakeDb().Then(new[] { FakeDb.Rows("P", [1]), FakeDb.Rows("X") }, new[] { FakeDb.Rows("P", [1]), FakeDb.Rows("X") }, new[] { FakeDb.Rows("P", [1]), FakeDb.Rows("X") });
        var repo = new DocArchivioRepository(db);
        Assert.All([repo.RuoliVersion(3), repo.AutoDistribuzioneVersion(3), repo.TagVersion(8)], Assert.NotNull);
        // Folder id 3 is bound for both folder reads and document id 8 for the tag read, all under
        // the name "id".
        Assert.Equal([3, 3, 8], db.Log.Select(l => (int)l.Args["id"]!));
    }

    [Fact]
    public void A_template_steps_other_recipients_version_reads_the_template_and_the_step()
    {
        // Two identical answer pairs, one for each version query.
        var db = new FakeDb().Then(new[] { FakeDb.Rows("P", [1]), FakeDb.Rows("MAIN_ID") }, new[] { FakeDb.Rows("P", [1]), FakeDb.Rows("MAIN_ID") });
        var repo = new DisposizioniWriteRepository(db);
        // Built from the same answers, the step version and the template recipient version must be
        // equal.
        Assert.Equal(repo.StepAltriRecipientsVersion(4, 7), repo.DispAltriRecipientsVersion(4, 7));
        // Both statements bind 4 as m and 7 as d.
        Assert.All(db.Log, l => Assert.Equal((4, 7), ((int)l.Args["m"]!, (int)l.Args["d"]!)));
    }
}
