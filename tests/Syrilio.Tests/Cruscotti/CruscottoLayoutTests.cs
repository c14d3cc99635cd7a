/*
 * Checks that a chart view's layout keys become a chart: the active data level "2" parses to 2,
 * while "-1" and a non-number give null, and the type comes from the active diagram.
 */
using Syrilio.Cruscotti;
using Xunit;

namespace Syrilio.Tests.Cruscotti;

public class CruscottoLayoutTests
{
    /// <summary>
    /// Wraps the given key/value pairs as the single "chart" section of type TcxGridChartView,
    /// which is what ChartFromViews reads.
    /// </summary>
    static IReadOnlyDictionary<string, DxSection> Chart(params (string Key, string Value)[] keys)
        => new Dictionary<string, DxSection>
        {
            ["chart"] = new("TcxGridChartView", keys.ToDictionary(k => k.Key, k => k.Value)),
        };

    [Theory]
    [InlineData("2", 2)]
    [InlineData("-1", null)]
    [InlineData("x", null)]
    public void Chart_layout_reads_the_active_data_level(string raw, int? level)
    {
        var chart = CruscottoLayout.ChartFromViews(Chart(("ActiveDiagram", "TcxBarDiagram1"), ("ActiveDataLevel", raw)));
        Assert.Equal(level, chart!.ActiveDataLevel);
        // The bar diagram name maps to the "bar" type whatever the data level is.
        Assert.Equal("bar", chart.Type);
    }
}
