/*
 * Checks that the project client list selects the account type column. It reads the second logged
 * statement up to its first FROM. Three visibility replies come first, then one client row
 * carrying ID_TIPO_CONTO.
 */
using Syrilio.Auth;
using Syrilio.Clifor;
using Syrilio.Progetti;
using Syrilio.Tests.Support;
using Xunit;
using static Syrilio.Tests.Signed;

namespace Syrilio.Tests.Clifor;

public class CliforListTests
{
    [Fact]
    public void The_client_list_selects_the_account_type_its_rows_carry()
    {
        var db = new FakeDb().Then(new[] { FakeDb.Rows("F"), FakeDb.Rows("D"), FakeDb.Rows("P") },
            FakeDb.Rows("ID_CONTO,COD_CONTO,RAGIONE_SOCIALE,ID_TIPO_CONTO", [1, "C01", "ACME", 2]));
        var current = As(38, "E");
        new ProgettiController(null!, null!, new CliforRepository(db), new VisibilityContextFactory(current, db), null!, current,
            null!, null!, null!, null!, null!, null!, null!, null!).Clienti();
        var sql = db.Log[1].Sql;
        Assert.Contains("g.ID_TIPO_CONTO", sql[..sql.IndexOf("FROM", StringComparison.Ordinal)]);
    }
}
