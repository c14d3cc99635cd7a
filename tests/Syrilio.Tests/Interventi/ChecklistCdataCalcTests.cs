/*
 * Checks ChecklistCdataCalc. ScopeOf finds the formula fields downstream of a change. Recompute
 * evaluates them with operands normalised by type, rounds and bounds the results, and returns only
 * those that differ from the sheet.
 */
using Syrilio.Cdata;
using Syrilio.Interventi;
using Xunit;

namespace Syrilio.Tests.Interventi;

public class ChecklistCdataCalcTests
{
    /// <summary>
    /// The second argument holds the formula for type 16 fields and the option text for combos.
    /// </summary>
    private static CdataFieldDef Field(int id, int typeCode, string? cmb = null) =>
        new(new CdataDef(id, typeCode, false, false, null, null, "F" + id), cmb);

    [Fact]
    public void Recompute_follows_the_cascade_from_the_changed_field()
    {
        // 3 = [1]+[2], 4 = [3]*2; the float operand is entered with a comma.
        var fields = new[] { Field(1, 1), Field(2, 2), Field(3, 16, "[1]+[2]"), Field(4, 16, "[3]*2") };
        // Trace: field 3 is 2 + 3.5 = 5.5 and field 4 is 5.5 × 2 = 11, replacing the sheet values
        // 1 and 2.
        var values = new Dictionary<int, string> { [1] = "2", [2] = "3,5", [3] = "1", [4] = "2" };

        var scope = ChecklistCdataCalc.ScopeOf(fields, [1]);
        var result = ChecklistCdataCalc.Recompute(fields, values, scope);

        Assert.Equal([3, 4], scope.Affected);
        Assert.Equal(new Dictionary<int, decimal?> { [3] = 5.5m, [4] = 11m }, result);
    }

    [Theory]
    [InlineData(7, null, "1900-01-01", "2")]                       // date: days from 1899-12-30
    [InlineData(4, "[dropdown] (Alto,3);(Basso,1)", "Alto", "3")]   // combo: the option's value
    [InlineData(4, "[dropdown] (Alto,1,5);(Basso,1)", "Alto", "1.5")] // combo: a decimal comma
    [InlineData(5, null, "testo", "0")]                             // text: no operand, null as zero
    [InlineData(1, null, "1", "0.3333")]                            // rounded to 4 decimals
    [InlineData(1, null, "3000000000000000000", null)]              // beyond the stored limit
    public void Operands_are_normalised_by_type_and_results_limited(int typeCode, string? cmb, string value, string? expected)
    {
        // Only integer operands go through a division, to test rounding: 1 / 3 gives 0.3333.
        var formula = typeCode == 1 ? "[1]/3" : "[1]";
        var fields = new[] { Field(1, typeCode, cmb), Field(2, 16, formula) };
        // A sheet value of -1 for the result field makes every computed value differ, so the
        // result is returned.
        var values = new Dictionary<int, string> { [1] = value, [2] = "-1" };

        var result = ChecklistCdataCalc.Recompute(fields, values, [1]);

        Assert.Equal(expected, result[2]?.ToString(System.Globalization.CultureInfo.InvariantCulture));
    }

    [Fact]
    public void A_result_equal_to_the_sheet_value_is_not_sent_back()
    {
        var fields = new[] { Field(1, 1), Field(2, 16, "[1]") };
        var values = new Dictionary<int, string> { [1] = "4", [2] = "4" };

        // The computed 4 equals the sheet's 4, so the result map is empty.
        Assert.Empty(ChecklistCdataCalc.Recompute(fields, values, [1]));
    }
}
