/*
 * Tests for the account contacts controller with its read repository and write service. Create
 * needs the right grant and a name, and a parent from the same account. Move keeps the chart a
 * tree, and a contact of another account is not found. SaveAll refuses duplicate keys, unknown
 * parents and cycles. It also inserts new parents before their children and gives each child its
 * parent's new id.
 */
using System.Net;
using Syrilio.Common;
using Syrilio.Config;
using Syrilio.Contatti;
using Xunit;
using Syrilio.Tests.Support;
using static Syrilio.Tests.Signed;

namespace Syrilio.Tests.Contatti;

public class ContattiTests
{
    /// <summary>
    /// The grants string goes to Signed.As for user 5; "EU" is the default.
    /// </summary>
    static CliforContattiController Controller(IDbConnectionFactory db, string grants = "EU") =>
        new(new ContattoRepository(db), new ContattiWriteService(new ContattiWriteRepository(db), new ContattoRepository(db)), As(5, grants));

    /// <summary>
    /// A contact form with only the parent and the name set.
    /// </summary>
    static ContattoForm Form(string? nome, int? padre = null) => new(padre, nome, null, null, null, null, null, null, null, true, false, null);

    /// <summary>
    /// The answer read for a contact: the account it belongs to, a parent of 0 and no children.
    /// </summary>
    static Dictionary<string, object?> Meta(int conto) => new() { ["IdConto"] = conto, ["IdPadre"] = 0, ["HasChildren"] = false };
    /// <summary>
    /// One chart row, a contact id with its parent id.
    /// </summary>
    static Dictionary<string, object?> Node(int id, int? padre) => new() { ["ID_CONTATTO"] = id, ["ID_PADRE"] = padre };

    [Theory]
    [InlineData("EI", "Anna", "403")]          // contacts are written with the account's Update
    [InlineData("EU", " ", "nome")]
    [InlineData("EU", "Anna", "sql")]
    public void Create_needs_update_and_a_name(string grants, string nome, string outcome) =>
        Outcome(outcome, () => Controller(new FakeDb(), grants).Create(10, Form(nome)));

    [Fact]
    public void A_new_contact_reports_to_a_contact_of_the_same_account() =>
        Outcome("idPadre", () => Controller(Db([Meta(11)])).Create(10, Form("Anna", padre: 4)));

    [Theory]
    [InlineData(1, 3, "idPadre")]     // under its own grandchild
    [InlineData(2, 2, "idPadre")]     // under itself
    [InlineData(3, 1, null)]
    public void Moving_keeps_the_chart_a_tree(int id, int padre, string? field)
    {
        // 1 → 2 → 3
        var db = Db([Meta(10)], [Meta(10)], [Node(1, null), Node(2, 1), Node(3, 2)]).Then(1);
        var call = () => Controller(db).Move(10, id, new ContattoParentForm(padre));
        if (field is null) call(); else Assert.Equal(field, Fails(() => call()).Field);
    }

    /// <summary>
    /// Contact 4 belongs to account 11, so deleting it under account 10 gives 404.
    /// </summary>
    [Fact]
    public void A_contact_of_another_account_is_not_found() =>
        Assert.Equal(HttpStatusCode.NotFound, Fails(() => Controller(Db([Meta(11)])).Delete(10, 4)).Status);

    /// <summary>
    /// A node form keyed by a temporary key with its parent's key; the tests use negative keys.
    /// </summary>
    static ContattoNodeForm N(int key, int? parent) => new(key, parent, "N" + key, null, null, null, null, null, null, null, true, false, null);

    [Theory]
    [InlineData("duplicate")]
    [InlineData("unknown parent")]
    [InlineData("cycle")]
    public void Saving_the_chart_refuses_a_broken_tree(string broken)
    {
        // Two nodes with the same key, a parent key missing from the list, and two nodes that are
        // each other's parent.
        IReadOnlyList<ContattoNodeForm> nodes = broken switch
        {
            "duplicate" => [N(-1, null), N(-1, null)],
            "unknown parent" => [N(-1, -9)],
            _ => [N(-1, -2), N(-2, -1)],
        };
        Assert.Equal("nodes", Fails(() => Controller(Db(NoRows)).SaveAll(10, new ContattiSaveForm(nodes))).Field);
    }

    [Fact]
    public void A_new_parent_is_inserted_before_its_new_child_whatever_the_order_sent()
    {
        // Transactions are on. After two empty tables, 40 and 41 are the new ids and the two 1s
        // answer the remaining writes.
        var db = new FakeDb { Transactions = true }.Then(Table(NoRows), Table(NoRows), 40, 41, 1, 1);
        Controller(db).SaveAll(10, new ContattiSaveForm([N(-2, -1), N(-1, null)]));
        var inserts = db.Log.Where(l => l.Sql.Contains("INSERT INTO GCF_CONTATTI")).Select(l => (l.Args["id"], l.Args["idPadre"])).ToList();
        // Ids follow the sent order (-2 gets 40, -1 gets 41), but the parent -1 is inserted first,
        // so its child is written with idPadre 41.
        Assert.Equal([(41, null), (40, 41)], inserts);
    }
}
