/*
 * Renames users of the Windows and ManicTime user types whose usernames clash when case is
 * ignored, and resets a stored user's password either after a reset-secret check or without one.
 * Both reset paths look up one user by type and key. They hash the new password and encrypt the
 * token and cookie secret with TripleDesCipher. They then build the updated user and save it
 * through _userDatabase. The secret check decrypts the stored secret and compares it with the
 * provided one in fixed time.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
    public async Task RenameDuplicateUsernames(CancellationToken cancellationToken)
    {
        using var profilerScope = Profiler.Task("UserService.RenameDuplicateUsernames");

        ServerUser[] users = await _userDatabase.GetAllUsersAsync(cancellationToken)
            .ConfigureAwait(false);

        // Usernames are grouped case-insensitively, so "Bob" and "bob" land in one group; users of
        // other types are not considered.
        var groups = users.Where(x =>
                (ServerUser.ClassNames.WindowsUser == x.UserType) ||
                (ServerUser.ClassNames.ManicTimeUser == x.UserType))
            .GroupBy(x => x.Username,
                StringComparer.OrdinalIgnoreCase)
            .ToDictionary(x => x.Key,
                x => x.ToArray());

        foreach (var (username, groupUsers) in
                 groups.Where(x =>
                     1 < x.Value.Length))
        {
            // Under Windows authentication, the group member whose type and key match the found
            // Windows account keeps its name. Otherwise, or when no member matches, the first
            // member of the group keeps it. SingleOrDefault throws if more than one member
            // matches.
            WindowsUser? windowsUser = (_globalAppSettings.GetSnapshot().AuthenticationType() == "Windows")
                ? _windowsUserFinder.Find(username)
                : null;

            ServerUser activeUser = (windowsUser != null)
                ? groupUsers.SingleOrDefault(x =>
                    x.UserType == windowsUser.UserType &&
                    StringComparer.OrdinalIgnoreCase.Equals(x.UserKey,
                        windowsUser.UserKey)) ??
                  groupUsers[0]
                : groupUsers[0];

            int counter = 0;

            // ReferenceEquals skips only the kept instance itself, so every other member of the
            // group is renamed.
            foreach (var groupUser in groupUsers.Where(x =>
                !ReferenceEquals(activeUser,
                    x)))
            {
                // The suffix is added to each user's own username, so case is kept. For example,
                // with three "bob" users, the two renamed become "bob_old" and "bob_old1". The new
                // names are not checked against existing usernames.
                string newUsername = groupUser.Username +
                                     @"_old" +
                                     ((0 == counter)
                                         ? @""
                                         : counter.ToString());

                await _userDatabase.SaveAsync(groupUser.Update(newUsername,
                        groupUser.DisplayName,
                        groupUser.UserKey),
                    cancellationToken)
                    .ConfigureAwait(false);

                // The counter advances only after a save completes; if a save throws, the
                // remaining users in the group are left unrenamed.
                counter++;

                ApplicationLog.WriteInfo("User with id " +
                                         groupUser.UserId +
                                         " renamed from " +
                                         groupUser.Username +
                                         " to " +
                                         newUsername +
                                         ".");
            }
        } // foreach() to handle each username
    }

    public async Task<ServerUser?> ResetPasswordAsync(ManicTimeUser manicTimeUser,
        CancellationToken cancellationToken)
    {
        using var profilerScope = Profiler.Task("UserService.ResetPasswordAsync");

        // All four values are required, and a missing one throws before any lookup.
        if ((string.IsNullOrEmpty(manicTimeUser.PasswordResetSecret)) ||
            (string.IsNullOrEmpty(manicTimeUser.Password)) ||
            (string.IsNullOrEmpty(manicTimeUser.Token)) ||
            (string.IsNullOrEmpty(manicTimeUser.CookieSecret)))
        {
            throw new ArgumentException(@"ResetPassword arguments are missing.");
        }

        ServerUser[] users = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(manicTimeUser.UserType,
                    manicTimeUser.UserKey),
                cancellationToken)
            .ConfigureAwait(false);

        // No match gives null, and more than one match makes SingleOrDefault throw.
        ServerUser? user = users.SingleOrDefault();

        // A missing user, a missing stored secret and a wrong secret all return null, so the
        // caller cannot tell them apart.
        if ((null == user) ||
            (null == user.PasswordResetSecret) ||
            !PasswordResetSecretMatches(TripleDesCipher.DecryptText(user.PasswordResetSecret),
                manicTimeUser.PasswordResetSecret))
        {
            return null;
        }

        // Only the password hash is stored, while the token and cookie secret are stored
        // encrypted.
        string passwordHash = _passwordHasher.HashPassword(manicTimeUser.Password);
        string? token = TripleDesCipher.EncryptText(manicTimeUser.Token);
        string? cookieSecret = TripleDesCipher.EncryptText(manicTimeUser.CookieSecret);

        ServerUser passwordResetUser = user.ResetPassword(passwordHash,
            token,
            cookieSecret);

        return await _userDatabase.SaveAsync(passwordResetUser,
                cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Returns false when the stored secret is null.
    /// </summary>
    private static bool PasswordResetSecretMatches(string? storedSecret,
        string providedSecret)
    {
        if (storedSecret == null)
        {
            return false;
        }

        // Both strings are compared as their UTF-16 bytes. FixedTimeEquals returns false on a
        // length difference, and for equal lengths its time does not depend on where the first
        // difference lies.
        return CryptographicOperations.FixedTimeEquals(MemoryMarshal.AsBytes(storedSecret.AsSpan()),
            MemoryMarshal.AsBytes(providedSecret.AsSpan()));
    }

    /// <summary>
    /// Same flow as ResetPasswordAsync, but no reset secret is needed or checked, so any existing
    /// user matching the type and key is reset.
    /// </summary>
    public async Task<ServerUser?> ResetPasswordHardAsync(ManicTimeUser manicTimeUser,
        CancellationToken cancellationToken)
    {
        using var profilerScope = Profiler.Task("UserService.ResetPasswordHardAsync");

        if ((string.IsNullOrEmpty(manicTimeUser.Password)) ||
            (string.IsNullOrEmpty(manicTimeUser.Token)) ||
            (string.IsNullOrEmpty(manicTimeUser.CookieSecret)))
        {
            throw new ArgumentException(@"ResetPasswordHard arguments are missing.");
        }

        ServerUser[] users = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(manicTimeUser.UserType,
                    manicTimeUser.UserKey),
                cancellationToken)
            .ConfigureAwait(false);

        ServerUser? user = users.SingleOrDefault();

        // An unknown user yields null rather than an exception.
        if (user == null)
        {
            return null;
        }

        string passwordHash = _passwordHasher.HashPassword(manicTimeUser.Password);
        string? token = TripleDesCipher.EncryptText(manicTimeUser.Token);
        string? cookieSecret = TripleDesCipher.EncryptText(manicTimeUser.CookieSecret);

        ServerUser passwordResetUser = user.ResetPasswordHard(passwordHash,
            token,
            cookieSecret);

        return await _userDatabase.SaveAsync(passwordResetUser,
                cancellationToken)
            .ConfigureAwait(false);
    }
}
