/*
 * Drives CespiteRuoliController against a FakeDb: Editor must open only for a record admin holding
 * the E grant on a non-template record whose root is unlocked, and Save must refuse a user list
 * with repeats or with users outside the holders and candidates. Results are queued in the order
 * the controller queries them.
 */
using System.Net;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Syrilio.AltreAnagrafiche;
using Syrilio.Tests.Support;
using Xunit;
using static Syrilio.Tests.Signed;

namespace Syrilio.Tests.AltreAnagrafiche;

public class CespiteRuoliTests
{
    /// <summary>
    /// Every controller acts as user 22 with the given grant letters, and a DefaultHttpContext is
    /// attached so the action has an HttpContext.
    /// </summary>
    static CespiteRuoliController Controller(FakeDb db, string grants = "E") =>
        new(new CespiteRuoliRepository(db), As(22, grants)) { ControllerContext = new() { HttpContext = new DefaultHttpContext() } };

    static Dictionary<string, object?> Access(int admin = 1, string locked = "N", int? padre = null, int template = 0) => new()
        { ["ID_CESPITE_PADRE"] = padre, ["ISLOCKED"] = locked, ["IS_TEMPLATE"] = template, ["CAN_ADMIN"] = admin, ["CAN_SEE"] = 1 };

    /// <summary>
    /// Grants IUD alone lack E, so even an admin of a plain record gets 403.
    /// </summary>
    [Theory]
    [InlineData("plain", "E", "sql")]
    [InlineData("plain", "IUD", "403")]
    [InlineData("no admin", "E", "403")]
    [InlineData("locked root", "E", "403")]
    [InlineData("locked child", "E", "sql")]   // only a root record locks
    [InlineData("template", "E", "404")]        // templates carry no roles
    [InlineData("missing", "E", "404")]
    public void The_role_editor_opens_for_a_record_admin(string record, string grants, string outcome)
    {
        var row = record switch
        {
            "no admin" => Access(admin: 0), "locked root" => Access(locked: "Y"), "locked child" => Access(locked: "Y", padre: 3),
            "template" => Access(template: 1), _ => Access(),
        };
        var c = Controller(record == "missing" ? Db(NoRows) : Db([row]), grants);
        // A missing or template record is checked through its 404 status; the other outcomes go
        // through Outcome.
        if (outcome == "404") Assert.Equal(HttpStatusCode.NotFound, Fails(() => c.Editor(8)).Status);
        else Outcome(outcome, () => c.Editor(8));
    }

    [Theory]
    [InlineData(new[] { 5, 5 })]   // the same user twice
    [InlineData(new[] { 9 })]      // neither a holder nor a candidate
    public void Save_takes_each_assignable_user_once(int[] users)
    {
        var db = new FakeDb { Transactions = true }.Then(Table([Access()]), "N",
            Table([new Dictionary<string, object?> { ["ID_UTENTE"] = 5 }]), Table([new Dictionary<string, object?> { ["ID_UTENTE"] = 6 }]));
        var input = new CespiteRuoliInput(users.Select(u => new CespiteRuoloInput(u, true, false, false, false, false, false)).ToList(), false);
        Assert.Equal("righe", Fails(() => Controller(db).Save(8, input)).Field);
    }
}
