using System.Reflection;
using Autofac;
using Oblatix.ManicTime.Server.AppInsights;
using Oblatix.ManicTime.Server.Authentication.ManicTime;
using Oblatix.ManicTime.Server.Exceptions;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Ui;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Server.Shell;

/// <summary>
/// ASP.NET's services and pipeline.
/// </summary>
public class Startup(IConfiguration configuration, IContainer container, Assembly[] additionalControllerAssemblies)
{
    private ManicTimeAuthenticationModule? ManicTimeAuthentication =>
        container.Resolve<GlobalAppSettings>().GetSnapshot().AuthenticationType() == "ManicTime"
            ? container.Resolve<ManicTimeAuthenticationModule>()
            : null;

    public void ConfigureServices(IServiceCollection services)
    {
        var mvc = services.AddControllers(o =>
        {
            o.OutputFormatters.Insert(0, UiRequestJsonOutputFormatter.Default);
            o.Filters.Add<ExceptionStatusFilter>();
        });
        foreach (var assembly in additionalControllerAssemblies)
            mvc.AddApplicationPart(assembly);

        // The keys are set before anything can encrypt.
        container.Resolve<SecuritySettings>().Apply();
        services.AddAutofacDataProtection(container);
        services.AddAuthentication();
        ManicTimeAuthentication?.AddAuthentication(services);
        services.AddAuthorization();
        services.AddApplicationInsightsTelemetry();
        services.Configure<AppInsightsSamplingSettings>(configuration.GetSection("AppInsights:Sampling"));
    }

    public void Configure(IApplicationBuilder app)
    {
        app.UseRouting();
        app.UseAuthentication();
        app.UseUi();
        app.UseAuthorization();
        app.UseEndpoints(endpoints =>
        {
            endpoints.MapControllers();
            ManicTimeAuthentication?.MapEndpoints(endpoints);
        });
        app.ConfigureAppInsights();
    }
}
