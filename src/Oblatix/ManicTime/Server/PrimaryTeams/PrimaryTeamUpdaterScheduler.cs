using Microsoft.Extensions.Logging;

namespace Oblatix.ManicTime.Server.PrimaryTeams;

/// <summary>
/// Runs the primary team updater once after a delay. Calls that come while a run is pending fold
/// into it; a call during a run schedules one more run after it.
/// </summary>
public class PrimaryTeamUpdaterScheduler(PrimaryTeamUpdater primaryTeamUpdater, ILogger<PrimaryTeamUpdaterScheduler> logger)
{
    private readonly object _syncRoot = new();
    private CancellationTokenSource? _pending;
    private Task _running = Task.CompletedTask;
    private bool _stopped;

    public void Schedule(TimeSpan delay)
    {
        lock (_syncRoot)
        {
            if (_stopped || _pending != null)
                return;

            _pending = new CancellationTokenSource();
            _running = RunAsync(_running, delay, _pending);
        }
    }

    /// <summary>
    /// Cancels a pending run and waits for a running one.
    /// </summary>
    public Task StopAsync()
    {
        lock (_syncRoot)
        {
            _stopped = true;
            _pending?.Cancel();
            return _running;
        }
    }

    private async Task RunAsync(Task previousRun, TimeSpan delay, CancellationTokenSource pending)
    {
        try
        {
            await Task.Delay(delay, pending.Token).ConfigureAwait(false);
            await previousRun.ConfigureAwait(false);
            lock (_syncRoot)
            {
                pending.Token.ThrowIfCancellationRequested();
                _pending = null;
            }

            await primaryTeamUpdater.UpdateAsync(CancellationToken.None).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Primary team update failed.");
        }
    }
}
