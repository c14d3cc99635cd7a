using System.Net;
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Syrilio.Auth;
using Syrilio.Common;
using Syrilio.Config;

namespace Syrilio.Calendar;

/// <summary>
/// One user's personal calendar note
/// (<c>DIS_PARAMETRI_UTENTE.NOTE_HTML</c>).
/// </summary>
/// <param name="Html">null when no prefs row / no note.</param>
public sealed record CalendarNote(string? Html);

/// <summary>
/// GET/PUT of the signed-in user's note. The PUT updates the user's
/// prefs row and inserts one when none exists yet.
/// </summary>
[ApiController]
[Route("api/calendar/note")]
public sealed class CalendarNoteController : ControllerBase
{
    private readonly IDbConnectionFactory _db;

    public CalendarNoteController(IDbConnectionFactory db) => _db = db;

    [HttpGet]
    public IActionResult Get()
    {
        // The note is always that of the session user, so no id is accepted from the request.
        var u = CurrentUser.SessionUser(HttpContext)
                ?? throw new ApiException(HttpStatusCode.Unauthorized,
                    "AUTH", "Non autenticato");
        using var conn = _db.Create();
        // This returns null both when the user has no prefs row and when the row's note is NULL.
        var html = conn.ExecuteScalar<string?>(
            "SELECT NOTE_HTML FROM DIS_PARAMETRI_UTENTE WHERE ID_UTENTE = @id",
            new { id = u.Id });
        return Ok(new CalendarNote(html));
    }

    [HttpPut]
    public IActionResult Put([FromBody] CalendarNote note)
    {
        var u = CurrentUser.SessionUser(HttpContext)
                ?? throw new ApiException(HttpStatusCode.Unauthorized,
                    "AUTH", "Non autenticato");
        using var conn = _db.Create();
        // A null body or null Html writes NULL, which clears the note.
        var updated = conn.Execute("""
            UPDATE DIS_PARAMETRI_UTENTE SET NOTE_HTML = @html
            WHERE ID_UTENTE = @id
            """, new { id = u.Id, html = note?.Html });
        // This is update-then-insert with no transaction or lock, so two first-time PUTs running
        // at once can both try the INSERT.
        if (updated == 0)
            conn.Execute("""
                INSERT INTO DIS_PARAMETRI_UTENTE (ID_UTENTE, NOTE_HTML)
                VALUES (@id, @html)
                """, new { id = u.Id, html = note?.Html });
        return NoContent();
    }
}
