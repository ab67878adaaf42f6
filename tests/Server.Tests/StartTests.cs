/*
 * Checks how the server starts and stops. An in-process start answers HTTP and logs start, stop
 * and any sampling options. A separate dotnet process stops on SIGINT or SIGTERM and writes the
 * matching log lines. StartupServiceController stops waiting for a service that outlives the stop
 * timeout.
 */
using System.Diagnostics;
using System.Net;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Server.ActiveDirectory;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.StartupServices;

namespace Server.Tests;

public class StartTests
{
    [Theory]
    [InlineData(null)]
    [InlineData("50")]
    public async Task StartAnswersHttpAndLogsStartStopAndSampling(string? samplingPercentage)
    {
        // Sampling options are passed as configuration arguments, and index 0 binds the first
        // entry of ExcludedCategories.
        using var server = samplingPercentage == null
            ? new TestServer()
            : new TestServer($"--AppInsights:Sampling:Percentage={samplingPercentage}", "--AppInsights:Sampling:ExcludedCategories:0=Oblatix");
        var client = server.Start();

        // A 404 at the root is taken as proof that the server is answering requests.
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/")).StatusCode);
        Assert.True(Directory.Exists(Path.Combine(server.Dir, "data")));
        // When not running on Windows, the Active Directory API is expected to be absent from the
        // container.
        if (!OperatingSystem.IsWindows())
            Assert.Null(server.Container.GetService(typeof(IActiveDirectoryApi)));

        server.Stop();
        Assert.Contains("Server started on " + server.Url, server.Log);
        Assert.Contains("Stopping server (test)", server.Log);
        // The sampling line appears only when a percentage is given, and 50 is logged as 50.0 in
        // the serialized options.
        if (samplingPercentage == null)
            Assert.DoesNotContain("Sampling enabled", server.Log);
        else
            Assert.Contains("Sampling enabled: {\"Percentage\":50.0,\"ExcludedTypes\":null,\"ExcludedCategories\":[\"Oblatix\"]", server.Log);
    }

    [Theory]
    [InlineData("INT", "Text")]
    [InlineData("TERM", "Json")]
    public async Task ProcessStopsOnSignalWithTheStoppedLine(string signal, string consoleOutput)
    {
        using var server = new TestServer();
        // Runs Server.dll from the test output directory with the arguments TestServer computed,
        // so the data folder, log folder and port match server.Dir and server.Url.
        var start = new ProcessStartInfo("dotnet", ["Server.dll", .. server.Args, "--ConsoleOutput=" + consoleOutput])
        {
            RedirectStandardOutput = true,
            WorkingDirectory = AppContext.BaseDirectory
        };
        using var process = Process.Start(start)!;
        var lines = new List<string>();
        // Reads stdout until a line contains "started.". If the process ends first, ReadLineAsync
        // returns null and the loop ends.
        while (await process.StandardOutput.ReadLineAsync() is { } line)
        {
            lines.Add(line);
            if (line.Contains("started."))
                break;
        }

        using var client = server.NewClient();
        // Polls the root up to 100 times, 100 ms apart (about 10 seconds), until it answers 404.
        for (var i = 0; i < 100 && !(await TryGetAsync(client)); i++)
            await Task.Delay(100);
        Assert.True(await TryGetAsync(client));
        // The signal is sent with the kill command. Output written after the signal is read to the
        // end and split into non-empty lines.
        Process.Start("kill", ["-" + signal, process.Id.ToString()])!.WaitForExit();
        lines.AddRange((await process.StandardOutput.ReadToEndAsync()).Split('\n', StringSplitOptions.RemoveEmptyEntries));
        Assert.True(process.WaitForExit(30_000));

        Assert.Contains(lines, l => l.Contains("stopped."));
        // Each TestServer uses a new temp folder, so the first console line is expected to report
        // that directory being created.
        Assert.Contains("Creating directory", lines[0]);
        if (consoleOutput == "Json")
            Assert.All(lines, l => Assert.Equal("Info", JObject.Parse(l)["Type"]!.ToString()));
        Assert.Contains(signal == "INT" ? "Stopping server (Ctrl+C)" : "Stopping server (SIGTERM)", server.Log);
        Assert.Contains("Application stopped.", server.Log);
    }

    private static async Task<bool> TryGetAsync(HttpClient client)
    {
        try
        {
            // While the process is still starting, a connection error counts as not ready instead
            // of failing the test.
            return (await client.GetAsync("/")).StatusCode == HttpStatusCode.NotFound;
        }
        catch (HttpRequestException)
        {
            return false;
        }
    }

    [Fact]
    public async Task StopGivesUpOnServicesThatOutliveTheTimeout()
    {
        using var server = new TestServer();
        // The slow service ignores cancellation and never finishes stopping, while the quick one
        // finishes at once.
        var slow = new Service(Timeout.InfiniteTimeSpan);
        var quick = new Service(TimeSpan.Zero);
        var controller = new StartupServiceController([slow, quick]);
        await controller.StartAllServicesAsync(CancellationToken.None);

        var watch = Stopwatch.StartNew();
        await controller.StopAllServicesAsync(TimeSpan.FromMilliseconds(200), CancellationToken.None);

        // With a 200 ms timeout the elapsed time must be at least 150 ms, which allows for timer
        // slack, and far below the slow service's endless stop.
        Assert.InRange(watch.Elapsed, TimeSpan.FromMilliseconds(150), TimeSpan.FromSeconds(5));
        // Even the abandoned slow service receives a stop token that is cancelled by the time the
        // controller gives up.
        Assert.True(slow.Started && quick.Stopped && slow.StopToken.IsCancellationRequested);
        Assert.Contains("did not stop within", server.Log);
    }

    /// <summary>
    /// A fake startup service that records start, stop and the stop token in public fields for the
    /// assertions.
    /// </summary>
    private class Service(TimeSpan stopTime) : IStartupService
    {
        public bool Started, Stopped;
        public CancellationToken StopToken;

        public Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
        {
            Started = true;
            return Task.FromResult(StartupServiceStartResult.Instant);
        }

        public async Task StopAsync(CancellationToken cancellationToken)
        {
            StopToken = cancellationToken;
            // In the infinite case the delay uses CancellationToken.None, so cancelling the stop
            // token cannot end it and the service really outlives the timeout.
            await Task.Delay(stopTime, stopTime == Timeout.InfiniteTimeSpan ? CancellationToken.None : cancellationToken);
            Stopped = true;
        }
    }
}
