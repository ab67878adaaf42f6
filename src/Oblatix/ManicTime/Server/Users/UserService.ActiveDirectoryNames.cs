using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
    public async Task UpdateNamesFromActiveDirectoryAsync(
        IEnumerable<ServerUser> users,
        CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task("UserService.UpdateNamesFromActiveDirectory");

        // Users are updated one at a time; each directory lookup finishes before the next user
        // starts.
        foreach (var user in users)
        {
            await UpdateNameFromActiveDirectory(user, cancellationToken).ConfigureAwait(false);
        }
    }
}
