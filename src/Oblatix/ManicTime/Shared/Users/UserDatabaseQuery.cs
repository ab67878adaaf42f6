/*
 * A filter applied in memory to every stored user; each With method returns a copy, so the shared
 * All instance is never changed.
 */
namespace Oblatix.ManicTime.Shared.Users;

/// <summary>
/// Which users to read. All holds archived users and leaves deleted ones out unless asked for.
/// </summary>
public record UserDatabaseQuery
{
    public static UserDatabaseQuery All { get; } = new() { IncludeArchived = true };

    public IReadOnlyCollection<int>? UserIds { get; init; }
    public string? UserType { get; init; }
    public string? UserKey { get; init; }
    public bool IncludeArchived { get; init; }
    public bool IncludeMarkedAsDeleted { get; init; }

    public UserDatabaseQuery WithUserId(int userId) => WithUserIds(userId);

    public UserDatabaseQuery WithUserIds(params int[] userIds) => this with { UserIds = userIds };

    public UserDatabaseQuery WithUserTypeAndKey(string userType, string userKey) =>
        this with { UserType = userType, UserKey = userKey };

    /// <summary>
    /// A null filter matches anything, and the key is compared ignoring case. For example, a query
    /// with UserKey "ann" matches a stored "Ann". A deleted user is skipped unless
    /// IncludeMarkedAsDeleted is set, even when its id is listed.
    /// </summary>
    public bool Matches(ServerUser user) =>
        (UserIds == null || UserIds.Contains(user.UserId)) &&
        (UserType == null || user.UserType == UserType) &&
        (UserKey == null || string.Equals(user.UserKey, UserKey, StringComparison.OrdinalIgnoreCase)) &&
        (IncludeArchived || !user.Archived) &&
        (IncludeMarkedAsDeleted || !user.Deleted);
}
