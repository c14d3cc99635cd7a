/*
 * Exposes calendar write endpoints for moving an entry, confirming project activities and handling
 * memos: listing recipients, reading, creating, updating, deleting, pasting and duplicating. Every
 * action first resolves the session user's id and answers 401 when there is none, then hands
 * persistence to the injected repositories. Memo writes pass through the same gates in order:
 * module rights, a recipient check from CalendarWriteAccess.ForMemo, and a check that newly added
 * recipients appear in the offered recipient list. Moves and confirmations instead pass the
 * permission delegates from CalendarWriteAccess on to their repositories.
 */
using Microsoft.AspNetCore.Mvc;
using Syrilio.Auth;
using Syrilio.Common;

namespace Syrilio.Calendar;

/// <summary>Scritture del Calendario: spostamento evento e memo.</summary>
[ApiController, Route("api/calendar")]
public sealed class CalendarWriteController : ControllerBase
{
    private readonly CalendarMoveRepository _move;
    private readonly MemoWriteRepository _memos;
    private readonly CalendarWriteAccess _access;
    private readonly CurrentUser _current;

    public CalendarWriteController(CalendarMoveRepository move, MemoWriteRepository memos,
        CalendarWriteAccess access, CurrentUser current)
    {
        _move = move;
        _memos = memos;
        _access = access;
        _current = current;
    }

    /// <summary>
    /// A fresh delegate is built for each request's user; Move and ConfermaAttivita pass it on
    /// without calling it here.
    /// </summary>
    private Func<int?, int, bool> MayWrite(int me) => _access.For(me);

    [HttpPost("{kind}/{id:long}/move")]
    public IActionResult Move(string kind, long id, [FromBody] MoveInput input)
    {
        var me = CurrentUser.SessionUser(HttpContext)?.Id
                 ?? throw new ApiException(System.Net.HttpStatusCode.Unauthorized, "AUTH", "Non autenticato");
        if (input == null) throw ApiException.Validation("start", "Dati mancanti.");
        // Zero or negative durations are rejected so the computed end always falls after the
        // start; for example, a start of 09:00 with 90 minutes gives an end of 10:30.
        if (input.DurationMinutes <= 0) throw ApiException.Validation("durationMinutes", "Durata non valida.");
        var end = input.Start.AddMinutes(input.DurationMinutes);
        var request = new MoveRequest(kind, input.Start, end, input.ConfirmLinearWorkflow);
        // The repository receives both the general and the memo permission delegate along with the
        // etag; the last argument is true only when kind is "prg-attivita" and the user's
        // RegProgettiPersFlags Pers1 is set.
        _move.Move(kind, id, request, input.Etag, me, MayWrite(me), _access.ForMemo(me),
            kind == "prg-attivita" && _current.RegProgettiPersFlags().Pers1);
        return NoContent();
    }

    [HttpPost("prg-attivita/conferma")]
    public IActionResult ConfermaAttivita([FromBody] ConfermaAttivitaInput input, [FromServices] AttivitaConfermaRepository repo)
    {
        var me = CurrentUser.SessionUser(HttpContext)?.Id
                 ?? throw new ApiException(System.Net.HttpStatusCode.Unauthorized, "AUTH", "Non autenticato");
        // A missing body or id list becomes an empty array, so the repository is still called and
        // its result is returned with 200.
        var ids = input?.Ids ?? [];
        return Ok(repo.Conferma(ids, me, MayWrite(me)));
    }

    [HttpGet("memo/destinatari")]
    public IActionResult MemoRecipients()
    {
        var me = CurrentUser.SessionUser(HttpContext)?.Id
                 ?? throw new ApiException(System.Net.HttpStatusCode.Unauthorized, "AUTH", "Non autenticato");
        // Listing recipients needs update rights on the memo module, just like the write
        // endpoints.
        RequireMemoModule();
        return Ok(_memos.Recipients(me, _current.MenuPers().Pers1));
    }

