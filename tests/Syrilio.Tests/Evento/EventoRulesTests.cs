/*
 * Unit tests for the event rules: close and reopen grants, the disposition closing-date gate,
 * checklist status and close gate, workflow steps, duplication of headers and rows, creation and
 * closure validation, counters, the responsible pick, cost rows, the modello form and the QR
 * sheet. Most tests call static rule methods directly. Tests that touch the database give a FakeDb
 * a sequence of answers through Then, then read its Log of statements or its remaining Results. No
 * test shares state with another.
 */
using System.IO.Compression;
using System.Net;
using Syrilio.Common;
using Syrilio.Evento;
using Syrilio.Evento.Creation;
using Syrilio.Evento.Duplica;
using Syrilio.Evento.Workflow;
using Syrilio.Printing;
using Syrilio.Tests.Support;
using Xunit;

namespace Syrilio.Tests.Evento;

public class EventoRulesTests
{
    // Close / reopen: any one grant closes; the reopen switch blocks reopening.
    [Theory]
    [InlineData(true, false, false, true)]
    [InlineData(false, true, false, true)]
    [InlineData(false, false, true, true)]
    [InlineData(false, false, false, false)]
    public void Close_offer_needs_one_grant(bool pers1, bool resp, bool ruolo, bool allowed)
    {
        // Any single true grant is enough to close, so the all-false row is the only refusal.
        Assert.Equal(allowed, EventoCloseOffer.CanClose(pers1, resp, ruolo));
        // A refusal must also surface from EnsureCanClose as an ApiException with 403, not just as
        // a false result.
        if (!allowed)
            Assert.Equal(HttpStatusCode.Forbidden,
                Assert.Throws<ApiException>(() => EventoCloseOffer.EnsureCanClose(pers1, resp, ruolo)).Status);
    }

    /// <summary>
    /// The flag is matched after trimming and without regard to case, so " y " forbids reopening
    /// while "N" and null do not.
    /// </summary>
    [Theory]
    [InlineData(" y ", true)]
    [InlineData("N", false)]
    [InlineData(null, false)]
    public void Reopen_is_forbidden_only_by_the_Y_flag(string? flag, bool forbidden)
        => Assert.Equal(forbidden, EventoReopenRule.IsForbidden(flag));

    // Closing date of a disposition: role before date, day compared without time.
    [Fact]
    public void Closure_date_gate_checks_role_then_event_day()
    {
        // The event is at 18:00 on 10 March; the probes are the day before and 08:00 on the same
        // day.
        var evento = new DateTime(2026, 3, 10, 18, 0, 0);
        // With both role flags false the call fails with Forbidden even though the date is also
        // wrong, so the role is checked first.
        Assert.Equal(HttpStatusCode.Forbidden, Assert.Throws<ApiException>(
            () => DisposizioneClosureDateRule.Ensure(false, false, evento.AddDays(-1), evento)).Status);
        // With the first flag set the role check passes and the day-before date is rejected on the
        // field dataEffettiva.
        Assert.Equal("dataEffettiva", Assert.Throws<ApiException>(
            () => DisposizioneClosureDateRule.Ensure(true, false, evento.AddDays(-1), evento)).Field);
        // 08:00 is earlier than 18:00 yet passes, because only the day is compared; the second
        // flag alone also passes the role check.
        DisposizioneClosureDateRule.Ensure(false, true, evento.Date.AddHours(8), evento);
    }

    // Checklist: status from the answers, the close gate on it, fill-only from the calendar.
    [Theory]
    [InlineData(new bool[0], 'N')]
    [InlineData(new[] { false, false }, 'A')]
    [InlineData(new[] { true, false }, '1')]
    [InlineData(new[] { true, true }, 'C')]
    public void Checklist_status_follows_the_answers(bool[] answered, char status)
        => Assert.Equal(status, ChecklistStatus.Of(answered));

