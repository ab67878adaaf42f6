using System.Runtime.CompilerServices;
using Autofac;
using Autofac.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Mvc;
using Oblatix.ManicTime.Server.Logging;
using Oblatix.ManicTime.Server.ProductivityAndCategories.AutomaticCategoryAssignment.WebCat.ApiKeyProvider;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Logging;

namespace Oblatix.ManicTime.Server.Configuration;

/// <summary>
/// Builds the container: every class of the program as a single instance, as itself and as its
/// interfaces, then the registrations that need more than that.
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
        type.GetConstructors().Length > 0;
}
