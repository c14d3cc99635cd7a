/*
 * Exercises the custom-data endpoints for four record kinds, using controllers built over one
 * FakeDb. The tests cover listing and deleting revision history, validated saves that copy a
 * revision when history is on, and lookups of candidate records and their labels under the user's
 * visibility. Controllers shares one repository, write service and history repository among the
 * four controllers, so a test can pick one by kind. Signed.As builds a current user for a kord and
 * a grant string, and Signed.Fails returns the ApiException a call throws, whose Status, Field and
 * Fields the assertions read.
 */
using System.Net;
using Syrilio.Auth;
using Syrilio.Cdata;
using Syrilio.Tests.Support;
using Xunit;

namespace Syrilio.Tests.Cdata;

public class CdataJobsTests
{
    static (CdataController, ArticoloCdataController, PersonaleCdataController, FunzioneCdataController) Controllers(FakeDb db, CurrentUser user)
    {
        var repo = new CdataRepository(db, new CdataModuleLabel(db));
        var history = new CdataHistoryRepository(db);
        var write = new CdataWriteService(new CdataWriteRepository(db), history);
        return (new CdataController(repo, write, history, user), new ArticoloCdataController(repo, write, history, user),
            new PersonaleCdataController(repo, write, history, user), new FunzioneCdataController(repo, write, history, user));
    }

    /// <summary>
    /// Kord 5 picks the clifor controller, 4 articolo and 7 personale; any other value, such as 6,
    /// falls to funzione. Every call asks for record 9.
    /// </summary>
    static CdataHistoryResponse History(int kord, FakeDb db, CurrentUser user)
    {
        var (clifor, articolo, personale, funzione) = Controllers(db, user);
        return kord switch { 5 => clifor.GetCdataHistory(9), 4 => articolo.GetCdataHistory(9), 7 => personale.GetCdataHistory(9), _ => funzione.GetCdataHistory(9) };
    }

    [Theory]
    [InlineData(5)]
    [InlineData(4)]
    [InlineData(7)]
    [InlineData(6)]
    public void Record_history_reads_the_app_flag_then_lists_revisions_newest_first(int kord)
    {
        // The reply "N" turns history off, so the response is disabled and empty, and only the
        // flag statement is logged.
        var off = new FakeDb().Then(FakeDb.Rows("CDATA_HIST", ["N"]));
        var r = History(kord, off, Signed.As(kord, "E"));
        Assert.Equal((false, 0, 1), (r.Enabled, r.Revisions.Count, off.Log.Count));   // off: no revision query

        var at = new DateTime(2026, 3, 1, 10, 0, 0);
        // The reply " y" still counts as on, so the flag is read ignoring surrounding space and
        // case. Revision rows come back in reply order, with null dates and null user names passed
        // through unchanged.
        var on = new FakeDb().Then(" y", FakeDb.Rows("ID_CDATA_HIST_LIST,DATA_REVISIONE,DESCR_UTENTE", [12, at, null], [11, null, "Rossi"]));
        var h = History(kord, on, Signed.As(kord, "E"));
        Assert.Equal(new CdataRevisionHeader[] { new(12, at, null), new(11, null, "Rossi") }, h.Revisions);
        // The second logged statement is the revision query, bound to the kord and record 9.
        Assert.Equal((kord, 9), ((int)on.Log[1].Args["kordApp"]!, (int)on.Log[1].Args["recordId"]!));

        // A user holding only grant "U" is refused with Forbidden.
        Assert.Equal(HttpStatusCode.Forbidden, Signed.Fails(() => History(kord, new FakeDb(), Signed.As(kord, "U"))).Status);
    }

