/*
 * Tests the gates that keep hidden or unauthorized records from opening: RecordOpenGate,
 * HiddenClassGate, the action filters built on them, and DisposizioneCloseGate for closing
 * dispositions. Each test gives a FakeDb its answers in the order the gate asks for them, and uses
 * the count and arguments of its Log to prove which queries ran and which answers were cached.
 * Filters run against an ActionExecutingContext built by Action from a route template, an optional
 * id and an optional signed-in user. One test starts a full MVC host to prove that the filter also
 * covers a generic print route.
 */
using System.Net;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Mvc.Routing;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Syrilio.Auth;
using Syrilio.Calendar;
using Syrilio.Common;
using Syrilio.Common.Visibility;
using Syrilio.Evento;
using Syrilio.Printing;
using Syrilio.Tests.Support;
using Xunit;

namespace Syrilio.Tests.Evento;

public class VisibilityGatesTests
{
    /// <summary>
    /// Fixed visibility context given to every gate built through Gate.
    /// </summary>
    private static readonly VisibilityContext Vis = new(5, 12, false, false, true, false, false, false, false);

    /// <summary>
    /// The hidden-class gate and the open gate share one FakeDb, so their questions consume the
    /// same queue of answers; the current user is 5.
    /// </summary>
    private static RecordOpenGate Gate(FakeDb db) => new(db, new HiddenClassGate(db), () => 5, () => Vis);

    /// <summary>
    /// For kord 14 the hidden-class question comes first: an answer of 1 refuses after one query,
    /// while 0 lets the module rule answer next. For kord 5 and 7 only one query decides.
    /// </summary>
    [Theory]
    [InlineData(14, new object[] { 1 }, false, 1)]     // hidden class: refused before the open rule
    [InlineData(14, new object[] { 0, 1 }, true, 2)]
    [InlineData(5, new object[] { 0 }, false, 1)]
    [InlineData(7, new object[] { 1 }, true, 1)]
    public void Record_open_gate_asks_the_hidden_class_then_the_module_rule_once(int kord, object[] answers, bool open, int queries)
    {
        var db = new FakeDb().Then(answers);
        var gate = Gate(db);
        Assert.Equal(open, gate.CanOpen(kord, 3));
        Assert.Equal(open, gate.CanOpen(kord, 3));
        // The second CanOpen adds no query, so the outcome for a record is remembered.
        Assert.Equal(queries, db.Log.Count);
    }

    [Fact]
    public void Hidden_class_is_exactly_1_and_is_remembered_per_kind()
    {
        // The answers 1, 2 and 0 feed the evento, modello and classe questions in turn.
        var db = new FakeDb().Then(1, 2, 0);
        var gate = new HiddenClassGate(db);
        // Only exactly 1 means hidden, so the 2 given for the modello is read as visible.
        Assert.True(gate.IsEventoHidden(3));
        Assert.False(gate.IsModelloHidden(3));
        Assert.False(gate.IsClasseHidden(3));
        // EnsureEventoVisible reuses the cached evento answer, so three queries cover four calls.
        Assert.Equal(HiddenClassGate.EventoNotFound, Assert.Throws<ApiException>(() => gate.EnsureEventoVisible(3)).Message);
        Assert.Equal(3, db.Log.Count);
    }

    /// <summary>
    /// The id is put in the route values only when given; a signed-in context carries the user
    /// Rossi, otherwise it is anonymous.
    /// </summary>
    private static ActionExecutingContext Action(string template, object? id, bool signedIn = true)
    {
        var route = new RouteData();
        if (id is not null) route.Values["id"] = id;
        var descriptor = new ActionDescriptor { AttributeRouteInfo = new AttributeRouteInfo { Template = template } };
        return new ActionExecutingContext(new ActionContext(Http.Context(signedIn ? Http.Rossi : null), route, descriptor),
            [], new Dictionary<string, object?>(), null!);
    }

    /// <summary>
    /// Each filter acts only on its own route prefix. A non-numeric id "x" on an int route is
    /// refused without querying; an anonymous request and a route without id pass untouched and ask
    /// nothing.
    /// </summary>
    [Theory]
    [InlineData("api/eventi/{id:int}/note", "3", true, 1, HiddenClassGate.EventoNotFound)]
    [InlineData("api/eventi/{id:int}", "x", true, 0, HiddenClassGate.EventoNotFound)]
    [InlineData("api/eventi/{id:int}", "3", false, 0, null)]   // anonymous: left to authentication
    [InlineData("api/eventi", null, true, 0, null)]
    [InlineData("api/modelli/{id}", "3", true, 1, HiddenClassGate.ModelloNotFound)]
    public void Visible_filters_answer_a_hidden_record_as_not_found(string template, string? id, bool signedIn, int queries, string? message)
    {
        // The single answer 1 marks the record as hidden.
        var db = new FakeDb().Then(1);
        var ctx = Action(template, id, signedIn);
        void Run()
        {
            new EventoVisibleFilter(new HiddenClassGate(db)).OnActionExecuting(ctx);
            new ModelloVisibleFilter(new HiddenClassGate(db)).OnActionExecuting(ctx);
        }
        if (message is null) Run(); else Assert.Equal(message, Assert.Throws<ApiException>(Run).Message);
        Assert.Equal(queries, db.Log.Count);
    }

