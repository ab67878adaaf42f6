using Microsoft.Extensions.Logging;
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.PrimaryTeams;

/// <summary>
/// Keeps each user's primary team while it can still be one, else takes the first team (lowest
/// id) that can be, else none. Only users whose primary team changes are saved.
/// </summary>
public class PrimaryTeamUpdater(IUserDatabase userDatabase, TeamDatabase teamDatabase, UserService userService,
    ILogger<PrimaryTeamUpdater> logger)
{
    public async Task UpdateAsync(CancellationToken cancellationToken)
    {
        var teams = (await teamDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false)).OrderBy(t => t.Id).ToArray();
        var users = await userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false);
        var changed = 0;

        foreach (var user in users)
        {
            var currentTeam = teams.FirstOrDefault(t => t.Id == user.PrimaryTeamId);
            var primaryTeam = currentTeam != null && currentTeam.CanBePrimaryTeamForUser(user.UserId)
                ? currentTeam
                : teams.FirstOrDefault(t => t.CanBePrimaryTeamForUser(user.UserId));

            if (primaryTeam?.Id != user.PrimaryTeamId)
            {
                await userService.SetPrimaryTeamAsync(user.UserId, primaryTeam?.Id, cancellationToken).ConfigureAwait(false);
                changed++;
            }
        }

        logger.LogInformation("Primary teams updated for {Count} users.", changed);
    }
}