    [Fact]
    public void A_revision_of_another_record_is_not_found_and_a_deletion_takes_values_before_the_header()
    {
        // An empty result means revision 3 is not found for record 9, and the call returns
        // NotFound.
        var (clifor, _, _, _) = Controllers(new FakeDb().Then(FakeDb.Rows("X")), Signed.As(5, "E"));
        Assert.Equal(HttpStatusCode.NotFound, Signed.Fails(() => clifor.GetCdataRevision(9, 3)).Status);

        // The deletion logs ten statements: a first check, eight deletions from CDATA_HIST_ value
        // tables, and last the CDATA_HIST_LIST header, so values are removed before the header
        // that groups them.
        var db = new FakeDb { Transactions = true }.Then(1, 0, 0, 0, 0, 0, 0, 0, 0, 1);
        var (_, _, personale, _) = Controllers(db, Signed.As(7, "EU"));
        personale.DeleteCdataRevision(9, 3);
        Assert.Equal(10, db.Log.Count);
        Assert.All(db.Log.Skip(1).Take(8), l => Assert.StartsWith("DELETE FROM CDATA_HIST_", l.Sql));
        Assert.StartsWith("DELETE FROM CDATA_HIST_LIST", db.Log[9].Sql);
    }

    /// <summary>
    /// Four field definitions: Età is numeric with range 0 to 120, Note is required, Codice is
    /// read-only, and Dal has type 7.
    /// </summary>
    static readonly System.Data.DataTable Defs = FakeDb.Rows("ID_CDATA_FLD,CDATA_NAME,CDATA_TYPE,OBBLIGATORIO,SOLO_LETTURA,MIN_VALUE,MAX_VALUE",
        [1, "Età", 1, "N", "N", 0.0, 120.0], [2, "Note", 5, "Y", "N", null, null], [3, "Codice", 5, "N", "Y", null, null], [4, "Dal", 7, "N", "N", null, null]);

    [Fact]
    public void Save_reports_every_bad_field_and_writes_nothing()
    {
        var db = new FakeDb { Transactions = true }.Then(Defs, FakeDb.Rows("ID_CDATA_FLD,VALUE"), FakeDb.Rows("ID_CDATA_FLD,VALUE"), FakeDb.Rows("ID_CDATA_FLD,VALUE"));
        var save = new CdataWriteService(new CdataWriteRepository(db), new CdataHistoryRepository(db));
        // Save receives kord 6, record 9 and user 5. Age 130 exceeds the maximum of 120, a blank
        // Note breaks its required flag and "31/02" is refused for field 4. All three ids come
        // back together, and no UPDATE, DELETE or INSERT is logged.
        var e = Signed.Fails(() => save.Save(6, 9, [new(1, "130", null), new(2, " ", null), new(4, "31/02", null)], new HashSet<int> { 1, 2, 3, 4 }, 5));
        Assert.Equal(new[] { "1", "2", "4" }, e.Fields);
        Assert.Contains("valore massimo 120", e.Message);
        Assert.DoesNotContain(db.Log, l => l.Sql.StartsWith("UPDATE") || l.Sql.StartsWith("DELETE") || l.Sql.StartsWith("INSERT"));
    }

    [Fact]
    public void Save_writes_editable_fields_only_then_copies_a_revision_when_history_is_on()
    {
        var none = FakeDb.Rows("ID_CDATA_FLD,VALUE");
        // The reply 0 to the first update makes field 1 fall back to an insert. "Y" then turns
        // history on, and 41 becomes the new header id.
        var db = new FakeDb { Transactions = true }.Then(Defs, none, none, 0, 1, 1, "Y", 41, 1, 0, 0, 0, 0, 0, 0, 0, 0);
        var save = new CdataWriteService(new CdataWriteRepository(db), new CdataHistoryRepository(db));
        // Codice is read-only and 99 is neither defined nor in the allowed set, so only fields 1
        // and 2 are written; (1, 42) appears twice because of the update and then the insert.
        save.Save(6, 9, [new(1, "42", null), new(3, "X", null), new(2, "ok", null), new(99, "?", null)], new HashSet<int> { 1, 2, 3 }, 5);

        var writes = db.Log.Where(l => l.Sql.StartsWith("UPDATE CDATA_") || l.Sql.StartsWith("INSERT INTO CDATA_") && !l.Sql.Contains("HIST")).ToList();
        Assert.Equal(new (int, object)[] { (1, 42), (1, 42), (2, "ok") }, writes.Select(w => ((int)w.Args["fieldId"]!, w.Args["value"]!)));   // update missed: insert
        var header = db.Log.Single(l => l.Sql.StartsWith("INSERT INTO CDATA_HIST_LIST"));
        Assert.Equal((41, 6, 9, 5), ((int)header.Args["id"]!, (int)header.Args["kordApp"]!, (int)header.Args["recordId"]!, (int)header.Args["userId"]!));
        // The revision copy fills eight CDATA_HIST_ tables, each tagged with header 41.
        Assert.Equal(8, db.Log.Count(l => l.Sql.StartsWith("INSERT INTO CDATA_HIST_") && l.Args.GetValueOrDefault("histListId") is 41));
    }

