using System.Reactive.Subjects;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using Autofac;
using Autofac.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Mvc;
using Oblatix.ManicTime.Server.ActiveDirectory;
using Oblatix.ManicTime.Server.Logging;
using Oblatix.ManicTime.Server.PrimaryTeams;
using Oblatix.ManicTime.Server.ProductivityAndCategories.AutomaticCategoryAssignment.WebCat.ApiKeyProvider;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Teams;

namespace Oblatix.ManicTime.Server.Configuration;

/// <summary>
/// Builds the container: every class of the program as a single instance, as itself and as its
/// interfaces (Windows-only classes only on Windows), then the registrations that need more than that.
/// </summary>
public class AutofacConfigurator(GlobalAppSettings appSettings, ServerStartupArguments startupArguments)
{
    public IServiceProvider Configure()
    {
        var services = new ServiceCollection();
        services.AddLogging(l => l.AddProvider(new FileLoggerProvider(() => ApplicationLog.Writer)));
        services.AddHttpContextAccessor();

        var builder = new ContainerBuilder();
        builder.Populate(services);

        builder.RegisterAssemblyTypes(typeof(AutofacConfigurator).Assembly)
            .Where(IsService)
            .AsSelf()
            .AsImplementedInterfaces()
            .SingleInstance();

        // One WebCat key provider: the settings key when multitenant, else the licence or daily signature.
        if (appSettings.GetSnapshot().MultitenancyEnabled())
            builder.RegisterType<CloudWebCatApiKeyProvider>().As<IWebCatApiKeyProvider>().SingleInstance();
        else
            builder.RegisterType<Md5ApiKeyProvider>().As<IWebCatApiKeyProvider>().SingleInstance();

        builder.RegisterInstance(appSettings);
        builder.RegisterInstance(startupArguments);
        builder.Register(c => c.Resolve<GlobalAppSettings>().GetSnapshot()).As<IGlobalAppSettingsSnapshot>();
        // One subject: team saves go in as its observer and come out to every subscriber of the observable.
        builder.RegisterInstance(new Subject<TeamSaved>()).As<IObservable<TeamSaved>>().As<IObserver<TeamSaved>>();
        builder.RegisterActiveDirectory();
        builder.RegisterPrimaryTeams();

        IContainer? container = null;
        builder.Register(_ => container!).As<IContainer>().ExternallyOwned();
        container = builder.Build();
        return new AutofacServiceProvider(container);
    }

    private static bool IsService(Type type) =>
        type is { IsClass: true, IsAbstract: false, IsGenericTypeDefinition: false } &&
        !type.IsNested &&
        !type.IsDefined(typeof(CompilerGeneratedAttribute), false) &&
        !typeof(Exception).IsAssignableFrom(type) &&
        !typeof(ControllerBase).IsAssignableFrom(type) &&
        !typeof(Attribute).IsAssignableFrom(type) &&
        !typeof(ILoggerProvider).IsAssignableFrom(type) &&
        !typeof(IWebCatApiKeyProvider).IsAssignableFrom(type) &&
        (OperatingSystem.IsWindows() || !type.GetCustomAttributes<SupportedOSPlatformAttribute>().Any(a => a.PlatformName.StartsWith("windows"))) &&
        type.GetConstructors().Length > 0;
}
