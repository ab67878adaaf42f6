using System.Net.Mail;

namespace Oblatix.ManicTime.Shared.Users;

/// <summary>
/// A user that signs in with a username (an e-mail address) and a password. The secrets here are
/// the plain values the client sends; the user service encrypts or hashes them before storing.
/// </summary>
public class ManicTimeUser(string username, string displayName) : IUserSource
{
    public string UserType => ServerUser.ClassNames.ManicTimeUser;

    /// <summary>
    /// The lower-case username, so usernames match whatever their case.
    /// </summary>
    public string UserKey => Username?.ToLowerInvariant();

    public string Username { get; } = username;
    public string DisplayName { get; } = displayName;
    public string? Password { get; init; }
    public string? Token { get; init; }
    public string? CookieSecret { get; init; }
    public string? LockSecret { get; init; }
    public string? PasswordResetSecret { get; init; }
    public DateTime? PasswordResetDate { get; init; }

    public bool ValidateEmail() =>
        MailAddress.TryCreate(Username, out var address) && address.Address == Username;

    public Task<UserDetails> GetUserDetailsAsync(TimeSpan timeout, CancellationToken cancellationToken) =>
        Task.FromResult(new UserDetails(UserType, UserKey, Username, DisplayName));
}
