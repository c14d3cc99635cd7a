/*
 * Tests `CarrieraController` on an employee's career rows. `Controller` wires the read repository
 * and the write service to one database, signs as kord 7 with the given grants, and optionally
 * sends a row version in the X-Data-Version header. Create checks grants and dates. Update is
 * scoped to the employee in the route and to the version the client read. Lookups reads functions
 * and contracts.
 */
using System.Net;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Syrilio.Common;
using Syrilio.Config;
using Syrilio.Personale;
using Xunit;
using Syrilio.Tests.Support;
using static Syrilio.Tests.Signed;

namespace Syrilio.Tests.Personale;

public class CarrieraTests
{
    static CarrieraController Controller(IDbConnectionFactory db, string grants, string? version = null)
    {
        // The version header is read from this context, so a test without a version sends none.
        var http = new DefaultHttpContext();
        if (version is not null) http.Request.Headers["X-Data-Version"] = version;
        return new(new CarrieraRepository(db), new CarrieraWriteService(new CarrieraWriteRepository(db)), As(7, grants))
            { ControllerContext = new ControllerContext { HttpContext = http } };
    }

    static readonly CarrieraForm Form = new(2, 3, "2020-01-01", null, null);

    /// <summary>
    /// Grants "EI" lack U and give 403. An end date before the start date is refused on "aData".
    /// Equal dates pass validation and reach the database step.
    /// </summary>
    [Theory]
    [InlineData("EI", 2, "2020-01-01", null, "403")]        // career rows are written with Update
    [InlineData("EU", 2, "2020-01-01", "2019-12-31", "aData")]
    [InlineData("EU", 2, "2020-01-01", "2020-01-01", "sql")]
    public void Create_needs_update_and_valid_dates(string grants, int funzione, string da, string? a, string outcome) =>
        Outcome(outcome, () => Controller(new FakeDb(), grants).Create(7, Form with { IdFunzione = funzione, DaData = da, AData = a }));

    static Dictionary<string, object?> Row(int dip, string note = "x") => new()
    {
        ["ID_DIPENDENTE"] = dip, ["DA_DATA"] = new DateTime(2020, 1, 1), ["A_DATA"] = null, ["ID_FUNZIONE"] = 2, ["ID_QUALIFICA"] = 3, ["NOTE"] = note,
    };

    [Theory]
    [InlineData(8, null, HttpStatusCode.NotFound)]     // a row of another employee
    [InlineData(7, "stale", HttpStatusCode.Conflict)]  // changed since it was read
    [InlineData(7, "fresh", HttpStatusCode.NoContent)]
    public void Update_is_scoped_to_the_employee_and_its_version(int owner, string? sent, HttpStatusCode expected)
    {
        // "fresh" is the version of the row as stored. "stale" is taken from a copy whose NOTE
        // differs, so it cannot match.
        var version = sent == "fresh" ? RowVersion.Of(Row(7), CarrieraWriteRepository.VersionColumns)
            : sent is null ? null : RowVersion.Of(Row(7, "y"), CarrieraWriteRepository.VersionColumns);
        // Queue: the current row, the affected row count 1, and the row again.
        var db = new FakeDb { Transactions = true }.Then(Table([Row(owner)]), 1, Table([Row(owner)]));
        var c = Controller(db, "EU", version);
        // A row owned by employee 8 gives 404. A stale version gives 409.
        if (expected != HttpStatusCode.NoContent) { Assert.Equal(expected, Fails(() => c.Update(7, 4, Form)).Status); return; }
        Assert.IsType<NoContentResult>(c.Update(7, 4, Form));
        Assert.Contains(db.Log, s => s.Sql.Contains("UPDATE PER_CARRIERE") && (int)s.Args["idFunzione"]! == 2);
    }

    [Fact]
    public void Lookups_read_functions_and_contracts()
    {
        // Two result sets answer the function query and the contract query in that order, and "E"
        // alone is enough to read them.
        var db = Db([new Dictionary<string, object?> { ["ID_FUNZIONE"] = 2, ["DESCR_FUNZIONE"] = "Capo" }],
            [new Dictionary<string, object?> { ["ID_QUALIFICA"] = 3, ["DESCR_QUALIFICA"] = "Quadro" }]);
        var l = Controller(db, "E").Lookups(7);
        Assert.Equal((2, "Capo", 3, "Quadro"), (l.Funzioni.Single().Id, l.Funzioni.Single().Descr, l.Qualifiche.Single().Id, l.Qualifiche.Single().Descr));
    }
}
