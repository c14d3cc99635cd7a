/*
 * Gathers calendar commitments from every registered source over one shared connection, then
 * attaches per-row actions, module names and event previews. Impegni and Scaduti differ only in
 * the query delegate they pass to Build. Build loads the privilege matrix and module names once
 * and runs each source's query. It then computes the checklist grant, decorates and sorts the rows
 * by start, and finally rewrites event rows with preview captions.
 */
using System.Data;
using Syrilio.Config;

namespace Syrilio.Calendar;

public sealed class ImpegniService
{
    private readonly IReadOnlyList<IImpegnoSource> _sources;
    private readonly IDbConnectionFactory _db;
    private readonly CalendarPrivilegesRepository _privileges;
    private readonly ModuleNameRepository _moduleNames;
    private readonly EventoPreviewRepository _preview;

    public ImpegniService(IEnumerable<IImpegnoSource> sources, IDbConnectionFactory db,
        CalendarPrivilegesRepository privileges, ModuleNameRepository moduleNames, EventoPreviewRepository preview)
    {
        // Materialised once so every Build call iterates the same sources in the same order.
        _sources = sources.ToList();
        _db = db;
        _privileges = privileges;
        _moduleNames = moduleNames;
        _preview = preview;
    }

    public List<Impegno> Impegni(DateTime from, DateTime to, IReadOnlyCollection<int> visibleUsers,
        CalendarOptions options, int me, Func<int, bool> moduleUpdate,
        InterventoActionPrivileges? interventi = null,
        bool viewAll = false,
        CalendarChecklistGrants? checklist = null) =>
        Build(me, moduleUpdate, interventi, viewAll, checklist,
            (conn, s) => s.Query(conn, from, to, visibleUsers, options));

    public List<Impegno> Scaduti(DateTime today, IReadOnlyCollection<int> visibleUsers,
        CalendarOptions options, int me, Func<int, bool> moduleUpdate,
        InterventoActionPrivileges? interventi = null,
        bool viewAll = false,
        CalendarChecklistGrants? checklist = null) =>
        Build(me, moduleUpdate, interventi, viewAll, checklist,
            (conn, s) => s.QueryScaduti(conn, today, visibleUsers, options));

    private List<Impegno> WithEventoPreview(IDbConnection conn, List<Impegno> rows)
    {
        // Only rows passing IsEvento get here, so TargetId is non-null and positive; duplicates
        // are dropped so the preview lookup receives each id once.
        var ids = rows.Where(IsEvento).Select(i => (int)i.TargetId!.Value).Distinct().ToList();
        // With no event rows, the preview repository is not queried at all.
        if (ids.Count == 0) return rows;
        var preview = _preview.For(conn, ids);
        return rows.Select(i =>
        {
            // Rows without a preview entry come back unchanged; matched rows get the caption as
            // both Title and Descr.
            if (!IsEvento(i) || !preview.TryGetValue((int)i.TargetId!.Value, out var p)) return i;
            var caption = EventoPreviewText.Caption(i.Title, p.Refs, p.RefCount);
            return i with { Title = caption, Descr = caption, PreviewInfo = EventoPreviewText.Info(p.Titolo, p.Contacts) };
        }).ToList();
    }

    /// <summary>
    /// TargetId &gt; 0 is false for a null TargetId, which is why callers can dereference it
    /// afterwards.
    /// </summary>
    private static bool IsEvento(Impegno i) =>
        i.KordApp == 14 && i.EventType is 2 or 5 && i.TargetId > 0;

