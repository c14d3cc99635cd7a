/*
 * Exercises the documents panel of each record kind through its controller, with FakeDb answering
 * queries in the order queued by Then and logging each SQL text and its arguments. Listing needs
 * EXECUTE on the kind's module, and without it the refusal comes before any query; the asset kind
 * asks its access check instead. Copying an attachment, copying from the archive and the
 * communication settings are checked at their refusals and at the arguments their lookups bind.
 */
using System.Net;
using Microsoft.AspNetCore.Mvc;
using Syrilio.AltreAnagrafiche;
using Syrilio.Auth;
using Syrilio.Common;
using Syrilio.Documenti;
using Syrilio.Privati;
using Syrilio.Tests.Support;
using Xunit;

namespace Syrilio.Tests.Documenti;

/// <summary>The documents panel of each record kind, as its own controller serves it.</summary>
public class RecordDocumentiControllersTests
{
    /// <summary>
    /// Builds the list action of the controller for a kind; any kind not named falls to the
    /// other-registries controller, whose access object reads the same FakeDb.
    /// </summary>
    private static Func<int, List<Documento>> List(string kind, FakeDb db, CurrentUser current)
    {
        var repo = new DocumentiRepository(db);
        var write = new DocumentiWriteService(new DocAltriFileWriteRepository(db));
        return kind switch
        {
            "clifor" => new DocumentiController(repo, write, current, null!, null!).List,
            "articoli" => new ArticoloDocumentiController(repo, write, current, null!, null!).List,
            "eventi" => new EventoDocumentiController(repo, write, current, null!, null!).List,
            "funzioni" => new FunzioneDocumentiController(repo, write, current, null!, null!).List,
            "personale" => new PersonaleDocumentiController(repo, write, current, null!, null!).List,
            "privati" => new PrivatoDocumentiController(repo, write, current, null!, null!).List,
            _ => new AltreAnagraficheDocumentiController(repo, write, new AltreAnagraficheAccess(new AltreAnagraficheRepository(db), current), current, null!, null!).List,
        };
    }

    [Theory]
    [InlineData("clifor", 5, "ID_CONTO")]
    [InlineData("articoli", 4, "ID_ARTICOLO")]
    [InlineData("eventi", 14, "ID_EVENTO")]
    [InlineData("funzioni", 6, "ID_FUNZIONE")]
    [InlineData("personale", 7, "ID_DIPENDENTE")]
    [InlineData("privati", 46, "ID_CITTADINI")]
    public void Each_record_kind_lists_its_own_attachments_behind_its_module_right(string kind, int kord, string fk)
    {
        var db = new FakeDb().Then(FakeDb.Rows("ID_FILE,ESTENSIONE_FILE,DESCRIZIONE,ID_CREATORE", [31, ".docx", "Lettera", 5]));
        // INSERT alone on the module does not grant listing.
        Assert.Equal(HttpStatusCode.Forbidden, Assert.Throws<ApiException>(() => List(kind, db, Http.Current(Http.Context(Http.Rossi), new Privs().Grant(kord, "INSERT")))(8)).Status);
        Assert.Empty(db.Log);
        var d = Assert.Single(List(kind, db, Http.Current(Http.Context(Http.Rossi), new Privs().Grant(kord, "EXECUTE")))(8));
        // The leading dot of the extension is dropped, and the row's creator 5 is the user id
        // these tests bind for Http.Rossi, so the current user may modify it.
        Assert.Equal((31, "docx", "Lettera", true), (d.Id, d.Ext, d.Descrizione, d.CanModify));
        Assert.Contains($"f.{fk} = @recordId", db.Log[0].Sql);
        // The origine argument carries the module number of the kind, and recordId carries the
        // route id 8.
        Assert.Equal((kord, 8), ((int)db.Log[0].Args["origine"]!, (int)db.Log[0].Args["recordId"]!));
    }

    [Fact]
    public void Asset_attachments_are_listed_only_when_the_asset_opens()
    {
        // The access probe answers with every flag zero, so the asset neither opens nor is listed,
        // and that probe is the only query run.
        var db = new FakeDb().Then(FakeDb.Rows("CAN_O,CAN_M,IS_REFERENTE,IS_RESPONSABILE", [0, 0, 0, 0]));
        var list = List("altre", db, Http.Current(Http.Context(Http.Rossi), new Privs().Grant(22, "EXECUTE")));
        Assert.Equal(HttpStatusCode.Forbidden, Assert.Throws<ApiException>(() => list(8)).Status);
        Assert.Single(db.Log);
    }

