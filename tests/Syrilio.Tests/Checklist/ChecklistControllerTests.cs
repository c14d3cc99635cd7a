/*
 * Drives ChecklistController with a FakeDb and a privilege set for kord 28, covering create, save,
 * delete precheck and print. Controller wires the repositories and the write service over one
 * FakeDb, and makes the Rossi user an administrator (TipoUtente 2, otherwise 0) when admin is set.
 * Form builds a head with one question per string.
 */
using System.Net;
using Microsoft.AspNetCore.Mvc;
using Syrilio.Checklist;
using Syrilio.Common;
using Syrilio.Company;
using Syrilio.Printing;
using Syrilio.Tests.Support;
using Xunit;

namespace Syrilio.Tests.Checklist;

public class ChecklistControllerTests
{
    private static ChecklistController Controller(FakeDb db, Privs privs, bool admin = false) => new(new ChecklistRepository(db),
        new ChecklistWriteService(new ChecklistRepository(db), new ChecklistWriteRepository(db)),
        Http.Current(Http.Context(Http.Rossi with { TipoUtente = admin ? 2 : 0 }), privs), new CompanyRepository(db));

    private static ChecklistSaveForm Form(string descr, string tipologia, params string[] domande) =>
        new() { Descr = descr, Tipologia = tipologia, Domande = domande.Select(d => new ChecklistDomandaForm { Descrizione = d }).ToList() };

    [Fact]
    public void Create_needs_insert_and_a_valid_form_then_writes_head_and_questions_in_order()
    {
        // Reply 10 is the new head id and 11 the new question id; the 1s answer their inserts.
        var db = new FakeDb { Transactions = true }.Then(10, 1, 11, 1);
        // EXECUTE alone is Forbidden; creating needs INSERT.
        Assert.Equal(HttpStatusCode.Forbidden, Assert.Throws<ApiException>(() => Controller(db, new Privs().Grant(28, "EXECUTE")).Create(Form("A", "P"))).Status);
        var c = Controller(db, new Privs().Grant(28, "INSERT"));
        // A blank description, tipologia "X" and a blank second question are all reported
        // together. Questions are indexed from zero, and nothing reaches the database.
        var bad = Assert.Throws<ApiException>(() => c.Create(Form(" ", "X", "ok", " ")));
        Assert.Equal(["descr", "tipologia", "domande[1]"], bad.Errors!.Select(e => e.Field));
        Assert.Empty(db.Log);
        var ok = Assert.IsType<OkObjectResult>(c.Create(Form(" Pulizia ", "E", "Pavimenti")));
        Assert.Equal(10, ok.Value!.GetType().GetProperty("id")!.GetValue(ok.Value));
        // The description is trimmed to "Pulizia", and the question row is tied to head 10 with
        // sequence 1.
        Assert.Equal(("Pulizia", "E"), ((string)db.Log[1].Args["descr"]!, (string)db.Log[1].Args["tipologia"]!));
        Assert.Equal((11, 10, 1), ((int)db.Log[3].Args["rigaId"]!, (int)db.Log[3].Args["idTipo"]!, (int)db.Log[3].Args["seq"]!));
    }

    [Fact]
    public void Save_by_a_non_administrator_keeps_the_stored_tipologia()
    {
        // The stored tipologia "P " has a trailing space. A non-administrator sending "A" ends up
        // writing "P", so the stored value, trimmed, wins.
        var db = new FakeDb { Transactions = true }.Then("P ", FakeDb.Rows("DESCR_TIPO_CKLIST,TIPOLOGIA", ["Vecchia", "P"]), 1,
            FakeDb.Rows("ID_CKLIST,RIF_NORMA,DESCR_DOMANDA"), 0);
        Assert.IsType<NoContentResult>(Controller(db, new Privs().Grant(28, "UPDATE")).Save(4, Form("Nuova", "A")));
        Assert.Equal(("Nuova", "P"), ((string)db.Log[2].Args["descr"]!, (string)db.Log[2].Args["tipologia"]!));
        // A null first reply means there is no checklist 4, and the call returns NotFound.
        var missing = new FakeDb().Then(new object?[] { null });
        Assert.Equal(HttpStatusCode.NotFound, Assert.Throws<ApiException>(() => Controller(missing, new Privs().Grant(28, "UPDATE")).Save(4, Form("N", "A"))).Status);
    }

    [Fact]
    public void Save_with_a_stale_head_version_is_a_conflict()
    {
        var db = new FakeDb { Transactions = true }.Then("P", FakeDb.Rows("DESCR_TIPO_CKLIST,TIPOLOGIA", ["Vecchia", "P"]));
        var form = Form("Nuova", "P");
        form.TestataVersion = "stale";
        // An administrator whose TestataVersion differs from the stored head gets Conflict after
        // only the two reads.
        Assert.Equal(HttpStatusCode.Conflict, Assert.Throws<ApiException>(() => Controller(db, new Privs().Grant(28, "UPDATE"), admin: true).Save(4, form)).Status);
        Assert.Equal(2, db.Log.Count);
    }

    [Fact]
    public void A_checklist_used_by_phase_types_is_not_deleted()
    {
        // Both replies list phase-type names. The precheck joins the first list into its reason,
        // and Delete refuses on field id using the second list.
        var db = new FakeDb().Then(FakeDb.Rows("V", ["Collaudo"], ["Avvio"]), FakeDb.Rows("V", ["Collaudo"]));
        var c = Controller(db, new Privs().Grant(28, "DELETE"));
        var pre = Assert.IsType<OkObjectResult>(c.EliminaPrecheck(3)).Value!;
        Assert.Equal("La check list è usata dai tipi fase progetto: Collaudo, Avvio", pre.GetType().GetProperty("reason")!.GetValue(pre));
        Assert.Equal("id", Assert.Throws<ApiException>(() => c.Delete(3)).Field);
        Assert.Equal(2, db.Log.Count);
    }

    [Fact]
    public void Print_refuses_a_missing_checklist_and_renders_the_fillable_one_under_a_safe_name()
    {
        var privs = new Privs().Grant(28, "EXECUTE", "PRINT");
        var options = new RecordPrintOptions("PDF", "portrait", "", true, true, false, true, ["domande"], "compact", false, false, false);
        var missing = new FakeDb().Then(FakeDb.Rows("ID_TIPO_CKLIST"));
        Assert.Equal(HttpStatusCode.NotFound, Assert.Throws<ApiException>(() => Controller(missing, privs).Print(3, new("fillable", options))).Status);
        // The company reply supplies the name and logo flags the printout reads.
        var db = new FakeDb().Then(FakeDb.Rows("ID_TIPO_CKLIST,DESCR_TIPO_CKLIST,TIPOLOGIA", [3, "A/B", "E"]),
            FakeDb.Rows("ID_CKLIST,RIF_NORMA,DESCR_DOMANDA,SEQUENZA", [7, "UNI 1", "Porte chiuse?", 1]),
            FakeDb.Rows("Name,HasLogo,HasPrintLogo,DeletionConfirmation", ["Ditta", false, false, false]));
        // "FILLABLE" in capitals is accepted like "fillable". The slash in "A/B" becomes an
        // underscore in the file name, and the bytes start with the PDF signature.
        var file = Assert.IsType<FileContentResult>(Controller(db, privs).Print(3, new("FILLABLE", options)));
        Assert.Equal(("application/pdf", "A_B - compilabile.pdf"), (file.ContentType, file.FileDownloadName));
        Assert.Equal("%PDF", System.Text.Encoding.ASCII.GetString(file.FileContents, 0, 4));
    }
}
