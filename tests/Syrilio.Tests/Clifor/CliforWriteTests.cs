/*
 * Tests CliforWriteService against Repo, an in-memory repository that serves one stored form as a
 * row and records what Update writes and which cascade id it receives. The update tests check a
 * snapshot hash of the stored row, a three-way merge against the loaded copy, and the rename
 * guard. Acme is the base form, and Row turns a form into the column dictionary a repository load
 * would return.
 */
using System.Net;
using Syrilio.Clifor;
using Syrilio.Common;
using Xunit;
using Syrilio.Tests.Support;
using static Syrilio.Tests.Signed;

namespace Syrilio.Tests.Clifor;

public class CliforWriteTests
{
    static readonly CliforForm Acme = new(1, "A", "C01", "ACME", "G", null, null, null, null, null, null, null, null,
        "021", null, null, "a@acme.it", null, null, null);

    static Dictionary<string, object?> Row(CliforForm f) => new()
    {
        ["ID_TIPO_CONTO"] = f.IdTipo, ["STATO_CONTO"] = f.Stato, ["COD_CONTO"] = f.CodConto, ["RAGIONE_SOCIALE"] = f.RagioneSociale,
        ["TIPO_PERSONA"] = f.TipoPersona, ["TELEFONO"] = f.Telefono, ["E_MAIL"] = f.Email,
    };

    /// <summary>
    /// LoadEditable and LoadForMerge both return the stored row, and LoadRenameGuard returns the
    /// given guard. CreateWithNewId throws, so nothing creates through this double.
    /// </summary>
    sealed class Repo(CliforForm stored, CliforRenameGuard guard) : ICliforWriteRepository
    {
        public CliforForm? Written;
        public int? Cascade;
        public int CreateWithNewId(CliforForm f, string noteHtml, string noteTxt) => throw new NotSupportedException();
        public IDictionary<string, object?>? LoadEditable(int id) => Row(stored);
        public IDictionary<string, object?>? LoadForMerge(int id) => Row(stored);
        public CliforRenameGuard? LoadRenameGuard(int id) => guard;
        public int Update(int id, CliforForm f, string noteHtml, string noteTxt, IDictionary<string, object?> prior, int? cascadeProfId)
        { Written = f; Cascade = cascadeProfId; return 1; }
        public string? DeleteBlockReason(int id) => null;
        public int Delete(int id) => 0;
    }

    [Fact]
    public void Create_needs_a_name_before_the_database() =>
        Outcome("ragioneSociale", () => new CliforWriteService(new CliforWriteRepository(new FakeDb(), null!)).Create(Acme with { RagioneSociale = " " }));

    [Fact]
    public void A_direct_update_with_a_stale_snapshot_is_a_conflict()
    {
        var repo = new Repo(Acme, CliforRenameGuard.None);
        var s = new CliforWriteService(repo);
        // A SnapshotHash that differs from CliforSnapshot.Hash of the stored row gives Conflict.
        // The matching hash lets the new phone number be written.
        Assert.Equal(HttpStatusCode.Conflict, Fails(() => s.Update(1, Acme with { SnapshotHash = "old" })).Status);
        s.Update(1, Acme with { Telefono = "022", SnapshotHash = CliforSnapshot.Hash(Row(Acme)) });
        Assert.Equal("022", repo.Written!.Telefono);
    }

    [Theory]
    [InlineData("022", "b@acme.it", null)]          // each side's field kept
    [InlineData("022", null, "Telefono")]           // both changed the phone
    public void A_draft_merges_with_what_others_saved_meanwhile(string mine, string? theirsMail, string? conflict)
    {
        // With Loaded set to Acme, a field changed only in the draft and a field changed only in
        // storage are both kept. Storage moving the phone to 023 while the draft sets 022 is a
        // Conflict.
        var stored = Acme with { Email = theirsMail ?? Acme.Email, Telefono = conflict is null ? Acme.Telefono : "023" };
        var repo = new Repo(stored, CliforRenameGuard.None);
        Action call = () => new CliforWriteService(repo).Update(1, Acme with { Telefono = mine, Loaded = Acme });
        if (conflict is not null) { Assert.Equal(HttpStatusCode.Conflict, Fails(call).Status); return; }
        call();
        Assert.Equal((mine, theirsMail), (repo.Written!.Telefono, repo.Written.Email));
    }

    [Theory]
    [InlineData(true, false, "Nuova", "ragioneSociale", null)]   // the main company keeps its licensed name
    [InlineData(false, true, "61", "ragioneSociale", null)]      // a prof company's name is at most 60
    [InlineData(false, true, "  Nuova  ", null, 12)]            // trimmed, then cascaded to the prof company
    [InlineData(false, false, "Nuova", null, null)]
    public void Renaming_a_company(bool main, bool prof, string name, string? field, int? cascade)
    {
        // The guard arguments are main, prof and cascade id 12. The main company cannot be renamed
        // and a prof company refuses 61 characters. "  Nuova  " is trimmed and sends 12 as the
        // cascade id, and with neither flag set no cascade id is passed.
        var repo = new Repo(Acme, new CliforRenameGuard(main, prof, 12));
        Action call = () => new CliforWriteService(repo).Update(1,
            Acme with { RagioneSociale = name == "61" ? new string('x', 61) : name, SnapshotHash = CliforSnapshot.Hash(Row(Acme)) });
        if (field is not null) { Assert.Equal(field, Fails(call).Field); return; }
        call();
        Assert.Equal(("Nuova", cascade), (repo.Written!.RagioneSociale, repo.Cascade));
    }
}