    /// <summary>
    /// The status comes from ChecklistStatus.Of: N with no questions, A with none answered, 1 with
    /// some, C with all. Here C and N allow closing whatever the mandatory flag, 1 on a
    /// non-mandatory list asks for confirmation, and A on a mandatory list blocks.
    /// </summary>
    [Theory]
    [InlineData('C', true, CloseGate.Allow)]
    [InlineData('N', true, CloseGate.Allow)]
    [InlineData('1', false, CloseGate.Confirm)]
    [InlineData('A', true, CloseGate.Block)]
    public void Checklist_close_gate(char stato, bool mandatory, CloseGate gate)
        => Assert.Equal(gate, ChecklistCloseGate.Evaluate(stato, mandatory));

    [Fact]
    public void Calendar_may_fill_but_not_restructure_the_checklist()
    {
        // One existing question with id 5 is the baseline the calendar may fill.
        var filled = new[] { new ChecklistQuestion(5, 1, "Q", false, 2, null) };
        // The same questions with an empty second list keep the structure.
        Assert.False(DisposizioneChecklistPolicy.ChangesStructure(filled, []));
        // A non-empty second list counts as a structural change.
        Assert.True(DisposizioneChecklistPolicy.ChangesStructure(filled, [6]));
        // A question with id 0, one not yet stored, is also a structural change.
        Assert.True(DisposizioneChecklistPolicy.ChangesStructure([new ChecklistQuestion(0, 1, "New", false, null, null)], []));
    }

    // Workflow step: next step, stop with the step's gravità as fallback, missing flow ends.
    [Fact]
    public void Workflow_advances_or_stops()
    {
        // Step 1 carries the value 9 used as gravità fallback; from it, flow 10 leads to step 2
        // and flow 11 has no target and its stop flag set.
        var wf = new WfDefinition(
            [new WfStep(1, "A", "M", null, false, 0, 9, false, false)],
            [new WfFlow(1, 10, 2, false, false, 0, null), new WfFlow(1, 11, null, true, false, 0, null)],
            []);
        // Flow 10 continues to step 2 with no gravità.
        Assert.Equal(new AdvanceDecision(false, 2, null), WorkflowAdvancer.Decide(wf, 1, 10));
        // The stop flow gives no next step and takes gravità 9 from the step.
        Assert.Equal(new AdvanceDecision(true, null, 9), WorkflowAdvancer.Decide(wf, 1, 11));
        // Key 99 matches no flow and ends like a stop, with the same fallback 9.
        Assert.Equal(new AdvanceDecision(true, null, 9), WorkflowAdvancer.Decide(wf, 1, 99));
        var day = new DateTime(2026, 1, 10);
        // Counting runs from the first date: 10 Jan plus 7 gives 17 Jan, and the later 13 Jan is
        // ignored.
        Assert.Equal(day.AddDays(7), DispositionDateCalculator.Next(false, 7, day, day.AddDays(3)));
    }

    // Duplicate: the copy's title and the recomputed predicted dates per workflow type.
    [Theory]
    [InlineData("N", 10, 50)]
    [InlineData(" n ", -2, 40)]
    [InlineData("L", 0, 45)]
    [InlineData("C", 10, 40)]
    public void Duplicate_recomputes_the_predicted_date(string wfType, int offset, int expectedDay)
    {
        var src = new DateTime(2026, 1, 1);
        // With the new base at day 39 after the source: N adds the original gap, 39 + 10 = 49; a
        // negative gap under the trimmed lower-case " n " keeps 39; L adds the last argument, 39 +
        // 5 = 44; C keeps 39 whatever the gap.
        var result = DuplicaTestataRules.RecomputeDataPrevista(wfType, src, src.AddDays(offset), src.AddDays(39), 5);
        // expectedDay counts 1 January as day 1, hence the minus one.
        Assert.Equal(src.AddDays(expectedDay - 1), result);
    }

