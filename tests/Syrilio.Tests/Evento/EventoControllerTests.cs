/*
 * Exercises EventoController, the event-model controller, with its write services over FakeDb,
 * whose queued answers must follow the order of the queries the code issues. Dispositions, model
 * headers, deletes, duplicates, start links and workflow graphs are checked at their refusals and
 * at the arguments of the writes that follow. A workflow save is validated before any query,
 * compared with the stored graph version inside a transaction, and written with newly assigned
 * step and result ids, which WfDefinitionLoader and WorkflowAdvancer then read back. The QR sheet
 * lists only models whose link has a custom slug.
 */
using System.Net;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc;
using Syrilio.Common;
using Syrilio.Evento;
using Syrilio.Evento.Workflow;
using Syrilio.Tests.Support;
using Xunit;

namespace Syrilio.Tests.Evento;

/// <summary>The models controller (EventoController) and its write service, up to and after their queries.</summary>
public class EventoControllerTests
{
    /// <summary>
    /// The user holds the given flags on module 15; the dependencies left null are not reached on
    /// these paths.
    /// </summary>
    private static EventoController Controller(FakeDb db, params string[] flags) => new(new EventoRepository(db),
        Http.Current(Http.Context(Http.Rossi), new Privs().Grant(15, flags)), null!, null!, new ModelloWriteService(new ModelloWriteRepository(db)),
        new WorkflowWriteService(new WorkflowWriteRepository(db)), null!, null!, null!, null!, null!, null!, null!, null!, null!);

    /// <summary>
    /// The defaults give a valid disposition: type 1, a description, zero days, executor 3 and no
    /// hours.
    /// </summary>
    private static DisposizioneForm Disp(int? tipo = 1, string descr = "Sopralluogo", int gg = 0, int? resp = 3, double? da = null, double? a = null) =>
        new(0, tipo, descr, gg, resp, false, da, a, 0);

