using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Screenshots.Settings;

namespace Oblatix.ManicTime.Server.Screenshots;

/// <summary>
/// Looks after the screenshot files, kept in one folder per user under the screenshots folder.
/// </summary>
public class ScreenshotsDiagnosticsService(GlobalAppSettings appSettings, ILogger<ScreenshotsDiagnosticsService> logger)
{
    public Task DeleteScreenshotsForUserAsync(string userId, CancellationToken cancellationToken)
    {
        var folder = Path.Combine(appSettings.GetSnapshot().ScreenshotsDir(), userId);
        if (Directory.Exists(folder))
        {
            Directory.Delete(folder, true);
            logger.LogInformation("Deleted screenshots of user {UserId} in {Folder}", userId, folder);
        }

        return Task.CompletedTask;
    }
}
