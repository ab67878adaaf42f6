using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Shared.Screenshots.Settings;

/// <summary>
/// The "screenshots" setting. No Dir means "&lt;DataDir&gt;/screenshots"; no ProviderName means the default
/// storage provider; no KeepDays means screenshots are kept; Configured tells the settings were saved by an administrator.
/// </summary>
public record ScreenshotsSettings(bool Enabled, string? Dir, string? ProviderName, int? KeepDays, bool Configured);

public static class ScreenshotsSettingsAppSettingsExtensions
{
    private const string Key = "screenshots";

    public static ScreenshotsSettings GetScreenshotsSettings(this IGlobalAppSettingsSnapshot snapshot) =>
        snapshot.Get<ScreenshotsSettings>(Key) ?? new ScreenshotsSettings(false, null, null, null, false);

    public static void SetScreenshotsSettings(this IGlobalAppSettingsUpdater updater, ScreenshotsSettings settings) =>
        updater.Set(Key, settings);

    /// <summary>
    /// Changes only Enabled; the other values are kept.
    /// </summary>
    public static void SetScreenshotsEnabled(this IGlobalAppSettingsUpdater updater, bool enabled) =>
        updater.Set(Key + ".enabled", enabled);

    /// <summary>
    /// The folder screenshots are kept in: Dir, or "screenshots" in the data folder.
    /// </summary>
    public static string ScreenshotsDir(this IGlobalAppSettingsSnapshot snapshot) =>
        snapshot.GetScreenshotsSettings().Dir is { Length: > 0 } dir ? dir : Path.Combine(snapshot.DataDir(), "screenshots");
}
