/*
 * Pins how CalendarRange turns optional from and to dates into a query window, with 25 December
 * 2026 as today, and when it refuses one.
 */
using System.Net;
using Syrilio.Calendar;
using Syrilio.Common;
using Xunit;

namespace Syrilio.Tests.Calendar;

public class CalendarRangeTests
{
    [Theory]
    [InlineData(null, null, "2026-12-01", "2027-01-01")]
    [InlineData("2026-12-01", null, "2026-12-01", "2027-03-03")]
    [InlineData(null, "2026-12-31", "2026-09-30", "2026-12-31")]
    [InlineData("2026-12-01", "2026-12-08", "2026-12-01", "2026-12-08")]
    public void Resolve_gives_the_month_or_a_92_day_window(string? from, string? to, string f, string t)
    {
        // Worked cases: with no dates the window is the current month. Only from adds 92 days (1
        // Dec 2026 to 3 Mar 2027). Only to goes back 92 days (to 30 Sep 2026). When both are given
        // they are kept.
        var w = CalendarRange.Resolve(from is null ? null : DateOnly.Parse(from), to is null ? null : DateOnly.Parse(to),
            new DateOnly(2026, 12, 25));
        Assert.Equal((DateTime.Parse(f), DateTime.Parse(t)), (w.From, w.To));
    }

    [Theory]
    [InlineData("2026-12-08", "2026-12-08")]
    [InlineData("2026-01-01", "2026-04-04")]
    public void Resolve_refuses_an_empty_or_too_wide_window(string from, string to)
    {
        // from equal to to gives an empty window. 1 Jan to 4 Apr 2026 spans 93 days, one past the
        // limit. Both fail with BadRequest.
        var ex = Assert.Throws<ApiException>(() =>
            CalendarRange.Resolve(DateOnly.Parse(from), DateOnly.Parse(to), new DateOnly(2026, 12, 25)));
        Assert.Equal(HttpStatusCode.BadRequest, ex.Status);
    }

    [Fact]
    public void Unbounded_takes_the_whole_history_without_dates()
    {
        // Without dates the window runs from 1900-01-01 to 2100-01-01.
        var w = CalendarRange.Unbounded(null, null);
        Assert.Equal((new DateTime(1900, 1, 1), new DateTime(2100, 1, 1)), (w.From, w.To));
    }
}
