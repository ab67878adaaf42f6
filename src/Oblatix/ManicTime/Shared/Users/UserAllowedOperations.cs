namespace Oblatix.ManicTime.Shared.Users;

/// <summary>
/// What the current user may do to another user in the users administration.
/// </summary>
public enum ServerUserOperation
{
    EditEmail,
    EditPassword,
    Archive,
    Unarchive,
    Delete
}

/// <summary>
/// The rules: e-mail and password are kept by the server only for ManicTime users under ManicTime
/// authentication; nobody archives or deletes himself; an archived user comes back only while the
/// active users are below the licence limit.
/// </summary>
public class UserAllowedOperationsBuilder(string authenticationType, int currentUserId, bool isUserCountBelowLicenseLimit)
{
    public IReadOnlySet<ServerUserOperation> Build(ServerUser user)
    {
        var operations = new HashSet<ServerUserOperation>();
        if (authenticationType == ServerUser.ClassNames.ManicTimeUser && user.UserType == ServerUser.ClassNames.ManicTimeUser)
        {
            operations.Add(ServerUserOperation.EditEmail);
            operations.Add(ServerUserOperation.EditPassword);
        }

        if (user.UserId != currentUserId)
        {
            operations.Add(ServerUserOperation.Delete);
            if (!user.Archived)
                operations.Add(ServerUserOperation.Archive);
        }

        if (user.Archived && isUserCountBelowLicenseLimit)
            operations.Add(ServerUserOperation.Unarchive);

        return operations;
    }
}

public class UsersAllowedOperationsBuilder(UserAllowedOperationsBuilder userAllowedOperationsBuilder)
{
    public IReadOnlySet<ServerUserOperation> GetUserAllowedOperations(ServerUser user) => userAllowedOperationsBuilder.Build(user);
}
