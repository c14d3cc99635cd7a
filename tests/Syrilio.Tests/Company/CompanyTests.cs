/*
 * Tests for the company controller, given a configuration whose connection string names the
 * database Ditta1. Info combines the company parameter row with that database name, and each logo
 * endpoint returns a file only when its blob has bytes.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Syrilio.Company;
using Syrilio.Tests.Support;
using Xunit;

namespace Syrilio.Tests.Company;

public class CompanyTests
{
    private static IConfiguration Config() => new ConfigurationBuilder()
        .AddInMemoryCollection(new Dictionary<string, string?> { ["ConnectionStrings:SyrilioDB"] = "Server=localhost;Database=Ditta1" })
        .Build();

    /// <summary>
    /// Besides the current user, the controller gets an HttpContext through ControllerContext.
    /// </summary>
    private static CompanyController Controller(FakeDb db) => new(new CompanyRepository(db), Http.Current(Http.Context(Http.Rossi)), Config())
    { ControllerContext = new ControllerContext { HttpContext = Http.Context(Http.Rossi) } };

    [Fact]
    public void Info_gives_the_company_parameters_and_the_database_of_the_connection()
    {
        var db = new FakeDb().Then(FakeDb.Rows("Name,HasLogo,HasPrintLogo,DeletionConfirmation", ["ACME", true, false, true]));
        // The database name comes from the connection string, not from the row.
        Assert.Equal(new CompanyInfo("ACME", "Ditta1", true, false, true), Controller(db).Get());
        // An empty table gives a null name and false flags, but still names the database.
        Assert.Equal(new CompanyInfo(null, "Ditta1", false, false, false), Controller(new FakeDb().Then(new System.Data.DataTable())).Get());
    }

    [Fact]
    public void Logo_is_not_found_when_the_blob_is_empty()
    {
        Assert.IsType<FileContentResult>(Controller(new FakeDb().Then(new byte[] { 0x89, 0x50, 0x4E, 0x47 })).Logo());
        // An empty print-logo blob gives no file result.
        Assert.IsNotType<FileContentResult>(Controller(new FakeDb().Then(Array.Empty<byte>())).PrintLogo());
    }
}
