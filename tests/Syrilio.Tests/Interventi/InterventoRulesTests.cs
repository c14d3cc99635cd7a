/*
 * Covers intervention rules: edits in the closed state, the program check before any connection,
 * and the HTML fallback for the description. It also covers drafts built from a program checklist
 * template, the acknowledgement of template-only material rows on close, and next execution dates
 * for repeating programs.
 */
using System.Data;
using System.Net;
using Syrilio.Common;
using Syrilio.Config;
using Syrilio.Interventi;
using Syrilio.Privilegi;
using Xunit;

namespace Syrilio.Tests.Interventi;

public class InterventoRulesTests
{
    /// <summary>
    /// Every Create throws, so a result reached with this factory proves no connection was opened.
    /// </summary>
    private sealed class NoDatabase : IDbConnectionFactory
    {
        public IDbConnection Create() => throw new InvalidOperationException("no database here");
    }

    [Theory]
    [InlineData("C", false, true)]
    [InlineData("C", true, false)]
    [InlineData("A", false, false)]
    [InlineData("c", false, false)]
    [InlineData(null, false, false)]
    public void Closed_orders_refuse_edits_without_the_privilege(string? stato, bool canEditClosed, bool refused)
    {
        // Only an upper-case C without the privilege is refused; a lower-case c and null pass.
        var e = Record.Exception(() => InterventoClosedEdit.ThrowIfClosed(stato, canEditClosed));
        Assert.Equal(refused, e is ApiException { Status: HttpStatusCode.Forbidden });
        // Allowed agrees with ThrowIfClosed when the privilege sits in the second PersFlags slot.
        Assert.Equal(!refused, InterventoClosedEdit.Allowed(stato, new PersFlags(false, canEditClosed, false, false, false, false)));
    }

    [Fact]
    public void CreateAndClose_needs_a_program_before_opening_the_database()
    {
        var repo = new InterventiRepository(new NoDatabase());
        // Without ProgrammaId, the form is refused on programmaId.
        var e = Assert.Throws<ApiException>(() => repo.CreateAndClose(new InterventoForm { CespiteId = 1 }, new InterventoCloseInput(), 1));
        Assert.Equal("programmaId", e.Field);
    }

    [Fact]
    public void A_row_without_an_html_description_shows_its_plain_text_encoded()
    {
        var form = InterventiRepository.EditableFormOf(new Dictionary<string, object?>
            { ["DESCR_OPERAZIONE_HTML"] = null, ["DESCR_OPERAZIONE_TXT"] = "Olio < 2 l" }, null);
        Assert.Equal("Olio &lt; 2 l", form.DescrizioneHtml);
    }

    [Fact]
    public void A_program_draft_starts_from_the_program_checklist_template()
    {
        var template = Support.FakeDb.Rows("Id,NroRiga,Riferimenti,Descrizione,ResultTypeId,Note,CdataFieldId,CdataDescrizione,Mandatory,"
            + "Version,CdataValore,CdataValoreChanged,CdataValorePrior,CdataTipo", [-3, 1, "r", "Olio", 0, "", 7, "Livello", true, "", "", false, "", 2]);
        // Queued in order: an asset row with 9, a program operation row with 4, a null, the
        // template row, then ten nulls.
        var db = new Support.FakeDb().Then([Support.FakeDb.Rows("ID_CESPITE", [9]), Support.FakeDb.Rows("ID_PROG_OPERAZIONE", [4]), null, template,
            .. Enumerable.Repeat<object?>(null, 10)]);
        var draft = new InterventiRepository(db).Draft(9, 4, 5, new InterventoCapabilities(true, false, false, false, false))!;
        // The draft row keeps the template's negative id -3 and its custom-data type 2.
        Assert.Equal((-3, "Olio", 2), (draft.Checklist.Single().Id, draft.Checklist.Single().Descrizione, draft.Checklist.Single().CdataTipo));
    }

    [Fact]
    public void Closing_records_the_acknowledgement_of_a_material_row_known_only_by_its_template()
    {
        // Head, row lock, checklist, renumbering, checklist re-read, its status, then the material rows.
        var db = new Support.FakeDb { Transactions = true }.Then(Support.FakeDb.Rows("CespiteId,Stato,ProgramId", [9, "A", null]),
            1, null, 0, null, 1, Support.FakeDb.Rows("Id,RowId,Obbligatorio", [7, null, true]), 1);
        var input = new InterventoCloseInput
        {
            EsitoId = 1, DataEsecuzione = DateTime.Today.ToString("yyyy-MM-dd"),
            MaterialChecklist = [new InterventoMaterialCloseRow(7, true)],
        };
        // The run stops past the material rows, where nothing more is scripted.
        Record.Exception(() => new InterventiRepository(db).Close(3, input, 5));
        var ack = Assert.Single(db.Log, l => l.Sql.Contains("SET PRESA_VISIONE")).Args;
        // With RowId null, the acknowledgement is keyed by template id 7.
        Assert.Equal<(object?, object?, object?)>(("Y", null, 7), (ack["seen"], ack["rowId"], ack.GetValueOrDefault("templateId")));
    }

    [Theory]
    [InlineData(0, 3, 2, "2026-12-01", "2026-12-10", "2026-12-24")]   // from the execution day, +2 weeks
    [InlineData(1, 3, 2, "2026-12-01", "2027-01-08", "2027-01-12")]   // from the due day, rolled past the execution
    [InlineData(1, 2, 1, "2026-01-31", "2026-01-31", "2026-02-28")]   // a month after the 31st
    public void ProgramNextExecution_counts_from_the_configured_base(int algorithm, int frequencyType, int frequency,
        string due, string executed, string expected)
    {
        var program = new Dictionary<string, object?>
        {
            ["IS_ADVANCE"] = "N", ["RIPETIZIONE"] = "Y", ["FREQUENZA"] = frequency,
            ["ID_TIPO_FREQUENZA"] = frequencyType, ["DEF_ALGORITHM_INDEX"] = algorithm,
            ["DATA_SCADENZA"] = DateTime.Parse(due),
        };
        // Traces: 2026-12-10 plus two weeks is 2026-12-24. From the due date 2026-12-01, two-week
        // steps give 12-15, 12-29 and 2027-01-12, the first date after the 01-08 execution. One
        // month from 2026-01-31 lands on February's last day, 2026-02-28.
        Assert.Equal(DateTime.Parse(expected), InterventiRepository.ProgramNextExecution(program, DateTime.Parse(executed)));
    }
}
