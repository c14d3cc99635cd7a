/*
 * Calls EventiController actions with FakeDb and a signed-in user to check what they bind or
 * refuse before any write: the register's visibility arguments, the class probe, the closure-date
 * rules, a missing event and the revert of a child outcome.
 */
using System.Net;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging.Abstractions;
using Syrilio.Common;
using Syrilio.Evento;
using Syrilio.Tests.Support;
using Xunit;

namespace Syrilio.Tests.Evento;

/// <summary>The events controller's own checks, which answer before any write is reached.</summary>
public class EventiControllerTests
{
    /// <summary>
    /// Only the repository, the current user and the class gate are supplied, and the paths tested
    /// reach no other dependency.
    /// </summary>
    private static EventiController Controller(FakeDb db, Privs privs) => new(new EventiRepository(db),
        Http.Current(Http.Context(Http.Rossi), privs), null!, null!, null!, null!, null!, null!, null!, null!, null!,
        null!, null!, null!, null!, null!, null!, null!, new EventoClassGate(db), NullLogger<EventiController>.Instance);

    [Fact]
    public void The_event_register_binds_the_see_all_flag_its_visibility_reads()
    {
        // The first answer, 7, comes back as the idDip bound by the second query, and PERS1 sets
        // tutti to 1.
        var db = new FakeDb().Then(7, FakeDb.Rows("ID_EVENTO"));
        Assert.Empty(Controller(db, new Privs().Grant(14, "EXECUTE", "PERS1")).List(null));
        Assert.Equal((1, 7), ((int)db.Log[1].Args["tutti"]!, (int)db.Log[1].Args["idDip"]!));
    }

    [Fact]
    public void A_class_register_probes_the_class_under_the_names_its_rule_reads()
    {
        // For class 2 the first query binds the class and the user id 5; the answers 7 and the
        // empty row set are taken by the queries after it.
        var db = new FakeDb().Then(1, 7, FakeDb.Rows("ID_EVENTO"));
        Assert.Empty(Controller(db, new Privs().Grant(14, "EXECUTE")).List(2));
        Assert.Equal((2, 5), ((int)db.Log[0].Args["idClasse"]!, (int)db.Log[0].Args["idUtente"]!));
    }

    [Fact]
    public void Closure_date_change_needs_update_right_and_both_dates()
    {
        var body = new EventiController.ClosureDateInput(DateTime.Today, null);
        // With EXECUTE only the change is Forbidden; with UPDATE the missing effective date is
        // reported on dataEffettiva.
        Assert.Equal(HttpStatusCode.Forbidden, Assert.Throws<ApiException>(
            () => Controller(new FakeDb(), new Privs().Grant(14, "EXECUTE")).CambiaDataChiusuraDisposizione(1, 2, body)).Status);
        Assert.Equal("dataEffettiva", Assert.Throws<ApiException>(
            () => Controller(new FakeDb(), new Privs().Grant(14, "UPDATE")).CambiaDataChiusuraDisposizione(1, 2, body)).Field);
    }

    [Fact]
    public void Dispositions_save_of_a_missing_event_is_not_found()
    {
        // The null answer to the event lookup gives NotFound, and that lookup is the only query
        // run.
        var db = new FakeDb().Then(new object?[] { null });
        var result = Controller(db, new Privs().Grant(14, "UPDATE")).SaveDisposizioni(9, new([], []));
        Assert.IsType<NotFoundResult>(result);
        Assert.Equal(9, db.Log.Single().Args["idEvento"]);
    }

    [Fact]
    public void Child_esito_revert_needs_the_expected_esito()
        => Assert.Equal("expectedEsito", Assert.Throws<ApiException>(() => Controller(new FakeDb(), new Privs().Grant(14, "UPDATE"))
            .RevertChildEsito(1, 2, 3, new RevertChildEsitoInput(0, 4))).Field);
}
