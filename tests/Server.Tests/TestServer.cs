/*
 * Runs the server inside the test process, on its own temp folder and a free loopback port, with
 * data and logs under that folder. The constructor builds global settings from the arguments and
 * points the application log at a file. Start launches the web host and takes over its service
 * provider; before that, Container builds a provider the way startup does. Parallel test runs are
 * disabled for the whole assembly, and each server calls the static ApplicationLog.Initialize.
 */
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Configuration;
using Oblatix.ManicTime.Shared.Logging;
using Server.Shell;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Server.Tests;

/// <summary>
/// The program as it joins itself, on a temp data folder and a free loopback port.
/// </summary>
internal sealed class TestServer : IDisposable
{
    private WebHostController? _controller;
    private IServiceProvider? _container;

    public TestServer(params string[] args)
    {
        Dir = Path.Combine(Path.GetTempPath(), "server-tests-" + Guid.NewGuid().ToString("N"));
        Url = "http://127.0.0.1:" + FreePort();
        // Arguments passed by a test come after the defaults.
        Args = [$"--DataDir={Dir}/data", $"--LogsDir={Dir}/logs", $"--Url={Url}", .. args];
        Settings = new GlobalAppSettings(BaseSettingsLoader.Load(Args));
        LogWriter = new FileLoggerWriter(Settings.GetSnapshot().LogsDir());
        ApplicationLog.Initialize(LogWriter);
    }

    public string Dir { get; }
    public string Url { get; }
    public string[] Args { get; }
    public GlobalAppSettings Settings { get; }
    public FileLoggerWriter LogWriter { get; }
    /// <summary>
    /// Returns an empty string until the log file exists.
    /// </summary>
    public string Log => File.Exists(LogWriter.FilePath) ? File.ReadAllText(LogWriter.FilePath) : "";

    /// <summary>
    /// The started server's container, or a container built as the start builds it.
    /// </summary>
    public IServiceProvider Container => _container ??=
        AutofacConfiguratorFactory.Create(Settings, new ServerStartupArguments(Args)).Configure();

    public T Get<T>() where T : notnull => (T)Container.GetService(typeof(T))!;

    public HttpClient Start()
    {
        _controller = new WebHostController(Settings, LogWriter, () => TimeSpan.Zero) { StartupArguments = new ServerStartupArguments(Args) };
        _controller.Start(CancellationToken.None);
        // Reads the controller's private _serviceProvider field by reflection. This replaces any
        // container that Get built earlier.
        _container = (IServiceProvider)typeof(WebHostController)
            .GetField("_serviceProvider", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(_controller)!;
        return NewClient();
    }

    /// <summary>
    /// Each client has its own cookie container, so clients sign in separately, and redirects are
    /// returned rather than followed.
    /// </summary>
    public HttpClient NewClient() =>
        new(new HttpClientHandler { UseCookies = true, CookieContainer = new CookieContainer(), AllowAutoRedirect = false }) { BaseAddress = new Uri(Url) };

    public void Stop()
    {
        _controller?.Stop("test");
        _controller = null;
    }

    public void Dispose()
    {
        Stop();
        (_container as IDisposable)?.Dispose();
        // An IOException while deleting the temp folder is ignored.
        try { Directory.Delete(Dir, true); } catch (IOException) { }
    }

    private static int FreePort()
    {
        // Port 0 lets the operating system choose a free port, which is read back from the
        // listener's endpoint.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }
}
