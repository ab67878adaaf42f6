namespace Oblatix.ManicTime.Shared.Users;

/// <summary>
/// Where a user comes from (a ManicTime account, a Windows account): its type and key identify
/// the stored user.
/// </summary>
public interface IUserSource
{
    string UserType { get; }

    string UserKey { get; }

    string Username { get; }

    Task<UserDetails> GetUserDetailsAsync(TimeSpan timeout, CancellationToken cancellationToken);
}

public record UserDetails(string UserType, string UserKey, string Username, string Name);

public class UserNotFoundException : Exception
{
}

public static class UserTypeAndKey
{
    public static string Format(string userType, string userKey) => userType + ":" + userKey;
}
