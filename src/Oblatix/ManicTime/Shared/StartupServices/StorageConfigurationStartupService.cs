using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.DocumentDb;
using Oblatix.ManicTime.Shared.Logging;

namespace Oblatix.ManicTime.Shared.StartupServices;

/// <summary>
/// Opens the document storage that the settings name ("storage.provider"), or the default one.
/// SQLite is the only provider there is.
/// </summary>
public class StorageConfigurationStartupService(GlobalAppSettings appSettings, DocumentDatabase documentDatabase) : IStartupService
{
    public static string DefaultProviderName { get; set; }

    public async Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
    {
        var providerName = appSettings.GetSnapshot().Get<string>("storage.provider") ?? DefaultProviderName;
        if (providerName != "SQLite")
            throw new NotSupportedException("Storage provider is not supported: " + providerName);

        await documentDatabase.EnsureCreatedAsync(cancellationToken).ConfigureAwait(false);
        ApplicationLog.WriteInfo("Storage provider: {0}", providerName);
        return StartupServiceStartResult.Instant;
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
