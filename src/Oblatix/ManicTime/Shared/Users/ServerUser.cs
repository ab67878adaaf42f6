/*
 * The stored form of a user, changed only through copies made with `with`. CreateNew builds the
 * first version with UserId zero, and every other public method returns a changed copy without
 * saving it. Deactivated, Archived and Deleted are only ever set to true here, since no method
 * clears them. The credential methods all replace the password hash, token and cookie secret
 * together through SetCredentials.
 */
using Newtonsoft.Json;

namespace Oblatix.ManicTime.Shared.Users;

/// <summary>
/// A user as stored in the users collection. Immutable: every change returns a new instance,
/// which the store saves. Secrets (lock, reset, token, cookie) are kept Triple DES encrypted,
/// the password as a salted hash.
/// </summary>
public record ServerUser
{
    /// <summary>
    /// These values are compared against UserType and against the configured authentication type to
    /// decide which users the server keeps e-mail and password for.
    /// </summary>
    public static class ClassNames
    {
        public const string WindowsUser = "Windows";
        public const string ManicTimeUser = "ManicTime";
    }

    /// <summary>
    /// Being private, this constructor lets Newtonsoft.Json rebuild stored users while other code
    /// must go through CreateNew.
    /// </summary>
    [JsonConstructor]
    private ServerUser()
    {
    }

    /// <summary>
    /// Zero until the store saves the user for the first time.
    /// </summary>
    public int UserId { get; init; }
    public string UserType { get; init; }
    public string UserKey { get; init; }
    public string Username { get; init; }
    public string DisplayName { get; init; }
    public string? Password { get; init; }
    public string? Token { get; init; }
    public string? CookieSecret { get; init; }
    public string? LockSecret { get; init; }
    public string? PasswordResetSecret { get; init; }
    public DateTime? PasswordResetDate { get; init; }
    public int Version { get; init; }
    public string? MailError { get; init; }
    public int? PrimaryTeamId { get; init; }
    public bool Deactivated { get; init; }
    public bool Archived { get; init; }
    public bool Deleted { get; init; }

    /// <summary>
    /// The result has no reset secret or date, no primary team and all three flags false. Version
    /// is 1 unless given.
    /// </summary>
    public static ServerUser CreateNew(string userType, string userKey, string username, string name,
        string? password = null, string? token = null, string? cookieSecret = null, string? lockSecret = null,
        int version = 1, string? mailError = null) =>
        new()
        {
            UserType = userType,
            UserKey = userKey,
            Username = username,
            DisplayName = name,
            Password = password,
            Token = token,
            CookieSecret = cookieSecret,
            LockSecret = lockSecret,
            Version = version,
            MailError = mailError
        };

    public ServerUser Update(string username, string name, string userKey) =>
        this with { Username = username, DisplayName = name, UserKey = userKey };

    /// <summary>
    /// This delegates unchanged to ResetPasswordHard, so both replace the credentials and clear any
    /// pending reset.
    /// </summary>
    public ServerUser ResetPassword(string passwordHash, string token, string cookieSecret) =>
        ResetPasswordHard(passwordHash, token, cookieSecret);

    /// <summary>
    /// The credentials are set first and the reset fields cleared on that copy, so the result has
    /// the new hash, token and cookie secret and a null reset secret and date. LockSecret is left
    /// as it was.
    /// </summary>
    public ServerUser ResetPasswordHard(string passwordHash, string token, string cookieSecret) =>
        SetCredentials(passwordHash, token, cookieSecret).RemoveResetPassword();

    public ServerUser ForgetPassword(string encryptedResetSecret, DateTime passwordResetDate) =>
        this with { PasswordResetSecret = encryptedResetSecret, PasswordResetDate = passwordResetDate };

    public ServerUser RemoveResetPassword() => this with { PasswordResetSecret = null, PasswordResetDate = null };

    public ServerUser Lock(string encryptedLockSecret) => this with { LockSecret = encryptedLockSecret };

    /// <summary>
    /// This clears LockSecret along with the credential change but keeps any pending reset secret
    /// and date.
    /// </summary>
    public ServerUser Unlock(string passwordHash, string token, string cookieSecret) =>
        SetCredentials(passwordHash, token, cookieSecret) with { LockSecret = null };

    public ServerUser Deactivate() => this with { Deactivated = true };

    public ServerUser Archive() => this with { Archived = true };

    public ServerUser Delete() => this with { Deleted = true };

    public ServerUser SetPrimaryTeamId(int? primaryTeamId) => this with { PrimaryTeamId = primaryTeamId };

    public ServerUser SetMailError(string? mailError) => this with { MailError = mailError };

    /// <summary>
    /// Private, so callers cannot change one credential without the other two.
    /// </summary>
    private ServerUser SetCredentials(string passwordHash, string token, string cookieSecret) =>
        this with { Password = passwordHash, Token = token, CookieSecret = cookieSecret };
}
