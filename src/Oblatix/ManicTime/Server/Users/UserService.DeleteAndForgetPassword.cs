/*
 * Soft-deletes users, removes a user from global custom work-time entries, deletes timelines a
 * user owns, and records forgotten-password requests. Deletion marks the stored user through
 * Delete(), saves it, and then passes the saved copy to RemoveAllUserReferencesAsync. The
 * forgotten-password path loads the user by type and key, skips locked users, and stores the reset
 * secret encrypted with TripleDesCipher along with the reset date.
 */
using System.Collections.Concurrent;
using Autofac;
using Oblatix.ManicTime.Server.AppSettings;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Server.Teams;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users
{
    public partial class UserService : IUserService
    {
        public async Task DeleteAsync(int userId, CancellationToken cancellationToken)
        {
            using var profiler = Profiler.Task("UserService.Delete");

            // SingleOrDefault throws if more than one user matches the id.
            var existingUser = (await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserIds(userId), cancellationToken).ConfigureAwait(false)).SingleOrDefault();

            // A missing or already-deleted user makes the call a no-op, so repeating a delete
            // changes nothing.
            if (existingUser != null && !existingUser.Deleted)
            {
                existingUser = await _userDatabase.SaveAsync(existingUser.Delete(), cancellationToken).ConfigureAwait(false);

                // Passes the instance returned by SaveAsync, so reference cleanup works from the
                // saved state.
                await RemoveAllUserReferencesAsync(existingUser, cancellationToken).ConfigureAwait(false);
            }
        }
        
        public async Task RemoveUserFromGlobalCustomWorkTimes(int userId, CancellationToken cancellationToken)
        {
            var globalAppSettings = _globalAppSettings.GetSnapshot();

            // Only OpenIdConnect together with multitenancy uses the general updater. Every other
            // combination writes to the global scope.
            using (var globalAppSettingsUpdater = string.Equals(globalAppSettings.AuthenticationType(),"OpenIdConnect") && globalAppSettings.MultitenancyEnabled() 
                       ? await _globalAppSettings.GetUpdaterAsync()
                       : await _globalAppSettings.GetUpdaterForGlobalScopeAsync())
            {
                var customWorkTimes = globalAppSettingsUpdater.GetWorkTimeCustomWorkTime();
                // The matches are copied to an array so they stay fixed while customWorkTimes is
                // modified.
                var customWorkTimesContainingTeam = customWorkTimes.Where(customWorkTime => customWorkTime.UserIds.Contains(userId)).ToArray();
                // Settings are committed only when at least one entry lists the user.
                if (customWorkTimesContainingTeam.Any())
                {

                    customWorkTimes.RemoveRange(customWorkTimesContainingTeam);
                    globalAppSettingsUpdater.SetWorkTimeCustomWorkTime(customWorkTimes);

                    await globalAppSettingsUpdater.CommitAsync(cancellationToken).ConfigureAwait(false);
                }
            }
        }
        
        private async Task DeleteUserTimelinesAsync(int userId, CancellationToken cancellationToken)
        {
            var timelines = await _timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false);
            var userTimelines = timelines.Where(timeline => timeline.OwnerUserId == userId);
            foreach (var timeline in userTimelines)
            {
                // Timelines are deleted one at a time, and each deletion is awaited before the
                // next begins.
                await _timelineService.DeleteTimelineAsync(timeline.TimelineKey, "DeleteUser", null, cancellationToken).ConfigureAwait(false);
            }
        }
        
        public async Task<ServerUser> ForgetPasswordAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken)
        {
            using var profiler = Profiler.Task("UserService.ForgetPasswordAsync");
            // Both a non-empty reset secret and a reset date are required, and the check runs
            // before any database access.
            if (string.IsNullOrEmpty(manicTimeUser.PasswordResetSecret) || !manicTimeUser.PasswordResetDate.HasValue)
            {
                throw new ArgumentException("ForgetPassword arguments are missing.");
            }

            var serverUser = (await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(manicTimeUser.UserType, manicTimeUser.UserKey),
                cancellationToken).ConfigureAwait(false)).SingleOrDefault();
            // Returns null when no user matches or the user has a non-empty LockSecret, so locked
            // accounts get no reset recorded.
            if (serverUser == null || !string.IsNullOrEmpty(serverUser.LockSecret))
            {
                return null;
            }

            // The secret is saved in encrypted form, and the caller receives the user as returned
            // by SaveAsync.
            var serverUserChanged = serverUser.ForgetPassword(TripleDesCipher.EncryptText(manicTimeUser.PasswordResetSecret), manicTimeUser.PasswordResetDate.Value);
            return await _userDatabase.SaveAsync(serverUserChanged, cancellationToken).ConfigureAwait(false);
        }
    }
}
