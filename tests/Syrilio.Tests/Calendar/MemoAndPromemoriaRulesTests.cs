/*
 * Checks calendar memo and reminder rules, both on the rule classes themselves and through
 * MemoWriteRepository over a FakeDb that logs each statement with its arguments. The memo tests
 * cover whether one occurrence fits between repetitions, how blank or repeated recurrence parts
 * are handled on create, how a pasted memo is shifted and how a stored row is mapped. The reminder
 * tests cover who may close or reopen a reminder and how its times are validated. Start dates fall
 * on a Monday, so weekly BYDAY values line up with the day counts.
 */
using Syrilio.Calendar;
using Syrilio.Common;
using Syrilio.Promemoria;
using Syrilio.Tests.Support;
using Xunit;

namespace Syrilio.Tests.Calendar;

public class MemoAndPromemoriaRulesTests
{
    /// <summary>
    /// Check returns null when an occurrence of the given number of days fits and OccurrenceTooLong
    /// when it does not. INTERVAL=2 leaves two days, so a two-day memo fits. A plain daily rule
    /// leaves one day, so two days fail. Monday to Thursday is three days, so MO,TH takes three.
    /// MO,TU leaves one day. The empty rule never repeats, so 30 days pass.
    /// </summary>
    [Theory]
    [InlineData("FREQ=DAILY;INTERVAL=2", 2, true)]
    [InlineData("FREQ=DAILY", 2, false)]
    [InlineData("FREQ=WEEKLY;BYDAY=MO,TH", 3, true)]
    [InlineData("FREQ=WEEKLY;BYDAY=MO,TU", 2, false)]
    [InlineData("", 30, true)]
    public void Memo_occurrence_must_fit_between_repetitions(string rrule, int days, bool ok)
    {
        var start = new DateTime(2026, 12, 7, 9, 0, 0);   // a Monday
        Assert.Equal(ok ? null : MemoRecurrenceRule.OccurrenceTooLong, MemoRecurrenceRule.Check(start, start.AddDays(days), rrule));
    }

    /// <summary>
    /// Builds a one-hour memo with the given recurrence rule and the list [5]; every other optional
    /// argument is null or false.
    /// </summary>
    static MemoForm Form(string rule)
    {
        var start = new DateTime(2026, 12, 7, 9, 0, 0);   // a Monday
        return new MemoForm("Riunione", null, null, start, start.AddHours(1), false, null, rule, [5], null);
    }

    [Theory]
    [InlineData("")]
    [InlineData(" ")]
    public void A_memo_with_a_blank_recurrence_rule_is_stored_as_not_recurring(string rule)
    {
        // The values given to Then are the scripted replies. Log[1] is the second logged
        // statement, and it must carry eventType 0 and a null blob for an empty or whitespace-only
        // rule.
        var db = new FakeDb { Transactions = true }.Then(40, 1, null, 1);
        new MemoWriteRepository(db).Create(Form(rule), 5);
        Assert.Equal((0, null), (db.Log[1].Args["eventType"], db.Log[1].Args["blob"]));
    }

    [Theory]
    [InlineData("FREQ=DAILY;FREQ=WEEKLY")]
    [InlineData("FREQ=WEEKLY;BYDAY=MO;BYDAY=TU")]
    public void A_recurrence_rule_repeating_a_part_is_refused_on_its_field(string rule)
    {
        // Repeating FREQ or BYDAY inside one rule must raise an ApiException whose Field is
        // recurrenceRule, so the refusal points at that input.
        var db = new FakeDb { Transactions = true }.Then(40);
        var e = Assert.Throws<ApiException>(() => new MemoWriteRepository(db).Create(Form(rule), 5));
        Assert.Equal("recurrenceRule", e.Field);
    }

    /// <summary>
    /// The copied memo runs 9:00 to 10:30 on 1 December; pasted at 15:00 on 9 December it keeps its
    /// 90 minutes and ends at 16:30.
    /// </summary>
    [Fact]
    public void Pasted_memo_keeps_its_duration_at_the_clicked_moment()
        => Assert.Equal((new DateTime(2026, 12, 9, 15, 0, 0), new DateTime(2026, 12, 9, 16, 30, 0)),
            MemoPasteDates.At(new DateTime(2026, 12, 1, 9, 0, 0), new DateTime(2026, 12, 1, 10, 30, 0), new DateTime(2026, 12, 9, 15, 0, 0)));

