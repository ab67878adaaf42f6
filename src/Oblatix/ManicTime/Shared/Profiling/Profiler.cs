/*
 * Records, for each task name, how many times a task was timed and its total elapsed time, in a
 * concurrent dictionary shared by all threads. Task and NewTask start a stopwatch, and disposing
 * the result adds one count and that elapsed time. ProfilerController.Stop logs the application
 * time and each total in name order, then clears the totals.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using Oblatix.ManicTime.Shared.Logging;

namespace Oblatix.ManicTime.Shared.Profiling;

/// <summary>
/// Counts and times named tasks; ProfilerController.Stop writes the totals to the log.
/// </summary>
public static class Profiler
{
    internal static readonly ConcurrentDictionary<string, (int Count, TimeSpan Elapsed)> Totals = new();

    public static IDisposable Task(string name) => new ProfilerTask(name);

    public static IDisposable NewTask(string name, object? parent) => new ProfilerTask(name);

    private sealed class ProfilerTask(string name) : IDisposable
    {
        private readonly Stopwatch _stopwatch = Stopwatch.StartNew();

        public void Dispose() =>
            Totals.AddOrUpdate(name, (1, _stopwatch.Elapsed), (_, t) => (t.Count + 1, t.Elapsed + _stopwatch.Elapsed));
    }
}

public static class ProfilerController
{
    public static void Stop(Func<TimeSpan> getAppTime)
    {
        ApplicationLog.WriteInfo("Profiler: application time {0}", getAppTime());
        foreach (var (name, total) in Profiler.Totals.OrderBy(t => t.Key))
            ApplicationLog.WriteInfo("Profiler: {0} x{1} {2} ms", name, total.Count, (long)total.Elapsed.TotalMilliseconds);
        Profiler.Totals.Clear();
    }
}
