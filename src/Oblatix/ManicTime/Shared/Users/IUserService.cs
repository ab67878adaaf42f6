namespace Oblatix.ManicTime.Shared.Users;

public interface IUserService
{
    Task<Dictionary<int, IReadOnlySet<ServerUserOperation>>> GetAllowedOperationsForUsersAsync(int currentUserId, IEnumerable<ServerUser> users, CancellationToken cancellationToken = default);
}

/// <summary>
/// The stored user; <see cref="Existing"/> is false when the call created it.
/// </summary>
public record GetOrCreateUserResult(ServerUser ServerUser, bool Existing);
