using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Shared.Multitenancy;

/// <summary>
/// The "Multitenancy.Enabled" setting for the files that import this namespace instead of the settings one.
/// </summary>
public static class MultitenancySnapshotExtensions
{
    public static bool MultitenancyEnabled(this IGlobalAppSettingsSnapshot snapshot) =>
        GlobalAppSettingsSnapshotExtensions.MultitenancyEnabled(snapshot);
}
