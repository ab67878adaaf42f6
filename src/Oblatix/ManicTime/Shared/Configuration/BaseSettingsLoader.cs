using Microsoft.Extensions.Configuration;

namespace Oblatix.ManicTime.Shared.Configuration;

/// <summary>
/// Base settings: appsettings.json beside the binary, overridden by "--Key=value" arguments.
/// </summary>
public static class BaseSettingsLoader
{
    public static IConfigurationRoot Load(string[] args) =>
        new ConfigurationBuilder()
            .AddJsonFile(Path.Combine(AppContext.BaseDirectory, "appsettings.json"), optional: true)
            .AddCommandLine(args)
            .Build();
}
