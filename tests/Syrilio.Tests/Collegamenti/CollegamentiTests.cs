/*
 * Tests for the links repository and its controllers, run against a fake database whose queued
 * answers are taken by successive queries in order and which logs each query's SQL and bound
 * arguments. The privilege tests check that a refused request throws before any query runs. The
 * grouping test traces link rows through owner lookup, custom-column definitions and custom values
 * to one group. The CanOpen tests compare the number of logged queries with the number of queued
 * answers, so each module gate is pinned to exactly the queries it asks.
 */
using System.Net;
using Syrilio.Auth;
using Syrilio.Collegamenti;
using Syrilio.Common;
using Syrilio.Common.Visibility;
using Syrilio.Evento;
using Syrilio.Tests.Support;
using Xunit;

namespace Syrilio.Tests.Collegamenti;

public class CollegamentiTests
{
    [Fact]
    public void Function_links_need_the_execute_privilege_before_any_query()
    {
        // The only queued answer is an empty link table, so the refused call below must not use
        // it.
        var db = new FakeDb().Then(new System.Data.DataTable());
        var ctx = Http.Context(Http.Rossi);
        var refused = new FunzioneCollegamentiController(new CollegamentiRepository(db), Http.Current(ctx));
        // Without EXECUTE on module 6 the controller answers 403, and the empty log proves the
        // check comes before the query.
        Assert.Equal(HttpStatusCode.Forbidden, Assert.Throws<ApiException>(() => refused.Get(3)).Status);
        Assert.Empty(db.Log);
        var view = new FunzioneCollegamentiController(new CollegamentiRepository(db), Http.Current(ctx, new Privs().Grant(6, "EXECUTE"))).Get(3);
        Assert.Empty(view.Gruppi);
        // The logged query binds destination 3, module kord 6 and the signed-in user's id 5.
        Assert.Equal((3, 6, 5), ((int)db.Log[0].Args["destId"]!, (int)db.Log[0].Args["kord"]!, (int)db.Log[0].Args["userId"]!));
    }

    [Fact]
    public void Links_are_grouped_by_type_with_owner_and_custom_columns_in_the_owner_order()
    {
        // Answers in order: link rows, owner records, custom-field definitions for type 1, and
        // custom values.
        var db = new FakeDb().Then(
            FakeDb.Rows("ID_EVA_REFERENCES,ID_EVA_REFERENCE_TYPES,OWNER_ID,OWNER_KORD,REF_NAME,REF_LINKS_DESCRIPTION",
                [101, 1, 20, 5, "Ordini", "  "], [102, 1, 21, 5, "Ordini", "  "], [104, 1, 22, 5, "Ordini", "  "],
                [103, 2, 30, 99, "Strano", null]),
            FakeDb.Rows("__ID,COD_CONTO,RAGIONE_SOCIALE", [21, "B", "Beta"], [20, "A", "Alfa"]),
            FakeDb.Rows("ID_EVA_REF_CDATA,ID_EVA_REFERENCE_TYPES,EVA_REF_CDATA_NAME,EVA_REF_CDATA_TYPE", [17, 1, "Importo", 2], [18, 1, "X", 99]),
            FakeDb.Rows("ID_EVA_REFERENCES,ID_EVA_REF_CDATA,VALUE", [101, 17, 12.5]));
        // The row under kord 99 yields no group, so only type 1 under kord 5 remains.
        var g = Assert.Single(new CollegamentiRepository(db).ForEvento(3, 5).Gruppi);
        Assert.Equal((1, 5, "Clienti e Fornitori", "Ordini"), (g.TypeId, g.OwnerKord, g.ModuleName, g.RefTypeName));
        // Owner columns come first, then custom field 17 as "c17"; field 18, whose type is 99,
        // gives no column.
        Assert.Equal(["COD_CONTO", "RAGIONE_SOCIALE", "c17"], g.Columns.Select(c => c.Field));
        Assert.Equal("number", g.Columns[2].DataType);
        // Rows follow the order of the owner answer (21 before 20), and link 104 is dropped
        // because its owner 22 is not in that answer.
        Assert.Equal([102, 101], g.Rows.Select(r => r.RefId));
        // Rows[1] is link 101, whose value 12.5 for field 17 comes back as the string "12.5".
        Assert.Equal("12.5", g.Rows[1].Values["c17"]);
        Assert.Contains("REFDATA_FLOAT_VALUES", db.Log[^1].Sql);
    }

