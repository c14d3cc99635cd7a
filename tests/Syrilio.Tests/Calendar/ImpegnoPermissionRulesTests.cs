/*
 * Checks ImpegnoPermissionRules.For, which turns the item kind, owner, closed state, the caller's
 * matrix over other users and module update rights into the Open, Close, Move and Delete actions.
 * The For helper fixes module 14 and caller 5's matrix, so each test varies only the inputs it
 * names. MayOpenRegistrazione is checked on its own at the end.
 */
using Syrilio.Calendar;
using Xunit;

namespace Syrilio.Tests.Calendar;

public class ImpegnoPermissionRulesTests
{
    // Caller 5 may close user 8's items, not user 7's.
    private static readonly CalendarPrivileges Matrix = new(5, new Dictionary<int, (bool, bool)>
    {
        [7] = (true, false),
        [8] = (true, true),
    });

    private static ImpegnoActions For(string kind, int? owner, bool closed = false, bool update = true,
        bool viewAll = false, int? insUser = null, IReadOnlyCollection<int>? recipients = null, bool checklist = false)
        => ImpegnoPermissionRules.For(kind, 14, closed, owner, Matrix, _ => update, viewAll: viewAll, insUser: insUser,
            checklistGrant: checklist, memoRecipients: recipients);

    [Fact]
    public void Own_disposition_can_be_closed_moved_and_checked()
    {
        // The caller's own open disposition with the checklist grant can be opened, closed and
        // moved and shows the checklist, but cannot be deleted.
        Assert.Equal(new ImpegnoActions(true, true, true, false, Checklist: true), For("eventi-disp", 5, checklist: true));
    }

    [Theory]
    [InlineData("eventi-disp", 7, false, false, false, false)]   // no grant over the owner
    [InlineData("eventi-disp", 8, false, false, true, true)]     // grant over the owner
    [InlineData("eventi-disp", 5, true, false, false, false)]    // closed: open only
    [InlineData("promemoria", 7, false, true, true, false)]      // view-all closes, does not move
    [InlineData("eventi-notifica", 5, false, false, false, false)]
    public void Close_and_move_follow_matrix_state_and_kind(string kind, int owner, bool closed, bool viewAll,
        bool close, bool move)
    {
        // Open is true in every case. Close and move follow the grant over the owner and vanish
        // once the item is closed. For promemoria, view-all gives close only, and eventi-notifica
        // offers neither even to its owner.
        var can = For(kind, owner, closed, viewAll: viewAll);
        Assert.True(can.Open);
        Assert.Equal((close, move, false), (can.Close, can.Move, can.Delete));
    }

    [Fact]
    public void Without_module_update_or_owner_only_open_is_left()
    {
        // Without module update, or with no owner, only Open remains.
        Assert.Equal(new ImpegnoActions(true, false, false, false), For("eventi-disp", 5, update: false));
        Assert.Equal(new ImpegnoActions(true, false, false, false), For("memo", null));
    }

    [Theory]
    [InlineData(new[] { 7 }, false)]
    [InlineData(new[] { 7, 8 }, true)]
    public void Memo_is_written_when_any_recipient_is_granted(int[] recipients, bool write)
    {
        // Owner 7 is not closable by caller 5. The memo becomes movable and deletable only when
        // recipient 8, whom the caller may close, is listed. Close is not offered in either case.
        var can = For("memo", 7, recipients: recipients);
        Assert.Equal((write, write, false), (can.Move, can.Delete, can.Close));
    }

    [Theory]
    [InlineData(5, null, false, true)]
    [InlineData(7, 5, false, true)]
    [InlineData(7, 9, false, false)]
    [InlineData(7, 9, true, true)]
    public void Project_activity_moves_for_executor_responsible_or_all(int executor, int? responsible, bool all, bool move)
    {
        // With the update predicate false, Move still goes to executor 5, to responsible 5 passed
        // as insUser, or to anyone with projectActivitiesAll. Close stays false.
        var can = ImpegnoPermissionRules.For("prg-attivita", 38, false, executor, Matrix, _ => false,
            insUser: responsible, projectActivitiesAll: all);
        Assert.Equal(move, can.Move);
        Assert.False(can.Close);
    }

    /// <summary>
    /// Caller 5 opens a registration with Execute when it is its own, or with Execute plus pers1
    /// when it belongs to another user. Without Execute it cannot.
    /// </summary>
    [Theory]
    [InlineData(true, false, 5, true)]
    [InlineData(true, true, 7, true)]
    [InlineData(false, false, 5, false)]
    public void Registration_opens_with_execute_and_pers1_or_own(bool execute, bool pers1, int executor, bool open)
        => Assert.Equal(open, ImpegnoPermissionRules.MayOpenRegistrazione(5, execute, pers1, executor));
}
