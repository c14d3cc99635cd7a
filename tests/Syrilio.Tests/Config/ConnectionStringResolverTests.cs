/*
 * Tests that the SyrilioDB connection string is returned as configured, that a blank value is
 * refused, and that the database name is read from it.
 */
using Microsoft.Extensions.Configuration;
using Syrilio.Config;
using Xunit;

namespace Syrilio.Tests.Config;

public class ConnectionStringResolverTests
{
    private static IConfiguration Config(string? value) => new ConfigurationBuilder()
        .AddInMemoryCollection(new Dictionary<string, string?> { ["ConnectionStrings:SyrilioDB"] = value })
        .Build();

    [Fact]
    public void Resolve_returns_the_configured_string_and_refuses_a_blank_one()
    {
        Assert.Equal("Server=localhost;Database=Db", ConnectionStringResolver.Resolve(Config("Server=localhost;Database=Db")));
        // A value of only spaces counts as blank and throws InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => ConnectionStringResolver.Resolve(Config("   ")));
        // DatabaseName returns the value of the Database part.
        Assert.Equal("Db", ConnectionStringResolver.DatabaseName("Server=localhost;Database=Db"));
    }
}
