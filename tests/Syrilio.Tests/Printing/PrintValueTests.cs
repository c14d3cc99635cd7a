using Syrilio.Printing;
using Xunit;

namespace Syrilio.Tests.Printing;

public class PrintValueTests
{
    [Theory]
    [InlineData(45000.5, "12:00")]     // a stored date-time keeps only its time part
    [InlineData(0.375, "09:00")]
    [InlineData(45000.0, null)]        // midnight prints nothing
    [InlineData(null, null)]
    public void Time_prints_the_time_part_of_a_day_value(double? stored, string? expected) =>
        Assert.Equal(expected, PrintValue.Time(stored));
}
