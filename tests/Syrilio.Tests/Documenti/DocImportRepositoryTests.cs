/*
 * Checks the import gate and per-file reporting on a FakeDb. A folder check and then a role check
 * run first. Once the gate is passed, the allowed extensions and one more flag are read before any
 * file is handled.
 */
using Syrilio.Documenti.Import;
using Syrilio.Tests.Support;
using Xunit;

namespace Syrilio.Tests.Documenti;

public class DocImportRepositoryTests
{
    /// <summary>
    /// A missing folder stops after one statement, a role answer of 0 refuses a non-administrator
    /// after two, and an administrator skips the role check.
    /// </summary>
    [Theory]
    [InlineData(new object[] { 0 }, false, DocImportGate.FolderNotFound)]
    [InlineData(new object[] { 1, 0 }, false, DocImportGate.Forbidden)]
    [InlineData(new object[] { 1 }, true, DocImportGate.Ok)]   // an administrator needs no folder role
    public void An_import_needs_the_folder_and_a_managing_role_on_it(object[] gate, bool admin, DocImportGate expected)
    {
        // The gate answers are queued first, followed by the extension list and a flag that only
        // an open gate reads.
        var db = new FakeDb().Then(gate).Then(FakeDb.Rows("ESTENSIONE", ["pdf"]), "N");
        var r = new DocImportRepository(db).ImportDocuments(3, [], new DocImportOptions(1), 5, admin, 0);
        Assert.Equal(expected, r.Gate);
        Assert.Equal(3, db.Log[0].Args["idCartella"]);
        // An open gate adds exactly the two reads after the gate checks.
        Assert.Equal(gate.Length + (expected == DocImportGate.Ok ? 2 : 0), db.Log.Count);
    }

    [Fact]
    public void Files_of_an_unmanaged_type_or_with_an_unreadable_revision_are_reported_without_being_written()
    {
        // Both checks pass, and only pdf is allowed.
        var db = new FakeDb().Then(1, 1, FakeDb.Rows("ESTENSIONE", ["pdf"]), "N");
        // "Foto.exe" fails the extension filter, and "XY nota.pdf" has "XY" where the revision
        // digits are read, so neither file is written.
        var files = new List<DocImportFile> { new("A/Foto.exe", [1]), new("B/XY nota.pdf", [2]) };
        var r = new DocImportRepository(db).ImportDocuments(3, files, new DocImportOptions(1, ImportaRevisione: true, InizioRevisione: 1, FineRevisione: 2), 5, false, 0);
        Assert.Equal((DocImportGate.Ok, 0, 2), (r.Gate, r.Created, r.Errors));
        Assert.Contains(".exe", r.Items[0].Error);
        Assert.Equal("Numero di revisione non numerico nel nome del file", r.Items[1].Error);
        // The four statements are the two gate checks and the two reads; neither file gets an
        // insert.
        Assert.Equal(4, db.Log.Count);
        // The role check binds the caller's user id.
        Assert.Equal(5, db.Log[1].Args["userId"]);
    }
}
