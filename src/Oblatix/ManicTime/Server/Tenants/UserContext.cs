using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.Settings;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Tenants;

/// <summary>
/// The user, rights and settings scope that work runs under when it is not a web request of that
/// user. <see cref="Current"/> flows with the async calls of the flow that set it.
/// </summary>
public record UserContext(ServerUser User, AuthorizationToken AuthorizationToken, SettingsScope SettingsScope)
{
    private static readonly AsyncLocal<UserContext?> CurrentContext = new();

    public static UserContext? Current
    {
        get => CurrentContext.Value;
        internal set => CurrentContext.Value = value;
    }
}
