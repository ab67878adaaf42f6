/*
 * Resolves server users from user sources, checks the licensed user limit, locks a stored user
 * with an encrypted secret, and removes references held by users marked as deleted. Each operation
 * reads from _userDatabase, and locking saves the changed record back. GetOrCreateUsersAsync
 * handles one source at a time, in input order, so the returned array lines up with the input
 * sequence.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users
{
    public partial class UserService : IUserService
    {
        public async Task<ServerUser[]> GetOrCreateUsersAsync(IEnumerable<IUserSource> userSources, CancellationToken cancellationToken)
        {
            using var profiler = Profiler.Task("UserService.GetOrCreateUsersAsync");

            var users = new List<ServerUser>();

            foreach (var user in userSources)
            {
                // Each source is awaited before the next starts, so no two creations run at once.
                var getOrCreateResult = await GetOrCreateUserAsync(user, cancellationToken).ConfigureAwait(false);
                users.Add(getOrCreateResult.ServerUser);
            }

            return users.ToArray();
        }

        public async Task<bool> CanCreateUserAsync(CancellationToken cancellationToken)
        {
            var limits = _licenseReader.GetLicense();
            var users = await _userDatabase.GetAsync(UserDatabaseQuery.All with {IncludeArchived = false}, cancellationToken).ConfigureAwait(false);
            // Only non-archived users count toward the limit, and with no license the limit is 1.
            // For example, MaxUsers 10 with 10 active users gives false.
            return users.Length < (limits?.Details.MaxUsers ?? 1);
        }

        public async Task<ServerUser?> LockUserAsync(IUserSource user, CancellationToken cancellationToken)
        {
            using var profiler = Profiler.Task("UserService.LockUserAsync");

            // The cast throws if the source is not a ManicTimeUser.
            var manicTimeUser = (ManicTimeUser)user;
            if (string.IsNullOrEmpty(manicTimeUser.LockSecret)) throw new ArgumentException("LockUser arguments are missing.");

            var results = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(manicTimeUser.UserType, manicTimeUser.UserKey), cancellationToken).ConfigureAwait(false);

            // This throws if more than one record matches the type and key. With no match, nothing
            // is saved and null is returned.
            var result = results.SingleOrDefault();
            if (result is null) return null;

            // The lock stores the encrypted form of the secret, not the text passed in.
            var lockedResult = result.Lock(TripleDesCipher.EncryptText(manicTimeUser.LockSecret));
            var savedResult = await _userDatabase.SaveAsync(lockedResult, cancellationToken).ConfigureAwait(false);

            return savedResult;
        }

        public async Task RemoveAllDeletedUserReferencesAsync(CancellationToken cancellationToken)
        {
            using var profiler = Profiler.Task("UserService.RemoveAllDeletedUserReferences");

            // Users marked as deleted are included only because IncludeMarkedAsDeleted is set. The
            // Where clause then keeps just those users.
            var users = await _userDatabase.GetAsync(UserDatabaseQuery.All with {IncludeMarkedAsDeleted = true}, cancellationToken).ConfigureAwait(false);
            foreach (var user in users.Where(user => user.Deleted))
            {
                await RemoveAllUserReferencesAsync(user, cancellationToken).ConfigureAwait(false);
            }
        }
    }
}
