/*
 * Starts the registered services one after another in registration order, waiting for each before
 * the next. A service goes on a started list once its StartAsync returns. Stopping takes and
 * clears that list under a lock. It then stops all listed services at once, with a token that
 * cancels after the timeout. A failing stop is logged and does not prevent the others from
 * stopping.
 */
using Oblatix.ManicTime.Shared.Logging;

namespace Oblatix.ManicTime.Shared.StartupServices;

/// <summary>
/// Starts every registered startup service in turn, and stops the started ones together.
/// </summary>
public class StartupServiceController
{
    private readonly IStartupService[] _services;
    private readonly List<IStartupService> _started = new();

    public StartupServiceController(IEnumerable<IStartupService> services)
    {
        _services = services.ToArray();
    }

    public async Task StartAllServicesAsync(CancellationToken cancellationToken)
    {
        foreach (var service in _services)
        {
            // Checked before each service, so a cancellation leaves later services unstarted,
            // while earlier ones stay listed to be stopped.
            cancellationToken.ThrowIfCancellationRequested();
            await service.StartAsync(cancellationToken).ConfigureAwait(false);
            // Added only after StartAsync returns, so a service whose start throws is never
            // stopped.
            lock (_started)
                _started.Add(service);
            ApplicationLog.WriteInfo("Started {0}", service.GetType().Name);
        }
    }

    /// <summary>
    /// Each service's token is cancelled when the timeout passes; services still running then are
    /// left behind with a log line.
    /// </summary>
    public async Task StopAllServicesAsync(TimeSpan timeout, CancellationToken cancellationToken)
    {
        IStartupService[] started;
        lock (_started)
        {
            started = _started.ToArray();
            _started.Clear();
        }

        using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        timeoutSource.CancelAfter(timeout);
        var stops = Task.WhenAll(started.Select(s => StopAsync(s, timeoutSource.Token)));
        try
        {
            // WaitAsync throws TimeoutException once the timeout passes, and the unfinished stops
            // keep running without being awaited.
            await stops.WaitAsync(timeout, cancellationToken).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            timeoutSource.Cancel();
            ApplicationLog.WriteInfo("Startup services did not stop within {0}", timeout);
        }
    }

    private static async Task StopAsync(IStartupService service, CancellationToken cancellationToken)
    {
        try
        {
            await service.StopAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            ApplicationLog.WriteError(ex);
        }
    }
}
