using Oblatix.ManicTime.Shared.DocumentDb;

namespace Oblatix.ManicTime.Shared.Teams;

/// <summary>
/// Teams in the "teams" collection. Every save is published as a <see cref="TeamSaved"/>.
/// </summary>
public class TeamDatabase(DocumentDatabase documentDatabase, IObserver<TeamSaved> teamSaved)
{
    private const string Collection = "teams";

    public Task<Team[]> GetAllAsync(CancellationToken cancellationToken) =>
        documentDatabase.GetAllAsync<Team>(Collection, cancellationToken);

    /// <summary>
    /// A team with Id 0 gets the next free id.
    /// </summary>
    public async Task<Team> SaveAsync(Team team, CancellationToken cancellationToken)
    {
        if (team.Id == 0)
            team = team with { Id = await documentDatabase.NextIdAsync(Collection, cancellationToken).ConfigureAwait(false) };

        await documentDatabase.SaveAsync(Collection, team.Id.ToString(), team, cancellationToken).ConfigureAwait(false);
        teamSaved.OnNext(new TeamSaved(team));
        return team;
    }
}
