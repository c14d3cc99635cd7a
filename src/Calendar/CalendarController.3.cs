using System.Data;
using System.Net;
using Syrilio.Auth;
using Syrilio.Common;
using Syrilio.Config;
using Syrilio.Privilegi;
using Microsoft.AspNetCore.Mvc;

namespace Syrilio.Calendar;

/// <summary>Endpoint del calendario — porting di <c>impegni_controller.php</c>, guard in <c>init.php</c>.</summary>
[ApiController]
[Route("api/calendar")]
public sealed class CalendarController : ControllerBase
{
    private readonly ImpegniService _impegni;
    private readonly CalendarPalette _palette;
    private readonly IDbConnectionFactory _db;
    private readonly CalendarOptionsRepository _options;
    private readonly CurrentUser _current;
    private readonly CalendarFiltersRepository _filters;
    private readonly CalendarGanttRepository _gantt;

    public CalendarController(
        ImpegniService impegni,
        CalendarPalette palette,
        IDbConnectionFactory db,
        CalendarOptionsRepository options,
        CurrentUser current,
        CalendarFiltersRepository filters,
        CalendarGanttRepository gantt)
    {
        _impegni = impegni;
        _palette = palette;
        _db = db;
        _options = options;
        _current = current;
        _filters = filters;
        _gantt = gantt;
    }

    /// <summary>
    /// Every endpoint that uses this answers 401 before touching the database when there is no
    /// session user.
    /// </summary>
    private int MeId() =>
        CurrentUser.SessionUser(HttpContext)?.Id
        ?? throw new ApiException(HttpStatusCode.Unauthorized, "AUTH", "Non autenticato");

    /// <summary>Filtri salvati dell'utente + chip del nome/spunta "modificato". Il badge viene sempre
    /// restituito con la lista, così il frontend disegna chip e spunta senza una seconda chiamata.</summary>
    private CalendarFilterBadge BadgeFor(int userId, CalendarOptions live)
    {
        // With no applied filter, or an id that no longer matches a saved filter name below, the
        // badge is empty and not dirty, so a deleted filter never shows a stale chip.
        if (live.FiltroId is not int id)
            return new CalendarFilterBadge(null, null, false);
        var name = _filters.List(userId).FirstOrDefault(f => f.Id == id)?.Nome;
        if (name is null)
            return new CalendarFilterBadge(null, null, false);
        // Dirty means the live options differ from the snapshot stored with the filter; when the
        // snapshot is missing the result depends on IsDirty's handling of null.
        return new CalendarFilterBadge(id, name, CalendarFilterState.IsDirty(live, _filters.Snapshot(userId, id)));
    }

    [HttpGet("filtri")]
    public IActionResult GetFilters()
    {
        var me = MeId();
        return Ok(new { filtri = _filters.List(me), badge = BadgeFor(me, _options.Load(me)) });
    }

    [HttpPost("filtri")]
    public IActionResult SaveFilterAs([FromBody] CalendarFilterNameForm? form)
    {
        var me = MeId();
        var live = _options.Load(me);
        // The filter is built from the options stored on the server, not from the request body, so
        // only the name comes from the client; a null form becomes an empty name and fails
        // validation.
        var id = _filters.SaveAs(me, form?.Nome ?? "", live);
        // Saving a filter also makes it the applied one, so the returned badge shows the new name
        // as not dirty.
        _options.Save(me, live with { FiltroId = id });
        return Ok(new { filtri = _filters.List(me), badge = BadgeFor(me, _options.Load(me)) });
    }

    /// <summary>Carica il filtro (PHP caricaFiltro): sostituisce le opzioni correnti e lo rende
    /// applicato. Le opzioni della sessione (gantt) vengono messe a tacere dal frontend, che ricarica.</summary>
    [HttpPost("filtri/{id:int}/applica")]
    public IActionResult ApplyFilter(int id)
    {
        var me = MeId();
        // Snapshot returns null both for a missing id and for another user's filter, so both
        // answer 404 and nothing reveals that the id exists.
        var snapshot = _filters.Snapshot(me, id)
            ?? throw new ApiException(HttpStatusCode.NotFound, "NOT_FOUND", "Filtro non trovato.");
        // The snapshot replaces the whole live configuration, including the visible users, and is
        // marked as applied so the badge can track later edits.
        var result = snapshot with { FiltroId = id };
        _options.Save(me, result);
        return Ok(new { options = result, badge = BadgeFor(me, result) });
    }

