/*
 * Tests the pure rules behind project writes, plus two repository calls that are checked through
 * the logged SQL.
 */
using Syrilio.Common;
using Syrilio.Progetti;
using Xunit;
using Node = Syrilio.Progetti.ProgettiTreeMovePolicy.Node;

namespace Syrilio.Tests.Progetti;

// The rules the project writes rest on: requirement order, header close, tree move, phase
// numbering and progress, interfaces.
public class ProgettiWriteRulesTests
{
    static readonly RequisitoSeq[] Req = [new(10, 1), new(11, 2), new(12, 3)];

    [Theory]
    [InlineData("insert", 2, "11:3,12:4")]
    [InlineData("delete", 2, "12:2")]
    [InlineData("up", 11, "10:2,11:1")]
    [InlineData("up", 10, "")]         // already first
    [InlineData("down", 12, "")]       // already last
    public void Requirements_keep_a_gapless_order(string op, int arg, string updates)
    {
        // Each case lists only the rows whose sequence changes: inserting before 2 shifts 11 and
        // 12 up by one, deleting 2 pulls 12 down to 2, and moving 11 up swaps it with 10.
        var list = op switch
        {
            "insert" => SequenzaOps.InsertBefore(Req, arg).Updates,
            "delete" => SequenzaOps.AfterDelete(Req.Where(r => r.Sequenza != arg).ToList(), arg),
            _ => SequenzaOps.Move(Req, arg, op == "up"),
        };
        Assert.Equal(updates, string.Join(",", list.Select(u => $"{u.Id}:{u.Sequenza}")));
        // For three rows with sequences 1, 1 and 2 the next sequence is 4, which is more than the
        // highest plus one.
        Assert.Equal(4, SequenzaOps.AddSequenza([new(1, 1), new(2, 1), new(3, 2)]));
    }

    static ProgettoHeaderForm Header(DateTime? fine, bool confirm) => new("P1", "Sede", 1, 1, 5, null, null, null, null,
        new DateTime(2026, 1, 1), fine, null, null, false, null, null, confirm);

    [Theory]
    [InlineData(null, true, false, true)]      // closing with open phases asks
    [InlineData(null, true, true, false)]      // confirmed
    [InlineData("2026-06-01", true, false, false)]   // already closed before
    [InlineData(null, false, false, false)]    // no open phases
    public void Closing_a_project_with_open_phases_asks_for_confirmation_once(string? prior, bool openFasi, bool confirm, bool asks)
    {
        // Confirmation is asked only when an end date is newly set, phases are still open and
        // confirm is false.
        var e = Record.Exception(() => ProgettoHeaderRules.CheckClose(Header(new DateTime(2026, 12, 1), confirm),
            prior is null ? null : DateTime.Parse(prior), openFasi));
        Assert.Equal(asks, e is ApiException { Code: ProgettoHeaderRules.ConfirmCloseCode });
    }

    [Fact]
    public void A_header_saved_with_a_zero_client_and_article_clears_them_as_a_new_project_does()
    {
        var db = new Support.FakeDb().Then(1);
        using var conn = db.Create();
        // An IdConto and an IdArticolo of 0 must reach the update as null.
        new ProgettiWriteRepository(db).UpdateHeader(conn, null, 4, Header(null, false) with { IdConto = 0, IdArticolo = 0 },
            null, null, new Dictionary<string, object?>());
        Assert.Equal<(object?, object?)>((null, null), (db.Log[0].Args["idConto"], db.Log[0].Args["idArticolo"]));
    }

    // 1 (responsabile 5) > 2 > 3; 4 is a root led by 9.
    static readonly Node[] Tree = [new(1, null, 5), new(2, 1, 9), new(3, 2, 9), new(4, null, 9)];

    [Theory]
    [InlineData(2, 3, false, false, "403")]      // neither admin nor Pers3
    [InlineData(9, 1, true, false, "404")]
    [InlineData(2, 2, true, false, "idProgettoPadre")]   // into itself
    [InlineData(2, 1, true, false, "idProgettoPadre")]   // already there
    [InlineData(1, 3, true, false, "idProgettoPadre")]   // under a descendant
    [InlineData(3, 4, false, true, "403")]       // Pers3 not responsabile of the target
    [InlineData(3, null, false, true, "403")]    // Pers3 never to the root
    [InlineData(4, 1, false, true, null)]
    [InlineData(3, null, true, false, null)]
    public void A_project_moves_only_where_the_tree_and_the_rights_allow(int source, int? target, bool admin, bool pers3, string? outcome)
    {
        // User 5 leads 1, so with Pers3 project 4 may move under 1 but 3 may not move under 4;
        // only an admin moves a project to the root, and target 9 is not in the tree, hence 404.
        var e = Record.Exception(() => ProgettiTreeMovePolicy.Validate(source, target, 5, admin, pers3, Tree)) as ApiException;
        Assert.Equal(outcome, e is null ? null : e.Field ?? ((int)e.Status).ToString());
    }