    [HttpGet("memo/{id:long}")]
    public IActionResult GetMemo(long id)
    {
        var me = CurrentUser.SessionUser(HttpContext) ?? throw new ApiException(System.Net.HttpStatusCode.Unauthorized, "AUTH", "Non autenticato");
        var memo = _memos.Get(id);
        if (memo == null) return NotFound();
        // An unknown id has already answered 404 before this point; read access is then decided by
        // the memo delegate over the memo's full recipient list.
        if (!CanTouchMemo(_access.ForMemo(me.Id), memo)) throw new ApiException(System.Net.HttpStatusCode.Forbidden, "FORBIDDEN", "Memo non accessibile.");
        return Ok(memo);
    }

    [HttpPost("memo")]
    public IActionResult CreateMemo([FromBody] MemoForm form)
    {
        var me = CurrentUser.SessionUser(HttpContext)?.Id
                 ?? throw new ApiException(System.Net.HttpStatusCode.Unauthorized, "AUTH", "Non autenticato");
        if (form == null) throw ApiException.Validation("titolo", "Dati mancanti.");
        RequireMemoModule();
        RequireRecipientsAllowed(_access.ForMemo(me), form.Destinatari);
        // The existing list is empty, so every chosen recipient must be in the list that
        // MemoRecipients offers.
        RequireRecipientsOffered(me, form.Destinatari, []);
        return Ok(new { id = _memos.Create(form, me) });
    }

    [HttpPut("memo/{id:long}")]
    public IActionResult UpdateMemo(long id, [FromBody] MemoForm form)
    {
        var me = CurrentUser.SessionUser(HttpContext)?.Id
                 ?? throw new ApiException(System.Net.HttpStatusCode.Unauthorized, "AUTH", "Non autenticato");
        if (form == null) throw ApiException.Validation("titolo", "Dati mancanti.");
        RequireMemoModule();
        var memo = _memos.Get(id) ?? throw ApiException.NotFound("Memo inesistente.");
        var mayWrite = _access.ForMemo(me);
        if (!CanTouchMemo(mayWrite, memo)) throw new ApiException(System.Net.HttpStatusCode.Forbidden, "FORBIDDEN", "Memo non modificabile.");
        // SetEquals ignores order and duplicates, so a new list of [3, 5, 5] against a stored [5,
        // 3] counts as unchanged and skips both recipient checks; any real change rechecks the
        // whole new list against the delegate.
        if (!form.Destinatari.ToHashSet().SetEquals(memo.Destinatari))
        {
            RequireRecipientsAllowed(mayWrite, form.Destinatari);
            // Recipients already on the memo are excluded here, so only added ones must be
            // offered: a new list of [2, 9] over a stored [2] checks just 9.
            RequireRecipientsOffered(me, form.Destinatari, memo.Destinatari);
        }
        _memos.Update(id, form, me);
        return NoContent();
    }

    [HttpDelete("memo/{id:long}")]
    public IActionResult DeleteMemo(long id)
    {
        var me = CurrentUser.SessionUser(HttpContext)?.Id
                 ?? throw new ApiException(System.Net.HttpStatusCode.Unauthorized, "AUTH", "Non autenticato");
        RequireMemoModule();
        var memo = _memos.Get(id) ?? throw ApiException.NotFound("Memo inesistente.");
        if (!CanTouchMemo(_access.ForMemo(me), memo)) throw new ApiException(System.Net.HttpStatusCode.Forbidden, "FORBIDDEN", "Memo non eliminabile.");
        _memos.Delete(id);
        return NoContent();
    }

