/*
 * Exposes the HTTP endpoints for QApp commands: listing, running, launch and tab links, the two
 * close-check hooks for a disposition, and command icons. Each action except Icon first builds a
 * QappContext from the query or body and passes it to _gate.EnsureCanOpen. Only then does it hand
 * the request to QappCommandService, along with the id from _current.RequireUser(). Bad input is
 * rejected by throwing ApiException. Icon skips the gate and the service and reads the image
 * straight from the repository.
 */
using Microsoft.AspNetCore.Mvc;
using Syrilio.Auth;
using Syrilio.Common;
using Syrilio.QappCommands.Domain;

namespace Syrilio.QappCommands;

[ApiController]
[Route("api/qapp-commands")]
public sealed class QappCommandsController : ControllerBase
{
    /// <summary>
    /// Within this controller, _repo is used only by Icon; every other action goes through
    /// _service.
    /// </summary>
    private readonly QappCommandService _service;
    private readonly QappModuleGate _gate;
    private readonly QappCommandRepository _repo;
    private readonly CurrentUser _current;

    public QappCommandsController(
        QappCommandService service,
        QappModuleGate gate,
        QappCommandRepository repo,
        CurrentUser current)
    {
        _service = service; _gate = gate; _repo = repo; _current = current;
    }

    [HttpGet]
    public IReadOnlyList<QappCommandDto> List(
        [FromQuery] string destination,
        [FromQuery] int kord,
        [FromQuery] int recordId = 0,
        [FromQuery] string? hook = null,
        [FromQuery] int? disposizioneId = null,
        [FromQuery] long[]? attivitaIds = null,
        [FromQuery] int? hookSubId = null)
    {
        // The gate runs before the destination check below, so a caller without access gets the
        // gate's error even when the destination is invalid.
        var ctx = new QappContext(kord, recordId,
            Hook: hook, DisposizioneId: disposizioneId,
            AttivitaIds: attivitaIds, HookSubId: hookSubId);
        _gate.EnsureCanOpen(ctx);
        // The check is a case-sensitive whitelist of five codes, so "ts", an empty string or a
        // missing destination are all rejected.
        if (destination != "TS" && destination != "RC"
         && destination != "IC"
         && destination != "TA"
         && destination != "CH")
            throw ApiException.Validation("destination", "Destinazione dei comandi QApp non supportata.");
        // A hook is required only for CH, and an empty or whitespace-only hook counts as missing;
        // for the other destinations it may be null.
        if (destination == "CH" && string.IsNullOrWhiteSpace(hook))
            throw ApiException.Validation("hook", "Hook QApp mancante.");
        return _service.List(_current.RequireUser().Id, ctx, destination);
    }

    [HttpPost("{id:int}/run")]
    public Task<QappRunOutcome> Run(int id, [FromBody] QappRunRequest body, CancellationToken ct)
    {
        var ctx = body.ToContext();
        _gate.EnsureCanOpen(ctx);
        return _service.Run(_current.RequireUser().Id, id, ctx, ct);
    }

    /// <summary>Link di avvio .qapp: restituisce solo l'URL, nessuna
    /// esecuzione di programma.</summary>
    [HttpPost("{id:int}/launch-url")]
    public async Task<QappLaunchUrlDto> LaunchUrl(int id, [FromBody] QappRunRequest body, CancellationToken ct)
    {
        var ctx = body.ToContext();
        _gate.EnsureCanOpen(ctx);
        var url = await _service.LaunchUrl(_current.RequireUser().Id, id, ctx, ct);
        return new QappLaunchUrlDto(url);
    }

    /// <summary>Schede applicative per il riquadro di dettaglio di un
    /// programma QApp aperto. Il contesto usa le stesse chiavi di
    /// launch/run.</summary>
    [HttpPost("tabs")]
    public Task<QappTabsDto> Tabs([FromBody] QappTabRequest body, CancellationToken ct)
    {
        // A module that is not a tab host gets NotFound rather than a validation error, and this
        // happens before the context is built or the gate is checked.
        if (!QappTabRules.IsHostKord(body.Kord))
            throw ApiException.NotFound("Modulo non disponibile per le schede QApp.");
        var ctx = body.ToContext();
        _gate.EnsureCanOpen(ctx);
        return _service.Tabs(_current.RequireUser().Id, ctx, ct);
    }

    /// <summary>Link d'avvio (launchUrl) di una scheda: l'id è una chiave
    /// di catalogo, mai un URL del client.</summary>
    [HttpPost("{id:int}/tab-url")]
    public Task<QappTabOpenDto> TabUrl(int id, [FromBody] QappTabRequest body, CancellationToken ct)
    {
        // This repeats the host check in Tabs, so the tab link cannot be requested for a module
        // that has no tabs.
        if (!QappTabRules.IsHostKord(body.Kord))
            throw ApiException.NotFound("Modulo non disponibile per le schede QApp.");
        var ctx = body.ToContext();
        _gate.EnsureCanOpen(ctx);
        return _service.TabUrl(_current.RequireUser().Id, id, ctx, ct);
    }

    /// <summary>Hook Display del controllo di chiusura di una
    /// disposizione.</summary>
    [HttpPost("hooks/display-chiudi-disposizione")]
    public Task<QappDisplayDto> DisplayChiudiDisposizione([FromBody] QappCloseCheckRequest body, CancellationToken ct)
    {
        // Only kord 14 is accepted, and the hook name is fixed on the server, so the body cannot
        // choose which hook runs.
        if (body.Kord != 14)
            throw ApiException.Validation("kord", "Il controllo di chiusura riguarda le disposizioni di un evento.");
        var ctx = new QappContext(body.Kord, body.RecordId,
            DisposizioneId: body.DisposizioneId,
            Hook: "DisplayChiudiDisposizione");
        _gate.EnsureCanOpen(ctx);
        return _service.DisplayChiudiDisposizione(_current.RequireUser().Id, ctx, ct);
    }

    /// <summary>Hook non visuale del controllo di chiusura di una
    /// disposizione.</summary>
    [HttpPost("hooks/chiudi-disposizione")]
    public Task<QappCloseCheckDto> CheckChiudiDisposizione([FromBody] QappCloseCheckRequest body, CancellationToken ct)
    {
        if (body.Kord != 14)
            throw ApiException.Validation("kord", "Il controllo di chiusura riguarda le disposizioni di un evento.");
        // This builds the same context as the display hook, except for the hook name, which
        // selects the non-visual confirmation check.
        var ctx = new QappContext(body.Kord, body.RecordId,
            DisposizioneId: body.DisposizioneId,
            Hook: "ChiudiDisposizioneConfirmation");
        _gate.EnsureCanOpen(ctx);
        return _service.CheckChiudiDisposizione(_current.RequireUser().Id, ctx, ct);
    }

    [HttpGet("{id:int}/icon")]
    public IActionResult Icon(int id)
    {
        // Icona tenant: autenticata (come le icone di applicazione),
        // mai contenuto pubblico anonimo.
        _ = _current.RequireUser();
        // A null or zero-length blob is treated the same way and answered as not found.
        var blob = _repo.Icon(id);
        if (blob == null || blob.Length == 0) return ImageResponse.NotFound(this);
        // The content type is worked out from the bytes themselves, and nosniff stops the browser
        // from guessing a different one.
        Response.Headers["X-Content-Type-Options"] = "nosniff";
        return ImageResponse.Send(this, blob, QappIcon.ContentTypeOf(blob));
    }
}
