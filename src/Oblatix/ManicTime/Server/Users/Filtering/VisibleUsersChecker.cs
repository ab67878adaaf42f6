using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Teams;
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users.Filtering;

/// <summary>
/// Limits users to those the current user may see: everyone with ViewUsers, otherwise self plus
/// authorized team members.
/// </summary>
public class VisibleUsersChecker
{
    private readonly IUserAccessor _userAccessor;
    private readonly IUserDatabase _userDatabase;
    private readonly IMultitenancySettings _multitenancySettings;
    private readonly TeamMembersChecker _teamMembersChecker;
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;

    public VisibleUsersChecker(
        IAuthorizationTokenAccessor authorizationTokenAccessor,
        IUserAccessor userAccessor,
        IUserDatabase userDatabase,
        IMultitenancySettings multitenancySettings,
        TeamMembersChecker teamMembersChecker)
    {
        _authorizationTokenAccessor = authorizationTokenAccessor;
        _userAccessor = userAccessor;
        _userDatabase = userDatabase;
        _multitenancySettings = multitenancySettings;
        _teamMembersChecker = teamMembersChecker;
    }

    public async Task<ServerUser[]> GetAllUsersVisibleToCurrentUserAsync(
        CancellationToken cancellationToken = default)
    {
        return await this
            .GetUsersVisibleToCurrentUserAsync(null, cancellationToken)
            .ConfigureAwait(false);
    }

    public async Task<ServerUser[]> GetUsersVisibleToCurrentUserAsync(
        int[]? userIdsToCheck,
        CancellationToken cancellationToken = default)
    {
        // Null means all users; an empty array means none and is answered without any lookup.
        if (userIdsToCheck?.Length == 0)
        {
            return Array.Empty<ServerUser>();
        }

        // With multitenancy, only the current user is ever visible, whatever permissions the token
        // holds.
        if (_multitenancySettings.Enabled)
        {
            return userIdsToCheck == null || userIdsToCheck.Contains(_userAccessor.User.UserId)
                ? new[] { _userAccessor.User }
                : Array.Empty<ServerUser>();
        }

        // Asking only about oneself skips the database and the permission checks.
        if (userIdsToCheck?.Length == 1 && userIdsToCheck[0] == _userAccessor.User.UserId)
        {
            return new[] { _userAccessor.User };
        }

        var users = userIdsToCheck == null
            ? await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false)
            : await _userDatabase.GetUsersAsync(cancellationToken, userIdsToCheck).ConfigureAwait(false);

        // Global ViewUsers returns every requested user the database found.
        if (_authorizationTokenAccessor.Token.IsAuthorized(Operation.ViewUsers))
        {
            return users;
        }

        var teamMembersCurrentUserIsAuthorized = await _teamMembersChecker
            .GetOtherTeamMembersCurrentUserIsAuthorizedAsync(Operation.ViewUsers, cancellationToken)
            .ConfigureAwait(false);
        // The current user is always kept, even without any team authorization.
        var returnUserIds = teamMembersCurrentUserIsAuthorized
            .Select(a => a.UserId)
            .Append(_userAccessor.User.UserId)
            .ToHashSet();

        // Requested ids that are missing from the database or not visible are dropped without
        // error.
        return users.Where(a => returnUserIds.Contains(a.UserId)).ToArray();
    }
}
