/*
 * Changes, deactivates and creates users in the user store, and checks whether one user may
 * perform an operation on another. Each method loads or builds a ServerUser, derives a changed
 * copy through its methods, and saves that copy back through _userDatabase. Creation and the
 * operation check both call CanCreateUserAsync, so the license user limit affects both.
 */
using System.Security.Principal;
using Autofac;
using Oblatix.ManicTime.Server.AppSettings;
using Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.LeaveOfAbsence;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using ServiceObjectModel;

namespace Oblatix.ManicTime.Server.Users
{
    public partial class UserService : IUserService
    {
        public async Task ChangeUserEmailAsync(int userId, string email, CancellationToken cancellationToken)
        {
            using (Profiler.Task("UserService.ChangeUserEmailAsync"))
            {
                var users = await _userDatabase
                    .GetAsync(
                        UserDatabaseQuery.All
                            .WithUserIds(new[] { userId }),
                        cancellationToken)
                    .ConfigureAwait(false);

                // SingleOrDefault yields null when no row matches and throws if the id query
                // returns more than one row.
                var user = users.SingleOrDefault();
                if (user == null)
                    throw new NotFoundException($"User with id {userId} could not be found.");

                // Users of any other type are reported as not found, so only locally managed
                // accounts can have their email changed.
                if (user.UserType != "ManicTime")
                    throw new UserNotFoundException();

                // The new email goes into the first and third arguments, and the display name is
                // kept.
                user = user.Update(
                    email,
                    user.DisplayName,
                    email);

                // When a password exists, it is kept, and two freshly generated tokens are
                // encrypted and stored with it; users without a password skip this step.
                if (user.Password != null)
                {
                    user = user.ResetPasswordHard(
                        user.Password,
                        TripleDesCipher.EncryptText(_tokenGenerator.Generate()),
                        TripleDesCipher.EncryptText(_tokenGenerator.Generate()));
                }

                // The save uses CancellationToken.None, so once the checks pass, the caller's
                // token cannot cancel the write.
                await _userDatabase.SaveAsync(user, CancellationToken.None).ConfigureAwait(false);
                _logger.LogInformation($"User updated: {user.UserId},{user.UserKey},{user.Username}");
            }
        }

        public async Task<ServerUser?> DeactivateUserAsync(ServerUser serverUser, CancellationToken cancellationToken)
        {
            var users = await _userDatabase
                .GetAsync(
                    UserDatabaseQuery.All.WithUserTypeAndKey(serverUser.UserType, serverUser.UserKey),
                    cancellationToken)
                .ConfigureAwait(false);

            // A missing user gives null rather than an exception, so callers must handle the null
            // result.
            var user = users.SingleOrDefault();
            if (user == null)
                return null;

            var deactivatedUser = user.Deactivate();
            return await _userDatabase.SaveAsync(deactivatedUser, cancellationToken).ConfigureAwait(false);
        }

        public async Task<bool> IsOperationAllowedAsync(int currentUserId, ServerUser user, ServerUserOperation serverUserOperation, CancellationToken cancellationToken)
        {
            var currentAuthenticationType = _globalAppSettings.GetSnapshot().AuthenticationType();
            var isUserCountBelowLicenseLimit = await CanCreateUserAsync(cancellationToken)
                .ConfigureAwait(false);
            // The allowed operations for the target user come from the authentication type, the
            // acting user's id and the license check, and the requested operation is then looked
            // up in that set.
            return new UsersAllowedOperationsBuilder(new UserAllowedOperationsBuilder(currentAuthenticationType, currentUserId, isUserCountBelowLicenseLimit))
                .GetUserAllowedOperations(user).Contains(serverUserOperation);
        }

        public async Task<ServerUser> CreateUserAsync(IUserSource manicTimeUser, CancellationToken cancellationToken)
        {
            using (Profiler.Task("UserService.CreateUserAsync"))
            {
                // The cast throws InvalidCastException when the source is not a ManicTimeUser.
                var user = (ManicTimeUser)manicTimeUser;

                if (string.IsNullOrEmpty(user.LockSecret) 
                    || string.IsNullOrEmpty(user.Username) 
                    || !user.ValidateEmail())
                {
                    throw new ArgumentException("CreateUser arguments are invalid or missing.");
                }

                // The lock secret is stored only in its encrypted form.
                var lockSecretBase64 = TripleDesCipher.EncryptText(user.LockSecret);
                var serverUser = ServerUser.CreateNew(
                    "ManicTime",
                    user.UserKey,
                    user.Username,
                    user.DisplayName,
                    null,
                    null,
                    null,
                    lockSecretBase64,
                    1,
                    null);

                var isUserCountBelowLicenseLimit = await CanCreateUserAsync(cancellationToken)
                    .ConfigureAwait(false);
                // When the license limit is reached, the user is still saved, but in an archived
                // state rather than rejected.
                if (!isUserCountBelowLicenseLimit)
                {
                    serverUser = serverUser.Archive();
                }

                return await _userDatabase.SaveAsync(serverUser, cancellationToken).ConfigureAwait(false);
            }
        }
    }
}
