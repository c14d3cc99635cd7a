/*
 * Produces the calendar item list, either for a time window or for overdue items, and reuses one
 * connection for every query and enrichment. Impegni and Scaduti differ only in the query lambda
 * they give to Build. Build loads the privilege matrix and the module names, collects rows from
 * every source together with their source, and works out the checklist grant. It then decorates
 * each row, sorts by start, adds project navigation and finally evento previews, all before the
 * connection is disposed.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Syrilio.Config;
using Syrilio.Evento;

namespace Syrilio.Calendar;

/// <summary>
/// Orchestrates the impegni read use case: fan out to every
/// <see cref="IImpegnoSource"/>, stamp the permissions (see <see cref="ImpegnoPermissionRules"/>),
/// order by start, then add project navigation and evento previews.
/// </summary>
public sealed class ImpegniService(
    IEnumerable<IImpegnoSource> sources,
    IDbConnectionFactory db,
    CalendarPrivilegesRepository privileges,
    ModuleNameRepository moduleNames,
    EventoPreviewRepository preview)
{
    /// <summary>
    /// The sources are materialised once, so every call enumerates the same list in the same order.
    /// That order decides how rows with equal starts are ordered.
    /// </summary>
    private readonly IReadOnlyList<IImpegnoSource> _sources = sources.ToList();
    private readonly EventoPreviewRepository _preview = preview;

    /// <param name="modifyAll">The host granted modifica to every row.</param>
    /// <param name="projectActivitiesAll">The CALENDARIO "Attività progetti" right, which does not
    /// depend on the target.</param>
    public List<Impegno> Impegni(DateTime from, DateTime to, IReadOnlyCollection<int> visibleUsers,
        CalendarOptions options, int me, Func<int, bool> moduleUpdate,
        InterventoActionPrivileges? interventi = null, bool viewAll = false,
        CalendarChecklistGrants? checklist = null, bool modifyAll = false,
        IReadOnlySet<int>? nameableUsers = null, bool grid = false, bool projectActivitiesAll = false,
        ProjectActivityNavigation? projectNavigation = null) =>
        Build(me, moduleUpdate, interventi, viewAll, modifyAll, checklist,
            (conn, s) => s.Query(conn, from, to, visibleUsers, options, grid), nameableUsers,
            projectActivitiesAll, projectNavigation);

    /// <summary>Overdue items (scaduti) as of <paramref name="today"/>.</summary>
    public List<Impegno> Scaduti(DateTime today, IReadOnlyCollection<int> visibleUsers,
        CalendarOptions options, int me, Func<int, bool> moduleUpdate,
        InterventoActionPrivileges? interventi = null, bool viewAll = false,
        CalendarChecklistGrants? checklist = null, bool modifyAll = false) =>
        Build(me, moduleUpdate, interventi, viewAll, modifyAll, checklist,
            (conn, s) => s.QueryScaduti(conn, today, visibleUsers, options));

    /// <summary>
    /// Evento-bound items get the linked event resolved into the caption, the preview info,
    /// the event number and class, fetched for the whole window in one batch.
    /// </summary>
    private List<Impegno> WithEventoPreview(IDbConnection conn, List<Impegno> rows)
    {
        // IsEvento guarantees a positive TargetId, so the cast cannot fail. Distinct means each
        // event is requested once, even when it is listed under several resources.
        var ids = rows.Where(IsEvento).Select(i => (int)i.TargetId!.Value).Distinct().ToList();
        // When there are no evento rows, the repository call is skipped and the list is returned
        // unchanged.
        if (ids.Count == 0) return rows;
        // Rows whose event id is missing from the returned dictionary keep their original title
        // and fields.
        var preview = _preview.For(conn, ids);
        // The caption becomes both the title and the description.
        return rows.Select(i => IsEvento(i) && preview.TryGetValue((int)i.TargetId!.Value, out var p)
            ? i with
            {
                Title = EventoPreviewText.Caption(i.Title, p.Refs, p.RefCount),
                Descr = EventoPreviewText.Caption(i.Title, p.Refs, p.RefCount),
                PreviewInfo = EventoPreviewText.Info(p.Titolo, p.Contacts), EventoNro = p.NroEvento, EventoClasse = p.Classe
            }
            : i).ToList();
    }

    /// <summary>Eventi kind, bound to an event.</summary>
    private static bool IsEvento(Impegno i) =>
        i.KordApp == 14 && i.EventType is 2 or 5 && i.TargetId is > 0;

    /// <summary>
    /// Permissions depend on the source kind plus the row's own flags. Module names come from the
    /// KORD-to-name map loaded once in Build.
    /// </summary>
    private static Impegno Decorate(Impegno i, IImpegnoSource source, CalendarPrivileges matrix,
        Func<int, bool> moduleUpdate, IReadOnlyDictionary<int, string> moduli,
        InterventoActionPrivileges interventi, bool viewAll, bool modifyAll,
        Func<Impegno, bool> checklistGrant, bool projectActivitiesAll)
    {
        // The checklist predicate is evaluated here, once per row, and its result becomes one
        // input of the permission rules.
        var can = ImpegnoPermissionRules.For(source.Kind, i.KordApp, i.Closed,
            i.ResourceId, matrix, moduleUpdate, i.Locked, viewAll, i.InsUserId, checklistGrant(i), modifyAll, i.MemoRecipients,
            projectActivitiesAll);
        // Intervento actions are layered on top of the base permissions. The default None
        // privileges are used when the caller gave none.
        if (i.Intervento is not null) can = ImpegnoPermissionRules.WithInterventoActions(can, i.Intervento, i.Closed, interventi);
        return i with
        {
            SourceKind = source.Kind, Can = can,
            TargetModulo = i.TargetKord is int kord && moduli.TryGetValue(kord, out var n)
                ? n
                : null,
            // Items without an origin of their own take the module name of their KORD.
            Origin = i.Origin ?? (moduli.TryGetValue(i.KordApp, out var owner) ? owner : null)
        };
    }

    /// <summary>
    /// One Impegno list, decorated and ordered, with the per-kind query injected.
    /// </summary>
    private List<Impegno> Build(int me, Func<int, bool> moduleUpdate,
        InterventoActionPrivileges? interventi, bool viewAll, bool modifyAll,
        CalendarChecklistGrants? checklist,
        Func<IDbConnection, IImpegnoSource, IEnumerable<Impegno>> query,
        IReadOnlySet<int>? nameableUsers = null, bool projectActivitiesAll = false,
        ProjectActivityNavigation? projectNavigation = null)
    {
        // The connection is disposed when Build returns, so both enrichment steps below must
        // finish inside this method.
        using var conn = db.Create();
        // The privilege matrix is loaded once per call for the requesting user and shared by every
        // row.
        var matrix = privileges.For(conn, me);
        // The wrapper calls the module gate once per distinct KORD within this call, whatever the
        // number of rows.
        moduleUpdate = Memoize(moduleUpdate);
        var moduli = moduleNames.ByKord(conn);
        // ToList runs each source query exactly once. ChecklistGrant needs the complete row set
        // before any row is decorated.
        var raw = _sources
            .SelectMany(s => query(conn, s).Select(i => (Impegno: i, Source: s)))
            .ToList();
        // The checklist grant is resolved once for all rows.
        var grant = ChecklistGrant(conn, raw, me, checklist ?? CalendarChecklistGrants.None);
        // OrderBy is stable, so rows with the same start keep source order and then query order.
        var rows = raw
            .Select(x => Decorate(x.Impegno, x.Source, matrix, moduleUpdate, moduli,
                interventi ?? InterventoActionPrivileges.None, viewAll, modifyAll, grant, projectActivitiesAll))
            .Select(i => i.MemoRecipientsNamed is { } recipients
                ? i with { MemoRecipientNames = MemosSource.VisibleNames(recipients, nameableUsers) }
                : i)
            .OrderBy(i => i.Start)
            .ToList();
        // Navigation runs before previews because it relies on SourceKind, which is set during
        // decoration. The preview then rewrites titles from the already decorated rows.
        return WithEventoPreview(conn, WithProjectNavigation(conn, rows, me,
            projectNavigation ?? ProjectActivityNavigation.None));
    }

    /// <summary>
    /// Project activities get the registration open right and, when the project's conto is
    /// openable, a direct link to the cliente.
    /// </summary>
    private static List<Impegno> WithProjectNavigation(
        IDbConnection conn, List<Impegno> rows, int me, ProjectActivityNavigation nav)
    {
        // Project rows are recognised by SourceKind, which exists only after Decorate has run.
        static bool IsProject(Impegno i) => i.SourceKind == "prg-attivita";
        // OfType<int> drops rows without a conto, so they never reach the openable lookup.
        var ids = rows.Where(IsProject).Select(i => i.ProjectContoId).OfType<int>().Distinct().ToList();
        var openable = nav.OpenableClienti(conn, ids);
        // Project rows get OpenRegistrazione replaced. ClienteId stays null unless their conto
        // appears in the openable set.
        return rows.Select(i => IsProject(i)
            ? i with
            {
                Can = i.Can with
                {
                    OpenRegistrazione = ImpegnoPermissionRules.MayOpenRegistrazione(
                        me, nav.RegExecute, nav.RegPers1, i.ResourceId)
                },
                ClienteId = i.ProjectContoId is { } c && openable.Contains(c) ? c : null
            }
            : i).ToList();
    }

    /// <summary>
    /// The eventi-disp exception: rows with a checklist the user may fill from the calendar
    /// and whose target the user can open.
    /// </summary>
    private static Func<Impegno, bool> ChecklistGrant(IDbConnection conn,
        List<(Impegno Impegno, IImpegnoSource Source)> raw, int me, CalendarChecklistGrants g)
    {
        // Only eventi-disp rows can qualify for the exception. The predicate built below is still
        // applied to rows from every source.
        var disp = raw.Where(x => x.Source.Kind == "eventi-disp").Select(x => x.Impegno).ToList();
        // Ownership is decided per SourceId. If source 40 is listed under user 7 and under the
        // requesting user, both copies count as mine.
        var mine = disp.Where(i => i.ResourceId == me).Select(i => i.SourceId).ToHashSet();
        // Only open rows with a checklist are probed.
        var openable = Syrilio.Evento.EventoOpenProbe.OpenableAmong(conn,
            disp.Where(i => i.HasChecklist && !i.Closed
                && CanFill(i)).Select(i => (int)i.TargetId.GetValueOrDefault()), me);
        // The returned predicate recomputes CanFill and then requires the target to be in the
        // probed set. Rows that were never probed therefore get false.
        return i => i.HasChecklist
                    && CanFill(i)
                    && openable.Contains((int)i.TargetId.GetValueOrDefault());

        // This local function is shared by the probe filter and the returned predicate, so both
        // apply the same fill rule.
        bool CanFill(Impegno i) => Syrilio.Evento.DisposizioneChecklistPolicy.CanFillFromCalendar(
            g.EventiPers1, i.InsUserId == me, mine.Contains(i.SourceId),
            g.EventiPers2, g.CalendarPers2);
    }

    /// <summary>
    /// The module gate recurs across decorated rows; cache its answers per request.
    /// </summary>
    private static Func<int, bool> Memoize(Func<int, bool> inner)
    {
        // The cache lives only as long as the returned delegate, which here means one Build call.
        var cache = new Dictionary<int, bool>();
        // The assignment both stores and returns inner's answer, and false answers are cached too.
        return k => cache.TryGetValue(k, out var v) ? v : cache[k] = inner(k);
    }
}