    private static Impegno Decorate(
        Impegno i,
        IImpegnoSource source,
        CalendarPrivileges matrix,
        Func<int, bool> moduleUpdate,
        IReadOnlyDictionary<int, string> moduli,
        InterventoActionPrivileges interventi,
        bool viewAll,
        Func<Impegno, bool> checklistGrant)
    {
        // The checklist predicate is evaluated for this row here and passed on as a plain flag.
        var actions = ImpegnoPermissionRules.For(source.Kind, i.KordApp, i.Closed, i.ResourceId, matrix, moduleUpdate, i.Locked, viewAll, i.InsUserId, checklistGrant(i));
        // Intervento-specific actions are layered over the base actions only for rows that carry
        // an Intervento.
        if (i.Intervento is not null)
            actions = ImpegnoPermissionRules.WithInterventoActions(actions, i.Intervento, i.Closed, interventi);
        var decorated = i with
        {
            SourceKind = source.Kind,
            Can = actions,
        };
        // An Origin already set by the source wins; otherwise the KordApp module name is used, or
        // null if it is absent. TargetModulo stays null when TargetKord is null or unknown.
        var origin = i.Origin ?? (moduli.TryGetValue(i.KordApp, out var od) ? od : null);
        var target = i.TargetKord is { } tk && moduli.TryGetValue(tk, out var t) ? t : null;
        return decorated with { TargetModulo = target, Origin = origin };
    }

    private List<Impegno> Build(
        int me,
        Func<int, bool> moduleUpdate,
        InterventoActionPrivileges? interventi,
        bool viewAll,
        CalendarChecklistGrants? checklist,
        Func<IDbConnection, IImpegnoSource, IEnumerable<Impegno>> query)
    {
        using var conn = _db.Create();
        var matrix = _privileges.For(conn, me);
        // Wrapped so each distinct kord calls moduleUpdate at most once per Build, however many
        // rows share it.
        var gate = Memoize(moduleUpdate);
        var moduli = _moduleNames.ByKord(conn);
        // Each row keeps its source, needed for SourceKind and for picking eventi-disp rows in
        // ChecklistGrant; ToList runs every query before the following steps.
        var raw = _sources.SelectMany(s => query(conn, s).Select(i => (Impegno: i, Source: s))).ToList();
        var grant = ChecklistGrant(conn, raw, me, checklist ?? CalendarChecklistGrants.None);
        // Null arguments fall back to None, so Decorate and ChecklistGrant never get null; OrderBy
        // is stable, so equal starts keep source order.
        var rows = raw.Select(x => Decorate(x.Impegno, x.Source, matrix, gate, moduli, interventi ?? InterventoActionPrivileges.None, viewAll, grant))
            .OrderBy(x => x.Start)
            .ToList();
        // Preview rewriting maps rows one to one, so the sorted order is kept.
        return WithEventoPreview(conn, rows);
    }

    private static Func<Impegno, bool> ChecklistGrant(
        IDbConnection conn, List<(Impegno Impegno, IImpegnoSource Source)> raw, int me, CalendarChecklistGrants g)
    {
        var eventi = raw.Where(x => x.Source.Kind == "eventi-disp").Select(x => x.Impegno).ToList();
        // SourceIds of eventi-disp rows whose resource is the caller, used as the "mine" input of
        // Complete.
        var mine = eventi.Where(i => i.ResourceId == me).Select(i => i.SourceId).ToHashSet();
        // One probe covers only open rows with a checklist that pass Complete; the returned
        // predicate rechecks HasChecklist and Complete itself.
        var openable = Syrilio.Evento.EventoOpenProbe.OpenableAmong(
            conn, eventi.Where(i => i.HasChecklist && !i.Closed && Complete(i)).Select(i => (int)i.TargetId.GetValueOrDefault()), me);
        // Rows from any source pass only if their TargetId, with null read as 0, is in the
        // openable set.
        return i => i.HasChecklist && Complete(i) && openable.Contains((int)i.TargetId.GetValueOrDefault());

        // Captures g and mine; used both to build the probe list and inside the returned
        // predicate.
        bool Complete(Impegno i) => Syrilio.Evento.DisposizioneChecklistPolicy.CanFillFromCalendar(
            g.EventiPers1, i.InsUserId == me, mine.Contains(i.SourceId), g.EventiPers2, g.CalendarPers2);
    }

    private static Func<int, bool> Memoize(Func<int, bool> inner)
    {
        var cache = new Dictionary<int, bool>();
        // False results are cached too: asking for kord 7 twice invokes inner once.
        return kord => cache.TryGetValue(kord, out var v) ? v : cache[kord] = inner(kord);
    }
}