    [HttpPut("filtri/{id:int}")]
    public IActionResult RenameFilter(int id, [FromBody] CalendarFilterNameForm? form)
    {
        var me = MeId();
        // Rename returns false when no row of this user matched; a duplicate or empty name throws
        // a validation error instead.
        if (!_filters.Rename(me, id, form?.Nome ?? ""))
            throw new ApiException(HttpStatusCode.NotFound, "NOT_FOUND", "Filtro non trovato.");
        return Ok(new { filtri = _filters.List(me), badge = BadgeFor(me, _options.Load(me)) });
    }

    [HttpDelete("filtri/{id:int}")]
    public IActionResult DeleteFilter(int id)
    {
        var me = MeId();
        if (!_filters.Delete(me, id))
            throw new ApiException(HttpStatusCode.NotFound, "NOT_FOUND", "Filtro non trovato.");
        return Ok(new { filtri = _filters.List(me), badge = BadgeFor(me, _options.Load(me)) });
    }

    /// <summary>Impegni per il Gantt (PHP dataGantt): qapps + eventi_disp + inter in una sola risposta.
    /// Filtri sul server; il client li ripassa così com'erano persistiti (PHP ritorna $filtri per quello).</summary>
    [HttpGet("gantt")]
    public IActionResult GetGantt(
        [FromQuery] int[]? users, [FromQuery] DateOnly? from, [FromQuery] DateOnly? to,
        [FromQuery] string? testo, [FromQuery] string? tipo)
    {
        var me = MeId();
        return Ok(_gantt.ForUsers(CalendarGanttFilter.Resolve(
            AllowedUsers(me, users), me, from, to, testo, tipo)));
    }

    /// <summary>Intersezione del selettore gantt con gli utenti permessi (PHP: $_POST['users'] tenuto solo
    /// se in Menupers1, poi VisibleUsers::can() per utente). Senza selezione → "" = tutti i visibili.</summary>
    private int[] AllowedUsers(int userId, int[]? requested)
    {
        // An empty selection returns an empty array, which the Gantt filter takes as every visible
        // user; it must not be read as nobody.
        if (requested is null || requested.Length == 0) return [];
        var allowed = AllowedUserIds(userId);
        // Requested ids outside the allowed set are dropped silently, so a client cannot widen the
        // Gantt to colleagues it may not see.
        return requested.Where(allowed.Contains).ToArray();
    }

    /// <summary>PHP VisibleUsers::get(Menupers1): chi non vede tutti, e per sé chi risponde
    /// (id_utente_to, visto anche da chi visualizza per un altro: il can() del PHP fa eccezione).</summary>
    private HashSet<int> AllowedUserIds(int userId, bool? viewAll = null) =>
        _options.AllowedUserIds(userId, viewAll ?? _current.HasMenuPers1());

    /// <summary>
    /// The set is changed in place and returned, so callers pass a fresh set from AllowedUserIds.
    /// </summary>
    private static HashSet<int> WithCaller(HashSet<int> users, int me)
    {
        users.Add(me);
        return users;
    }

    [HttpGet("options")]
    public IActionResult GetOptions()
    {
        var user = CurrentUser.SessionUser(HttpContext)
            ?? throw new ApiException(HttpStatusCode.Unauthorized, "AUTH", "Non autenticato");
        return Ok(_options.Load(user.Id));
    }

    /// <summary>Opzioni di impianto (PHP loadDefaultOptionsObj). Non scrive su DB: l'azione "ripristina
    /// configurazione" le applica localmente, e il salvataggio successivo persiste.</summary>
    [HttpGet("options/default")]
    public IActionResult GetDefaultOptions()
    {
        var user = CurrentUser.SessionUser(HttpContext)
            ?? throw new ApiException(HttpStatusCode.Unauthorized, "AUTH", "Non autenticato");
        return Ok(CalendarOptions.DefaultFor(user.Id));
    }