    [Fact]
    public async Task A_copy_is_made_only_of_an_editable_attachment_of_an_existing_record()
    {
        var current = Http.Current(Http.Context(Http.Rossi), new Privs().Grant(4, "UPDATE"));
        ArticoloDocumentiController C(FakeDb db) => new(new DocumentiRepository(db), null!, current, null!, null!);
        ComunicazioneDuplicaService S(FakeDb db) => new(new DocumentiRepository(db), new DocAltriFileWriteRepository(db), null!);
        var none = new FakeDb();
        // Record id 0 is a record never saved, answered with NotFound before any lookup.
        Assert.Equal(HttpStatusCode.NotFound, (await Assert.ThrowsAsync<ApiException>(() => C(none).Duplica(0, 3, S(none), default))).Status);
        Assert.Empty(none.Log);
        // A stored, uncompressed PDF exists, yet the copy is refused on fileId, since only an
        // editable attachment is copied.
        var pdf = new FakeDb().Then(FakeDb.Rows("DOCUMENT,IS_COMPRESSED,ESTENSIONE_FILE,DESCRIZIONE", [new byte[] { 1 }, "N", ".pdf", "Verbale"]));
        Assert.Equal("fileId", (await Assert.ThrowsAsync<ApiException>(() => C(pdf).Duplica(8, 3, S(pdf), default))).Field);
        // The lookup binds attachment 3, the articoli module 4 as origin and record 8.
        Assert.Equal((3, 4, 8), ((int)pdf.Log[0].Args["idFile"]!, (int)pdf.Log[0].Args["origine"]!, (int)pdf.Log[0].Args["recordId"]!));
    }

    [Fact]
    public void Communication_settings_give_the_normalised_upload_rules_and_the_groups_of_a_known_module()
    {
        // Queued answers: the extension rows, a zero for the next query, then the group
        // descriptions, one of them blank.
        var db = new FakeDb().Then(FakeDb.Rows("ESTENSIONE", [" .PDF "], ["pdf"], ["docx"]), 0, FakeDb.Rows("DESCR_GRUPPO", [" Contratti "], ["  "]));
        var c = new ComunicazioniConfigController(new DocumentiRepository(db), Http.Current(Http.Context(Http.Rossi)));
        var cfg = c.GetUploadConfig();
        // Extensions come back trimmed, lowercased, without the dot and without repeats, so " .PDF
        // " and "pdf" collapse to one entry.
        Assert.Equal(["pdf", "docx"], cfg.AllowedExtensions);
        Assert.Equal(50L * 1024 * 1024, cfg.MaxBytes);
        // The blank group description is dropped and the other one is trimmed.
        Assert.Equal(["Contratti"], c.GetGruppi("Altre-Anagrafiche"));
        Assert.Contains("WHERE INFSTR = 'Y'", db.Log[2].Sql);
        // A module name outside the known ones is NotFound, and a request with no signed-in user
        // is Unauthorized.
        Assert.Equal(HttpStatusCode.NotFound, Assert.Throws<ApiException>(() => c.GetGruppi("ordini")).Status);
        var anonymous = new ComunicazioniConfigController(new DocumentiRepository(db), Http.Current(Http.Context()));
        Assert.Equal(HttpStatusCode.Unauthorized, Assert.Throws<ApiException>(() => anonymous.GetUploadConfig()).Status);
    }

    [Fact]
    public async Task A_document_is_copied_from_the_archive_only_onto_a_saved_record_and_only_when_it_has_a_file()
    {
        var current = Http.Current(Http.Context(Http.Rossi), new Privs().Grant(4, "UPDATE"));
        ArticoloDocumentiController C(FakeDb db) => new(new DocumentiRepository(db), null!, current, null!,
            new ComunicazioneFromDocumentService(new Syrilio.Documenti.Archivio.DocArchivioRepository(db), new DocAltriFileWriteRepository(db), null!));
        var none = new FakeDb();
        // Record id 0 is refused on the id field before the archive document is looked up.
        Assert.Equal("id", (await Assert.ThrowsAsync<ApiException>(() => C(none).CreaDaDocumento(0, new(7), default))).Field);
        Assert.Empty(none.Log);
        // The single null answer gives archive document 7 no file, so the copy is refused on
        // idDocumento.
        var db = new FakeDb().Then(new object?[] { null });
        Assert.Equal("idDocumento", (await Assert.ThrowsAsync<ApiException>(() => C(db).CreaDaDocumento(8, new(7), default))).Field);
        Assert.Equal(7, db.Log.Single().Args["idDocumento"]);
    }
}
