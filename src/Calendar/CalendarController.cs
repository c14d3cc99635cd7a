/*
 * Serves the calendar API under api/calendar: each action resolves the session user, or fails with
 * 401. It then reads or writes that user's live options through CalendarOptionsRepository and
 * hands queries to ImpegniService, CalendarGanttRepository or the filters repository. Named views
 * and live options are linked by the live options' FiltroId. SaveAs and ApplyFilter set that link,
 * and PutOptions carries it over. BadgeFor turns it into the name and dirty flag returned with
 * each view operation. Requested or stored user lists are intersected with the caller's allowed
 * set before any query, and CurrentUser's privilege lookups become predicates and grant records
 * passed down to the service.
 */
using System.Net;
using System.Data;
using System.Data.Common;
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Primitives;
using Syrilio.Auth;
using Syrilio.Privilegi;
using Syrilio.Common;
using Syrilio.Config;
using Syrilio.User;

namespace Syrilio.Calendar;

[ApiController]
[Route("api/calendar")]
public sealed class CalendarController(ImpegniService impegni, CalendarPalette palette, IDbConnectionFactory db,
    CalendarOptionsRepository options, CurrentUser current, CalendarFiltersRepository filters,
    CalendarGanttRepository gantt) : ControllerBase
{
    private readonly ImpegniService _impegni = impegni;
    private readonly CalendarPalette _palette = palette;
    private readonly IDbConnectionFactory _db = db;
    private readonly CalendarOptionsRepository _options = options;
    private readonly CurrentUser _current = current;
    private readonly CalendarFiltersRepository _filters = filters;
    private readonly CalendarGanttRepository _gantt = gantt;

    /// <summary>
    /// Id of the session user; a missing session becomes a 401 ApiException instead of a null, so
    /// callers can use the result directly.
    /// </summary>
    private int MeId() =>
        (CurrentUser.SessionUser(HttpContext) ?? throw new ApiException(HttpStatusCode.Unauthorized, "AUTH", "Non autenticato")).Id;

    /// <summary>
    /// The badge is empty when no view is applied, or when the applied id is no longer among this
    /// user's views. Otherwise it carries the id, the name and whether the live options differ from
    /// the view's stored snapshot, as CalendarFilterState.IsDirty decides.
    /// </summary>
    private CalendarFilterBadge BadgeFor(int userId, CalendarOptions live)
    {
        if (live.FiltroId is not int id) return new CalendarFilterBadge(null, null, false);
        // The name comes from the full list of the user's views, so an id owned by someone else or
        // already deleted gives the empty badge.
        var nome = _filters.List(userId).FirstOrDefault(f => f.Id == id)?.Nome;
        if (nome is null) return new CalendarFilterBadge(null, null, false);
        var dirty = CalendarFilterState.IsDirty(live, _filters.Snapshot(userId, id));
        return new CalendarFilterBadge(id, nome, dirty);
    }

    [HttpGet("filtri")]
    public IActionResult GetFilters()
    {
        var me = MeId();
        return Ok(new
        {
            filtri = _filters.List(me),
            attivo = BadgeFor(me, _options.Load(me))
        });
    }

    [HttpPost("filtri")]
    public IActionResult SaveFilterAs([FromBody] CalendarFilterNameForm? form)
    {
        // The view is captured from the stored live options, not from the request body, so the
        // client's current state must already be persisted through PutOptions or PatchViewOptions.
        var me = MeId();
        var live = _options.Load(me);
        // A missing body or name becomes an empty string, which the repository's Validate rejects
        // with a validation error before any insert.
        var id = _filters.SaveAs(me, form?.Nome ?? "", live);
        // Marks the new view as the applied one, so the badge returned next names it.
        _options.Save(me, live with { FiltroId = id });
        // Options are reloaded instead of reusing live, so the badge reflects what was actually
        // persisted.
        return Ok(new { filtri = _filters.List(me), attivo = BadgeFor(me, _options.Load(me)) });
    }

    [HttpPost("filtri/{id:int}/applica")]
    public IActionResult ApplyFilter(int id)
    {
        var me = MeId();
        // Snapshot returns null for an id that is not one of this user's views, so someone else's
        // view id yields 404 like a missing one.
        var snapshot = _filters.Snapshot(me, id)
            ?? throw new ApiException(HttpStatusCode.NotFound, "NOT_FOUND", "Filtro non trovato.");
        // Applying a view intentionally adopts its recorded audience too: a
        // view that excludes a user means "this selection, nobody else", so
        // merging its users into the live selection would silently expand it.
        var applied = snapshot with { FiltroId = id };
        // The stored live options are replaced wholesale by the snapshot, and the same object is
        // returned so the client can redraw without another GET.
        _options.Save(me, applied);
        return Ok(new { options = applied, attivo = BadgeFor(me, applied) });
    }

    [HttpPut("filtri/{id:int}")]
    public IActionResult RenameFilter(int id, [FromBody] CalendarFilterNameForm? form)
    {
        var me = MeId();
        // Rename returns false when no row of this user matched; an empty, over-long or duplicate
        // name throws a validation error inside the repository instead.
        if (!_filters.Rename(me, id, form?.Nome ?? ""))
            throw new ApiException(HttpStatusCode.NotFound, "NOT_FOUND", "Filtro non trovato.");
        // The badge is recomputed because the renamed view may be the applied one, whose name the
        // badge carries.
        return Ok(new { filtri = _filters.List(me), attivo = BadgeFor(me, _options.Load(me)) });
    }

    [HttpDelete("filtri/{id:int}")]
    public IActionResult DeleteFilter(int id)
    {
        var me = MeId();
        // When the deleted view was the applied one, Delete also clears FiltroId in the live
        // options, so the badge reloaded here comes back empty.
        if (!_filters.Delete(me, id)) throw new ApiException(HttpStatusCode.NotFound, "NOT_FOUND", "Filtro non trovato.");
        return Ok(new { filtri = _filters.List(me), attivo = BadgeFor(me, _options.Load(me)) });
    }

    [HttpGet("gantt")]
    public IActionResult GetGantt([FromQuery] int[] users, [FromQuery] DateOnly? from, [FromQuery] DateOnly? to,
        [FromQuery] string? testo, [FromQuery] string? tipo)
    {
        var me = MeId();
        // Ids outside the allowed set are dropped silently rather than rejected; for example,
        // requested [3, 9] with allowed {3, 5} reaches Resolve as [3].
        var filter = CalendarGanttFilter.Resolve(AllowedUsers(me, users), me, from, to, testo, tipo);
        return Ok(_gantt.ForUsers(filter));
    }

    /// <summary>The requested users, clamped to the caller's allowed set
    /// (own + assigned tree, unless MENU_PERS1). `users` is authoritative, not
    /// merely a preselection.</summary>
    private int[] AllowedUsers(int userId, int[] requested)
    {
        // Returns before the allowed-set query, since nothing could survive the intersection with
        // an empty request.
        if (requested == null || requested.Length == 0) return [];
        var allowed = AllowedUserIds(userId);
        // Keeps the requested order and any duplicates; only membership in the allowed set is
        // checked.
        return requested.Where(allowed.Contains).ToArray();
    }

    /// <summary>
    /// viewAll lets a caller pass a MENU_PERS1 flag it has already read; when null, the current
    /// grant is looked up here.
    /// </summary>
    private HashSet<int> AllowedUserIds(int userId, bool? viewAll = null)
        => _options.AllowedUserIds(userId, viewAll ?? _current.HasMenuPers1());

    /// <summary>
    /// Adds the caller to the given set in place and returns that same instance, so the caller is
    /// present even if the allowed set leaves them out.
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

    [HttpGet("options/default")]
    public IActionResult GetDefaultOptions()
    {
        var user = CurrentUser.SessionUser(HttpContext)
            ?? throw new ApiException(HttpStatusCode.Unauthorized, "AUTH", "Non autenticato");
        // Computes the defaults for this user without persisting anything.
        return Ok(CalendarOptions.DefaultFor(user.Id));
    }

    private int[] VisibleUsers(int userId, CalendarOptions options, bool? viewAll = null)
    {
        // An empty stored selection means the caller's own agenda only, and skips the allowed-set
        // query.
        if (options.VisibleUsers.Count == 0) return [userId];
        // Always recompute: the stored selection may contain users who are no
        // longer in the caller's allowed set (removed from the tree, or the
        // MENU_PERS1 grant was revoked) — restricting to a freshly computed set
        // both enforces access and prunes those stale ids.
        var allowed = AllowedUserIds(userId, viewAll);
        var visible = options.VisibleUsers.Where(allowed.Contains).ToHashSet();
        // The caller is re-added after filtering; for example, stored [7, 12] with allowed {12}
        // and caller 4 yields 12 and 4, in no fixed order.
        visible.Add(userId);
        return [.. visible];
    }

    [HttpGet("options/utenti")]
    public IActionResult GetUserOptions()
    {
        var user = CurrentUser.SessionUser(HttpContext)
            ?? throw new ApiException(HttpStatusCode.Unauthorized, "AUTH", "Non autenticato");
        // Alongside the selectable users, the response carries the id from BachecaUserId and the
        // caller's own id.
        return Ok(new { utenti = _options.ListUsers(user.Id, _current.HasMenuPers1()), bacheca = _options.BachecaUserId(), me = user.Id });
    }

    [HttpGet("options/qapps")]
    public IActionResult GetQappOptions()
    {
        var user = CurrentUser.SessionUser(HttpContext)
            ?? throw new ApiException(HttpStatusCode.Unauthorized, "AUTH", "Non autenticato");
        // Gantt tag picker: the tags (DIS_TAGS_QAPPLICA) of the apps the caller may read.
        return Ok(_options.ListQapps(user.Id));
    }

    [HttpPut("options")]
    public IActionResult PutOptions([FromBody] CalendarOptions? options)
    {
        var user = CurrentUser.SessionUser(HttpContext)
            ?? throw new ApiException(HttpStatusCode.Unauthorized, "AUTH", "Non autenticato");
        if (options is null)
            throw new ApiException(HttpStatusCode.BadRequest, "VALIDATION", "Opzioni mancanti");
        // The live working set is not part of the view's payload, so a save
        // must not erase it.
        _options.Save(user.Id, options with { FiltroId = _options.Load(user.Id).FiltroId });
        // The stored options are reloaded so the response shows what persisted, including the
        // carried-over FiltroId.
        return Ok(_options.Load(user.Id));
    }

    // The view's single write path: every toolbar switch and the hide/show of
    // completed activities lands here, so the selection survives a reload.
    // Each field stays optional, since the view flips them from
    // separate controls.
    [HttpPatch("options/view")]
    public IActionResult PatchViewOptions([FromBody] CalendarViewPatch? patch)
    {
        var user = CurrentUser.SessionUser(HttpContext)
            ?? throw new ApiException(HttpStatusCode.Unauthorized, "AUTH", "Non autenticato");
        if (patch is null)
            throw new ApiException(HttpStatusCode.BadRequest, "VALIDATION", "Opzioni mancanti");
        // Each string field accepts null, meaning leave unchanged, or one value from a fixed set;
        // anything else fails validation before options are loaded or saved.
        if (patch.Grouping is not (null or "R" or "D"))
            throw ApiException.Validation("grouping", "Raggruppamento non valido.");
        if (patch.Mode is not (null or "cal" or "grid" or "scaduti" or "gantt"))
            throw ApiException.Validation("mode", "Modalità non valida.");
        if (patch.GanttScale is not (null or "days" or "weeks" or "months" or "quarters" or "years"))
            throw ApiException.Validation("ganttScale", "Scala del Gantt non valida.");
        // TimeScale is restricted in the same way, to those six values or null.
        if (patch.TimeScale is not (null or 5 or 6 or 10 or 15 or 30 or 60))
            throw ApiException.Validation("timeScale", "Scala temporale non valida.");
        // Read-modify-write over the whole options: a field the patch leaves null keeps its stored
        // value, so a patch cannot reset a field to null. For example, a body of {"mode":"gantt"}
        // changes Mode only.
        var current = _options.Load(user.Id);
        var saved = current with
        {
            WorkTimeOnly = patch.WorkTimeOnly ?? current.WorkTimeOnly,
            Grouping = patch.Grouping ?? current.Grouping,
            TimeGridOn = patch.TimeGridOn ?? current.TimeGridOn,
            View = patch.View ?? current.View,
            TimeScale = patch.TimeScale ?? current.TimeScale,
            Mode = patch.Mode ?? current.Mode,
            GanttScale = patch.GanttScale ?? current.GanttScale,
            GanttFrom = patch.GanttFrom ?? current.GanttFrom,
            GanttTo = patch.GanttTo ?? current.GanttTo,
            GanttUsers = patch.GanttUsers ?? current.GanttUsers,
            GanttTesto = patch.GanttTesto ?? current.GanttTesto,
            GanttTipo = patch.GanttTipo ?? current.GanttTipo,
        };
        _options.Save(user.Id, saved);
        // Returns the merged options as saved, without reloading them.
        return Ok(saved);
    }

    [HttpGet("impegni")]
    public IActionResult Impegni([FromQuery] DateOnly? from, [FromQuery] DateOnly? to, [FromQuery] bool flags = true)
    {
        var user = CurrentUser.SessionUser(HttpContext)
            ?? throw new ApiException(HttpStatusCode.Unauthorized, "AUTH", "Non autenticato");
        // With flags false the window is unbounded, and below every privilege-derived capability,
        // the module predicate, MENU_PERS1 and the checklist grants are switched off. The user
        // scope still follows MENU_PERS1. With flags true the window is resolved against today.
        var window = flags
            ? CalendarRange.Resolve(from, to, DateOnly.FromDateTime(DateTime.Today))
            : CalendarRange.Unbounded(from, to);
        var calendarOptions = _options.Load(user.Id);
        var privileges = flags ? InterventoPrivileges() : InterventoActionPrivileges.None;
        // Resolved once, up front, so that a staff member's own interventions
        // are tagged Administrative consistently however the member set
        // arrives below.
        //
        // MENU_PERS1 overrides only the *hierarchy* under the Project staff
        // selector, so the audience rules it lifts are exactly that hierarchy's.
        var grants = _current.MenuPers();
        // Read once and fed both to the projectScope argument and to the navigation's RegPers1;
        // only the projectScope argument is also gated on flags.
        var projectScope = _current.RegProgettiPersFlags().Pers1;
        return Ok(_impegni.Impegni(
            window.From,
            window.To,
            VisibleUsers(user.Id, calendarOptions, grants.Pers1),
            calendarOptions,
            user.Id,
            // Clamp the explicit user selection to modules the caller can read —
            // same wall as the controller's provenance update flag below: a
            // crafted ?users= id must not reach another account's events or the
            // other staff's project activities.
            kordApp => flags && ModuleUpdate(kordApp),
            privileges,
            flags && grants.Pers1,
            checklist: flags ? ChecklistGrants(grants) : null,
            modifyAll: flags && grants.Pers2,
            // captionUsers stays the full visibility scope (a filtered user's
            // heading is still a valid reference point); only explicitness
            // lifts anything, and only the Project hierarchy is lifted.
            nameableUsers: WithCaller(AllowedUserIds(user.Id, grants.Pers1), user.Id),
            // MENU_PERS1 gives project/deliverable activities project
            // *visibility* only. It must not widen the user
            // filter that decides merge/doppioni: if it did, a supervisor
            // shift would flip every staff bar into the "undated" split and
            // edits would silently become project-only.
            projectActivitiesAll: flags && projectScope,
            projectNavigation: ProjectNavigation(user.Id, projectScope)
        ));
    }

    /// <summary>The project-activity navigation as the API layer
    /// composes it. It stays here, and not in <see cref="ImpegniService"/>,
    /// deliberately: the service is a calendar query and the access predicate
    /// is shared with the Project module's own controllers.</summary>
    private ProjectActivityNavigation ProjectNavigation(int userId, bool regPers1)
    {
        // Starts from None and sets the Project module's execute right and the Pers1 flag;
        // OpenableClienti keeps None's value unless the caller may execute the customer module.
        var navigation = ProjectActivityNavigation.None with
        {
            RegExecute = _current.RegProgettiPrivs().Execute,
            RegPers1 = regPers1,
        };
        // Whether the task's customer can be opened at all is a policy the
        // caller already applies, so it is resolved here rather than re-derived
        // in SQL; the page still deep-links cli_for_rapfor.aspx.
        if (!_current.CliforPrivs().Execute) return navigation;
        // Read outside the lambda so the delegate captures a plain bool and userId and does not
        // consult CurrentUser each time it runs.
        var cliforPers1 = _current.HasCliforPers1();
        return navigation with
        {
            OpenableClienti = (conn, ids) => ProjectCustomerAccess.Openable(conn, ids, userId, cliforPers1),
        };
    }

    // GET /api/calendar/scaduti
    //
    // The "Scaduti" mode: the caller's overdue interventions (data chiusura
    // in the past, ID_STATO = 1), whole list, no paging. Reuses the
    // calendar visibility scope and provenance flag so deep-link fetches
    // degrade the same way.
    [HttpGet("scaduti")]
    public IActionResult Scaduti()
    {
        var user = CurrentUser.SessionUser(HttpContext)
            ?? throw new ApiException(HttpStatusCode.Unauthorized, "AUTH", "Non autenticato");
        var calendarOptions = _options.Load(user.Id);
        var grants = _current.MenuPers();
        // Unlike Impegni there is no flags switch here: the module predicate, privileges,
        // MENU_PERS1 and checklist grants are passed as the caller holds them, with today as the
        // cut-off.
        return Ok(_impegni.Scaduti(
            DateTime.Today,
            VisibleUsers(user.Id, calendarOptions, grants.Pers1),
            calendarOptions,
            user.Id,
            kordApp => ModuleUpdate(kordApp),
            InterventoPrivileges(),
            grants.Pers1,
            ChecklistGrants(grants),
            grants.Pers2));
    }

    /// <summary>Intervention checklist capabilities for the calendar's read
    /// model: the item actions ride the activity-events privileges,
    /// while the structure-cleanup action rides MENU_PERS2 on its own.</summary>
    private CalendarChecklistGrants ChecklistGrants(PersFlags menu)
    {
        var events = _current.EventiPers();
        return new CalendarChecklistGrants(
            EventiPers1: events.Pers1,
            EventiPers2: events.Pers2,
            CalendarPers2: menu.Pers2);
    }

    // Provenance gate: a tagged activity may only be edited from its
    // own module when the caller can actually UPDATE that module. The
    // calendar already requires EVENTI EXECUTE to get this far; INSERT on
    // the other module is not enough (MustUpdate in
    // docs/architettura-modelli-verifica.md §7.3). An admin grant on the
    // module (NSCRI_PRIV = 'S') carries every action.
    private bool ModuleUpdate(int kordApp) =>
        kordApp > 0 && _current.PrivsForKordApp(kordApp).Update;

    // Interventi is the one module provenance that grants actions beyond
    // "open": see InterventoActionPrivileges.
    private InterventoActionPrivileges InterventoPrivileges()
    {
        // Only Execute, Insert and Update are passed on, in the order the record's constructor
        // takes them.
        var p = _current.InterventiPrivs();
        return new InterventoActionPrivileges(p.Execute, p.Insert, p.Update);
    }

    /// <summary>Client-side calendar parameters resolved from the service
    /// catalogue (FUNC_GENERALI_PARAM).</summary>
    [HttpGet("params")]
    public IActionResult Params()
    {
        // The user itself is unused; the lookup only makes anonymous requests fail with 401.
        _ = CurrentUser.SessionUser(HttpContext)
            ?? throw new ApiException(HttpStatusCode.Unauthorized, "AUTH", "Non autenticato");
        return Ok(new { startHour = _palette.StartHour, endHour = _palette.EndHour });
    }

    [HttpGet("eventi-disp/{id:long}/dettaglio")]
    public IActionResult DettaglioDisposizione(long id, [FromServices] DisposizioneDettaglioRepository repo)
    {
        // Guarded by RequireUser and RequireEventi instead of SessionUser, and the item's
        // visibility is checked before the repository is queried.
        var user = _current.RequireUser();
        _current.RequireEventi(Perm.Execute);
        var pers1 = _current.HasMenuPers1();
        using (var conn = _db.Create())
        {
            // With MENU_PERS1, the item only needs to be visible to some user. Otherwise the
            // allowed set is computed with viewAll false, plus the caller.
            var visible = pers1
                ? EventiDisposizioniSource.IsVisibleToAnyUser(conn, id)
                : EventiDisposizioniSource.IsVisibleTo(conn, id, WithCaller(
                    _options.AllowedUserIds(user.Id, false), user.Id));
            // An item the caller may not see gets the same 404 as one that does not exist; the
            // connection is closed at the end of this block, before the detail is loaded.
            if (!visible) return NotFound();
        }
        var dettaglio = repo.Get(id);
        return dettaglio is null ? NotFound() : Ok(dettaglio);
    }

    [HttpGet("qapp-icon")]
    public IActionResult QAppIcon([FromQuery] int app, [FromQuery] string style)
    {
        _ = CurrentUser.SessionUser(HttpContext)
            ?? throw new ApiException(HttpStatusCode.Unauthorized, "AUTH", "Non autenticato");
        using var conn = _db.Create();
        var icon = conn.ExecuteScalar<byte[]?>(
            "SELECT ICON_SYRILIO FROM NGT_QAPPS_STYLES WHERE ID_APPLICAZIONE = @app AND STYLE_ID = @style",
            new { app, style });
        // A null or zero-length blob is treated the same as no row.
        if (icon is null || icon.Length == 0) return NotFound();
        // Lets the browser reuse the image for an hour while keeping shared caches from storing
        // it.
        Response.Headers.CacheControl = "private, max-age=3600";
        // The bytes are served with a fixed PNG content type whatever the stored image is.
        return File(icon, "image/png");
    }
}
