/*
 * Builds and runs the ASP.NET Core generic host on Kestrel from the shared settings. Initialize
 * must run before Start, since Start dereferences the host it builds. Stop waits up to 30 seconds
 * for shutdown, and Dispose releases the host. The URL is read once, at construction, from the
 * global snapshot.
 */
using System.Reflection;
using Autofac;
using Autofac.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Logging;

namespace Oblatix.ManicTime.Server.Web;

/// <summary>
/// ASP.NET Core's own host on Kestrel; its services resolve from a child scope of the container.
/// </summary>
public class KestrelWebHost(GlobalAppSettings appSettings, ILifetimeScope lifetimeScope) : IWebHost, IDisposable
{
    private IHost? _host;

    public string Url { get; } = appSettings.GetSnapshot().Url();

    public void Initialize<TStartup>(Assembly[] additionalControllerAssemblies, FileLoggerWriter fileLoggerWriter) where TStartup : class
    {
        // ASP.NET's loggers come from the container's provider, which writes through ApplicationLog.
        ApplicationLog.Initialize(fileLoggerWriter);
        // The startup is created from the container's root provider, not the host's, so its
        // constructor can take container services along with the configuration and the extra
        // controller assemblies.
        var rootServiceProvider = lifetimeScope.Resolve<IServiceProvider>();
        // The settings' base configuration is layered in. Default log providers are cleared, and
        // Microsoft categories are filtered to Warning, except host lifetime messages at
        // Information.
        _host = new HostBuilder()
            .UseServiceProviderFactory(new AutofacChildLifetimeScopeServiceProviderFactory(lifetimeScope))
            .ConfigureAppConfiguration(c => c.AddConfiguration(appSettings.Configuration))
            .ConfigureLogging(l => l.ClearProviders()
                .AddFilter("Microsoft", LogLevel.Warning)
                .AddFilter("Microsoft.Hosting.Lifetime", LogLevel.Information))
            .ConfigureWebHost(web => web
                .UseKestrel()
                .UseUrls(Url)
                .UseContentRoot(FileServer.ContentRoot)
                .UseStartup(context => (TStartup)ActivatorUtilities.CreateInstance(rootServiceProvider, typeof(TStartup), context.Configuration, additionalControllerAssemblies)))
            .Build();
    }

    public bool Start()
    {
        _host!.Start();
        ApplicationLog.WriteInfo("Server started on {0}", Url);
        // Returns true whenever the host's Start returns; host errors surface as exceptions
        // instead.
        return true;
    }

    public void Stop(string reason)
    {
        ApplicationLog.WriteInfo("Stopping server (" + reason + ")...");
        // When Initialize never ran, the host is null and nothing is stopped.
        _host?.StopAsync(TimeSpan.FromSeconds(30)).GetAwaiter().GetResult();
    }

    public void Dispose() => _host?.Dispose();
}
