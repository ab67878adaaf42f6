/*
 * Groups items by the primary team of their user, dropping items whose team cannot be resolved.
 * The first overload turns a user lookup and team dictionary into a team selector and delegates to
 * the second, which pairs each item with its team, filters nulls and groups.
 */
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.PrimaryTeams;

public static class PrimaryTeamAggregationExtensions
{
    public static IEnumerable<IGrouping<Team, T>> GroupByPrimaryTeam<T>(
        this IEnumerable<T> source,
        Func<T, ServerUser> getUser,
        IReadOnlyDictionary<int, Team> teamById) =>
        source.GroupByPrimaryTeam(
            item =>
            {
                var user = getUser(item);

                // A null user, a missing PrimaryTeamId, or an id absent from teamById all give
                // null, which excludes the item.
                if (user is not null && user.PrimaryTeamId.HasValue)
                    return teamById.GetValueOrDefault(user.PrimaryTeamId.Value);

                return null;
            });

    public static IEnumerable<IGrouping<Team, T>> GroupByPrimaryTeam<T>(
        this IEnumerable<T> source,
        Func<T, Team?> getPrimaryTeam) =>
        source
            .Select(item => new
            {
                Item = item,
                Team = getPrimaryTeam(item)
            })
            .Where(a => a.Team is not null)
            .GroupBy(a => a.Team!, a => a.Item);
}
