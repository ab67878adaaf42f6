/*
 * Serves the WebCat API key from global app settings, reading it lazily and caching it until
 * settings change. The settings subscription only marks the cache stale; the next
 * GetHashedApiKeyAsync rereads the automaticCategoryAssignment.apiKey value under the same lock,
 * logs if it differs from the last read, and clears the flag. Dispose ends the subscription.
 */
using Oblatix.ManicTime.Shared.AppSettings;
using Microsoft.Extensions.Logging;

namespace Oblatix.ManicTime.Server.ProductivityAndCategories.AutomaticCategoryAssignment.WebCat.ApiKeyProvider;

public class CloudWebCatApiKeyProvider : IWebCatApiKeyProvider, IDisposable
{
    private readonly GlobalAppSettings _appSettings;
    private readonly ILogger<CloudWebCatApiKeyProvider> _logger;
    private readonly IDisposable _appSettingsSubscription;
    private readonly object _syncRoot = new();
    
    private string? _apiKey;
    /// <summary>
    /// Starts true so the first call reads the settings.
    /// </summary>
    private bool _refreshApiKey = true;

    public CloudWebCatApiKeyProvider(GlobalAppSettings appSettings, ILogger<CloudWebCatApiKeyProvider> logger)
    {
        _appSettings = appSettings;
        _logger = logger;
        _appSettingsSubscription = _appSettings.Subscribe(OnAppSettingsChanged);
    }

    public Task<string?> GetHashedApiKeyAsync()
    {
        lock (_syncRoot)
        {
            if (_refreshApiKey)
            {
                var previousApiKey = _apiKey;
                _apiKey = _appSettings
                    .GetSnapshot()
                    .Get<string>("automaticCategoryAssignment.apiKey");

                // Comparison is with the last read, starting from null: a first read of an empty
                // string logs "not set", while any other changed value, including null, logs "has
                // been set".
                if (_apiKey != previousApiKey)
                    _logger.LogInformation(_apiKey == string.Empty ? "WebCat API key is not set" : "WebCat API key has been set");

                _refreshApiKey = false;
            }

            return Task.FromResult(_apiKey);
        }
    }

    public void Dispose()
    {
        _appSettingsSubscription.Dispose();
    }

    private void OnAppSettingsChanged(IGlobalAppSettingsSnapshot a)
    {
        lock (_syncRoot)
        {
            _refreshApiKey = true;
        }
    }
}
