using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.Host.WindowsService;

/// <summary>
/// The Windows service's name comes from the "ServiceName" setting.
/// </summary>
public static class WindowsServiceHelper
{
    public static string ServiceName { get; private set; } = "TimeServer";

    public static void Initialize(GlobalAppSettings appSettings) =>
        ServiceName = appSettings.GetSnapshot().Get<string>("ServiceName") ?? ServiceName;
}
