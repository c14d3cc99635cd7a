/*
 * Tests how `OpzioniRepository` builds its SELECT and UPDATE statements. Each load first reads the
 * table schema, given here by `Schema`, then the rows, so `db.Log[1]` is the data query. The
 * version test chains `Load` and `Update` on one repository and checks that the row version from
 * the grid is accepted on save.
 */
using System.Data;
using System.Text.Json;
using Syrilio.Opzioni;
using Syrilio.Tests.Support;
using Xunit;

namespace Syrilio.Tests.Opzioni;

public class OpzioniRepositoryTests
{
    /// <summary>
    /// Resolves a section the same way the controller does, from area key to section key.
    /// </summary>
    static OpzioniCatalog.Section Section(string area, string key) => OpzioniCatalog.ResolveSection(OpzioniCatalog.ResolveArea(area), key);

    /// <summary>
    /// Every column is a nullable nvarchar(50) with no identity or default.
    /// </summary>
    static DataTable Schema(params string[] names) => FakeDb.Rows("Name,SqlType,Nullable,Identity,HasDefault,MaxLength,Precision,Scale",
        names.Select(n => new object?[] { n, "nvarchar", true, false, false, 50, 0, 0 }).ToArray());

    [Fact]
    public void The_users_grid_reads_the_table_columns_and_adds_the_department()
    {
        var db = new FakeDb().Then(Schema("ID_UTENTE", "COD_UTENTE", "PASSWORD"),
            FakeDb.Rows("ID_UTENTE,COD_UTENTE,DESCR_REPARTO", [1, "rossi", "Vendite"]));

        var data = new OpzioniRepository(db).Load(Section("appman", "utenti"));

        // PASSWORD is in the schema but not in the grid. DESCR_REPARTO is added through a lookup
        // on NGT_REPARTI, joined on the aliased table T.
        Assert.Equal(["ID_UTENTE", "COD_UTENTE", "DESCR_REPARTO"], data.Columns.Select(c => c.Name));
        Assert.Contains("T.[COD_UTENTE]", db.Log[1].Sql);
        Assert.Contains("NGT_REPARTI R WHERE R.ID_REPARTO=T.ID_REPARTO", db.Log[1].Sql);
    }

    [Fact]
    public void A_catalog_filter_naming_its_table_reads_the_aliased_row()
    {
        var db = new FakeDb().Then(Schema("ID_CLASSE", "HIDDEN"), FakeDb.Rows("ID_CLASSE,HIDDEN", [1, "N"]));

        new OpzioniRepository(db).Load(Section("eventi", "classi"));

        // The catalog filter names its table, and that prefix is rewritten to the alias T rather
        // than left in place.
        Assert.Contains("T.HIDDEN = 'N'", db.Log[1].Sql);
        Assert.DoesNotContain("EVA_CLASSI_EVENTO.", db.Log[1].Sql);
    }

    [Fact]
    public void A_row_saved_with_the_version_it_was_loaded_with_is_not_refused()
    {
        var section = Section("appman", "utenti");   // PASSWORD is hidden from the grid
        var db = new FakeDb { Transactions = true }.Then(Schema("ID_UTENTE", "DESCR_UTENTE", "PASSWORD"),
            FakeDb.Rows("ID_UTENTE,DESCR_UTENTE,DESCR_REPARTO", [4, "Rossi", "Vendite"]),
            Schema("ID_UTENTE", "DESCR_UTENTE", "PASSWORD"), FakeDb.Rows("ID_UTENTE,DESCR_UTENTE,PASSWORD", [4, "Rossi", "x"]), 1);
        var repo = new OpzioniRepository(db);
        // The version comes from the grid row, which has no PASSWORD. `Update` re-reads the row
        // with PASSWORD included, and the save still passes and ends in the UPDATE.
        var version = repo.Load(section).Rows[0].Version;

        repo.Update(section, new OpzioniWrite(new Dictionary<string, JsonElement>
            { ["ID_UTENTE"] = JsonSerializer.SerializeToElement(4), ["DESCR_UTENTE"] = JsonSerializer.SerializeToElement("Rossi Mario") }, Version: version), "admin");

        Assert.Contains("UPDATE [NGT_UTENTI] SET [DESCR_UTENTE]=@v0", db.Log[^1].Sql);
    }
}
