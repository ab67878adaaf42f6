/*
 * The server's entry point. It loads settings, sets up console and file logging, then either hands
 * the controller to the Windows service host or runs it in the console until Ctrl+C or SIGTERM.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Configuration;
using Oblatix.ManicTime.Shared.ConsoleWriting;
using Oblatix.ManicTime.Shared.Logging;

namespace Server.Shell;

public static class Program
{
    public static void Main(string[] args)
    {
        var appTime = Stopwatch.StartNew();
        var appSettings = new GlobalAppSettings(BaseSettingsLoader.Load(args));
        var snapshot = appSettings.GetSnapshot();
        ConsoleWriter.Initialize(snapshot.Get<string>("ConsoleOutput") == "Json"
            ? new JsonSerializedConsoleWriterOutput()
            : new PlainConsoleWriterOutput());

        var fileLoggerWriter = new FileLoggerWriter(snapshot.LogsDir());
        ApplicationLog.Initialize(fileLoggerWriter);

        var controller = new WebHostController(appSettings, fileLoggerWriter, () => appTime.Elapsed)
        {
            StartupArguments = new ServerStartupArguments(args)
        };

        // ServiceBase.Run blocks until the service stops, so the console stop handling below is
        // skipped.
        if (OperatingSystem.IsWindows() && !Environment.UserInteractive)
        {
            ServiceBase.Run(new WebHostService(controller));
            return;
        }

        var stopReason = new TaskCompletionSource<string>();
        Console.CancelKeyPress += (_, e) =>
        {
            // Cancelling keeps the process alive so the orderly Stop and Shutdown below still run.
            e.Cancel = true;
            stopReason.TrySetResult("Ctrl+C");
        };
        using var sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, context =>
        {
            context.Cancel = true;
            stopReason.TrySetResult("SIGTERM");
        });

        using var cancellationTokenSource = new CancellationTokenSource();
        controller.Start(cancellationTokenSource.Token);

        // This blocks until the first signal arrives. TrySetResult keeps only the first reason if
        // both signals come.
        var reason = stopReason.Task.GetAwaiter().GetResult();
        // The token is cancelled before Stop, so work started with it sees the stop first.
        cancellationTokenSource.Cancel();
        controller.Stop(reason);
        controller.Shutdown();
    }
}