    [Fact]
    public void Duplicate_with_identity_keys_points_self_references_at_the_copies()
    {
        // ID_STEP is an identity primary key and ID_NEXT_STEP a plain column; the source rows are
        // step 1 pointing at 2 and step 2 pointing nowhere, and 11 and 12 come back as the new
        // identities.
        var db = new FakeDb().Then(
            FakeDb.Rows("NAME,TYPE_NAME,IS_IDENTITY,IS_COMPUTED,IS_PK", ["ID_STEP", "int", 1, 0, 1], ["ID_NEXT_STEP", "int", 0, 0, 0]),
            FakeDb.Rows("ID_NEXT_STEP,ID_STEP", [2, 1], [null, 2]), 11, 12, 1);
        // ID_NEXT_STEP is listed as a self-reference, so it can only be rewritten once every copy
        // has its new id.
        var map = RowCopyEngine.CopyRows(db.Create(), null!, "WKF_STEPS_IDENTITY", null, "ID_TEMPLATE_EVENTO = @id", new { id = 4 },
            new Dictionary<string, object?>(), new Dictionary<string, IReadOnlyDictionary<int, int>>(), ["ID_NEXT_STEP"]);
        // Old ids map to the copies: 1 to 11 and 2 to 12.
        Assert.Equal(new Dictionary<int, int> { [1] = 11, [2] = 12 }, map);
        // A single UPDATE runs, since the null reference of old step 2 needs no rewrite.
        var update = Assert.Single(db.Log, l => l.Sql.StartsWith("UPDATE")).Args;
        // Copy 11, from old step 1, now points at 12, the copy of old step 2, not at the source
        // row.
        Assert.Equal((12, 11), ((int)update["newRef"]!, (int)update["id"]!));
    }

    [Fact]
    public void Duplicate_title_names_the_source()
        => Assert.Equal("Audit (Copia dell'Evento Numero: 7 Rif.: A-3)", DuplicaTestataRules.CopyTitle("Audit", 7, "A-3"));

    // Creation from a modello: a hidden class is the only error; otherwise every missing field.
    [Fact]
    public void Creation_validator_lists_missing_fields()
    {
        var m = new ModelloCreationInfo(1, 2, null, 4, null, false, "T", "", "", "", "", 0, "N", true, false, "C", "", false);
        var input = new EventoCreationInput(1, DateTime.Today, null, null, null, "");
        // Both missing fields are reported together, in this order, not just the first.
        Assert.Equal(["idAmbito", "idUtenteResp"], EventoCreationValidator.Validate(m, input).Select(e => e.Field));
        // A hidden class yields that single error and hides the field list.
        Assert.Equal([EventoCreationValidator.ClasseNonDisponibile],
            EventoCreationValidator.Validate(m with { ClasseHidden = true }, input));
    }

    [Fact]
    public void A_first_number_taken_meanwhile_by_another_request_is_incremented_not_repeated()
    {
        var db = new FakeDb().Then(null, 0, 2);
        // The returned 2 is the last queued answer, not a repeat of the earlier ones.
        Assert.Equal(2, EvaCounters.Next(db.Create(), null, 3, "A", true, 5, 7, 2026));
        // Every queued answer has been consumed.
        Assert.Empty(db.Results);
    }

    [Fact]
    public void Closing_needs_the_mandatory_analysis_types_even_without_analysis_rows()
    {
        // The header row comes first, then the remaining answers; one mandatory analysis type, 4
        // "Causa", is returned while no analysis rows are.
        var db = new FakeDb().Then(
            FakeDb.Rows("TIPOLOGIA,DATA_EVENTO,RESP,STATO,WT,TEMPLATE,CLASSE,COSTO_TOTALE,OBB", [1, new DateTime(2026, 3, 10), 5, 2, "N", 0, 3, 0.0, "N"]),
            1, null, null, FakeDb.Rows("ID_TIPO_RIGA,DESCR_TIPO_RIGA", [4, "Causa"]), null, null, 0, null);
        // The missing type is named by its description in the message.
        Assert.Equal(["Non è stata inserita nessuna analisi di tipo: Causa"], EventoClosureValidator.Validate(db.Create(), 9));
    }