    [Fact]
    public void Memo_detail_reads_the_all_day_bit_and_the_schedule_etag()
    {
        // OPTIONS_DISP 3 reads as all day, the etag comes from ImpegnoEtags.Memo over start, end,
        // 3 and null, a null inserting user name becomes an empty string, and the list [5, 8]
        // passed to Map becomes Destinatari.
        var start = new DateTime(2026, 12, 10);
        var memo = MemoWriteRepository.Map(new Dictionary<string, object?>
        {
            ["ID_PROMEMORIA"] = 40, ["DESCR_PROMEMORIA"] = "Riunione", ["DATA_INIZIO_PROMEMORIA"] = start,
            ["DATA_FINE_PROMEMORIA"] = start.AddDays(1), ["OPTIONS_DISP"] = 3, ["ID_UTENTE_INS"] = 5,
            ["DESCR_UTENTE_INS"] = null,
        }, [5, 8]);
        Assert.True(memo.TuttoIlGiorno);
        Assert.Equal(ImpegnoEtags.Memo(start, start.AddDays(1), 3, null), memo.Etag);
        Assert.Equal("", memo.UtenteIns);
        Assert.Equal([5, 8], memo.Destinatari);
    }

    /// <summary>
    /// Each row gives author, last modifier, executor, current user, elevated flag and expected
    /// result. User 0 with author 0 is refused, so a zero id is treated as no user and not as a
    /// match.
    /// </summary>
    [Theory]
    [InlineData(5, 0, null, 5, false, true)]    // author
    [InlineData(5, 6, null, 6, false, true)]    // last modifier
    [InlineData(5, 0, 7, 7, false, true)]       // executor
    [InlineData(5, 0, 7, 8, false, false)]
    [InlineData(5, 0, 7, 8, true, true)]        // elevated
    [InlineData(0, 0, null, 0, false, false)]   // no user
    public void Reminder_closes_for_author_modifier_executor_or_elevated(int author, int modifier, int? executor,
        int me, bool elevated, bool close)
        => Assert.Equal(close, PromemoriaRules.CanClose(author, modifier, executor, me, elevated));

    /// <summary>
    /// Arguments are kord, closed, modify right, admin and the expected result. Under kord 14 the
    /// modify right alone is not enough, under kord 5 it is, and an open reminder is refused even
    /// with both rights.
    /// </summary>
    [Theory]
    [InlineData(14, true, true, false, false)]   // events: administrator only
    [InlineData(14, true, false, true, true)]
    [InlineData(5, true, true, false, true)]
    [InlineData(5, false, true, true, false)]    // open reminders are not reopened
    public void Reopen_needs_a_closed_reminder_and_the_module_rule(int kord, bool chiuso, bool canModify, bool admin, bool reopen)
        => Assert.Equal(reopen, PromemoriaRules.CanReopen(kord, chiuso, canModify, admin));

    [Fact]
    public void Reminder_times_are_day_fractions_with_end_of_day_default()
    {
        // A day fraction of 0.375 is 9:00 (0.375 × 24 = 9). With no end given, the end defaults to
        // 23:59:59 of the same date with fraction 0.
        var t = PromemoriaRules.Validate(new PromemoriaForm(1, null, "Richiamare", "2026-12-10", null, 0.375, null));
        Assert.Equal(new PromemoriaTimes(new DateTime(2026, 12, 10, 9, 0, 0), 0.375, new DateTime(2026, 12, 10, 23, 59, 59), 0), t);
        // A whitespace-only description fails on the descrizione field.
        var ex = Assert.Throws<ApiException>(() => PromemoriaRules.Validate(new PromemoriaForm(1, null, " ", "2026-12-10", null)));
        Assert.Equal("descrizione", ex.Field);
    }
}
