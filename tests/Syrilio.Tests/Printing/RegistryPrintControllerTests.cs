/*
 * Tests RegistryPrintController's QApp print routes. The shared route must repeat each module's
 * own access check before it looks for commands. The event catalog must be filtered by the event's
 * class. A command that is not listed for the user must give NotFound. Every repository shares one
 * FakeDb, so answers are consumed in call order and db.Log shows how many queries ran.
 */
using System.Net;
using Microsoft.AspNetCore.Mvc;
using Syrilio.AltreAnagrafiche;
using Syrilio.Clifor;
using Syrilio.Common;
using Syrilio.Evento;
using Syrilio.Interventi;
using Syrilio.Printing;
using Syrilio.Tests.Support;
using Xunit;

namespace Syrilio.Tests.Printing;

public class RegistryPrintControllerTests
{
    /// <summary>
    /// The access helper, the repositories and the QApp print service all read from the same db.
    /// </summary>
    private static RegistryPrintController Controller(FakeDb db, Privs privs)
    {
        var current = Http.Current(Http.Context(Http.Rossi), privs);
        return new(null!, current, new AltreAnagraficheAccess(new AltreAnagraficheRepository(db), current), null!, null!,
            new InterventiRepository(db), new RegistryQappPrintService(new CliforQappPrintRepository(db), null!, null!, null!),
            new EventiRepository(db), new HiddenClassGate(db));
    }

    /// <summary>
    /// "ordini" gives NotFound without any query. "Articoli" lacks the PRINT grant on its Kord, so
    /// it is refused. An event with a hidden class, an event without a class, or an intervento not
    /// found all give NotFound.
    /// </summary>
    [Theory]
    [InlineData("ordini", 4, new object[0], HttpStatusCode.NotFound)]
    [InlineData("Articoli", 0, new object[0], HttpStatusCode.Forbidden)]          // no print flag
    [InlineData("eventi", 14, new object[] { 1 }, HttpStatusCode.NotFound)]       // hidden event class
    [InlineData("eventi", 14, new object[] { 0, null }, HttpStatusCode.NotFound)] // event without class
    [InlineData("interventi", 23, new object[] { null }, HttpStatusCode.NotFound)]
    public async Task The_shared_qapp_print_route_repeats_each_module_gate(string module, int printKord, object?[] answers, HttpStatusCode status)
    {
        var db = new FakeDb().Then(answers);
        var privs = new Privs();
        // Kords 4, 14 and 23 get EXECUTE, and only printKord also gets PRINT. Kord 0 gives PRINT
        // to none.
        foreach (var k in new[] { 4, 14, 23 }) privs.Grant(k, k == printKord ? ["EXECUTE", "PRINT"] : ["EXECUTE"]);
        var ex = await Assert.ThrowsAsync<ApiException>(() => Controller(db, privs).QappConfig(module, 9, 2, default));
        Assert.Equal(status, ex.Status);
        // The number of queries run must equal the number of answers given, so each refusal stops
        // right after its last check.
        Assert.Equal(answers.Length, db.Log.Count);
    }

    [Fact]
    public async Task The_event_catalog_is_filtered_by_the_event_class_and_a_command_not_listed_is_not_generated()
    {
        // Grant returns the Privs, so calls chain. PRINT is given on both the event and article
        // Kords.
        var privs = new Privs().Grant(14, "EXECUTE", "PRINT").Grant(4, "EXECUTE", "PRINT");
        // The first query's answer, 7, becomes the filterId of the command query. That query then
        // returns no commands.
        var db = new FakeDb().Then(7, FakeDb.Rows("Id,Caption,CmdParams,WebUrl,QappName"));
        Assert.IsType<OkObjectResult>(Controller(db, privs).EventoCatalog(9));
        // The command query is bound to user 5, the event Kord 14 and the class 7.
        Assert.Equal((5, 14, 7), ((int)db.Log[1].Args["userId"]!, (int)db.Log[1].Args["kordId"]!, (int)db.Log[1].Args["filterId"]!));
        var none = new FakeDb().Then(FakeDb.Rows("Id,Caption,CmdParams,WebUrl,QappName"));
        // With an empty command list, the article route gives NotFound after a single query on
        // Kord 4.
        Assert.Equal(HttpStatusCode.NotFound, (await Assert.ThrowsAsync<ApiException>(() => Controller(none, privs).ArticoloQapp(9, 2, default))).Status);
        Assert.Equal(4, none.Log[0].Args["kordId"]);
    }
}
