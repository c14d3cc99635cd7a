/*
 * Tests for the linked-documents controller, built by one helper from a repository, a write
 * service sharing that repository, the current user with chosen privileges and a hidden-class
 * gate. They check that listing needs EXECUTE on the host module, that a hidden event class turns
 * into a 404, how document rows and downloads are mapped, and the checks each link write makes
 * before it writes. The last test covers intervention links, where the linked asset must open for
 * the user before any link is read.
 */
using System.Net;
using Microsoft.AspNetCore.Mvc;
using Syrilio.AltreAnagrafiche;
using Syrilio.Collegamenti;
using Syrilio.Collegati;
using Syrilio.Common;
using Syrilio.Evento;
using Syrilio.Interventi;
using Syrilio.Tests.Support;
using Xunit;

namespace Syrilio.Tests.Collegati;

public class CollegatiControllerTests
{
    private static CollegatiController Controller(FakeDb db, Privs privs)
    {
        var repo = new CollegatiRepository(db);
        // The fourth and fifth dependencies are null, and the paths these tests take run without
        // them.
        return new(repo, new CollegatiWriteService(repo), Http.Current(Http.Context(Http.Rossi), privs), null!, null!, new HiddenClassGate(db));
    }

    [Fact]
    public void Linked_documents_need_the_host_module_right_and_map_their_rows()
    {
        // The row's padded code and state, dotted extension, "Y" lock flag and null revision test
        // the mapping below.
        var db = new FakeDb().Then(FakeDb.Rows("ID_DOCUMENTO,ID_CARTELLA,COD_DOCUMENTO,STATO_DOC,NRO_REVISIONE,ID_REVISIONE,ESTENSIONE_FILE,REV_LOCKED",
            [9, 2, " D-9 ", "A ", 3, null, ".pdf", "Y"]));
        // EXECUTE on module 5 does not open host 12, and no privilege at all does not open host 5.
        Assert.Equal(HttpStatusCode.Forbidden, Assert.Throws<ApiException>(() => Controller(db, new Privs().Grant(5, "EXECUTE")).List(12, 1)).Status);
        Assert.Equal(HttpStatusCode.Forbidden, Assert.Throws<ApiException>(() => Controller(db, new Privs()).List(5, 1)).Status);
        var rows = Assert.IsType<List<DocCollegatoRow>>(Assert.IsType<OkObjectResult>(Controller(db, new Privs().Grant(5, "EXECUTE")).List(5, 1)).Value);
        var r = Assert.Single(rows);
        // Code and state are trimmed, the leading dot of the extension is removed, "Y" becomes
        // true and a null revision stays null.
        Assert.Equal(("D-9", "A", "pdf", true, null), (r.Cod, r.Stato, r.Ext, r.RevLocked, r.IdRevisione));
        Assert.Contains("FROM GCF_DOCUMENTI g", db.Log.Single().Sql);
        // One query on the documents table, binding the item id 1.
        Assert.Equal(1, db.Log[0].Args["itemId"]);
    }

    [Fact]
    public void A_hidden_event_class_hides_its_linked_documents()
    {
        // The single queued 1 answers the hidden-class check. The list then fails with 404 and
        // runs no further query.
        var db = new FakeDb().Then(1);
        Assert.Equal(HttpStatusCode.NotFound, Assert.Throws<ApiException>(() => Controller(db, new Privs().Grant(14, "EXECUTE")).List(14, 3)).Status);
        Assert.Single(db.Log);
    }

    [Fact]
    public void Download_names_the_file_after_the_document_with_its_extension()
    {
        // The first answer gives the file id, the dotted extension and the description; the second
        // gives the blob, marked "N" for not compressed.
        var db = new FakeDb().Then(FakeDb.Rows("FILE_ID,EXT,DESCR_DOCUMENTO", [40, ".docx", "Contratto"]),
            FakeDb.Rows("DOCUMENT,IS_COMPRESSED", [new byte[] { 1, 2 }, "N"]));
        var file = Assert.IsType<FileContentResult>(Controller(db, new Privs().Grant(4, "EXECUTE")).Download(4, 1, 9));
        Assert.Equal("Contratto.docx", file.FileDownloadName);
        Assert.Equal([1, 2], file.FileContents);
        // The blob query binds the file id 40 found by the first query.
        Assert.Equal(40, db.Log[1].Args["id"]);
        // An empty document answer gives NotFoundResult instead of an exception.
        Assert.IsType<NotFoundResult>(Controller(new FakeDb().Then(FakeDb.Rows("FILE_ID")), new Privs().Grant(4, "EXECUTE")).Download(4, 1, 9));
    }

    [Fact]
    public void Link_writes_check_the_link_and_the_revision_first()
    {
        var privs = new Privs().Grant(6, "UPDATE");
        // A document id of 0 is a field error on idDocumento.
        Assert.Equal("idDocumento", Assert.Throws<ApiException>(() => Controller(new FakeDb(), privs).Add(6, 1, new(0))).Field);
        // A first answer of 1 makes Add answer 409.
        Assert.Equal(HttpStatusCode.Conflict, Assert.Throws<ApiException>(() => Controller(new FakeDb().Then(1), privs).Add(6, 1, new(9))).Status);
        Assert.Equal(HttpStatusCode.NotFound, Assert.Throws<ApiException>(() => Controller(new FakeDb().Then(0), privs).Unlock(6, 1, 9)).Status);
        // The answers 1 then 0 let the link pass and fail revision 77, which is reported on
        // idRevisione.
        Assert.Equal("idRevisione", Assert.Throws<ApiException>(() => Controller(new FakeDb().Then(1, 0), privs).Lock(6, 1, 9, new(77))).Field);
        var db = new FakeDb().Then(1, 1);
        Controller(db, privs).SetNote(6, 1, 9, new(new string('x', 300)));
        // A 300-character note is cut to 255 before it is bound, and the write goes to the table
        // of host module 6.
        Assert.Equal(255, ((string)db.Log[1].Args["note"]!).Length);
        Assert.Contains("FUN_DOCUMENTI", db.Log[1].Sql);
    }

    [Fact]
    public void Intervention_links_need_the_asset_to_open_before_they_are_read()
    {
        var current = Http.Current(Http.Context(Http.Rossi), new Privs().Grant(23, "EXECUTE"));
        InterventiCollegamentiController C(FakeDb db) => new(new CollegamentiRepository(db), new InterventiRepository(db),
            new AltreAnagraficheAccess(new AltreAnagraficheRepository(db), current), current);
        // No asset row for intervention 7 gives 404 before any link is read.
        Assert.Equal(HttpStatusCode.NotFound, Assert.Throws<ApiException>(() => C(new FakeDb().Then(FakeDb.Rows("ID_CESPITE"))).Get(7)).Status);
        // Asset 8 is found, but every access flag is 0, so the custom-data links are refused with
        // 403.
        var db = new FakeDb().Then(FakeDb.Rows("ID_CESPITE", [8]), FakeDb.Rows("CAN_O,CAN_M,IS_REFERENTE,IS_RESPONSABILE", [0, 0, 0, 0]));
        Assert.Equal(HttpStatusCode.Forbidden, Assert.Throws<ApiException>(() => C(db).GetCustomData(7)).Status);
        Assert.Equal((7, 8, 5), ((int)db.Log[0].Args["id"]!, (int)db.Log[1].Args["id"]!, (int)db.Log[1].Args["idUtente"]!));
    }
}
