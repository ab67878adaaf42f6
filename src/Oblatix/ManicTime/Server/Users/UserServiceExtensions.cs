using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

public static class UserServiceExtensions
{
    public static async Task<IReadOnlySet<ServerUserOperation>> GetAllowedOperationsAsync(
        this IUserService userService,
        ServerUser user,
        int currentUserId,
        CancellationToken cancellationToken = default)
    {
        var results = await userService.GetAllowedOperationsForUsersAsync(currentUserId, new[] { user }, cancellationToken).ConfigureAwait(false);
        // Single throws unless exactly one result comes back, which a one-user batch is expected
        // to give.
        return results.Single().Value;
    }
}
