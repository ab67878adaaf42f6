using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.Web;

/// <summary>
/// The folder the web host serves its content from: the binary's folder unless "ContentRoot" names another.
/// </summary>
public static class FileServer
{
    public static string ContentRoot { get; private set; } = AppContext.BaseDirectory;

    public static void Initialize(GlobalAppSettings appSettings) =>
        ContentRoot = Path.GetFullPath(appSettings.GetSnapshot().Get<string>("ContentRoot") ?? AppContext.BaseDirectory, AppContext.BaseDirectory);
}
