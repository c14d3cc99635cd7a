/*
 * Runs the upgrade once per host start on a thread-pool task. It opens a DI scope, resolves
 * UpgradeRunner, and runs it only when it reports pending work. UpgradeState.IsRunning stays true
 * from before the check until the task ends, even on early return or failure. Exceptions are
 * logged and not rethrown.
 */
namespace Syrilio.Upgrade;

public sealed class UpgradeBackgroundService : BackgroundService
{
    private readonly IServiceProvider _sp;
    private readonly UpgradeState _state;
    private readonly ILogger<UpgradeBackgroundService> _log;

    public UpgradeBackgroundService(IServiceProvider sp, UpgradeState state, ILogger<UpgradeBackgroundService> log)
    {
        _sp = sp; _state = state; _log = log;
    }

    /// <summary>
    /// stoppingToken only goes to Task.Run, so it does not interrupt a run that has already
    /// started.
    /// </summary>
    protected override Task ExecuteAsync(CancellationToken stoppingToken) => Task.Run(() =>
    {
        _state.IsRunning = true;
        try
        {
            using var scope = _sp.CreateScope();
            var runner = scope.ServiceProvider.GetRequiredService<UpgradeRunner>();
            // Nothing to convert: skip the run.
            if (!runner.HasPendingWork()) return;
            _log.LogInformation("OneWayUpgrader: pending work found — starting conversion");
            runner.Run();
            _log.LogInformation("OneWayUpgrader: conversion run finished");
        }
        catch (Exception ex) { _log.LogError(ex, "OneWayUpgrader: run failed"); }
        finally { _state.IsRunning = false; }
    }, stoppingToken);
}
