using System;
using System.Collections.Generic;

namespace Syrilio.Calendar;

/// <summary>Calendario privilege matrix lookup: FUL_UT_CAL_PRIV holds one directed
/// (viewer → target) pair per opted-in user, "S" meaning true. A target with no row grants
/// you nothing, and the diagonal (me → me) is implicit and always true.</summary>
public sealed class CalendarPrivileges
{
    private readonly int _me;
    /// <summary>
    /// Keyed by target user; a missing key reads as neither See nor Close, so users who never opted
    /// in stay hidden.
    /// </summary>
    private readonly IReadOnlyDictionary<int, (bool See, bool Close)> _pairs;

    /// <summary>
    /// The dictionary is kept as passed, and a lookup for the opener never reaches it.
    /// </summary>
    public CalendarPrivileges(int me, IReadOnlyDictionary<int, (bool See, bool Close)> pairs)
    {
        _me = me;
        _pairs = pairs;
    }

    /// <summary>The opening user — the diagonal's row/column.</summary>
    public int Me => _me;

    /// <summary>Whether this user's own activities may appear on a viewing user's calendar.
    /// The user's own list always shows them.</summary>
    public bool CanSee(int user) => user == _me || _pairs.TryGetValue(user, out var p) && p.See;

    /// <summary>Whether that viewing user may close an activity assigned to that user — the
    /// opener is always allowed on their own.</summary>
    public bool CanClose(int user) => user == _me || _pairs.TryGetValue(user, out var p) && p.Close;
}

/// <summary>Pure Gestione-impegni permission rules, one per row kind.
/// etIndex 19 Eventi/Disponibilità · 20 Promemoria · 26 Piano di attività · 28 memo.</summary>
public static class ImpegnoPermissionRules
{
    /// <summary>What the opening user may do, by row kind (re 299320).</summary>
    public static ImpegnoActions For(string kind, int kordApp, bool closed,
        int? owner, CalendarPrivileges matrix, Func<int, bool> moduleUpdate,
        bool locked = false, bool viewAll = false, int? insUser = null,
        bool checklistGrant = false) =>
        owner is null
            ? new ImpegnoActions(true, false, false, false)
            : Owned(kind, kordApp, closed, owner.Value, matrix, moduleUpdate, locked, viewAll,
                insUser, checklistGrant);

    /// <summary>True when this user may close one activity: on the matrix as opener of the
    /// owning module, <c>calendario.apriticu</c> "open anyone's calendar" bypasses the matrix,
    /// and the memo's own holder (INS_USER) may always close their own. Shared with the
    /// row-level close in <see cref="Program"/> so matrix and close never drift.</summary>
    public static bool MayClose(CalendarPrivileges matrix, int owner, bool viewAll, int? insUser)
        => matrix.CanClose(owner) || viewAll || (insUser is not null && insUser == matrix.Me);

    /// <summary>
    /// Reached only when the row has an owner; ownerless rows get Open alone from For, with every
    /// write action false.
    /// </summary>
    private static ImpegnoActions Owned(string kind, int kordApp, bool closed, int owner,
        CalendarPrivileges matrix, Func<int, bool> moduleUpdate, bool locked, bool viewAll,
        int? insUser, bool checklistGrant)
    {
        // Uses the matrix alone, so apriticu and the memo holder widen closing but never Move or
        // Delete.
        bool actor = matrix.CanClose(owner);   // the diagonal: may close my own
        // Open rests only on visibility, so a closed or locked row the user can see still opens
        // read-only.
        bool canSee = matrix.CanSee(owner);
        // Closing needs the matrix or apriticu — or the memo's own holder, who may always
        // close their own memo regardless (re 311809).
        bool mayCloseCal = MayClose(matrix, owner, viewAll, insUser);
        // Gates every write action. For example, a row that is not closed or locked, but whose
        // kordApp module lacks update rights, still gives Open true and Close, Move, Delete and
        // Checklist false.
        bool open = !closed && !locked && moduleUpdate(kordApp);
        // Execution-checklist flag (OKCHK, migration 022): writing is allowed only on
        // eventi-disp rows the opener drew in + FUT_FASE_PREVENTIVA(ok_check='E') + a real
        // task; read-only elsewhere — and /api/impegno/check re-derives every gate anyway.
        return new ImpegnoActions(
            Open: canSee,
            Close: open && mayCloseCal && kind is "eventi-disp" or "promemoria",   // COMPLETE + pencil
            Move: open && actor && kind is "eventi-disp" or "promemoria" or "memo" or "prg-attivita",
            Delete: open && actor && kind == "memo",
            Checklist: open && kind == "eventi-disp" && checklistGrant);
    }
}

/// <summary>What the opening user may do with one activity row: open, close, move, delete,
/// open/close its intervento, and write its execution checklist.</summary>
public sealed record ImpegnoActions(bool Open, bool Close, bool Move, bool Delete,
    bool OpenIntervento = false, bool CloseIntervento = false, bool Checklist = false)
{
    /// <summary>
    /// Denies everything, including the optional intervento and checklist flags, which default to
    /// false.
    /// </summary>
    public static readonly ImpegnoActions None = new(false, false, false, false);
}

/// <summary>The btnimpaz privileges of t_prg_occ (PIANO DI LAVORO OCCORRENZA.DFM:2222),
/// derived from APRI_IMPEGNO/ADD_ATTIVITA_IMPEGNO/UPD_ATTIVITA_IMPEGNO grants.</summary>
public sealed record InterventoActionPrivileges(bool Execute, bool Insert, bool Update)
{
    /// <summary>
    /// All three intervento grants false, for when none of the grants apply.
    /// </summary>
    public static readonly InterventoActionPrivileges None = new(false, false, false);
}
