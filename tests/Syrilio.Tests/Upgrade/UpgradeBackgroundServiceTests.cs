/*
 * Runs the upgrade background service to completion against a scripted database, once with every
 * command answered by zero and once with nothing scripted. In both cases it asserts that
 * UpgradeState ends not running, that the logged command count is as expected, and that no command
 * uses sp_getapplock.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Syrilio.Config;
using Syrilio.Tests.Support;
using Syrilio.Upgrade;
using Xunit;

namespace Syrilio.Tests.Upgrade;

public class UpgradeBackgroundServiceTests
{
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task Upgrader_runs_only_with_pending_work_and_survives_an_unreachable_database(bool databaseDown)
    {
        var db = new FakeDb();
        // Each command takes one zero, and any zeros left over stay queued unused.
        if (!databaseDown) db.Then(Enumerable.Repeat((object?)0, 40).ToArray());   // no column to convert, nothing pending
        var services = new ServiceCollection().AddLogging()
            .AddSingleton<IDbConnectionFactory>(db).AddSingleton<IConfiguration>(new ConfigurationBuilder().Build())
            .AddScoped<RtfUpgradeRepository>().AddScoped<IDiagramXmlMigrator, DiagramXmlMigrator>().AddScoped<DiagramUpgradeRepository>()
            .AddScoped<ProgressRepository>().AddScoped<IRtfToHtmlConverter, RtfHtmlConverter>().AddScoped<UpgradeRunner>()
            .BuildServiceProvider();
        var state = new UpgradeState();
        var service = new UpgradeBackgroundService(services, state, NullLogger<UpgradeBackgroundService>.Instance);
        await service.StartAsync(CancellationToken.None);
        await service.ExecuteTask!;
        Assert.False(state.IsRunning);
        // With nothing scripted, the first command fails on the empty queue and nothing more runs.
        // Otherwise, one command per RTF category plus one more is logged.
        Assert.Equal(databaseDown ? 1 : UpgradeCatalog.RtfCategories.Count + 1, db.Log.Count);
        Assert.DoesNotContain(db.Log, l => l.Sql.Contains("sp_getapplock"));
    }
}
