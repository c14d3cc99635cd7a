/*
 * Tests for the dashboards controller, wired by one helper from a repository, a query service, an
 * access service, a write service and a chart image service. Create and update checks run before
 * any write, and an untouched form writes nothing. An edit load round-trips into the save form.
 * Dashboards outside the user's tree give 404. The static Aggregate turns pivot rows into chart
 * categories, series and values by the data field's summary, and RenderPng draws them as a PNG.
 */
using System.Net;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc;
using Syrilio.Cruscotti;
using Syrilio.Tests.Support;
using Xunit;

namespace Syrilio.Tests.Cruscotti;

public class CruscottiJobsTests
{
    static CruscottiController Controller(FakeDb db, string grants)
    {
        var repo = new CruscottiRepository(db);
        var query = new CruscottoQueryService(db);
        // The access service's third dependency is null; these tests pass without it.
        var access = new CruscottoAccessService(repo, query, null!);
        // Signed.As gives user 69 the grants string of each test.
        return new(access, Signed.As(69, grants), repo, new CruscottoWriteService(new CruscottiWriteRepository(db)), query,
            new CruscottoChartImageService(access));
    }

    /// <summary>
    /// A valid form by default: title, group, type 1, query code Q1, no QApp command and no
    /// snapshot hash.
    /// </summary>
    static CruscottoWriteForm Form(string titolo = "Vendite", int tipo = 1, int? cmd = null, string? gruppo = "Commerciale", string? hash = null) =>
        new(titolo, null, gruppo, tipo, false, false, cmd, "Q1", hash);

    /// <summary>
    /// Grants "E2" may manage but not create. Type 4 is refused, type 3 needs a command, and a
    /// blank group is refused for type 2. The last case passes validation and reaches the database.
    /// </summary>
    [Theory]
    [InlineData("E2", "", 1, null, "G", "403")]          // managing is not editing
    [InlineData("1", " ", 1, null, "G", "titolo")]
    [InlineData("1", "T", 4, null, "G", "tipo")]
    [InlineData("1", "T", 3, 0, "G", "idQappCommand")]   // a QApp dashboard needs its command
    [InlineData("1", "T", 2, null, " ", "gruppo")]
    [InlineData("1", "T", 3, 8, "G", "sql")]
    public void Create_is_for_editors_and_validates_the_form_before_writing(string grants, string titolo, int tipo, int? cmd, string gruppo, string outcome) =>
        Signed.Outcome(outcome, () => Controller(new FakeDb(), grants).Create(new CruscottoCreateInput(Form(titolo, tipo, cmd, gruppo), null)));

    [Fact]
    public void Update_refuses_a_stale_snapshot_and_writes_nothing_when_the_form_is_untouched()
    {
        var row = FakeDb.Rows("TITOLO_QUERY,DESCR_QUERY,DESCR_GRUPPO,TIPO_TYPE", ["Vendite", null, "Commerciale", 1]);
        var stale = new FakeDb().Then(row);
        // The hash "old" does not match the stored row, so the update is refused with 409.
        Assert.Equal(HttpStatusCode.Conflict, Signed.Fails(() => Controller(stale, "1").Update(3, Form(hash: "old"))).Status);

        var same = new FakeDb().Then(row);
        // The title matches the loaded form once trimmed, so nothing is written: the read of the
        // stored row is the only query.
        Assert.IsType<NoContentResult>(Controller(same, "1").Update(3, Form(titolo: " Vendite ") with { Loaded = Form() }));
        Assert.Single(same.Log);

        // "Torta" is not an accepted diagram and is refused on that field.
        Assert.Equal("diagram", Signed.Fails(() => Controller(new FakeDb(), "1").SetChartDiagram(3, new("Torta"))).Field);
    }