    // Wizard: responsible from the resolver or the user's pick among the function members.
    [Theory]
    [InlineData("Resolved", 5, null, 5)]
    [InlineData("NeedsUserPick", null, 8, 8)]
    [InlineData("NeedsFunctionMemberPick", null, 3, 3)]
    [InlineData("NeedsFunctionMemberPick", null, 4, 0)]
    [InlineData("NeedsUserPick", null, 0, 0)]
    public void Wizard_responsible_pick(string status, int? resolved, int? picked, int expected)
    {
        // The only function member is candidate 3, so pick 4 under NeedsFunctionMemberPick fails
        // and pick 0 under NeedsUserPick fails; Resolved takes 5 and ignores any pick.
        var resp = new ResolveResponsabileResult(status, resolved, [new RespCandidate(3, "Rossi")], []);
        // An expected value of 0 marks the rows that must fail on the field responsabile.
        if (expected > 0) Assert.Equal(expected, WizardResponsabilePick.Resolve(resp, picked));
        else Assert.Equal("responsabile", Assert.Throws<ApiException>(() => WizardResponsabilePick.Resolve(resp, picked)).Field);
    }

    // Costs: tipo before articolo, quantity and price checks.
    [Fact]
    public void Cost_rows_are_validated()
    {
        // Quantity 2 and price 10 with a defined tipo give no errors.
        Assert.Empty(CostiValidator.Validate([new CostoToValidate(1, true, true, 2, 10)]));
        // All three errors of one row come back as a single message prefixed "Riga 1", joined by
        // "; " and with the tipo check first.
        Assert.Equal([$"Riga 1: {CostiValidator.TipoNonDefinito}; {CostiValidator.QuantitaErrata}; {CostiValidator.PrezzoZero}"],
            CostiValidator.Validate([new CostoToValidate(0, true, false, 0, 0)]));
    }

    // Modelli: the form built from a stored header.
    [Fact]
    public void Modello_form_from_header_row()
    {
        // Only four columns are given; the rest of the form must take their empty values.
        var f = ModelloWriteRepository.FormOf(new Dictionary<string, object?>
        {
            ["DESCR_TEMPLATE"] = "Audit", ["ATTIVO"] = "Y", ["WORKFLOW_TYPE"] = "C", ["COSTO_FISSO"] = null,
        });
        // "Y" becomes true and a null COSTO_FISSO becomes 0.0.
        Assert.Equal(("Audit", true, "C", 0.0), (f.Descr, f.Attivo, f.WorkflowType, f.CostoFisso));
        // Columns absent from the row leave SnapshotHash and IdClasse null.
        Assert.Null(f.SnapshotHash);
        Assert.Null(f.IdClasse);
    }

    // QR sheet of the modelli, in both formats.
    [Fact]
    public void Qr_sheet_renders_pdf_and_docx()
    {
        // One group holding one entry whose link is the text carried by the QR code.
        var doc = new QrPrintDoc("Modelli evento — QR Code", "ACME", null,
            [new QrPrintGroup("Audit", [new QrPrintEntry("Audit interno", "https://x/w?info=a", [])])]);
        // A PDF always starts with the bytes "%PDF".
        Assert.Equal("%PDF", System.Text.Encoding.ASCII.GetString(ModelloQrPrintRenderer.Pdf(doc), 0, 4));
        // A DOCX is a zip archive whose body is stored in word/document.xml.
        using var zip = new ZipArchive(new MemoryStream(ModelloQrPrintRenderer.Docx(doc)));
        using var reader = new StreamReader(zip.GetEntry("word/document.xml")!.Open());
        var xml = reader.ReadToEnd();
        // Both the entry label and its link must appear as text in the body.
        Assert.Contains("Audit interno", xml);
        Assert.Contains("https://x/w?info=a", xml);
    }
}
