/*
 * Exercises the helpers behind mass duplication and mass modification of activities: expanding a
 * date range, building a duplication plan with per-source errors, summing planned hours, and
 * merging a template into an existing form.
 */
using Syrilio.Progetti;
using Xunit;

namespace Syrilio.Tests.Progetti;

public class AttivitaMassTests
{
    [Theory]
    [InlineData(false, false, 7)]
    [InlineData(true, false, 6)]
    [InlineData(true, true, 5)]
    public void ExpandDates_skips_the_excluded_weekend_days(bool sab, bool dom, int count)
    {
        // Monday 2026-12-07 to Sunday 2026-12-13.
        var days = AttivitaMassDuplicate.ExpandDates(new DateTime(2026, 12, 7), new DateTime(2026, 12, 13), sab, dom);
        // The range is one full week, so excluding Saturday drops one day and excluding Sunday as
        // well drops a second.
        Assert.Equal(count, days.Count);
    }

    [Fact]
    public void BuildPlan_rejects_days_outside_the_phase_and_programs_future_days()
    {
        var open = new DuplicateSource(1, "Analisi", 10, 2m, new DateTime(2026, 12, 8), null, false, "Rossi");
        var closed = new DuplicateSource(2, "Test", 10, 3m, new DateTime(2026, 1, 1), null, true, "Rossi");
        var notStarted = new DuplicateSource(3, "Rilascio", 11, 1m, null, null, false, "Bianchi");
        var dates = new[] { new DateTime(2026, 12, 7), new DateTime(2026, 12, 9), new DateTime(2026, 12, 20) };

        // The last argument is 'today': kept days before it are plain copies, and days after it
        // are marked Programmata.
        var (plan, errors) = AttivitaMassDuplicate.BuildPlan([open, closed, notStarted], dates, new DateTime(2026, 12, 10));

        Assert.Equal([(1, new DateTime(2026, 12, 9), false), (1, new DateTime(2026, 12, 20), true)],
            plan.Select(p => (p.SourceId, p.TargetDate, p.Programmata)));
        // Source 1 loses only the first date, which falls before its start date; the closed source
        // and the one with no start date fail on all three dates.
        Assert.Equal(1 + 3 + 3, errors.Count);
        // Only planned rows add up, keyed by the source's third field and the day, so the closed
        // source adds nothing although it shares key 10.
        Assert.Equal(new Dictionary<(int, DateTime), decimal>
            {
                [(10, new DateTime(2026, 12, 9))] = 2m,
                [(10, new DateTime(2026, 12, 20))] = 2m,
            }, AttivitaMassDuplicate.PlannedOrePerDipDay(plan, [open, closed, notStarted]));
    }

    [Theory]
    [InlineData(5, null)]
    [InlineData(7, 7)]
    public void Merge_applies_template_fields_and_moves_only_to_another_project(int templateProject, int? target)
    {
        var form = new ProgettoAttivitaForm(1, "Vecchia", new DateTime(2026, 12, 1), 4m, 30m, 10, 100, null, null, false, false);
        var merged = AttivitaMassModify.Merge(form, new AttivitaMassTemplate(IdProgetto: templateProject, Ore: 2m, DescrAttivita: "Nuova"),
            5, out var moveTo);
        // moveTo is set only when the template names a project other than the current one, 5, and
        // the merged form differs only in Ore and DescrAttivita.
        Assert.Equal(target, moveTo);
        Assert.Equal(form with { Ore = 2m, DescrAttivita = "Nuova" }, merged);
    }
}
