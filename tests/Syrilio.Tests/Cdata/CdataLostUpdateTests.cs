/*
 * Checks CdataLostUpdate.Evaluate, which takes, for each field, the loaded, sent and currently
 * stored values. It throws an ApiException only when the stored value differs from both the loaded
 * and the sent one. Text has id 1 and type 5, and Flag has id 2 and type 3.
 */
using Syrilio.Cdata;
using Syrilio.Common;
using Xunit;

namespace Syrilio.Tests.Cdata;

public class CdataLostUpdateTests
{
    static readonly CdataDef Text = new(1, 5, false, false, null, null, "Nota");
    static readonly CdataDef Flag = new(2, 3, false, false, null, null, "Flag");

    [Theory]
    [InlineData("A", "B", "A", false)]  // database still at the start value
    [InlineData("A", "B", "B", false)]  // database already at the sent value
    [InlineData("A", "B", "C", true)]   // someone else changed it meanwhile
    public void Save_conflicts_only_when_the_database_moved_elsewhere(string live, string sent, string current, bool conflict)
    {
        var run = () => CdataLostUpdate.Evaluate([(Text, live, sent)], new Dictionary<int, string?> { [1] = current });
        if (conflict) Assert.Throws<ApiException>(run);
        else Assert.Empty(run());
    }

    [Fact]
    public void Unchanged_fields_are_skipped_and_a_null_flag_reads_as_no()
        => Assert.Equal([2], CdataLostUpdate.Evaluate([(Flag, null, "N")], new Dictionary<int, string?> { [2] = "Y" }));
}
