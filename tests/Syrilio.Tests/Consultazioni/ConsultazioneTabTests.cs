/*
 * Tests that ConsultazioneTab.ForRequest swaps in a variant's select and adds its columns after
 * the base ones when the variant's flag is set in the request criteria.
 */
using System.Text.Json;
using Syrilio.Consultazioni;
using Xunit;

namespace Syrilio.Tests.Consultazioni;

public class ConsultazioneTabTests
{
    /// <summary>
    /// The base tab selects "SELECT base" with column A; the "dettaglio" variant selects "SELECT
    /// detail" and adds column B.
    /// </summary>
    static readonly ConsultazioneTab Tab = new(
        "generale", "Generale", "SELECT base", "T.ID",
        [CriterionDef.Flag("dettaglio", "1 = 1")], false, false,
        Columns: [new ColumnSpec("A", "A")],
        Variants: [new ConsultazioneTabVariant("dettaglio", "SELECT detail", [new ColumnSpec("B", "B")])]);

    static ConsultazioneRequest Request(string json)
        => new("generale", JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(json)!, [], null!);

    [Theory]
    [InlineData("""{"dettaglio":true}""", "SELECT detail", "A,B")]
    [InlineData("""{"dettaglio":"true"}""", "SELECT base", "A")]   // only a JSON true picks the variant
    [InlineData("""{}""", "SELECT base", "A")]
    public void A_set_flag_picks_its_variant(string criteria, string select, string columns)
    {
        // Only a JSON true picks the variant; the string "true" or a missing flag keep the base
        // select and columns.
        var tab = Tab.ForRequest(Request(criteria));
        Assert.Equal(select, tab.BaseSelect);
        Assert.Equal(columns, string.Join(",", tab.Columns!.Select(c => c.Name)));
    }
}