    /// <summary>
    /// Each case queues one scalar per gate query. Kord 6 asks nothing and opens, a first answer of
    /// 1 on kord 14 hides the class, and kord 15 runs only the hidden check.
    /// </summary>
    [Theory]
    [InlineData(6, new object[0], true)]           // no gate: no connection
    [InlineData(14, new object[] { 1 }, false)]     // hidden event class
    [InlineData(14, new object[] { 0, 1 }, true)]
    [InlineData(15, new object[] { 0 }, true)]      // model: hidden check only
    [InlineData(38, new object[] { 0 }, false)]     // per-item rule
    [InlineData(5, new object[] { 1 }, true)]       // clifor role
    public void Linked_record_opens_by_its_module_gate(int kord, object[] answers, bool open)
    {
        var db = new FakeDb().Then(answers);
        Assert.Equal(open, new CollegamentiRepository(db).CanOpen(kord, 3, 5));
        // The query count must equal the queued answers, so a gate that asked one query more or
        // fewer would fail here.
        Assert.Equal(answers.Length, db.Log.Count);
    }

    [Fact]
    public void Can_open_asks_the_record_gate_for_its_modules_and_the_links_rule_for_the_others()
    {
        // Kord 14 takes the 0 and the 1 through the record gate; kord 38 takes the last 0 through
        // the links rule.
        var db = new FakeDb().Then(0, 1, 0);
        var gate = new RecordOpenGate(db, new HiddenClassGate(db), () => 5, () => null!);
        var c = new CollegamentiAccessController(new CollegamentiRepository(db), Http.Current(Http.Context(Http.Rossi)), gate);
        Assert.True(c.CanOpen(14, 3).CanOpen);
        Assert.False(c.CanOpen(38, 3).CanOpen);
        // The last query, for kord 38, binds @kord, so it is the links rule and not the record
        // gate.
        Assert.Contains("@kord", db.Log[^1].Sql);
        var anonymous = new CollegamentiAccessController(new CollegamentiRepository(db), Http.Current(Http.Context()), gate);
        // Without a signed-in user the call is refused with 401.
        Assert.Equal(HttpStatusCode.Unauthorized, Assert.Throws<ApiException>(() => anonymous.CanOpen(6, 3)).Status);
    }

    [Fact]
    public void Event_custom_data_links_group_the_visible_owners_by_module()
    {
        // Owners 20 and 21 of kord 7 and owner 1 of kord 99 are listed, but the personnel lookup
        // returns only 21.
        var db = new FakeDb().Then(FakeDb.Rows("OWNER_KORD,OWNER_ID", [7, 20], [7, 21], [99, 1]), FakeDb.Rows("__ID,COGNOME,NOME", [21, "Verdi", "Ada"]));
        var c = new CollegamentiController(new CollegamentiRepository(db), Http.Current(Http.Context(Http.Rossi), new Privs().Grant(14, "EXECUTE")));
        var g = Assert.Single(c.GetCustomData(3).Gruppi);
        Assert.Equal((7, "Personale", 21, "Verdi"), (g.TypeId, g.RefTypeName, g.Rows[0].OwnerId, g.Rows[0].Values["COGNOME"]));
        // The first query binds destination 3, and the personnel lookup binds user 5 for the
        // execute-privilege filter shown below.
        Assert.Equal((3, 5), ((int)db.Log[0].Args["destId"]!, (int)db.Log[1].Args["userId"]!));
        Assert.Contains("sf_HasExecutePrivilege", db.Log[1].Sql);
    }
}
