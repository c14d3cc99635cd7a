using Dapper;
using Microsoft.AspNetCore.Mvc;
using Syrilio.Auth;
using Syrilio.Common;
using Syrilio.Config;
using Syrilio.Evento;
using Syrilio.Upgrade;

namespace Syrilio.Istruzioni;

/// <summary>
/// Effective event instructions as HTML. Two sources: EVA_TESTATA_EVENTO.INSTRUCTIONS
/// (RTF) and EVA_TEMPL_TESTATA (the event's template). The template wins when it
/// carries content; otherwise the event's own RTF is converted to HTML.
/// </summary>
[ApiController]
[Route("api/eventi")]
[ServiceFilter(typeof(EventoVisibleFilter))]
[ServiceFilter(typeof(RecordOpenFilter))]
public sealed class IstruzioniController : ControllerBase
{
    private readonly IstruzioniRepository _repo;
    private readonly CurrentUser _current;

    public IstruzioniController(IstruzioniRepository repo, CurrentUser current)
    { _repo = repo; _current = current; }

    [HttpGet("{id:int}/istruzioni")]
    public IActionResult Get(int id)
    {
        // Permission is checked before any database access.
        _current.RequireEventi(Perm.Execute);
        var html = _repo.EffectiveHtml(id);
        // An empty string is still a 200 with empty content; only an unknown event gives 404.
        return html is null ? NotFound() : Ok(new { contenuto = html });
    }
}

public sealed class IstruzioniRepository
{
    private readonly IDbConnectionFactory _db;
    private readonly IRtfToHtmlConverter _rtf;
    public IstruzioniRepository(IDbConnectionFactory db, IRtfToHtmlConverter rtf)
    { _db = db; _rtf = rtf; }

    /// <summary>Template wins when set; otherwise the event's RTF; neither set yields "". Null for an unknown evento.</summary>
    public string? EffectiveHtml(int eventId)
    {
        using var conn = _db.Create();
        // LEFT JOIN keeps events with no template, or whose template row is absent; TEMPLATE_HTML
        // is then null and the RTF is used.
        var r = conn.Query(@"
                SELECT E.INSTRUCTIONS, ETT.INSTRUCTIONS_HTML AS TEMPLATE_HTML
                FROM EVA_TESTATA_EVENTO E
                LEFT JOIN EVA_TEMPL_TESTATA ETT ON ETT.ID_TEMPLATE_EVENTO = E.ID_TEMPLATE_EVENTO
                WHERE E.ID_EVENTO = @eventId", new { eventId })
            .Select(row => ((System.Collections.Generic.IDictionary<string, object?>)row).AsDict())
            .FirstOrDefault();
        // No row means the event id does not exist, distinct from an event with no instructions.
        if (r is null) return null;

        var template = Cols.Str(r, "TEMPLATE_HTML");
        // A template holding only whitespace counts as unset, so the event's RTF is used instead.
        if (!string.IsNullOrWhiteSpace(template)) return template;

        var rtf = Cols.Str(r, "INSTRUCTIONS");
        // Blank RTF yields "" without calling the converter.
        if (string.IsNullOrWhiteSpace(rtf)) return "";
        // Body fragment, not a full document.
        return _rtf.ToHtmlBody(rtf);
    }
}
