/*
 * Removes stored data tied to one server user, then deletes the user record itself. The steps run
 * strictly in sequence. Inside a user context scope, it clears timelines, server roles, leaves,
 * notifications and annual leaves; with multitenancy enabled it also clears tenant-wide leave
 * types, tag combination lists and all assignments. Outside that scope, the user is taken off
 * teams, global custom work times, screenshot diagnostics and user-scoped app settings. Without
 * multitenancy, only that user's assignments are removed.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using Oblatix.ManicTime.Server.Logging;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Security.Providers;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Server.Tenants;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.ProductivityAndCategories.Settings;
using Oblatix.ManicTime.Shared.Settings;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Users;
using Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.ManicTime.Server.LeaveOfAbsence.Leaves;

namespace Oblatix.ManicTime.Server.Users {
    public partial class UserService : IUserService {
        public async Task RemoveAllUserReferencesAsync(ServerUser user, CancellationToken cancellationToken) {
            using var p = Profiler.Task("UserService.RemoveAllUserReferences");

            // The scope carries a user context with AuthorizationToken.NotSet and the user's
            // settings scope, and it is disposed before the team and settings cleanup begins.
            using (var context = _userContextScopeFactory.Create(new UserContext(user, AuthorizationToken.NotSet, SettingsScopes.User(user.UserId)))) {
                await DeleteUserTimelinesAsync(user.UserId, cancellationToken).ConfigureAwait(false);

                await _serverRoleDatabase.RemoveUserFromAllServerRolesAsync(user.UserId, cancellationToken);
                await _leaveService.DeleteAllForUserAsync(user.UserId, cancellationToken);
                await _notificationService.DeleteAllForUser(user.UserId, cancellationToken);
                // Every annual leave is loaded and filtered in memory by user id, so the cost
                // grows with all stored annual leaves, not just this user's.
                AnnualLeave[] userAnnualLeaves = (await _annualLeaveDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false)).Where(annualLeave => annualLeave.UserId == user.UserId).ToArray();
                foreach (AnnualLeave annualLeave in userAnnualLeaves) {
                    // Each delete passes CancellationToken.None, so once the list is fetched the
                    // caller's token does not stop these deletions.
                    await _annualLeaveDatabase.DeleteAsync(annualLeave.Id, CancellationToken.None).ConfigureAwait(false);
                }

                // In this branch, leave types, tag combination lists and assignments are deleted
                // in full for the tenant, not filtered by user.
                if (_multitenancySettings.Enabled) {
                    await _leaveTypeDatabase.DeleteAllForTenantAsync(cancellationToken).ConfigureAwait(false);
                    await _tagCombinationListDatabase.DeleteAllForTenantAsync(cancellationToken).ConfigureAwait(false);
                    
                    using var assignmentUpdater = await _assignmentUpdaterFactory.CreateAsync(cancellationToken).ConfigureAwait(false);
                    assignmentUpdater.DeleteAll();
                    await assignmentUpdater.CommitAsync(cancellationToken).ConfigureAwait(false);
                }
            }

            var teams = await _teamDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
            foreach (var team in teams) {
                // Only teams that list the user are saved, so teams without them are left
                // untouched.
                if (team.Members.Any(member => member.UserId == user.UserId)) {
                    await _teamDatabase.SaveAsync(team.RemoveMember(user.UserId), cancellationToken).ConfigureAwait(false);
                }
            }

            await RemoveUserFromGlobalCustomWorkTimes(user.UserId, cancellationToken).ConfigureAwait(false);
            await _screenshotsDiagnosticsService.DeleteScreenshotsForUserAsync(user.UserId.ToString(), cancellationToken).ConfigureAwait(false);

            // The updater is bound to the "User" scope keyed by the user id string, and nothing is
            // written until CommitAsync runs.
            using (var updater = await _globalAppSettings.GetUpdaterAsync([new SettingsScope("User", user.UserId.ToString())], cancellationToken: cancellationToken).ConfigureAwait(false)) {
                foreach (var key in updater.GetAllRootKeys()) {
                    updater.Delete(key);
                }
                // Email report cleanup runs after the root keys are deleted and before the single
                // commit.
                updater.CollectUserEmailReportGarbage(user.UserId, _logger);
                await updater.CommitAsync(cancellationToken).ConfigureAwait(false);
            }

            if (!_multitenancySettings.Enabled) {
                using var assignmentUpdater = await _assignmentUpdaterFactory.CreateAsync(cancellationToken).ConfigureAwait(false);
                // Here, unlike the multitenant branch, the range is filtered to this user's
                // assignments.
                assignmentUpdater.DeleteRange(x => x.UserId == user.UserId);
                await assignmentUpdater.CommitAsync(cancellationToken).ConfigureAwait(false);
            }

            // The user row is removed only after all the cleanup steps above have completed.
            await _userDatabase.DeleteAsync(user.UserId, cancellationToken).ConfigureAwait(false);
        }
    }
}
