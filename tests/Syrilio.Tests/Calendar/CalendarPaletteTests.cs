/*
 * Checks how CalendarPalette.FromRow turns one settings row into per-module colours and the
 * visible hour range, with fallbacks for missing values.
 */
using Syrilio.Calendar;
using Xunit;

namespace Syrilio.Tests.Calendar;

public class CalendarPaletteTests
{
    [Fact]
    public void FromRow_maps_module_colours_and_hours()
    {
        var p = CalendarPalette.FromRow(new Dictionary<string, object?>
        {
            ["COLORE_PROGETTI"] = 0x000080FF,   // TColor BGR → #FF8000
            ["COLORE_ANACLIFOR"] = null,
            ["ORARIO_INIZIO"] = 0.25,
            ["ORARIO_FINE"] = 0.75,
        });
        // Kord 38 takes the project colour from the BGR value. Kord 5 and the unmapped kord 99
        // both get the grey fallback.
        Assert.Equal(("#FF8000", "#9aa0a6", "#9aa0a6"), (p.ColorForKord(38), p.ColorForKord(5), p.ColorForKord(99)));
        // Hours are fractions of a day: 0.25 gives 6 and 0.75 gives 18.
        Assert.Equal((6, 18), (p.StartHour, p.EndHour));
    }

    [Fact]
    public void FromRow_defaults_to_seven_to_twenty()
    {
        var p = CalendarPalette.FromRow(new Dictionary<string, object?>());
        Assert.Equal((7, 20), (p.StartHour, p.EndHour));
    }
}
