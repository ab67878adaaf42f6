using Oblatix.ManicTime.Shared.DocumentDb;

namespace Oblatix.ManicTime.Shared.Users;

public interface IUserDatabase
{
    Task<ServerUser[]> GetAsync(UserDatabaseQuery query, CancellationToken cancellationToken);

    /// <summary>
    /// Saves the user, giving it an id on its first save, and returns it as saved.
    /// </summary>
    Task<ServerUser> SaveAsync(ServerUser user, CancellationToken cancellationToken);

    Task DeleteAsync(int userId, CancellationToken cancellationToken);

    /// <summary>
    /// Every user not marked as deleted, archived ones included.
    /// </summary>
    Task<ServerUser[]> GetAllUsersAsync(CancellationToken cancellationToken);

    /// <summary>
    /// The users with the given ids that are not marked as deleted, archived ones included.
    /// </summary>
    Task<ServerUser[]> GetUsersAsync(CancellationToken cancellationToken, params int[] userIds);
}

/// <summary>
/// Users as documents of the "users" collection, keyed by user id.
/// </summary>
public class UserDatabase(DocumentDatabase documentDatabase) : IUserDatabase
{
    private const string Collection = "users";

    public async Task<ServerUser[]> GetAsync(UserDatabaseQuery query, CancellationToken cancellationToken) =>
        (await documentDatabase.GetAllAsync<ServerUser>(Collection, cancellationToken).ConfigureAwait(false))
        .Where(query.Matches)
        .ToArray();

    public async Task<ServerUser> SaveAsync(ServerUser user, CancellationToken cancellationToken)
    {
        if (user.UserId == 0)
            user = user with { UserId = await documentDatabase.NextIdAsync(Collection, cancellationToken).ConfigureAwait(false) };

        await documentDatabase.SaveAsync(Collection, user.UserId.ToString(), user, cancellationToken).ConfigureAwait(false);
        return user;
    }

    public Task DeleteAsync(int userId, CancellationToken cancellationToken) =>
        documentDatabase.DeleteAsync(Collection, userId.ToString(), cancellationToken);

    public Task<ServerUser[]> GetAllUsersAsync(CancellationToken cancellationToken) =>
        GetAsync(UserDatabaseQuery.All, cancellationToken);

    public Task<ServerUser[]> GetUsersAsync(CancellationToken cancellationToken, params int[] userIds) =>
        GetAsync(UserDatabaseQuery.All.WithUserIds(userIds), cancellationToken);
}
