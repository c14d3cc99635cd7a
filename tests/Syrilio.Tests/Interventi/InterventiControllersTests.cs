/*
 * Checks InterventiCdataController and InterventiCollegamentiController against a real
 * InterventiRepository over a FakeDb. A missing intervention, a missing Execute right, a closed
 * intervention and a draft without an operation type are each refused. Links also need an asset
 * the caller may open.
 */
using System.Net;
using Syrilio.AltreAnagrafiche;
using Syrilio.Cdata;
using Syrilio.Collegamenti;
using Syrilio.Common;
using Syrilio.Interventi;
using Syrilio.Tests.Support;
using Xunit;
using static Syrilio.Tests.Signed;

namespace Syrilio.Tests.Interventi;

// InterventiRepository reached through the interventions' custom-data and links controllers.
public class InterventiControllersTests
{
    // The asset opens unless it is asset 13.
    sealed class Assets() : AltreAnagraficheAccess(null!, null!)
    {
        public override CespiteAccessState EnsureCanOpen(int id) => id == 13 ? throw ApiException.Forbidden("x") : null!;
    }

    [Theory]
    [InlineData("E", "read", null, "404")]          // no such intervention
    [InlineData("", "read", "A", "403")]            // no Execute
    [InlineData("EU", "save", "C", "403")]          // closed, without Pers2/Pers4 in Altre anagrafiche
    [InlineData("EI", "draft", null, "tipoOperazioneId")]
    public void Custom_data_checks_the_right_the_intervention_and_its_state(string grants, string call, string? stato, string outcome)
    {
        // An empty row set means the intervention does not exist; otherwise it sits on asset 9 in
        // the given state.
        var db = new FakeDb().Then(stato is null ? FakeDb.Rows("CespiteId,Stato") : FakeDb.Rows("CespiteId,Stato", [9, stato]));
        // Module 23 gets the grants under test, and module 22 only Execute.
        var c = new InterventiCdataController(null!, null!, new InterventiRepository(db), new Assets(),
            Http.Current(Http.Context(Http.Rossi), Grants(new() { [23] = grants, [22] = "E" })));
        Action act = call switch
        {
            "read" => () => c.Read(4),
            "save" => () => c.Save(4, []),
            _ => () => c.Draft(9, 0),
        };
        if (outcome == "404") Assert.Equal(HttpStatusCode.NotFound, Fails(act).Status);
        else Outcome(outcome, act);
        // With any grant, read and save run exactly one query, with id 4.
        if (call != "draft" && grants != "") Assert.Equal(4, db.Log.Single().Args["id"]);
    }

    [Theory]
    [InlineData(null, HttpStatusCode.NotFound)]   // an intervention without asset
    [InlineData(13, HttpStatusCode.Forbidden)]    // an asset the caller may not open
    public void Links_need_an_openable_asset(int? cespite, HttpStatusCode status)
    {
        // An empty ID_CESPITE row set means the intervention has no asset.
        var db = new FakeDb().Then(cespite is null ? FakeDb.Rows("ID_CESPITE") : FakeDb.Rows("ID_CESPITE", [cespite]));
        var c = new InterventiCollegamentiController(null!, new InterventiRepository(db), new Assets(), As(23, "E"));
        Assert.Equal(status, Fails(() => c.Get(4)).Status);
    }
}
