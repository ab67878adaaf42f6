/*
 * Removes password reset secrets that have lapsed. It loads every user, keeps those with a reset
 * secret whose reset date is missing or over a day old, and saves each one back with the reset
 * removed, one awaited save at a time.
 */
using System;
using System.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Configuration;
using Oblatix.ManicTime.Shared.LeaveOfAbsence;
using Oblatix.ManicTime.Shared.ProductivityAndCategories.Settings;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users
{
    public partial class UserService : IUserService
    {
        public async Task RemoveAllExpiredPasswordResetsAsync(CancellationToken cancellationToken)
        {
            using var p = Profiler.Task("UserService.RemoveAllExpiredPasswordResetsAsync");
            
            var users = await _userDatabase
                .GetAsync(UserDatabaseQuery.All, cancellationToken)
                .ConfigureAwait(false);

            // The Where is lazy, so the filter runs during the foreach and reads DateTime.Now once
            // per user.
            var usersWithResetPasswords = users
                .Where(a =>
                {
                    if (a.PasswordResetSecret == null)
                        return false;
                    // A secret with no recorded date counts as expired and is removed.
                    if (!a.PasswordResetDate.HasValue)
                        return true;
                    var now = DateTime.Now;
                    var deltaHours = now.Subtract(a.PasswordResetDate.Value);
                    // The check is strictly greater than one day. A reset exactly 24 hours old is
                    // kept, while one 25 hours old (TotalDays ≈ 1.04) is removed.
                    return deltaHours.TotalDays > 1;
                })
                ;

            foreach (var user in usersWithResetPasswords)
            {
                // Saves run one after another, so a cancellation leaves the earlier saves in
                // place.
                await _userDatabase
                    .SaveAsync(user.RemoveResetPassword(), cancellationToken)
                    .ConfigureAwait(false);
            }
        }
    }
}