    [HttpPost("memo/{id:long}/paste")]
    public IActionResult PasteMemo(long id, [FromBody] MemoPasteInput input, [FromServices] CalendarOptionsRepository options)
    {
        var me = CurrentUser.SessionUser(HttpContext)?.Id
                 ?? throw new ApiException(System.Net.HttpStatusCode.Unauthorized, "AUTH", "Non autenticato");
        if (input == null) throw ApiException.Validation("resourceId", "Dati mancanti.");
        RequireMemoModule();
        var memo = _memos.Get(id) ?? throw ApiException.NotFound("Memo da copiare inesistente.");
        // The source memo is gated by the calendar options rather than the memo delegate: it needs
        // at least one recipient among the allowed user ids, so recipients [4, 7] pass when 7 is
        // allowed.
        var allowed = options.AllowedUserIds(me, _current.HasMenuPers1());
        if (!memo.Destinatari.Any(allowed.Contains))
            throw new ApiException(System.Net.HttpStatusCode.Forbidden, "FORBIDDEN", "Memo non copiabile.");
        // The copy targets a single resource, which must pass the same allowed and offered checks
        // as a newly created memo.
        int[] pasteRecipients = [input.ResourceId];
        RequireRecipientsAllowed(_access.ForMemo(me), pasteRecipients);
        RequireRecipientsOffered(me, pasteRecipients, []);
        return Ok(new { id = _memos.Paste(id, input.ResourceId, input.Start, me) });
    }

    [HttpPost("memo/{id:long}/duplicate")]
    public IActionResult DuplicateMemo(long id)
    {
        var me = CurrentUser.SessionUser(HttpContext)?.Id
                 ?? throw new ApiException(System.Net.HttpStatusCode.Unauthorized, "AUTH", "Non autenticato");
        RequireMemoModule();
        var memo = _memos.Get(id) ?? throw ApiException.NotFound("Memo inesistente.");
        // Duplicating requires the same write access to the original memo's recipients as editing
        // it.
        if (!CanTouchMemo(_access.ForMemo(me), memo)) throw new ApiException(System.Net.HttpStatusCode.Forbidden, "FORBIDDEN", "Memo non duplicabile.");
        return Ok(new { id = _memos.Duplicate(id, me) });
    }

    private void RequireMemoModule()
    {
        var modulo = _current.PrivsForKordApp(43); // 43 = memo
        // Without update rights the memo action fails with 403 before any memo is loaded.
        if (!modulo.Update) throw new ApiException(System.Net.HttpStatusCode.Forbidden, "FORBIDDEN", "Permessi insufficienti sui memo.");
    }

    /// <summary>
    /// The delegate sees the memo's full recipient list and decides for the set as a whole.
    /// </summary>
    private static bool CanTouchMemo(Func<IReadOnlyCollection<int>, bool> mayWrite, MemoDetail memo) => mayWrite(memo.Destinatari);

    private void RequireRecipientsOffered(int me, IReadOnlyList<int> recipients, IReadOnlyCollection<int> existing)
    {
        var nuovi = recipients.Where(r => !existing.Contains(r)).ToList();
        // Returning early skips the recipient query when nothing is added.
        if (nuovi.Count == 0) return;
        var offerti = _memos.Recipients(me, _current.MenuPers().Pers1).Select(u => u.Id).ToHashSet();
        // A single recipient that is not offered rejects the whole request with 403.
        if (nuovi.Any(r => !offerti.Contains(r)))
            throw new ApiException(System.Net.HttpStatusCode.Forbidden, "FORBIDDEN", "Alcuni destinatari scelti non possono ricevere memo dal Calendario.");
    }

    private static void RequireRecipientsAllowed(Func<IReadOnlyCollection<int>, bool> mayWrite, IReadOnlyList<int> recipients)
    {
        // An empty recipient list passes without calling the delegate, so a memo with no
        // recipients clears this check.
        if (recipients.Count == 0) return;
        if (!mayWrite(recipients))
            throw new ApiException(System.Net.HttpStatusCode.Forbidden, "FORBIDDEN", "Non sei autorizzato a inserire un memo per i destinatari scelti.");
    }
}
