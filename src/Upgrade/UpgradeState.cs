namespace Syrilio.Upgrade;

/// <summary>
/// Shared run state of the background upgrader, written by its task and read from request threads.
/// </summary>
public sealed class UpgradeState
{
    /// <summary>
    /// volatile makes writes from the background task visible to request threads without a lock.
    /// </summary>
    private volatile bool _running;

    public bool IsRunning { get => _running; set => _running = value; }
}
