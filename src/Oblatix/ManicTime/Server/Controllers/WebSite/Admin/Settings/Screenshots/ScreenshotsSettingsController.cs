/*
 * Serves the admin screenshot settings at ui-api/screenshotsSettings. A GET returns the current
 * global screenshot settings and a POST saves new ones, both after asserting
 * EditScreenshotsSettings on the caller's token. When the authentication type is OpenIdConnect,
 * the GET exposes only the enabled flag and the POST changes nothing. Reads come from a settings
 * snapshot. Writes open a global-scope updater, set values on it and commit it.
 */
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Screenshots.Settings;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.Screenshots;

[Route("ui-api/screenshotsSettings")]
[Authorize]
public class ScreenshotsSettingsController : Controller
{
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
    private readonly IGlobalAppSettingsSnapshot _appSettingsSnapshot;
    private readonly GlobalAppSettings _globalAppSettings;

    public ScreenshotsSettingsController(IAuthorizationTokenAccessor authorizationTokenAccessor, IGlobalAppSettingsSnapshot appSettingsSnapshot, GlobalAppSettings globalAppSettings)
    {
        _authorizationTokenAccessor = authorizationTokenAccessor;
        _appSettingsSnapshot = appSettingsSnapshot;
        _globalAppSettings = globalAppSettings;
    }

    [HttpGet]
    [Route("")]
    public ScreenshotsSettingsViewModel GetScreenshotsSettings(CancellationToken cancellationToken)
    {
        // The GET takes a fresh snapshot from GlobalAppSettings, while the POST reads the
        // authentication type from the injected IGlobalAppSettingsSnapshot.
        var appSettings = _globalAppSettings.GetSnapshot();
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditScreenshotsSettings);
        var settings = appSettings.GetScreenshotsSettings();
        var authenticationType = appSettings.AuthenticationType();
        // Any authentication type other than OpenIdConnect gets the full settings, including
        // retention days and directory.
        if (authenticationType != "OpenIdConnect")
        {
            return new ScreenshotsSettingsViewModel
            {
                Enabled = settings.Enabled,
                KeepDays = settings.KeepDays,
                Dir = settings.Dir
            };
        }
        // Under OpenIdConnect, Dir and KeepDays are left at null in the response.
        return new ScreenshotsSettingsViewModel
        {
            Enabled = settings.Enabled
        };
    }

    [HttpPost]
    [Route("")]
    public async Task SaveScreenshotsSettings(bool screenshotsEnabled, string path, bool isPathDefault, int? daysLimitValue)
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditScreenshotsSettings);
        var authenticationType = _appSettingsSnapshot.AuthenticationType();
        // Under OpenIdConnect the request returns without touching any setting.
        if (authenticationType != "OpenIdConnect")
        {
            if (screenshotsEnabled)
            {
                // The updater is disposed when this block ends, after CommitAsync has run.
                using var settingsUpdater = await _globalAppSettings.GetUpdaterForGlobalScopeAsync();
                // With isPathDefault true the posted path is discarded and null is stored for the
                // directory. For example, true with path D:\shots still stores null.
                // daysLimitValue is passed through unchanged, including null.
                settingsUpdater.SetScreenshotsSettings(new ScreenshotsSettings(true, isPathDefault ? null : path, null, daysLimitValue, true));
                await settingsUpdater.CommitAsync();
            }
            else
            {
                using var settingsUpdater = await _globalAppSettings.GetUpdaterForGlobalScopeAsync();
                // Disabling calls only SetScreenshotsEnabled, so path and day limit are not part
                // of this update.
                settingsUpdater.SetScreenshotsEnabled(screenshotsEnabled);
                await settingsUpdater.CommitAsync();
            }
        }
    }
}