    /// <summary>
    /// Replies consumed while the visibility context for the signed user is built; each lookup
    /// below needs them first.
    /// </summary>
    static System.Data.DataTable[] Visibility => [FakeDb.Rows("F", ["N"]), FakeDb.Rows("ID", [3]), FakeDb.Rows("KORD_APP,PRIV_PERS1,PRIV_PERS2")];

    static CdataLookupController Lookup(FakeDb db) =>
        new(new CdataLookupRepository(db), Signed.As(14, "E"), new VisibilityContextFactory(Signed.As(14, "E"), db), new CdataModuleLabel(db));

    [Fact]
    public void Lookup_pages_candidates_and_labels_records_of_a_known_kind()
    {
        var db = new FakeDb().Then(Visibility, new[] { FakeDb.Rows("N", [7L]), FakeDb.Rows("ID,DESCR", [4, "A01 Trapano"]) }, Visibility, FakeDb.Rows("L", ["  Mario Rossi "]));
        // Skip -5 is clamped to 0 and take 500 to 100. The search " tra " is trimmed and wrapped
        // as %tra%, and the long count 7 becomes TotalCount 7.
        var page = Lookup(db).Candidates("articolo", " tra ", skip: -5, take: 500);
        Assert.Equal((7, "A01 Trapano"), (page.TotalCount, page.Items.Single().Descr));
        Assert.Equal((0, 100, "%tra%"), ((int)db.Log[1].Args["skip"]!, (int)db.Log[1].Args["take"]!, (string)db.Log[1].Args["like"]!));
        // The label reply "  Mario Rossi " comes back trimmed.
        Assert.Equal("Mario Rossi", Lookup(db).Label("personale", 3).Descr);

        // "Articolo" with a capital is NotFound although "articolo" works, so the kind name must
        // match exactly. An empty label result is NotFound too.
        Assert.Equal(HttpStatusCode.NotFound, Signed.Fails(() => Lookup(new FakeDb()).Label("Articolo", 3)).Status);
        Assert.Equal(HttpStatusCode.NotFound, Signed.Fails(() => Lookup(new FakeDb().Then(Visibility, FakeDb.Rows("L"))).Label("clifor", 3)).Status);
    }

    [Theory]
    [InlineData("clifor", "GTR.ID_TIPI_CLIFOR = GCF_ANAGRAFICA.ID_TIPO_CONTO")]
    [InlineData("contatto", "GTR.ID_TIPI_CLIFOR = a.ID_TIPO_CONTO")]
    [InlineData("evento", "ERA.ID_AMBITO = e.ID_AMBITO")]
    [InlineData("altraAnagrafica", "CP.ID_CESPITE = CES_ANAGRAFICA.ID_CESPITE")]
    [InlineData("personale", "PTR.ID_TIPO_ANAGR = pa.ID_TIPO_ANAGR")]
    [InlineData("progetto", "VPI.ID_PROGETTO = PRG_PROGETTI.ID_PROGETTO")]
    [InlineData("documento", "DP.ID_CARTELLA = D.ID_CARTELLA")]
    public void A_label_is_read_under_the_user_visibility_whatever_the_record_state(string kind, string rule)
    {
        // For each kind, the label query must join the user's visibility tables on the given
        // condition and bind id 3 and user 5. It must not include the descriptor's PickWhere
        // filter, so a record hidden from the picker still gets a label.
        var db = new FakeDb().Then(Visibility, FakeDb.Rows("L"));
        Assert.Equal(HttpStatusCode.NotFound, Signed.Fails(() => Lookup(db).Label(kind, 3)).Status);
        var (sql, args) = db.Log[^1];
        Assert.Contains(rule, sql);
        Assert.Equal((3, 5), ((int)args["id"]!, (int)args["idUtente"]!));
        Assert.DoesNotContain(CdataModuleLabel.DescriptorForKind(kind)!.PickWhere!, sql);
    }
}
