using Syrilio.GridSettings;
using Xunit;
using static Syrilio.Tests.Signed;

namespace Syrilio.Tests.GridSettings;

public class GridSettingsTests
{
    [Theory]
    [InlineData(0, "frmEventi", "grid1", "{}", "kordApp")]
    [InlineData(14, "frm Eventi", "grid1", "{}", "form")]
    [InlineData(14, "frmEventi", "", "{}", "grid")]
    [InlineData(14, "frmEventi", "grid1", " ", "state")]
    [InlineData(14, "frmEventi", "grid1", "big", "state")]  // 40000 two-byte characters, past 64 KiB
    [InlineData(14, "frm.Eventi_2-a", "grid1", "{}", "sql")]
    public void Save_checks_key_and_state_before_the_database(int kordApp, string form, string grid, string state, string outcome)
    {
        var c = new GridSettingsController(new GridSettingsRepository(new NoDb()), As([]));
        var body = new GridSettingsController.GridStateDto(state == "big" ? new string('é', 40000) : state);
        Outcome(outcome, () => c.Save(kordApp, form, grid, null, body));
    }

    [Fact]
    public void Reset_checks_the_key_like_save() =>
        Outcome("grid", () => new GridSettingsController(new GridSettingsRepository(new NoDb()), As([])).Reset(14, "f", new string('g', 51), null));
}
