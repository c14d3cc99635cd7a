using System.Net;
using Syrilio.Common;
using Syrilio.Indirizzi;
using Xunit;
using Syrilio.Tests.Support;
using static Syrilio.Tests.Signed;

namespace Syrilio.Tests.Indirizzi;

public class IndirizziTests
{
    sealed class Repo() : IndirizziWriteRepository(new FakeDb())
    {
        public IReadOnlyList<IndirizzoNodeForm>? Saved;
        public override IReadOnlyList<int> ExistingIds(int idConto) => [5];
        public override void ReconcileIndirizzi(int idConto, IReadOnlyList<IndirizzoNodeForm> desired, IReadOnlyList<KnownRow> known) => Saved = desired;
    }

    static IndirizzoNodeForm Node(int key, int? tipo = 1, string? ragione = "ACME", string? prov = "MI") =>
        new(key, tipo, ragione, null, null, null, null, prov, null, null, null, null, null, null);

    [Fact]
    public void Repeated_keys_are_refused_before_the_database() =>
        Outcome("nodes", () => new IndirizziWriteService(new IndirizziWriteRepository(new FakeDb())).SaveIndirizzi(10, new([Node(-1), Node(-1)])));

    [Theory]
    [InlineData("no type", "idTipoIndirizzo")]
    [InlineData("blank name", "ragioneSociale")]
    [InlineData("province of 3", "codProvincia")]
    [InlineData("unknown id", "404")]
    [InlineData("known id", null)]        // a row the client still holds though gone meanwhile goes on to the reconcile
    [InlineData("new and existing", null)]
    public void Each_address_is_checked_before_anything_is_written(string rule, string? field)
    {
        IndirizzoNodeForm[] nodes = rule switch
        {
            "no type" => [Node(-1, tipo: null)],
            "blank name" => [Node(5, ragione: " ")],
            "province of 3" => [Node(-1, prov: "MIL")],
            "unknown id" or "known id" => [Node(7)],
            _ => [Node(-1), Node(5)],
        };
        var repo = new Repo();
        var call = () => new IndirizziWriteService(repo).SaveIndirizzi(10, new(nodes, rule == "known id" ? [new KnownRow(7, "v", false)] : null));
        if (field == "404") Assert.Equal(HttpStatusCode.NotFound, Fails(call).Status);
        else if (field is not null) Assert.Equal(field, Fails(call).Field);
        else { call(); Assert.Equal(nodes, repo.Saved); }
        if (field is not null) Assert.Null(repo.Saved);
    }
}