    [Fact]
    public void A_model_of_a_class_without_a_role_is_forbidden()
    {
        // An answer of 0 means the user has no role on the model's class.
        var db = new FakeDb().Then(0);
        Assert.Equal(HttpStatusCode.Forbidden,
            Assert.Throws<ApiException>(() => new ModelloClassVisibleFilter(db).OnActionExecuting(Action("api/modelli/{id:int}", "3"))).Status);
        // The query is keyed by the route id 3 and by the signed-in user's id 5.
        Assert.Equal((3, 5), ((int)db.Log[0].Args["id"]!, (int)db.Log[0].Args["idUtente"]!));
    }

    [Fact]
    public void Record_open_filter_gates_id_routes_of_its_modules()
    {
        // One answer of 0 serves the whole test; only one of the three calls queries the database.
        var db = new FakeDb().Then(0);
        // The id "abc" on a personale route is refused with the module's not-found message.
        Assert.Equal(RecordOpenGate.PersonaleNotFound,
            Assert.Throws<ApiException>(() => new RecordOpenFilter(Gate(db)).OnActionExecuting(Action("api/personale/{id}", "abc"))).Message);
        // A gated module with an int id gets 404 from the answer of 0.
        Assert.Equal(HttpStatusCode.NotFound,
            Assert.Throws<ApiException>(() => new RecordOpenFilter(Gate(db)).OnActionExecuting(Action("api/clifor/{id:int}/note", 4))).Status);
        new RecordOpenFilter(Gate(db)).OnActionExecuting(Action("api/articoli/{id}", 4));
        Assert.Single(db.Log);
    }

    [Fact]
    public async Task Record_open_filter_gates_the_generic_qapp_print_route_by_its_module()
    {
        // The answer of 0 refuses personale record 3.
        var db = new FakeDb().Then(0);
        // The controller is registered with null dependencies, so the request must be stopped by
        // the filter before the action runs.
        var (host, client) = await TestApp.Start(s => s.AddScoped(_ => Gate(db)).AddScoped<RecordOpenFilter>()
                .AddScoped(_ => new RegistryPrintController(null!, null!, null!, null!, null!, null!, null!, null!, null!))
                .AddControllers().AddApplicationPart(typeof(RecordOpenFilter).Assembly).AddControllersAsServices(),
            app => app.Use((c, next) => { c.Session = Http.Context(Http.Rossi).Session; return next(c); })
                .UseRouting().UseEndpoints(e => e.MapControllers()));
        using var _ = host;
        // The ApiException reaches the client because the host has no error handler.
        var e = await Assert.ThrowsAsync<ApiException>(() => client.GetAsync("/api/personale/3/stampe/qapp/2/config"));
        Assert.Equal(RecordOpenGate.PersonaleNotFound, e.Message);
        // The id of the gate query is taken from the generic print route.
        Assert.Equal(3, db.Log.Single().Args["id"]);
    }

    /// <summary>
    /// Privs are optional; without them the user has no calendar-manager grant.
    /// </summary>
    private static DisposizioneCloseGate CloseGate(FakeDb db, Privs? privs = null) =>
        new(db, new CalendarPrivilegesRepository(), Http.Current(Http.Context(Http.Rossi), privs));

    /// <summary>
    /// The three queries give the executors, the responsible and the rights matrix row for user 8.
    /// The CHIUDE flag Y lets the user close for executor 8, N refuses, and a disposition without
    /// executors can be closed by anyone.
    /// </summary>
    [Theory]
    [InlineData(new[] { 8 }, 9, "Y", true)]    // the matrix lets me close for the executor
    [InlineData(new[] { 8 }, 9, "N", false)]
    [InlineData(new int[0], 9, "N", true)]     // no executor: anyone
    public void Closing_a_disposizione_needs_a_ground(int[] executors, int resp, string chiude, bool allowed)
    {
        var db = new FakeDb().Then(FakeDb.Rows("ID_UTENTE", executors.Select(e => new object?[] { e }).ToArray()),
            FakeDb.Rows("ID_UTENTE_RESP", [resp]), FakeDb.Rows("ID_ALTRO_UTENTE,VISUALIZZA,CHIUDE", [8, "Y", chiude]));
        var gate = CloseGate(db);
        if (allowed) gate.Require(7);
        else Assert.Equal(HttpStatusCode.Forbidden, Assert.Throws<ApiException>(() => gate.Require(7)).Status);
        // The first query is keyed by the disposition id 7.
        Assert.Equal(7, db.Log[0].Args["idAttivita"]);
    }

    [Theory]
    [InlineData(5, 9, false, true)]    // executor
    [InlineData(8, 9, true, true)]     // calendar manager (menu PERS2)
    [InlineData(8, 9, false, false)]
    public void Check_list_from_the_calendar_is_for_executors_responsibles_and_managers(int executor, int resp, bool manager, bool allowed)
    {
        // One answer holds two tables: the executors and the responsible.
        var db = new FakeDb().Then((object)new[] { FakeDb.Rows("ID_UTENTE", [executor]), FakeDb.Rows("ID_UTENTE_RESP", [resp]) });
        // Grant 43 "PERS2" makes the user a calendar manager.
        var gate = CloseGate(db, manager ? new Privs().Grant(43, "PERS2") : null);
        if (allowed) gate.RequireChecklistFromCalendar(7);
        else Assert.Equal(DisposizioneCloseGate.ChecklistNotAllowed, Assert.Throws<ApiException>(() => gate.RequireChecklistFromCalendar(7)).Message);
    }
}
