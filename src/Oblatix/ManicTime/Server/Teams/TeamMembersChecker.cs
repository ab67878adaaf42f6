using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.Teams;

namespace Oblatix.ManicTime.Server.Teams;

public class TeamMembersChecker(IUserAccessor userAccessor, IAuthorizationTokenAccessor authorizationTokenAccessor, TeamDatabase teamDatabase)
{
    /// <summary>
    /// The other members of the current user's teams when its token holds the operation; none
    /// otherwise (rights are held for the whole server, not per team).
    /// </summary>
    public async Task<TeamMember[]> GetOtherTeamMembersCurrentUserIsAuthorizedAsync(Operation operation, CancellationToken cancellationToken)
    {
        if (!authorizationTokenAccessor.Token.IsAuthorized(operation))
            return [];

        var userId = userAccessor.User.UserId;
        return (await teamDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false))
            .Where(team => team.Members.Any(member => member.UserId == userId))
            .SelectMany(team => team.Members)
            .Where(member => member.UserId != userId)
            .DistinctBy(member => member.UserId)
            .ToArray();
    }
}