    /// <summary>Utenti da mostrare nel calendario: i visibili di <c>VisibleUsers::get(Menupers1)</c>,
    /// oppure per default solo chi visualizza.</summary>
    private int[] VisibleUsers(int userId, CalendarOptions options, bool? viewAll = null)
    {
        // With no saved selection only the caller is shown, never the whole allowed list.
        if (options.VisibleUsers.Count == 0) return [userId];
        var allowed = AllowedUserIds(userId, viewAll);
        var visible = options.VisibleUsers.Where(allowed.Contains).ToHashSet();
        // The caller is always included, even when the saved list no longer lets them through.
        visible.Add(userId);
        return [.. visible];
    }

    /// <summary>Utenti visualizzabili + chi è selezionato (PHP <c>VisibleUsers::get()</c> = criteri
    /// "utente"/"visibilita"/"gruppo" su <c>VisibleUsers::canView()</c>). Con <c>Menupers1</c> (vedi
    /// l'elenco completo) la data di disattivazione non nasconde un utente, come nel PHP.</summary>
    [HttpGet("options/utenti")]
    public IActionResult GetUserOptions()
    {
        var user = CurrentUser.SessionUser(HttpContext)
            ?? throw new ApiException(HttpStatusCode.Unauthorized, "AUTH", "Non autenticato");
        return Ok(new
        {
            utenti = _options.ListUsers(user.Id, _current.HasMenuPers1()),
            bachecaUserId = _options.BachecaUserId(),
            userId = user.Id,
        });
    }

    /// <summary>Applicazioni QAPP di cui l'utente è responsabile (criterio "qapp", keep
    /// <c>VisibleUsers_qapps.php</c>).</summary>
    [HttpGet("options/qapps")]
    public IActionResult GetQappOptions()
    {
        var user = CurrentUser.SessionUser(HttpContext)
            ?? throw new ApiException(HttpStatusCode.Unauthorized, "AUTH", "Non autenticato");
        return Ok(_options.ListQapps(user.Id));
    }

    [HttpPut("options")]
    public IActionResult PutOptions([FromBody] CalendarOptions? options)
    {
        var user = CurrentUser.SessionUser(HttpContext)
            ?? throw new ApiException(HttpStatusCode.Unauthorized, "AUTH", "Non autenticato");
        if (options is null)
            throw new ApiException(HttpStatusCode.BadRequest, "VALIDATION", "Opzioni mancanti");
        // Il filtro applicato (chip/spunta) non lo manda mai il client: lo tiene chi lo applica.
        _options.Save(user.Id, options with { FiltroId = _options.Load(user.Id).FiltroId });
        return Ok(_options.Load(user.Id));
    }

