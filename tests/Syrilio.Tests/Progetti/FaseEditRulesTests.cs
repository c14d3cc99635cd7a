/*
 * Covers FaseEditRules.Resolve, which compares an edited phase with the stored one and throws
 * ApiException for changes the rules refuse.
 */
using Syrilio.Common;
using Syrilio.Progetti;
using Xunit;

namespace Syrilio.Tests.Progetti;

public class FaseEditRulesTests
{
    static readonly FaseEditContext Ctx = new(true, false, true, true);

    /// <summary>
    /// Builds a phase form in which only the responsabile and the start date vary; the stored side
    /// is always built without a start date, so giving one means starting the phase.
    /// </summary>
    static FaseEditForm Fase(int? resp, DateTime? inizio = null) =>
        new("Analisi", resp, null, null, inizio, null, 0, false, false, false, false, 0m, 0m, 0m, 0m, 5);

    [Fact]
    public void Starting_a_phase_without_responsabile_is_refused()
    {
        var ex = Assert.Throws<ApiException>(() =>
            FaseEditRules.Resolve(Fase(null, new DateTime(2026, 12, 1)), Fase(null), false, "N", "N", Ctx));
        Assert.Equal(FaseEditRules.LockedFieldMessage, ex.Message);
    }

    [Fact]
    public void Starting_a_phase_with_responsabile_is_allowed()
    {
        var result = FaseEditRules.Resolve(Fase(7, new DateTime(2026, 12, 1)), Fase(7), false, "N", "N", Ctx);
        Assert.Equal(new DateTime(2026, 12, 1), result.DataInizio);
    }

    [Fact]
    public void A_percentage_out_of_range_is_refused() =>
        Assert.Throws<ApiException>(() =>
            FaseEditRules.Resolve(Fase(7) with { PercAvanzamento = 120 }, Fase(7), false, "N", "N", Ctx));
}
