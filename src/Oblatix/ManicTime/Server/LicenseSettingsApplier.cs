using Oblatix.ManicTime.Server.ClientSettings.Dto;

namespace Oblatix.ManicTime.Server;

/// <summary>
/// The point where licence settings are applied before they are read or handed out. Nothing in this
/// code adds to them, so both leave the settings as stored.
/// </summary>
public static class LicenseSettingsApplier
{
    public static void Apply(LicensingSettingsDto? licensing)
    {
    }

    public static void Apply(DeploymentFileDto? deploymentFile, bool returnedToClient)
    {
    }
}
