namespace Oblatix.ManicTime.Shared.Teams;

/// <summary>
/// A team and its members; changes give a new team.
/// </summary>
public record Team(int Id, string Name, TeamMember[] Members)
{
    public Team RemoveMember(int userId) => this with { Members = Members.Where(m => m.UserId != userId).ToArray() };
}

/// <summary>
/// A membership; one with an environment holds only there.
/// </summary>
public record TeamMember(int UserId, string? EnvironmentId = null);

public record TeamSaved(Team Team);
