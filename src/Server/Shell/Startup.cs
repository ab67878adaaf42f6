using System.Reflection;
using Autofac;
using Oblatix.ManicTime.Server.AppInsights;
using Oblatix.ManicTime.Server.Ui;

namespace Server.Shell;

/// <summary>
/// ASP.NET's services and pipeline.
/// </summary>
public class Startup(IConfiguration configuration, IContainer container, Assembly[] additionalControllerAssemblies)
{
    public void ConfigureServices(IServiceCollection services)
    {
        var mvc = services.AddControllers(o => o.OutputFormatters.Insert(0, UiRequestJsonOutputFormatter.Default));
        foreach (var assembly in additionalControllerAssemblies)
            mvc.AddApplicationPart(assembly);

        services.AddAuthentication();
        services.AddAuthorization();
        services.AddApplicationInsightsTelemetry();
        services.Configure<AppInsightsSamplingSettings>(configuration.GetSection("AppInsights:Sampling"));
    }

    public void Configure(IApplicationBuilder app)
    {
        app.UseRouting();
        app.UseAuthentication();
        app.UseAuthorization();
        app.UseEndpoints(endpoints => endpoints.MapControllers());
        app.ConfigureAppInsights();
    }
}
