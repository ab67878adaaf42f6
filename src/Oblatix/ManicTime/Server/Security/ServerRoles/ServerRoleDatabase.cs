/*
 * Answers role membership from the global "roles" setting and removes a user from every role.
 * Users are stored as id strings, so both methods compare against userId.ToString().
 */
using Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.Roles;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.Security.ServerRoles;

/// <summary>
/// The server roles of the global "roles" setting; a role's users are user ids.
/// </summary>
public class ServerRoleDatabase(GlobalAppSettings globalAppSettings)
{
    public const string Administrators = "Administrators";
    private const string Key = "roles";

    public bool IsInRole(int userId, string roleId) =>
        (globalAppSettings.GetSnapshot().Get<RoleModel[]>(Key) ?? [])
        .Any(role => role.RoleId == roleId && (role.Users ?? []).Contains(userId.ToString()));

    public async Task RemoveUserFromAllServerRolesAsync(int userId, CancellationToken cancellationToken)
    {
        // The updater holds the settings lock until it is disposed, so this waits behind any other
        // open updater.
        using var updater = await globalAppSettings.GetUpdaterForGlobalScopeAsync(cancellationToken).ConfigureAwait(false);
        var roles = updater.Get<RoleModel[]>(Key);
        var id = userId.ToString();
        // Nothing is written when no role lists the user, so the file is left untouched and
        // subscribers are not notified.
        if (roles == null || !roles.Any(role => role.Users?.Contains(id) == true))
            return;

        // A role whose user list is null keeps null; the other roles lose every entry equal to the
        // id.
        foreach (var role in roles)
            role.Users = role.Users?.Where(user => user != id).ToArray();
        updater.Set(Key, roles);
        await updater.CommitAsync(cancellationToken).ConfigureAwait(false);
    }
}