    [Fact]
    public void A_dashboard_loaded_for_edit_gives_back_what_the_save_reads()
    {
        var db = new FakeDb().Then(FakeDb.Rows("ID_QUERY,TITOLO_QUERY,DESCR_GRUPPO,TIPO_TYPE,CODICE_QUERY,CHART_VIEW", [3, "Vendite", "Commerciale", 2, "Q1", null]));
        var edit = Assert.IsType<OkObjectResult>(Controller(db, "E2").Edit(3)).Value;
        // The edit result is serialized and read back as the save form, so the names and types of
        // its fields must match.
        var form = JsonSerializer.Deserialize<CruscottoWriteForm>(JsonSerializer.Serialize(edit, JsonSerializerOptions.Web), JsonSerializerOptions.Web)!;
        Assert.Equal((2, "Commerciale", "Q1"), (form.Tipo, form.Gruppo, form.CodiceQuery));
        Assert.NotNull(form.SnapshotHash);
    }

    [Fact]
    public void A_dashboard_outside_the_user_tree_is_not_found_and_only_a_query_dashboard_has_data()
    {
        var tree = FakeDb.Rows("ID_QUERY,TITOLO_QUERY,DESCR_GRUPPO,TIPO_TYPE,IS_SHOW_CHART", [2, "Altro", "G", 2, "Y"]);
        var db = new FakeDb().Then(0, tree);
        // Dashboard 3 is not in the user's tree, so the PNG is 404 after two queries.
        Assert.IsType<NotFoundResult>(Controller(db, "E").ChartPng(3));
        Assert.Equal(2, db.Log.Count);

        var qapp = new FakeDb().Then(0, tree, FakeDb.Rows("ID_QUERY,TITOLO_QUERY,TIPO_TYPE,ID_QAPP_COMMAND", [2, "Altro", 2, 4]));
        // Dashboard 2 is in the tree, but its row has QApp command 4, so data is refused with 400.
        Assert.IsType<BadRequestObjectResult>(Controller(qapp, "E").Data(2));
    }

    /// <summary>
    /// Pivot layout with ZONA as rows, ANNO as columns filtered to 2025 and 2026, and QTA as data
    /// under the given summary.
    /// </summary>
    static CruscottoDataResponse Data(string summary, params (string Zona, string Anno, object? Qta)[] rows) =>
        new([], rows.Select(r => new Dictionary<string, object?> { ["ZONA"] = r.Zona, ["ANNO"] = r.Anno, ["QTA"] = r.Qta }).ToList(),
            new CruscottoRenderLayout("pivot", true,
                [new("ZONA", "row", 0, "", []), new("ANNO", "column", 0, "", ["2025", "2026"]), new("QTA", "data", 0, summary, [])], [],
                new ChartLayout("bar", false, "Column")));

    [Theory]
    [InlineData("sum", 14.0)]
    [InlineData("avg", 4.666667)]   // the null value is left out
    [InlineData("min", 2.0)]
    [InlineData("max", 7.0)]
    [InlineData("count", 3.0)]      // counts values, not rows
    public void Chart_aggregates_rows_into_categories_and_series_by_the_pivot_summary(string summary, double nord2025)
    {
        // Nord/2025 holds 2, "7", null and 5. The string is counted as 7 and the null is skipped:
        // sum 14, average 14/3, min 2, max 7, count 3.
        var chart = CruscottoChartImageService.Aggregate(Data(summary,
            ("Nord", "2025", 2), ("Nord", "2025", "7"), ("Nord", "2025", null), ("Nord", "2025", 5), ("Sud", "2026", 1.5), ("Sud", "2024", 100)))!;
        Assert.Equal(new[] { "Nord", "Sud" }, chart.Categories);
        Assert.Equal(new[] { "2025", "2026" }, chart.Series);        // 2024 is outside the filter
        Assert.Equal(nord2025, chart.Values[0, 0], 6);
        // Nord has no 2026 value, so that cell is 0.
        Assert.Equal(0, chart.Values[0, 1]);
    }

    [Fact]
    public void Chart_renders_a_png_with_scottplot()
    {
        var data = Data("sum", ("Nord", "2025", 2), ("Sud", "2026", 3));
        var png = CruscottoChartRenderer.RenderPng(CruscottoChartImageService.Aggregate(data)!, data.Layout.Chart, 0, "light", "Vendite");
        // The output starts with the PNG file signature.
        Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, png.Take(4));
    }
}
