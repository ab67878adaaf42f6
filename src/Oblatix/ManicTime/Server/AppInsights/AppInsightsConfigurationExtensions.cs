/*
 * Reads sampling settings from options. When a percentage from 0 to 100 is set, it adds the
 * optional exclusion processor and then Application Insights sampling to the default telemetry
 * sink's processor chain. It then logs the settings in use.
 */
using Microsoft.ApplicationInsights.AspNetCore.Extensions;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.ApplicationInsights.Extensibility;
using Microsoft.ApplicationInsights.Extensibility.Implementation;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Oblatix.ManicTime.Shared;

namespace Oblatix.ManicTime.Server.AppInsights;

public static class AppInsightsConfigurationExtensions
{
    public static IApplicationBuilder ConfigureAppInsights(this IApplicationBuilder app)
    {
        // See: https://docs.microsoft.com/en-us/azure/azure-monitor/app/asp-net-core
        var samplingSettings = app.ApplicationServices.GetService<IOptions<AppInsightsSamplingSettings>>().Value;

        // A null percentage also fails this pattern, so sampling stays off unless a value such as
        // 25 is configured.
        if (samplingSettings.Percentage is >= 0 and <= 100)
        {
            var builder = app.ApplicationServices.GetService<TelemetryConfiguration>().DefaultTelemetrySink.TelemetryProcessorChainBuilder;

            if (samplingSettings.ExcludedCategories != null || samplingSettings.ExcludedMinSeverityLevel != null)
            {
                // Added before sampling, so matching items are already marked when the sampling
                // processor receives them.
                builder.Use(c => new ExtendedSamplingTelemetryProcessor(c, samplingSettings.ExcludedCategories, samplingSettings.ExcludedMinSeverityLevel));
            }

            // Type names are joined into one string, so ["Request", "Exception"] becomes
            // "Request,Exception".
            var excludedTypes = samplingSettings.ExcludedTypes != null ? string.Join(",", samplingSettings.ExcludedTypes) : null;

            builder.UseSampling(samplingSettings.Percentage.Value, excludedTypes, (string) null);
            // The processors added above take effect only once the chain is built.
            builder.Build();

            var logger = app.ApplicationServices.GetService<ILoggerFactory>().CreateLogger(typeof(AppInsightsConfigurationExtensions).FullName);

            logger.LogInformation("Sampling enabled: " + samplingSettings.ToJson());
        }
        
        return app;
    }
}
