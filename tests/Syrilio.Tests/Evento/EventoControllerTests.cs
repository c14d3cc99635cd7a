using System.Net;
using Microsoft.AspNetCore.Mvc;
using Syrilio.Common;
using Syrilio.Evento;
using Syrilio.Tests.Support;
using Xunit;

namespace Syrilio.Tests.Evento;

/// <summary>The models controller (EventoController) and its write service, up to and after their queries.</summary>
public class EventoControllerTests
{
    private static EventoController Controller(FakeDb db, params string[] flags) => new(new EventoRepository(db),
        Http.Current(Http.Context(Http.Rossi), new Privs().Grant(15, flags)), null!, null!, new ModelloWriteService(new ModelloWriteRepository(db)),
        null!, null!, null!, null!, null!, null!, null!, null!, null!, null!);

    private static DisposizioneForm Disp(int? tipo = 1, string descr = "Sopralluogo", int gg = 0, int? resp = 3, double? da = null, double? a = null) =>
        new(0, tipo, descr, gg, resp, false, da, a, 0);

    public static TheoryData<string, bool, DisposizioneForm[], string> BadDispositions => new()
    {
        { "C", false, [Disp()], "Workflow non può avere disposizioni" },
        { "N", false, [Disp(), Disp(tipo: 0)], "non è definito il tipo" },
        { "N", false, [Disp(), Disp(descr: " ")], "n.2: è priva della descrizione" },
        { "N", false, [Disp(gg: -1)], "n.1: i giorni da inserimento non possono essere negativi" },
        { "N", false, [Disp(da: 0.5, a: 0.5)], "L'ora di fine deve essere maggiore" },
        { "N", true, [Disp(resp: null)], "tutte le disposizioni hanno un esecutore" },
    };

    [Theory]
    [MemberData(nameof(BadDispositions))]
    public void Model_dispositions_are_refused_before_the_save(string wf, bool fromLink, DisposizioneForm[] forms, string message)
    {
        var db = new FakeDb().Then(FakeDb.Rows("ID_TEMPLATE_EVENTO,WORKFLOW_TYPE,START_FROM_QMOBILE", [4, wf, fromLink ? "Y" : "N"]),
            FakeDb.Rows("DESCR_TEMPLATE", ["M"]));
        var ex = Assert.Throws<ApiException>(() => Controller(db, "UPDATE").SaveDisposizioni(4, forms.ToList()));
        Assert.Equal("disposizioni", ex.Field);
        Assert.Contains(message, ex.Message);
        Assert.Equal(2, db.Log.Count);
    }

    private static ModelloForm Form(string wf, string? hash) =>
        new(null, null, null, "Guasto", "T", null, false, wf, true, 0, false, false, false, false, false, null, hash);

    [Fact]
    public void Model_update_needs_the_loaded_snapshot_guards_the_workflow_change_and_binds_every_column()
    {
        object[] old = ["Guasto", "N", 12.5];
        var row = FakeDb.Rows("DESCR_TEMPLATE,WORKFLOW_TYPE,COSTO_FISSO", old);
        var hash = ModelloSnapshot.Hash(new Dictionary<string, object?> { ["DESCR_TEMPLATE"] = "Guasto", ["WORKFLOW_TYPE"] = "N", ["COSTO_FISSO"] = 12.5 });
        Assert.Equal(HttpStatusCode.Conflict, Assert.Throws<ApiException>(() => Controller(new FakeDb().Then(row), "UPDATE").Update(4, Form("N", "old"))).Status);
        var guarded = new FakeDb().Then(row.Copy(), 0, 2);
        Assert.Equal("workflowType", Assert.Throws<ApiException>(() => Controller(guarded, "UPDATE").Update(4, Form("C", hash))).Field);
        var db = new FakeDb().Then(row.Copy(), 1);
        Assert.IsType<NoContentResult>(Controller(db, "UPDATE").Update(4, Form("n", hash)));
        var args = db.Log[1].Args;
        Assert.Equal(("N", "Y", "Guasto", 12.5), ((string)args["workflowType"]!, (string)args["attivo"]!, (string)args["p0"]!, (double)args["p8"]!));
        Assert.Contains("AND (DESCR_TITOLO IS NULL)", db.Log[1].Sql);
        Assert.Equal("descr", Assert.Throws<ApiException>(() => Controller(new FakeDb(), "INSERT").Create(Form("N", null) with { Descr = " " })).Field);
    }

    [Fact]
    public void A_model_with_events_is_not_deleted_and_a_missing_one_is_not_duplicated()
    {
        var db = new FakeDb { Transactions = true }.Then(0, 1);
        var ex = Assert.Throws<ApiException>(() => Controller(db, "DELETE").Delete(4));
        Assert.Equal("id", ex.Field);
        Assert.Contains("UPDLOCK", db.Log[0].Sql);
        var missing = new FakeDb { Transactions = true }.Then(FakeDb.Rows("WT"));
        Assert.Equal(HttpStatusCode.NotFound, Assert.Throws<ApiException>(() => Controller(missing, "INSERT").Duplica(4)).Status);
        Assert.Equal(HttpStatusCode.Forbidden, Assert.Throws<ApiException>(() => Controller(new FakeDb(), "UPDATE").Duplica(4)).Status);
    }

    [Fact]
    public void A_start_link_is_saved_only_for_a_model_started_from_link()
    {
        var db = new FakeDb().Then(FakeDb.Rows("ID_TEMPLATE_EVENTO,START_FROM_QMOBILE", [4, "N"]), FakeDb.Rows("DESCR_TEMPLATE", ["M"]));
        Assert.Equal("startFromQmobile", Assert.Throws<ApiException>(() => Controller(db, "UPDATE").SaveWebLink(4, UrlTokenConfig.Defaults())).Field);
        Assert.IsType<NotFoundResult>(Controller(new FakeDb().Then(FakeDb.Rows("ID_TEMPLATE_EVENTO")), "UPDATE").SaveWebLink(4, UrlTokenConfig.Defaults()));
    }
}