    /// <summary>Aggiorna solo le opzioni di visualizzazione ("Valori di default") — PHP
    /// <c>menu/opzioni_cal.php</c>, <c>views/calendar/js/opzioni_cal.js</c> <c>inviaRichiesta()</c>.
    /// PHP manda un POST del modulo intero, ma il modal non tocca mai il set utenti: replicare il PUT
    /// completo sovrascrive anche quello con lo snapshot aperto, e una finestra aperta da tempo salverebbe
    /// uno stato vecchio sopra le modifiche fatte altrove.
    /// Per questo PATCH parziale: solo i campi del modal, basato sullo stato corrente su DB.</summary>
    [HttpPatch("options/view")]
    public IActionResult PatchViewOptions([FromBody] CalendarViewPatch? patch)
    {
        var user = CurrentUser.SessionUser(HttpContext)
            ?? throw new ApiException(HttpStatusCode.Unauthorized, "AUTH", "Non autenticato");
        if (patch is null)
            throw new ApiException(HttpStatusCode.BadRequest, "VALIDATION", "Opzioni mancanti");
        // Whitelist dei valori enumerati (i campi viaggiano così): valori fuori dal perimetro del client
        // non vanno a corrompere il campo gemello (per es. una modalità sconosciuta entra in grigliaMode).
        if (patch.Grouping is not (null or "R" or "D"))
            throw ApiException.Validation("grouping", "Raggruppamento non valido.");
        if (patch.Mode is not (null or "cal" or "grid" or "scaduti" or "gantt"))
            throw ApiException.Validation("mode", "Modalità non valida.");
        if (patch.GanttScale is not (null or "days" or "weeks" or "months" or "quarters" or "years"))
            throw ApiException.Validation("ganttScale", "Scala del Gantt non valida.");
        // Minutes per slot; any other number is rejected, including 0.
        if (patch.TimeScale is not (null or 5 or 6 or 10 or 15 or 30 or 60))
            throw ApiException.Validation("timeScale", "Scala temporale non valida.");
        // The merge starts from the stored state, so users and other fields edited elsewhere
        // survive an old modal.
        var cur = _options.Load(user.Id);
        var next = cur with
        {
            View = patch.View ?? cur.View,
            Mode = patch.Mode ?? cur.Mode,
            Grouping = patch.Grouping ?? cur.Grouping,
            TimeGridOn = patch.TimeGridOn ?? cur.TimeGridOn,
            TimeScale = patch.TimeScale ?? cur.TimeScale,
            WorkTimeOnly = patch.WorkTimeOnly ?? cur.WorkTimeOnly,
            GanttScale = patch.GanttScale ?? cur.GanttScale,
            GanttFrom = patch.GanttFrom ?? cur.GanttFrom,
            GanttTo = patch.GanttTo ?? cur.GanttTo,
            GanttUsers = patch.GanttUsers ?? cur.GanttUsers,
            GanttTesto = patch.GanttTesto ?? cur.GanttTesto,
            GanttTipo = patch.GanttTipo ?? cur.GanttTipo,
            // FiltroId resta del filtro applicato — la stessa regola di PUT options.
        };
        _options.Save(user.Id, next);
        return Ok(next);
    }

    [HttpGet("impegni")]
    public IActionResult Impegni(
        [FromQuery] DateOnly? from,
        [FromQuery] DateOnly? to,
        [FromQuery] bool flags = true)
    {
        var user = CurrentUser.SessionUser(HttpContext)
            ?? throw new ApiException(HttpStatusCode.Unauthorized, "AUTH", "Non autenticato");

        // flags=false salta il calcolo di privilegi e azioni per il rendering. Il Gantt manda flags=false.
        //
        // I range mancanti col griglia attivo valgono tutto lo storico di ogni tabella (vedi
        // CalendarRange). Un range mancante è un bug del client, non del calendario.
        var window = flags
            ? CalendarRange.Resolve(from, to, DateOnly.FromDateTime(DateTime.Today))
            : CalendarRange.Unbounded(from, to);
        var options = _options.Load(user.Id);
        // Without flags no action privileges, module update rights or checklist grants are
        // computed, and every item gets false or null for them.
        var interActions = flags ? InterventoPrivileges() : InterventoActionPrivileges.None;
        var menu = _current.MenuPers();
        return Ok(_impegni.Impegni(
            window.From, window.To, VisibleUsers(user.Id, options, menu.Pers1),
            options, user.Id,
            i => flags && ModuleUpdate(i),
            interActions, flags && menu.Pers1,
            flags ? ChecklistGrants(menu) : null));
    }

    /// <summary>Impegni scaduti (PHP <c>positon_expired()</c>): inter/pm/ticket/ev_disponibilita aperti
    /// con data fine passata e siblings scaduti — solo chi risponde (el4 del PHP).</summary>
    [HttpGet("scaduti")]
    public IActionResult Scaduti()
    {
        var user = CurrentUser.SessionUser(HttpContext)
            ?? throw new ApiException(HttpStatusCode.Unauthorized, "AUTH", "Non autenticato");
        var options = _options.Load(user.Id);
        // Overdue items count what the caller must answer for, so the responder copies of
        // dispositions and interventions are forced on for this query only; the saved options are
        // not changed.
        var scaduti = options with
        {
            EventiDisp = options.EventiDisp with { CopiaResp = true },
            Inter = options.Inter with { CopiaResp = true },
        };
        var menu = _current.MenuPers();
        return Ok(_impegni.Scaduti(
            DateTime.Today, VisibleUsers(user.Id, options, menu.Pers1), scaduti,
            user.Id, ModuleUpdate, InterventoPrivileges(), menu.Pers1, ChecklistGrants(menu)));
    }

