/*
 * Tests the asset access rules: the repository reads one permission row per record and user, and
 * AltreAnagraficheAccess.EnsureCanEdit combines it with the caller's grant letters into an OK, a
 * 403 or a 404. Rows are built with Row, and Fails captures the refusal so its status can be
 * checked.
 */
using System.Net;
using Syrilio.AltreAnagrafiche;
using Xunit;
using Syrilio.Tests.Support;
using static Syrilio.Tests.Signed;

namespace Syrilio.Tests.AltreAnagrafiche;

public class AltreAnagraficheTests
{
    const int Kord = 22;

    /// <summary>
    /// Builds one permission row with every right off; o and m are given as strings and parsed into
    /// the integer CAN_O and CAN_M columns.
    /// </summary>
    static Dictionary<string, object?> Row(string o = "0", string m = "0", string locked = "N", int? padre = null, int template = 0, int referente = 0) => new()
    {
        ["ID_CESPITE_PADRE"] = padre, ["ISLOCKED"] = locked, ["IS_TEMPLATE"] = template, ["CAN_O"] = int.Parse(o), ["CAN_M"] = int.Parse(m),
        ["IS_REFERENTE"] = referente, ["IS_RESPONSABILE"] = 0,
    };

    [Fact]
    public void Access_state_reads_the_user_permissions_of_the_record()
    {
        var db = Db([Row(o: "1", m: "1", locked: "Y")]);
        var s = new AltreAnagraficheRepository(db).AccessState(8, 5, pers1: false);
        Assert.Equal(new CespiteAccessState(8, true, true, true, false), s);
        // The query must be keyed by the record id 8 and the user id 5 that were passed in.
        Assert.Equal((8, 5), ((int)db.Log[0].Args["id"]!, (int)db.Log[0].Args["idUtente"]!));
    }

    [Theory]
    [InlineData("none", "EU", HttpStatusCode.NotFound)]
    [InlineData("plain", "EU", HttpStatusCode.Forbidden)]         // neither O, referente, responsabile nor Pers1
    [InlineData("open", "EU", HttpStatusCode.Forbidden)]          // may open, not modify
    [InlineData("modify locked", "EU", HttpStatusCode.Forbidden)] // a locked root
    [InlineData("modify template", "EU", HttpStatusCode.Forbidden)]
    [InlineData("modify", "E", HttpStatusCode.Forbidden)]         // no Update grant
    [InlineData("modify", "EU", HttpStatusCode.OK)]
    [InlineData("modify locked child", "EU", HttpStatusCode.OK)]  // only a root is locked
    [InlineData("referente, Pers1", "EU1", HttpStatusCode.OK)]
    public void Editing_an_asset(string state, string grants, HttpStatusCode expected)
    {
        // An empty result means the record is not found, which gives 404 rather than 403.
        var rows = state switch
        {
            "none" => [],
            "plain" => [Row()],
            "open" => [Row(o: "1")],
            "modify locked" => [Row(o: "1", m: "1", locked: "Y")],
            "modify locked child" => [Row(o: "1", m: "1", locked: "Y", padre: 3)],
            "modify template" => [Row(o: "1", m: "1", template: 1)],
            "referente, Pers1" => [Row(referente: 1)],
            _ => new[] { Row(o: "1", m: "1") },
        };
        var access = new AltreAnagraficheAccess(new AltreAnagraficheRepository(Db(rows)), As(Kord, grants));
        // A successful check returns the record state, whose Id echoes the requested 8.
        if (expected == HttpStatusCode.OK) Assert.Equal(8, access.EnsureCanEdit(8).Id);
        else Assert.Equal(expected, Fails(() => access.EnsureCanEdit(8)).Status);
    }
}
