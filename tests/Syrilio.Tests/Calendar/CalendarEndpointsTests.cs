/*
 * Builds each controller with a hand-made ControllerContext whose in-memory session may hold the
 * caller under CurrentUser.SessionKey. Every other dependency is null, so each assertion shows an
 * answer or refusal produced without touching them.
 */
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Syrilio.Auth;
using Syrilio.Calendar;
using Syrilio.Common;
using Syrilio.User;
using Syrilio.Tests.Support;
using Xunit;

namespace Syrilio.Tests.Calendar;

// The calendar endpoints up to their first query (no SQL Server here).
public class CalendarEndpointsTests
{
    private static ControllerContext Context(Utente? user)
    {
        var http = new DefaultHttpContext { Session = new MemorySession() };
        // Leaving the session empty is how a test makes an anonymous request.
        if (user is not null) http.Session.SetObject(CurrentUser.SessionKey, user);
        return new ControllerContext { HttpContext = http };
    }

    private static readonly Utente Rossi = new(5, "rossi", "Rossi", true, true, 12);

    [Fact]
    public void Note_needs_a_session_user()
    {
        // The null repository would fail on first use, so an Unauthorized ApiException proves that
        // the session check runs first.
        var c = new CalendarNoteController(null!) { ControllerContext = Context(null) };
        Assert.Equal(HttpStatusCode.Unauthorized, Assert.Throws<ApiException>(() => c.Get()).Status);
    }

    [Fact]
    public void Params_give_the_palette_hours()
    {
        // ORARIO_INIZIO is a fraction of a day: 8/24 gives start hour 8. The missing end falls
        // back to 20.
        var palette = CalendarPalette.FromRow(new Dictionary<string, object?> { ["ORARIO_INIZIO"] = 8 / 24.0 });
        var c = new CalendarController(null!, palette, null!, null!, null!, null!, null!) { ControllerContext = Context(Rossi) };
        var ok = Assert.IsType<OkObjectResult>(c.Params());
        Assert.Equal("""{"startHour":8,"endHour":20}""", JsonSerializer.Serialize(ok.Value));
    }

    [Fact]
    public void Move_refuses_a_non_positive_duration_before_the_repository()
    {
        // A duration of 0 minutes is refused on the field durationMinutes while all four
        // dependencies are null.
        var c = new CalendarWriteController(null!, null!, null!, null!) { ControllerContext = Context(Rossi) };
        var ex = Assert.Throws<ApiException>(() =>
            c.Move("memo", 1, new MoveInput(new DateTime(2026, 12, 10, 9, 0, 0), 0, "etag")));
        Assert.Equal("durationMinutes", ex.Field);
    }
}
