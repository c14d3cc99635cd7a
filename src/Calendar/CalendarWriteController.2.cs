/*
 * Handles calendar writes: moving items, confirming activities, and reading, creating, updating
 * and deleting memos. Move and ConfermaAttivita leave per-item checks to their repositories and
 * pass them a gate from CalendarWriteAccess for the current user. The memo endpoints check access
 * here, using the memo module's UPDATE right, ownership or recipients, and the privilege matrix.
 * Each action first resolves the session user and answers 401 when there is none.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Microsoft.AspNetCore.Mvc;
using Syrilio.Auth;
using Syrilio.Common;
using Syrilio.Config;

namespace Syrilio.Calendar;

/// <summary>
/// Start plus DurationMinutes gives the end sent to the move repository; Etag is passed on
/// unchanged.
/// </summary>
public sealed record MoveInput(
    DateTime Start,
    int DurationMinutes,
    string? Etag,
    bool ConfirmLinearWorkflow = false);

/// <summary>
/// A null Ids list, like a null body, is treated as an empty list by ConfermaAttivita.
/// </summary>
public sealed record ConfermaAttivitaInput(List<long>? Ids);

[ApiController]
[Route("api/calendar")]
public sealed class CalendarWriteController : ControllerBase
{
    private readonly CalendarMoveRepository _move;
    private readonly MemoWriteRepository _memos;
    private readonly CalendarPrivilegesRepository _privileges;
    private readonly CalendarWriteAccess _access;
    private readonly IDbConnectionFactory _db;
    private readonly CurrentUser _current;

    public CalendarWriteController(
        CalendarMoveRepository move,
        MemoWriteRepository memos,
        CalendarPrivilegesRepository privileges,
        CalendarWriteAccess access,
        IDbConnectionFactory db,
        CurrentUser current)
    {
        _move = move;
        _memos = memos;
        _privileges = privileges;
        _access = access;
        _db = db;
        _current = current;
    }

    /// <summary>
    /// Each call builds a new gate, so its per-KordApp cache and its privilege matrix last only for
    /// the current request.
    /// </summary>
    private Func<int?, int, bool> MayWrite(int me) => _access.For(me);

    /// <summary>
    /// Sposta (drag&amp;drop) un elemento del calendario: nuovo inizio e durata in minuti; il
    /// gate di scrittura passa al repository.
    /// </summary>
    [HttpPost("{kind}/{id:long}/move")]
    public IActionResult Move(string kind, long id, [FromBody] MoveInput input)
    {
        var me = CurrentUser.SessionUser(HttpContext)
            ?? throw new ApiException(HttpStatusCode.Unauthorized, "AUTH", "Non autenticato");
        if (input is null)
        {
            throw ApiException.Validation("start", "Dati mancanti.");
        }
        // Zero or negative durations are rejected so the end is always after the start; for
        // example, a Start of 09:00 with 90 minutes gives an end of 10:30.
        if (input.DurationMinutes <= 0)
        {
            throw ApiException.Validation("durationMinutes", "Durata non valida.");
        }
        var request = new MoveRequest(
            kind,
            input.Start,
            input.Start.AddMinutes(input.DurationMinutes),
            input.ConfirmLinearWorkflow);
        _move.Move(kind, id, request, input.Etag, me.Id, MayWrite(me.Id));
        return NoContent();
    }

    /// <summary>
    /// Conferma le attività indicate per l'utente corrente; il gate di scrittura passa al
    /// repository.
    /// </summary>
    [HttpPost("prg-attivita/conferma")]
    public IActionResult ConfermaAttivita(
        [FromBody] ConfermaAttivitaInput input,
        [FromServices] AttivitaConfermaRepository repo)
    {
        var me = CurrentUser.SessionUser(HttpContext)
            ?? throw new ApiException(HttpStatusCode.Unauthorized, "AUTH", "Non autenticato");
        // The ids are not checked here; the repository receives them together with the write gate.
        var ids = input?.Ids ?? [];
        return Ok(repo.Conferma(ids, me.Id, MayWrite(me.Id)));
    }

    /// <summary>Dettaglio di un memo del calendario, se l'utente può accedervi.</summary>
    [HttpGet("memo/{id:long}")]
    public IActionResult GetMemo(long id)
    {
        var me = CurrentUser.SessionUser(HttpContext)
            ?? throw new ApiException(HttpStatusCode.Unauthorized, "AUTH", "Non autenticato");
        // Unlike create, update and delete, reading a memo needs only CanTouchMemo, not the memo
        // module right.
        var memo = _memos.Get(id);
        if (memo is null)
        {
            return NotFound();
        }
        if (!CanTouchMemo(me.Id, memo))
        {
            throw new ApiException(HttpStatusCode.Forbidden, "FORBIDDEN", "Memo non accessibile.");
        }
        return Ok(memo);
    }

    /// <summary>Inserisce un memo nel calendario.</summary>
    [HttpPost("memo")]
    public IActionResult CreateMemo([FromBody] MemoForm form)
    {
        var me = CurrentUser.SessionUser(HttpContext)
            ?? throw new ApiException(HttpStatusCode.Unauthorized, "AUTH", "Non autenticato");
        if (form is null)
        {
            throw ApiException.Validation("titolo", "Dati mancanti.");
        }
        // The module right is checked first. Then every recipient other than the caller must be
        // allowed by the matrix before the memo is created with the caller's id.
        RequireMemoModule();
        RequireRecipientsAllowed(me.Id, form.Destinatari);
        return Ok(new { id = _memos.Create(form, me.Id) });
    }

    [HttpPut("memo/{id:long}")]
    public IActionResult UpdateMemo(long id, [FromBody] MemoForm form)
    {
        var me = CurrentUser.SessionUser(HttpContext)
            ?? throw new ApiException(HttpStatusCode.Unauthorized, "AUTH", "Non autenticato");
        if (form is null)
        {
            throw ApiException.Validation("titolo", "Dati mancanti.");
        }
        // The order is module right, existence (404), access to the stored memo (403), then the
        // new recipient list. So a caller who may edit a memo still cannot add recipients the
        // matrix does not allow.
        RequireMemoModule();
        var memo = _memos.Get(id) ?? throw ApiException.NotFound("Memo inesistente.");
        if (!CanTouchMemo(me.Id, memo))
        {
            throw new ApiException(HttpStatusCode.Forbidden, "FORBIDDEN", "Memo non modificabile.");
        }
        RequireRecipientsAllowed(me.Id, form.Destinatari);
        _memos.Update(id, form, me.Id);
        return NoContent();
    }

    [HttpDelete("memo/{id:long}")]
    public IActionResult DeleteMemo(long id)
    {
        var me = CurrentUser.SessionUser(HttpContext)
            ?? throw new ApiException(HttpStatusCode.Unauthorized, "AUTH", "Non autenticato");
        // Same checks as update, except there is no recipient list to validate.
        RequireMemoModule();
        var memo = _memos.Get(id) ?? throw ApiException.NotFound("Memo inesistente.");
        if (!CanTouchMemo(me.Id, memo))
        {
            throw new ApiException(HttpStatusCode.Forbidden, "FORBIDDEN", "Memo non eliminabile.");
        }
        _memos.Delete(id);
        return NoContent();
    }

    private void RequireMemoModule()
    {
        // 43 is the KordApp checked for memos; the three memo write endpoints call this before
        // loading the memo.
        if (!_current.PrivsForKordApp(43).Update)
        {
            throw new ApiException(HttpStatusCode.Forbidden, "FORBIDDEN", "Permessi insufficienti sui memo.");
        }
    }

    /// <summary>
    /// Accesso al memo: proprietario, destinatario, oppure la matrice dei privilegi consente la
    /// chiusura per almeno uno dei destinatari.
    /// </summary>
    private bool CanTouchMemo(int me, MemoDetail memo)
    {
        // The owner and the recipients pass without a database connection; otherwise one is opened
        // to load the caller's privilege matrix. A memo with no recipients is then denied to
        // everyone but its owner.
        if (memo.Proprietario == me || memo.Destinatari.Contains(me))
        {
            return true;
        }
        using var db = _db.Create();
        var matrix = _privileges.For(db, me);
        return memo.Destinatari.Any(matrix.CanClose);
    }

    /// <summary>
    /// Ogni destinatario diverso dall'utente corrente deve essere consentito dalla matrice dei
    /// privilegi.
    /// </summary>
    private void RequireRecipientsAllowed(int me, IReadOnlyList<int> recipients)
    {
        // The caller may always name themselves. With no other recipients the method returns
        // without opening a connection.
        var others = recipients.Where(u => u != me).ToList();
        if (others.Count == 0)
        {
            return;
        }
        using var db = _db.Create();
        var matrix = _privileges.For(db, me);
        // All must pass: a single disallowed recipient rejects the whole request.
        if (!others.All(matrix.CanClose))
        {
            throw new ApiException(HttpStatusCode.Forbidden, "FORBIDDEN", "Non sei autorizzato a inserire un memo per uno dei destinatari scelti.");
        }
    }
}
