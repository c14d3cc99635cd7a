/*
 * Decides whether the current user may run QApp commands against a module record, and throws an
 * ApiException when not. EnsureCanOpen switches on ctx.Kord: each known code first requires
 * Execute permission on its module, and for an existing record some codes add a record-level check
 * through the injected access services. Code 43 instead checks calendar visibility, both for the
 * target user and for each requested row GUID. Any other code is rejected as not found.
 * VisibleCalendarUsers is virtual and is the single source of the visible-user set.
 */
using Syrilio.AltreAnagrafiche;
using Syrilio.Auth;
using Syrilio.Calendar;
using Syrilio.Common;
using Syrilio.Documenti;
using Syrilio.Evento;
using Syrilio.Interventi;
using Syrilio.Progetti;
using Syrilio.QappData;

namespace Syrilio.QappCommands;

public class QappModuleGate
{
    private readonly CurrentUser _current;
    private readonly AltreAnagraficheAccess _altre;
    private readonly ProgettiAccess _progetti;
    private readonly InterventiRepository _interventi;
    private readonly CalendarOptionsRepository _calendar;
    private readonly QappDataRepository _data;
    private readonly DocumentiAccess _documenti;
    private readonly HiddenClassGate _hidden;

    public QappModuleGate(
        CurrentUser current,
        AltreAnagraficheAccess altre,
        ProgettiAccess progetti,
        InterventiRepository interventi,
        CalendarOptionsRepository calendar,
        QappDataRepository data,
        DocumentiAccess documenti,
        HiddenClassGate hidden)
    {
        _current = current;
        _altre = altre;
        _progetti = progetti;
        _interventi = interventi;
        _calendar = calendar;
        _data = data;
        _documenti = documenti;
        _hidden = hidden;
    }

    /// <summary>
    /// Virtual, so a subclass can replace the whole check; IsNewRecord skips the per-record checks,
    /// because there is no RecordId to look up yet.
    /// </summary>
    public virtual void EnsureCanOpen(QappContext ctx)
    {
        switch (ctx.Kord)
        {
            case 4:
                _current.RequireArticoli(Perm.Execute);
                break;
            case 5:
                _current.RequireClifor(Perm.Execute);
                break;
            case 6:
                _current.RequireFunzioni(Perm.Execute);
                break;
            case 7:
                _current.RequirePersonale(Perm.Execute);
                break;
            case 46:
                _current.RequirePrivati(Perm.Execute);
                break;
            case 14:
                _current.RequireEventi(Perm.Execute);
                if (!ctx.IsNewRecord)
                    _hidden.EnsureEventoVisible(ctx.RecordId);
                break;
            case 22:
                _current.RequireAltreAnagrafiche(Perm.Execute);
                if (!ctx.IsNewRecord)
                    _altre.EnsureCanOpen(ctx.RecordId);
                break;
            case 38:
                _current.RequireProgetti(Perm.Execute);
                if (!ctx.IsNewRecord)
                    _progetti.EnsureCanOpen(ctx.RecordId);
                break;
            case 23:
            {
                _current.RequireInterventi(Perm.Execute);
                if (!ctx.IsNewRecord)
                {
                    // The intervention is authorised through its linked cespite: a missing id
                    // becomes NotFound, and the cespite id is then checked with the
                    // AltreAnagrafiche access rules.
                    var cespiteId = _interventi.CespiteId(ctx.RecordId) ?? throw ApiException.NotFound("Intervento non trovato.");
                    _altre.EnsureCanOpen(cespiteId);
                }
                break;
            }
            case 12:
                _current.RequireDocArchivio(Perm.Execute);
                if (!ctx.IsNewRecord)
                    _documenti.EnsureCanRead(ctx.RecordId);
                break;
            case 43:
                // Code 43 makes no module-permission call here; the user check below and the
                // optional row check are the whole gate.
                EnsureCalendarUser(ctx.CalendarUserId);
                if (ctx.Guids is not null)
                    EnsureCalendarRows(ctx.Guids);
                break;
            default:
                throw ApiException.NotFound("Modulo non disponibile per i comandi QApp.");
        }
    }

    private void EnsureCalendarUser(int? userId)
    {
        // RequireUser runs even when userId is null, so this path still needs a current user.
        var me = _current.RequireUser().Id;
        // No target user, or the caller's own id, needs no lookup; for example userId 7 with me 7
        // returns at once.
        if (userId is null || userId == me)
            return;
        var visible = VisibleCalendarUsers(me);
        if (!visible.Contains(userId.Value))
            throw ApiException.Forbidden("Utente del calendario non visibile.");
    }

    private void EnsureCalendarRows(IReadOnlyList<string> requested)
    {
        // A null result from NormalizeGuids means there is nothing to check, so the method returns
        // without querying rows.
        var guids = Domain.QappRcRules.NormalizeGuids(requested);
        if (guids is null)
            return;
        var me = _current.RequireUser().Id;
        // Every row is fetched in one query, and each requested GUID is then matched against it in
        // memory, trimmed and case-insensitive.
        var rows = _data.CalendarRowsForRun(guids);
        IReadOnlyCollection<int>? visible = null;
        foreach (var guid in guids)
        {
            // An unknown GUID throws the same NotFound as a row owned by a non-visible user, so
            // both cases look alike to the caller.
            var row = rows.FirstOrDefault(r => string.Equals(r.Guid.Trim(), guid, StringComparison.OrdinalIgnoreCase))
                ?? throw ImpegnoNotAvailable();
            if (row.MainId == me)
                continue;
            // The visible-user set is loaded at most once, and only when a row belongs to someone
            // other than the caller.
            visible ??= VisibleCalendarUsers(me);
            if (!visible.Contains(row.MainId))
                throw ImpegnoNotAvailable();
        }
    }

    private static ApiException ImpegnoNotAvailable()
        => ApiException.NotFound("Impegno QApp non disponibile.");

    /// <summary>
    /// Passes HasMenuPers1 through to the calendar options repository, so that flag can change
    /// which user ids come back.
    /// </summary>
    protected virtual IReadOnlyCollection<int> VisibleCalendarUsers(int me)
        => _calendar.AllowedUserIds(me, _current.HasMenuPers1());
}
