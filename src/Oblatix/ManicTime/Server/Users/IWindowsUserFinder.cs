using System.Runtime.Versioning;

namespace Oblatix.ManicTime.Server.Users;

/// <summary>
/// Looks up Windows accounts; called only when the server runs on Windows.
/// </summary>
public interface IWindowsUserFinder
{
    [SupportedOSPlatform("windows")]
    WindowsUser? Find(string username);

    [SupportedOSPlatform("windows")]
    WindowsUser? FindBySecurityId(string securityIdentifier);

    [SupportedOSPlatform("windows")]
    bool TryFindCommonName(string name, out string commonName);
}
