namespace Oblatix.ManicTime.Shared.StartupServices;

public interface IStartupService
{
    Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken);

    Task StopAsync(CancellationToken cancellationToken);
}

public sealed class StartupServiceStartResult
{
    /// <summary>
    /// The service has started by the time StartAsync returns.
    /// </summary>
    public static StartupServiceStartResult Instant { get; } = new();
}
