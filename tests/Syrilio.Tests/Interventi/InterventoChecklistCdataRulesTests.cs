/*
 * Checks InterventoChecklistCdataRules.Evaluate, which splits checklist custom-data changes into
 * stored writes and refusals tagged with their row. It also checks the prepare-then-apply path of
 * InterventoChecklistCdata, where clearing a yes/no answer writes a null into the boolean history.
 */
using Syrilio.Cdata;
using Syrilio.Interventi;
using Syrilio.Tests.Support;
using Xunit;
using Change = Syrilio.Interventi.InterventoChecklistCdataRules.Change;

namespace Syrilio.Tests.Interventi;

public class InterventoChecklistCdataRulesTests
{
    /// <summary>
    /// Field 1 is an integer field, field 2 a formula over it, and field 3 an integer field left
    /// out of the editable set used below.
    /// </summary>
    private static readonly IReadOnlyDictionary<int, CdataFieldDef> Fields = new Dictionary<int, CdataFieldDef>
    {
        [1] = new(new CdataDef(1, 1, false, false, null, null, "Giri"), null),
        [2] = new(new CdataDef(2, 16, false, false, null, null, "Totale"), "[1]*2"),
        [3] = new(new CdataDef(3, 1, false, false, null, null, "Altro"), null),
    };

    [Theory]
    [InlineData(1, "5", false, false, null)]                     // written as its stored form
    [InlineData(1, " ", false, false, null)]                     // blank clears the value
    [InlineData(1, "", true, false, "è obbligatorio")]
    [InlineData(1, "abc", false, false, "numero intero non valido")]
    [InlineData(2, "3", false, false, "è calcolato")]
    [InlineData(3, "3", false, false, "non puoi modificarlo")]   // not among the editable fields
    [InlineData(1, "5", false, true, "eliminata da un altro utente")]
    public void Each_change_ends_in_a_write_or_a_refusal(int fieldId, string value, bool mandatory, bool deleted, string? refusal)
    {
        // Each case makes one change on row 4, with the fifth argument null and the last flagging
        // the row as deleted.
        var (refusals, writes) = InterventoChecklistCdataRules.Evaluate(
            [new Change(4, fieldId, mandatory, value, null, deleted)], Fields, new HashSet<int> { 1, 2 });

        if (refusal is null)
        {
            Assert.Empty(refusals);
            // "5" is stored as the number 5, and a blank value as null.
            Assert.Equal(string.IsNullOrWhiteSpace(value) ? null : 5, writes.Single().Stored);
        }
        else
        {
            Assert.Empty(writes);
            // Refusals name the row as cdata:4 and start the message with "Riga 4: ".
            Assert.Equal("cdata:4", refusals.Single().Field);
            Assert.StartsWith("Riga 4: ", refusals.Single().Message);
            Assert.Contains(refusal, refusals.Single().Message);
        }
    }

    [Fact]
    public void Clearing_a_yes_no_answer_records_the_empty_value_in_the_history_it_is_read_from()
    {
        // The field row declares field 7 as type 3, and 50 then becomes the history id, followed
        // by three scalars.
        var db = new FakeDb().Then(FakeDb.Rows("ID_CDATA_FLD,CDATA_NAME,CDATA_TYPE", [7, "Conforme", 3]), 50, 1, 1, 1);
        using var conn = db.Create();

        // The question id comes from the callback, which gives 40 here.
        InterventoChecklistCdata.Prepare(conn, null, 9, [new Change(1, 7, false, "", null)], () => new HashSet<int> { 7 })
            .Apply(conn, null, 9, 5, _ => 40);

        var history = Assert.Single(db.Log, c => c.Sql.StartsWith("INSERT INTO CDATA_HIST_BOOLEAN_VALUES")).Args;
        Assert.Equal([50, 7, 40, null], new[] { history["histId"], history["fieldId"], history["questionId"], history["stored"] });
    }
}
