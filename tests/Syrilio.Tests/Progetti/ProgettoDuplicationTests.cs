/*
 * Checks that a duplication source counts as having open phases only when a typed phase has no end
 * date.
 */
using Syrilio.Progetti;
using Xunit;

namespace Syrilio.Tests.Progetti;

public class ProgettoDuplicationTests
{
    /// <summary>
    /// Builds a phase where only the type and the end date vary and every other field is fixed.
    /// </summary>
    static DupSourceFase Fase(int? tipo, DateTime? fine) =>
        new(1, null, tipo, null, null, 1, null, "F", null, null, null, "F1", 1, null, null, fine);

    [Theory]
    [InlineData(5, false, true)]   // typed phase without end date: open
    [InlineData(5, true, false)]   // ended phase
    [InlineData(null, false, false)] // the typeless default phase never counts
    public void CopyHasOpenFasi_counts_typed_phases_without_end(int? tipo, bool ended, bool open)
    {
        // The source has one phase and all other collections empty, so that phase alone decides
        // the result.
        var src = new ProgettoDupSource(
            new DupSourceHeader(1, null, 1, null, null, null, "P", "Progetto", null, null, null, null, null),
            [], [], [Fase(tipo, ended ? new DateTime(2026, 1, 1) : null)], [], []);
        Assert.Equal(open, ProgettoDuplicationPlan.CopyHasOpenFasi(src));
    }
}