    /// <summary>
    /// Each case gives the model's workflow type, whether it starts from a link, the dispositions,
    /// and the text the refusal message must contain.
    /// </summary>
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
        // The model row and its description are the only answers, so the refusal comes after these
        // two reads and before any write.
        var db = new FakeDb().Then(FakeDb.Rows("ID_TEMPLATE_EVENTO,WORKFLOW_TYPE,START_FROM_QMOBILE", [4, wf, fromLink ? "Y" : "N"]),
            FakeDb.Rows("DESCR_TEMPLATE", ["M"]));
        var ex = Assert.Throws<ApiException>(() => Controller(db, "UPDATE").SaveDisposizioni(4, forms.ToList()));
        Assert.Equal("disposizioni", ex.Field);
        Assert.Contains(message, ex.Message);
        Assert.Equal(2, db.Log.Count);
    }

    /// <summary>
    /// A model form named Guasto for the given workflow type, carrying the snapshot hash taken when
    /// the model was loaded.
    /// </summary>
    private static ModelloForm Form(string wf, string? hash) =>
        new(null, null, null, "Guasto", "T", null, false, wf, true, 0, false, false, false, false, false, null, hash);

    [Fact]
    public void Model_update_needs_the_loaded_snapshot_guards_the_workflow_change_and_binds_every_column()
    {
        object[] old = ["Guasto", "N", 12.5];
        var row = FakeDb.Rows("DESCR_TEMPLATE,WORKFLOW_TYPE,COSTO_FISSO", old);
        // The hash covers the column values as loaded, so the update can tell whether the row has
        // changed since then.
        var hash = ModelloSnapshot.Hash(new Dictionary<string, object?> { ["DESCR_TEMPLATE"] = "Guasto", ["WORKFLOW_TYPE"] = "N", ["COSTO_FISSO"] = 12.5 });
        // A hash that differs from the current row's hash gives a Conflict.
        Assert.Equal(HttpStatusCode.Conflict, Assert.Throws<ApiException>(() => Controller(new FakeDb().Then(row), "UPDATE").Update(4, Form("N", "old"))).Status);
        var guarded = new FakeDb().Then(row.Copy(), 0, 2);
        // With the answers 0 and 2 queued after the row, changing the workflow type from N to C is
        // refused on workflowType.
        Assert.Equal("workflowType", Assert.Throws<ApiException>(() => Controller(guarded, "UPDATE").Update(4, Form("C", hash))).Field);
        var db = new FakeDb().Then(row.Copy(), 1);
        Assert.IsType<NoContentResult>(Controller(db, "UPDATE").Update(4, Form("n", hash)));
        var args = db.Log[1].Args;
        // The lower-case "n" is stored as "N", and the loaded values are bound as numbered
        // parameters such as p0 and p8, so the update compares against the row as it was loaded.
        Assert.Equal(("N", "Y", "Guasto", 12.5), ((string)args["workflowType"]!, (string)args["attivo"]!, (string)args["p0"]!, (double)args["p8"]!));
        // A column with no value in the snapshot is compared with IS NULL rather than with a
        // parameter.
        Assert.Contains("AND (DESCR_TITOLO IS NULL)", db.Log[1].Sql);
        Assert.Equal("descr", Assert.Throws<ApiException>(() => Controller(new FakeDb(), "INSERT").Create(Form("N", null) with { Descr = " " })).Field);
    }

    [Fact]
    public void A_model_with_events_is_not_deleted_and_a_missing_one_is_not_duplicated()
    {
        // The first query takes UPDLOCK, so the model row stays locked until the transaction ends
        // while its events are checked.
        var db = new FakeDb { Transactions = true }.Then(0, 1);
        var ex = Assert.Throws<ApiException>(() => Controller(db, "DELETE").Delete(4));
        Assert.Equal("id", ex.Field);
        Assert.Contains("UPDLOCK", db.Log[0].Sql);
        // An empty WT result means the source model is missing, so duplicating is NotFound; UPDATE
        // without INSERT cannot duplicate at all.
        var missing = new FakeDb { Transactions = true }.Then(FakeDb.Rows("WT"));
        Assert.Equal(HttpStatusCode.NotFound, Assert.Throws<ApiException>(() => Controller(missing, "INSERT").Duplica(4)).Status);
        Assert.Equal(HttpStatusCode.Forbidden, Assert.Throws<ApiException>(() => Controller(new FakeDb(), "UPDATE").Duplica(4)).Status);
    }

    [Fact]
    public void A_start_link_is_saved_only_for_a_model_started_from_link()
    {
        // A model not started from a link cannot save a start link, and an empty model lookup
        // gives NotFound.
        var db = new FakeDb().Then(FakeDb.Rows("ID_TEMPLATE_EVENTO,START_FROM_QMOBILE", [4, "N"]), FakeDb.Rows("DESCR_TEMPLATE", ["M"]));
        Assert.Equal("startFromQmobile", Assert.Throws<ApiException>(() => Controller(db, "UPDATE").SaveWebLink(4, UrlTokenConfig.Defaults())).Field);
        Assert.IsType<NotFoundResult>(Controller(new FakeDb().Then(FakeDb.Rows("ID_TEMPLATE_EVENTO")), "UPDATE").SaveWebLink(4, UrlTokenConfig.Defaults()));
    }

    /// <summary>
    /// Nodes of type A get the description Verifica and the value 3; results and checklist default
    /// to empty.
    /// </summary>
    private static WfNodeForm Node(string key, string type, List<WfResultForm>? results = null, List<WfDomandaForm>? checklist = null) =>
        new(key, null, type, type == "A" ? "Verifica" : "", 0, 0, 10, 10, false, null, null, false, type == "A" ? 3 : null, null, null, results ?? [], null, checklist ?? [], []);

    [Fact]
    public void A_workflow_graph_is_checked_then_saved_against_the_loaded_version_with_new_ids()
    {
        // The lowercase hex SHA-256 of empty input is the version the save expects when the
        // stored-graph queries answer null, as they do below.
        var empty = Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData([]));
        WfEdgeForm Edge(string from, string to, string? result = null) => new(from + to, null, from, to, result!, "", null, null);
        var graph = new WorkflowGraphForm(empty, [Node("s", "S"), Node("a", "A", [new("r", null, "Fatto")], [new("Chiuso?", null, true, null)]), Node("e", "E")],
            [Edge("s", "a"), Edge("a", "e", "r")]);
        // Dropping the stop node fails validation before any query.
        var invalid = Assert.Throws<ApiException>(() => Controller(new FakeDb(), "UPDATE").SaveWorkflow(4, graph with { Nodes = graph.Nodes[..2] }));
        Assert.Contains("Manca il nodo di Stop", invalid.Message);
        // The answer 0 finds no model, so the save is NotFound.
        Assert.Equal(HttpStatusCode.NotFound, Assert.Throws<ApiException>(() => Controller(new FakeDb { Transactions = true }.Then(0), "UPDATE").SaveWorkflow(4, graph)).Status);
        // With the stored graph empty, the stated version "old" does not match and the save is a
        // Conflict.
        Assert.Equal(HttpStatusCode.Conflict, Assert.Throws<ApiException>(() => Controller(new FakeDb { Transactions = true }.Then(1, null, null, null), "UPDATE")
            .SaveWorkflow(4, graph with { GraphVersion = "old" })).Status);
        // The answers assign steps 10, 11 and 12 to s, a and e, result 20 to r and question 30 to
        // the checklist item; the zeros, ones and nulls answer the other reads and writes in
        // order.
        var db = new FakeDb { Transactions = true }.Then(1, null, null, null, 10, 11, 12, 0, 0, 0, 0, 0, 1, 1, 20, 1, 30, 1, 1, 40, 1, 41, 1, null, null, null);
        Assert.IsType<OkObjectResult>(Controller(db, "UPDATE").SaveWorkflow(4, graph));
        var flow = db.Log.Where(l => l.Sql.Contains("INSERT INTO WKF_FLOW")).Select(l => l.Args).ToList();
        // The second flow row goes from a (11) to e (12) on result 20.
        Assert.Equal((11, 12, 20), ((int)flow[1]["from"]!, (int)flow[1]["next"]!, (int)flow[1]["result"]!));
        var q = db.Log.Single(l => l.Sql.Contains("INSERT INTO EVA_TEMPL_DOMANDE_EVENTO")).Args;
        // The question is bound to step 11 as number 1, with Y because it is mandatory.
        Assert.Equal((30, 11, 1, "Y"), ((int)q["qid"]!, (int)q["id"]!, (int)q["nro"]!, (string)q["mand"]!));
        // Every queued answer was consumed by the save.
        Assert.Empty(db.Results);
    }

    [Fact]
    public void A_saved_workflow_starts_at_the_start_link_and_closes_on_the_stop_link()
    {
        var empty = Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData([]));
        WfEdgeForm Edge(string from, string to, string? result = null) => new(from + to, null, from, to, result!, "", null, null);
        // The same graph without a checklist, so the question answers 30 and 1 are left out.
        var db = new FakeDb { Transactions = true }.Then(1, null, null, null, 10, 11, 12, 0, 0, 0, 0, 0, 1, 1, 20, 1, 1, 40, 1, 41, 1, null, null, null);
        Controller(db, "UPDATE").SaveWorkflow(4, new(empty, [Node("s", "S"), Node("a", "A", [new("r", null, "Fatto")]), Node("e", "E")], [Edge("s", "a"), Edge("a", "e", "r")]));
        // The from, result, next, isStart and isStop arguments bound by each flow insert are
        // turned into rows for the loader.
        var flows = FakeDb.Rows("ID_STEP,ID_RESULT,ID_NEXT_STEP,IS_START,IS_STOP", db.Log.Where(l => l.Sql.Contains("INSERT INTO WKF_FLOW"))
            .Select(l => new[] { l.Args["from"], l.Args["result"], l.Args["next"], l.Args.GetValueOrDefault("isStart"), l.Args.GetValueOrDefault("isStop") }).ToArray());
        var wf = WfDefinitionLoader.Load(new FakeDb().Then(FakeDb.Rows("ID_STEP"), flows, null).Create(), null, 4);
        // The start flow, written with no result, leads into step a (11), and result 20 from step
        // 11 reaches the stop.
        Assert.Equal(11, wf.StartFlow()?.IdNextStep);
        Assert.True(WorkflowAdvancer.Decide(wf, 11, 20).Stop);
    }

    /// <summary>
    /// Deserialises the JSON with the web options and returns the properties that
    /// Http.RefusedFields reports for it.
    /// </summary>
    private static string[] RefusedFields(string json) =>
        Http.RefusedFields(JsonSerializer.Deserialize<ModelloFullForm>(json, JsonSerializerOptions.Web)!);

    [Fact]
    public void A_full_save_needs_the_header_and_not_the_graph()
    {
        Assert.Empty(RefusedFields("""{"testata":{"descr":"Guasto","workflowType":"N"}}"""));
        Assert.Equal(["Testata"], RefusedFields("""{"workflow":{"graphVersion":"v","nodes":[],"edges":[]}}"""));
    }

    [Fact]
    public void A_new_graph_has_no_version_and_its_start_link_no_result()
    {
        // A new graph has no graphVersion and its start edge has no result, and neither is
        // refused.
        Assert.Empty(RefusedFields("""
            {"testata":{"descr":"Guasto","workflowType":"C"},
             "workflow":{"nodes":[{"key":"s","blockType":"S","description":"","results":[]}],"edges":[{"key":"sa","fromKey":"s","toKey":"a","points":""}]}}
            """));
    }

    [Fact]
    public void A_model_created_from_the_graph_of_another_gets_steps_and_results_of_its_own()
    {
        WfEdgeForm Edge(string from, string to, string? result = null) => new(from + to, null, from, to, result, "", null, null);
        // The nodes and the result carry ids 71 to 73 and 81 from another model.
        var graph = new WorkflowGraphForm("v", [Node("s", "S") with { Id = 71 }, Node("a", "A", [new("r", 81, "Fatto")]) with { Id = 72 }, Node("e", "E") with { Id = 73 }],
            [Edge("s", "a"), Edge("a", "e", "r")]);
        var db = new FakeDb { Transactions = true }.Then(false, 1, 1, 10, 11, 12, 0, 0, 0, 0, 0, 0, 1, 0, 1, 20, 0, 1, 0, 1, 40, 1, 41, 1, null, null, null);
        // Creating under reserved id 5 writes new steps 10, 11 and 12 and result 20 instead of
        // reusing the source's ids.
        var created = new ModelloFullWriteService(db, new(db), new(db)).Create(Form("C", null) with { IdClasse = 2 }, graph, reservedId: 5);
        Assert.Equal((10, 11, 12, 20), (created.NodeIds!["s"], created.NodeIds["a"], created.NodeIds["e"], created.ResultIds!["r"]));
        Assert.Empty(db.Results);
    }

    [Fact]
    public void The_qr_sheet_lists_models_with_a_named_link_and_prints_only_those()
    {
        // Model 4 has the custom slug guasti, while model 5 keeps the defaults.
        var slug = UrlTokenInfoContent.Serialize(UrlTokenConfig.Defaults() with { CustomSlug = "guasti" }, 4);
        object Rows() => FakeDb.Rows("ID_TEMPLATE_EVENTO,DESCR_TEMPLATE,ID_CLASSE,DESCR_CLASSE,INFO_CONTENT", [4, "Guasto", 2, "Manutenzione", slug],
            [5, "Reclamo", 2, "Manutenzione", UrlTokenInfoContent.Serialize(UrlTokenConfig.Defaults(), 5)]);
        // The two row sets answer the list query and the print's model query, and the nulls answer
        // the reads around them.
        var db = new FakeDb().Then(null, Rows(), null, null, Rows());
        var ctx = Http.Context(Http.Rossi);
        ctx.Request.Scheme = "https";
        // The request's scheme and host form the base of each link.
        ctx.Request.Host = new Microsoft.AspNetCore.Http.HostString("syr.local");
        var c = new EventoController(new EventoRepository(db), Http.Current(ctx, new Privs().Grant(15, "EXECUTE")), null!, null!, null!, null!, null!, null!,
            new ModelloQrPrintService(new EventoRepository(db), new Syrilio.Company.CompanyRepository(db)), new Syrilio.Company.CompanyRepository(db), null!, null!, null!, null!, null!)
        { ControllerContext = new() { HttpContext = ctx } };
        // Only model 4, which has a named link, is listed, and its link is the base followed by
        // /web/ and the slug.
        var item = Assert.Single(c.QrPrintList(null));
        Assert.Equal((4, "https://syr.local/web/guasti"), (item.Id, item.Link));
        Assert.Equal("format", Assert.Throws<ApiException>(() => c.QrPrintDocument(new("xls", [new(4, null)]))).Field);
        // Model 5 has no named link and 9 is not among the rows, so no model can be printed.
        Assert.Contains("Nessun modello valido", Assert.Throws<ApiException>(() => c.QrPrintDocument(new(null, [new(5, null), new(9, null)]))).Message);
        // The last query binds user 5 and asks for inactive models too.
        Assert.Equal((5, 1), ((int)db.Log[^1].Args["userId"]!, (int)db.Log[^1].Args["includeNonAttivi"]!));
        Assert.Empty(db.Results);
    }
}
