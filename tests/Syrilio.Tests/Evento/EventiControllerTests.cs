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
    private static EventiController Controller(FakeDb db, Privs privs) => new(new EventiRepository(db),
        Http.Current(Http.Context(Http.Rossi), privs), null!, null!, null!, null!, null!, null!, null!, null!, null!,
        null!, null!, null!, null!, null!, null!, null!, null!, NullLogger<EventiController>.Instance);

    [Fact]
    public void Closure_date_change_needs_update_right_and_both_dates()
    {
        var body = new EventiController.ClosureDateInput(DateTime.Today, null);
        Assert.Equal(HttpStatusCode.Forbidden, Assert.Throws<ApiException>(
            () => Controller(new FakeDb(), new Privs().Grant(14, "EXECUTE")).CambiaDataChiusuraDisposizione(1, 2, body)).Status);
        Assert.Equal("dataEffettiva", Assert.Throws<ApiException>(
            () => Controller(new FakeDb(), new Privs().Grant(14, "UPDATE")).CambiaDataChiusuraDisposizione(1, 2, body)).Field);
    }

    [Fact]
    public void Dispositions_save_of_a_missing_event_is_not_found()
    {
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
