/*
 * Decides which verbs an agenda card offers from its kind, its state and the caller's privileges.
 * CalendarPrivileges holds the caller's id and a per-user grant matrix, which For reads through
 * CanClose, directly or via MayWriteMemo and MayClose. Project activities and ownerless cards are
 * settled first; any other card must be open, unlocked and in an updatable module before it gets a
 * verb beyond Open.
 */
using System;
using System.Linq;

namespace Syrilio.Calendar;

/// <summary>Calendar priv matrix as a type (kept off the hot path: one read per overview response, then plain dictionary lookups per row).</summary>
public sealed class CalendarPrivileges {
    /// <summary>
    /// Keyed by the other user's id; a user missing from it counts as no close grant.
    /// </summary>
    private readonly System.Collections.Generic.IReadOnlyDictionary<int, (bool CanInsert, bool CanClose)> _pairs;
    public CalendarPrivileges(int me, System.Collections.Generic.IReadOnlyDictionary<int, (bool CanInsert, bool CanClose)> pairs) { Me = me; _pairs = pairs; }
    public int Me { get; }
    /// <summary>True for any of my own rows, else whatever CAN_CLOSE the matrix grants me over that user.</summary>
    public bool CanClose(int user) => user == Me || (_pairs.TryGetValue(user, out var p) && p.CanClose);
}

/// <summary>
/// Per-kind rules deciding which verbs an agenda card offers.
/// </summary>
public static class ImpegnoPermissionRules {
    /// <param name="modifyAll">Memo write regardless of the recipients.</param>
    /// <param name="memoRecipients">Memo recipients checked against the matrix; without them the owner alone is checked.</param>
    /// <param name="projectActivitiesAll">May move any open project activity, else only those where the caller is executor or responsible.</param>
    public static ImpegnoActions For(string kind, int kordApp, bool closed, int? owner, CalendarPrivileges matrix, Func<int, bool> moduleUpdate, bool locked = false, bool viewAll = false, int? insUser = null, bool checklistGrant = false, bool modifyAll = false, System.Collections.Generic.IReadOnlyCollection<int>? memoRecipients = null, bool projectActivitiesAll = false) {
        // Project activities: always open, movable while open and unlocked, never closed or deleted here.
        if (kind == "prg-attivita") return new ImpegnoActions(Open: true, Close: false,
            Move: !closed && !locked && MayMoveProjectActivity(matrix.Me, projectActivitiesAll, owner, insUser),
            Delete: false);
        // Sentinel-owner cards have no single target and get no verbs.
        if (owner is null) return new ImpegnoActions(Open: true, Close: false, Move: false, Delete: false);
        // Shared gate for close, move, delete and checklist: a closed or locked card, or no update
        // right on kordApp, leaves only Open.
        var writable = !closed && !locked && moduleUpdate(kordApp);
        // Memo cards check the recipients, or the owner alone when none are passed; other kinds
        // check close rights over the owner. Example: caller 5, memo owned by 7 without a grant
        // but sent to 8 with one, so write is true.
        var write = writable && (kind == "memo" ? MayWriteMemo(matrix, modifyAll, memoRecipients ?? new[] { owner.Value }) : matrix.CanClose(owner.Value));
        // The matrix, a view-all session or the caller having inserted the card each grant
        // closing, even when the owner grants nothing.
        var close  = writable && MayClose(matrix, owner.Value, viewAll, insUser);
        // Checklist goes only to eventi-disp cards, and only with the checklist grant.
        var checklist = writable && kind == "eventi-disp" && checklistGrant
            && (kind == "eventi-disp" || kind == "promemoria");
        // Close is kept for eventi-disp and promemoria, move for those plus memo, delete for memo
        // alone; any other kind gets Open only.
        return new ImpegnoActions(Open: true, Close: close && (kind == "eventi-disp" || kind == "promemoria"), Move: write && (kind == "eventi-disp" || kind == "promemoria" || kind == "memo" || kind == "prg-attivita"), Delete: write && kind == "memo", Checklist: checklist);
    }

    /// <summary>Execute granted, and either <paramref name="regPers1"/> or the caller is the executor.</summary>
    public static bool MayOpenRegistrazione(int me, bool regExecute, bool regPers1, int? executor) => regExecute && (regPers1 || executor == me);

    // Any row with the action grant for all, else only rows where the caller is executor or responsible.
    public static bool MayMoveProjectActivity(int me, bool all, int? executor, int? responsible) => all || executor == me || responsible == me;

    /// <summary>Whole-window guard: the matrix verdict, a view-all session, or the caller having inserted the row.</summary>
    public static bool MayClose(CalendarPrivileges matrix, int owner, bool viewAll, int? insUser) => matrix.CanClose(owner) || viewAll || insUser == matrix.Me;

    /// <summary>
    /// The intervento verbs of a card carrying one: open with the Interventi execute grant; close
    /// from the calendar only on an open card whose operation type allows it, with insert for a
    /// programmed occurrence (no intervento yet) or update for an existing intervento.
    /// </summary>
    public static ImpegnoActions WithInterventoActions(ImpegnoActions can, CalendarInterventoTarget target, bool closed, InterventoActionPrivileges privileges) => can with {
        OpenIntervento = privileges.Execute,
        CloseIntervento = privileges.Execute && !closed && target.ActionsEnabled
            && (target.InterventoId is null ? privileges.Insert : privileges.Update),
    };

    /// <summary>Memo write gate: modifyAll, or the matrix grants close over any of the recipients.</summary>
    public static bool MayWriteMemo(CalendarPrivileges matrix, bool modifyAll, System.Collections.Generic.IEnumerable<int> recipients) => modifyAll || recipients.Any(matrix.CanClose);
}
