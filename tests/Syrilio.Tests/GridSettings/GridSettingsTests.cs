using Microsoft.AspNetCore.Mvc;
using Syrilio.GridSettings;
using Syrilio.Tests.Support;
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
        var c = new GridSettingsController(new GridSettingsRepository(new FakeDb()), As([]));
        var body = new GridSettingsController.GridStateDto(state == "big" ? new string('é', 40000) : state);
        Outcome(outcome, () => c.Save(kordApp, form, grid, null, body));
    }

    [Theory]
    [InlineData(0, null)]               // no QW_GRIDSETTINGS table: the default layout
    [InlineData(1, null)]
    [InlineData(1, "{\"cols\":[]}")]
    public void Get_reads_the_user_own_state(int tableColumns, string? saved)
    {
        var db = new FakeDb().Then(tableColumns, saved);
        var r = new GridSettingsController(new GridSettingsRepository(db), As([])).Get(14, "frmEventi", "grid1", null);
        if (saved is null) { Assert.IsType<NoContentResult>(r); return; }
        Assert.Equal(saved, Assert.IsType<GridSettingsController.GridStateDto>(Assert.IsType<OkObjectResult>(r).Value).State);
        Assert.Equal((5, 14, "frmEventi", "grid1", null), ((int)db.Log[1].Args["idUtente"]!, (int)db.Log[1].Args["kordApp"]!,
            (string)db.Log[1].Args["formName"]!, (string)db.Log[1].Args["gridViewName"]!, db.Log[1].Args["idSubsetModule"]));
    }
}