    private CalendarChecklistGrants ChecklistGrants(PersFlags menu)
    {
        var cal = _current.EventiPers();
        return new CalendarChecklistGrants(cal.Pers1, cal.Pers2, menu.Pers2);
    }

    /// <summary>
    /// Ids of zero or below have no module and never grant update, with no privilege lookup.
    /// </summary>
    private bool ModuleUpdate(int kordApp) =>
        kordApp > 0 && _current.PrivsForKordApp(kordApp).Update;

    /// <summary>Privilegi del modulo <c>Interventi</c> — NON sono i privilegi del calendario: il PHP la
    /// guardia la chiama su codice "Interventi" per tutti i tipi, anche dalla load del calendario.</summary>
    private InterventoActionPrivileges InterventoPrivileges()
    {
        var p = _current.InterventiPrivs();
        return new InterventoActionPrivileges(p.Execute, p.Insert, p.Update);
    }

    /// <summary>Parametri della griglia (Workday start/Workday end).</summary>
    [HttpGet("params")]
    public IActionResult Params()
    {
        var user = CurrentUser.SessionUser(HttpContext)
            ?? throw new ApiException(HttpStatusCode.Unauthorized, "AUTH", "Non autenticato");
        return Ok(new { startHour = _palette.StartHour, endHour = _palette.EndHour });
    }

    /// <summary>Dettaglio completo di una disposizione (keep
    /// <c>views/ev_disponibilita/model/EV_DISPONIBILITA_DETAIL.php</c>, solo i campi usati da
    /// <c>eventi_disp_details.php</c>). Il dettaglio riporta informazioni su <em>un altro</em> utente, per
    /// questo serve il privilegio di esecuzione e non basta la visibilità diretta.</summary>
    [HttpGet("eventi-disp/{id:long}/dettaglio")]
    public IActionResult DettaglioDisposizione(long id, [FromServices] DisposizioneDettaglioRepository repo)
    {
        var user = _current.RequireUser();
        // Execute on Eventi is required before any lookup, because the detail describes another
        // user.
        _current.RequireEventi(Auth.Perm.Execute);
        // Chi vede l'elenco completo vede ogni disposizione visibile; gli altri solo quelle degli utenti
        // permessi, più le proprie.
        var viewAll = _current.HasMenuPers1();
        // The visibility check runs first and closes its connection; without it any id could be
        // read through repo.Get.
        using (var conn = _db.Create())
            if (viewAll
                    ? !EventiDisposizioniSource.IsVisibleToAnyUser(conn, id)
                    : !EventiDisposizioniSource.IsVisibleTo(
                        conn, id, WithCaller(_options.AllowedUserIds(user.Id, false), user.Id)))
                return NotFound();
        var detail = repo.Get(id);
        if (detail is null) return NotFound();
        return Ok(detail);
    }

    /// <summary>Icona di uno stile QAPP (keep <c>api/controllers/photo_controller.php</c>
    /// {@code getQappIcon}). Stesso PNG che mostra l'app mobile: il path nativo dell'app
    /// non è leggibile dal browser.</summary>
    [HttpGet("qapp-icon")]
    public IActionResult QAppIcon([FromQuery] int app, [FromQuery] string style)
    {
        _ = CurrentUser.SessionUser(HttpContext)
            ?? throw new ApiException(HttpStatusCode.Unauthorized, "AUTH", "Non autenticato");

        using var conn = _db.Create();
        // A missing style and an empty blob both give 404.
        var bytes = Dapper.SqlMapper.ExecuteScalar<byte[]?>(conn, """
            SELECT ICON_SYRILIO FROM NGT_QAPPS_STYLES
            WHERE ID_APPLICAZIONE = @app AND STYLE_ID = @style
            """, new { app, style });
        if (bytes is null || bytes.Length == 0) return NotFound();

        // Le icone cambiano di rado: senza cache ogni icona del calendario costerebbe una query.
        // Private: i PNG vanno a chi ha la sessione, non ai proxy.
        Response.Headers.CacheControl = "private, max-age=3600";
        return File(bytes, "image/png");
    }

}
