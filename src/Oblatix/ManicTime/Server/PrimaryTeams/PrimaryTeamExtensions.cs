/*
 * A team can be primary for a user only if they are a member with no EnvironmentId.
 */
using Oblatix.ManicTime.Shared.Teams;

namespace Oblatix.ManicTime.Server.PrimaryTeams;

public static class PrimaryTeamExtensions
{
    public static bool CanBePrimaryTeamForUser(this Team team, int userId) =>
        team.Members.Any(a => a.UserId == userId && a.EnvironmentId == null);
}