    [Fact]
    public void Phases_are_renumbered_in_sequence_order_past_the_default_phase()
    {
        var numbers = FaseTreeOperations.Renumber([
            new(1, null, 0, IsDefault: true), new(2, 1, 1), new(3, null, 2), new(4, 3, 2), new(5, 3, 1), new(6, null, 3),
        ]);
        // The default phase takes number 0 and is left out, so its child 2 is 0.1; root 3 is 1,
        // and its children follow their sequence, 5 before 4; Sequenza counts from 1 to 5 in that
        // depth-first order.
        Assert.Equal("2:1:0.1,3:2:1,5:3:1.1,4:4:1.2,6:5:2", string.Join(",", numbers.Select(n => $"{n.Id}:{n.Sequenza}:{n.CodFase}")));
    }

    /// <summary>
    /// Hours are rounded before the share is taken: 0.4 planned rounds to 0 and gives 0; 9.6 done
    /// rounds to 10 and gives 100, which is capped at 99; 1 of 8 is 12.5 and rounds to 13.
    /// </summary>
    [Theory]
    [InlineData(0.4, 3, 0)]     // nothing planned once rounded
    [InlineData(10, 9.6, 99)]   // reached once rounded: never 100
    [InlineData(9, 7, 78)]
    [InlineData(8, 1, 13)]      // 12.5 rounds away from zero
    public void Automatic_progress_is_the_rounded_share_of_planned_hours(double planned, double done, int progress)
        => Assert.Equal(progress, FaseTreeOperations.AvanzamentoAuto((decimal)planned, (decimal)done));

    /// <summary>
    /// Derive maps total and answered rows to a state code; in these cases C appears only when
    /// every row is answered and A only when none is.
    /// </summary>
    [Theory]
    [InlineData(200, 199, '2')]   // one row still open is never complete
    [InlineData(201, 1, '1')]     // one answer is no longer untouched
    [InlineData(200, 200, 'C')]
    [InlineData(200, 0, 'A')]
    public void A_review_is_complete_only_when_every_row_is_answered(int total, int answered, char stato)
        => Assert.Equal(stato, RiesameStatus.Derive(total, answered));

    [Fact]
    public void An_interface_reports_every_missing_link_and_a_repeated_employee()
    {
        // The type takes Funzione and Cliente, not Dipendente or Fornitore.
        var tipo = new InterfTipoFlags("Cliente", Funzione: true, Dipendente: false, Cliente: true, Fornitore: false);
        var form = new ProgettoInterfacciaForm(1, null, 7, 0, 3, new string('x', 256), 0m, false, false);
        var e = Assert.Throws<ApiException>(() => ProgettoInterfacceRules.Validate(form, tipo, [7]));
        // All errors come in one list, in this order: no function, idConto 0, employee 7 already
        // in the list passed in, and a description of 256 characters.
        Assert.Equal(["idFunzione", "idConto", "idDipendente", "descrInterf"], e.Errors!.Select(x => x.Field));
        // For this type Normalize clears IdDipendente and IdContatto and leaves the rest
        // unchanged.
        Assert.Equal(form with { IdDipendente = null, IdContatto = null }, ProgettoInterfacceRules.Normalize(form, tipo));
        // Deletion is refused, naming every detail row that has either flag set, here A and C.
        Assert.EndsWith("(dettagli: A, C)", Assert.Throws<ApiException>(() => ProgettoInterfacceRules.CheckDelete(
            [new(1, "A", true, false), new(2, "B", false, false), new(3, "C", false, true)])).Message);
    }

    [Fact]
    public void A_phase_loads_for_edit_with_its_responsabile_name_for_the_history_note()
    {
        var db = new Support.FakeDb().Then(Support.FakeDb.Rows("ID_PROGETTO,ID_RESPONSABILE", [3, 8]));
        using var conn = db.Create();
        Assert.NotNull(new FasiWriteRepository(db).LoadEditable(conn, null!, 6));
        // The phase read joins the responsabile to V_UTENTI_DIPENDENTI to fetch its name.
        Assert.Contains("VUD.DESCR_DIPENDENTE", db.Log[0].Sql);
        Assert.Contains("V_UTENTI_DIPENDENTI VUD ON VUD.ID_DIPENDENTE = PF.ID_RESPONSABILE", db.Log[0].Sql);
    }
}
