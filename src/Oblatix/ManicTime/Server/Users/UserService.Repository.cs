using System.Collections.Frozen;
using System.Reactive.Linq;
using System.Security.Cryptography;
using Oblatix.ManicTime.Server.Encryption;
using Oblatix.ManicTime.Server.Logging;
using Oblatix.ManicTime.Server.Messages.Events;
using Oblatix.ManicTime.Server.MultiDatabase;
using Oblatix.ManicTime.Server.Project;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Server.Users.Events;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService(ServerConfig serverConfig,
        IAdvancedProvider advancedProvider,
        INotificationService notificationService,
        IEventService eventService,
        DatabaseRepository databaseRepository,
        ILogService logger,
        TimeProvider timeProvider,
        IManicTimeSynchronizationService cloudSyncService,
        IManicTimeCloudService cloudService,
        IUserCheckingService userCheckingService)
    : IUserService
{
    /// <summary>
    /// Fault text thrown when an active account with no ActiveUntil limit is locked; the reset path
    /// throws it before any key is written.
    /// </summary>
    private const string LockedMessage = "Account is locked";
    /// <summary>
    /// Fault text thrown for a soft reset while the earlier reset's due date is still in the
    /// future; hard resets skip this check.
    /// </summary>
    private const string ResetMessage = "Password reset is active, wait until it expires";

    /// <summary>
    /// Uses the hard variant, so a pending reset with a future due date does not block a new one;
    /// the lock check still applies.
    /// </summary>
    public async Task<ServerUser> ForgetPasswordAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken)
    {
        return await ResetPasswordAsync(manicTimeUser, cancellationToken: cancellationToken, hard: true);
    }

    /// <summary>
    /// Soft variant: throws the reset fault while an active user with no ActiveUntil limit still
    /// has a reset due date later than now.
    /// </summary>
    public async Task<ServerUser> ResetPasswordAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken)
    {
        return await ResetPasswordAsync(manicTimeUser, cancellationToken: cancellationToken, hard: false);
    }

    /// <summary>
    /// Same path as ForgetPasswordAsync; both pass hard as true.
    /// </summary>
    public async Task<ServerUser> ResetPasswordHardAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken)
    {
        return await ResetPasswordAsync(manicTimeUser, cancellationToken: cancellationToken, hard: true);
    }

    /// <summary>
    /// Finds or creates the user, checks the lock and pending-reset state, then writes a new
    /// verification key, the hashed reset secret and a due date in a separate scope. Returns the
    /// instance read or created at the start, after the third scope has saved the changes made
    /// through EnsureAttached.
    /// </summary>
    private async Task<ServerUser> ResetPasswordAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken, bool hard)
    {
        var now = timeProvider.GetUtcNow();
        // Due date example: with a 30-minute expiration setting and now at 10:00 UTC, the stored
        // PasswordResetDueDate is 10:30 UTC; the soft-reset check compares against this value.
        var dueDate = now.AddMinutes(serverConfig.Security.EmailPasswordResetLinkExpirationInMinutes);

        ServerUser? user;
        // The lookup runs in its own scope, which is disposed before any write; later steps work
        // on the user in new scopes.
        using (var scope = databaseRepository.CreateDataContextScope())
        {
            // Deleted rows are ignored, so a deleted user name can be recreated as a new
            // placeholder.
            user = scope.ReadContext.ServerUsers.FirstOrDefault(x => x.UserName == manicTimeUser.Username && x.UserType == manicTimeUser.UserType && !x.Deleted);
        }

        // No live user with this name and type: create an inactive placeholder whose keys are new
        // byte arrays of the configured size; both keys are replaced below.
        if (user == null)
        {
            using (var scope = databaseRepository.CreateDataContextScope())
            {
                user = new ServerUser()
                {
                    UserName = manicTimeUser.Username,
                    DisplayName = manicTimeUser.Username,
                    IsActive = false,
                    ActiveUntil = null,
                    MachineName = manicTimeUser.Source ?? "N/A",
                    UserType = manicTimeUser.UserType,
                    VerificationKey = new byte[serverConfig.Security.PasswordResetKeySize],
                    PasswordResetKey = new byte[serverConfig.Security.PasswordResetKeySize],
                    ExpireOn = serverConfig.Security.FuseExpireDate,
                    LiveToken = manicTimeUser.Token,
                };

                // Called on the unsaved placeholder before it is added; it also resets Token,
                // LiveToken and both keys on this instance, and the third scope overwrites them
                // again.
                await RemoveAllUserReferencesAsync(user, cancellationToken);
                await scope.ReadContext.AddAsync(user, cancellationToken);
                await scope.WriteContext.SaveChangesAsync(cancellationToken);
            }
        }
        else if (user.IsActive && user.ActiveUntil == null && user.Locked)
        {
            throw new FaultException(LockedMessage);
        }
        else if (user.IsActive && user.ActiveUntil == null && !hard && user.PasswordResetDueDate > now)
        {
            throw new FaultException(ResetMessage);
        }

        // Fresh random bytes for each reset; the same bytes are stored as VerificationKey and
        // passed to CalculateHash, so the stored PasswordResetKey is tied to this key.
        var verificationKey = RandomNumberGenerator.GetBytes(Security.Encryption.KeySize);
        // The reset secret falls back to the user name when the source supplies none.
        var hashBytes = PasswordHasher.CalculateHash(Runner.Password(manicTimeUser.PasswordResetSecret ?? manicTimeUser.Username), verificationKey);

        using (var scope = databaseRepository.CreateDataContextScope())
        {
            // EnsureAttached links the user from the earlier, disposed scope to this write context
            // so that the assignments below are saved.
            var user1 = scope.WriteContext.EnsureAttached(user);
            user1.LastLoginAttempt = now;
            user1.VerificationKey = verificationKey;
            user1.PasswordResetKey = hashBytes;
            user1.PasswordResetDueDate = dueDate;
            // Token and LiveToken both take the incoming token; DisplayName keeps its stored value
            // when the source has none.
            user1.Token = manicTimeUser.Token;
            user1.LiveToken = manicTimeUser.Token;
            user1.CookieSecret = manicTimeUser.CookieSecret;
            user1.DisplayName = manicTimeUser.DisplayName ?? user1.DisplayName;

            await scope.WriteContext.SaveChangesAsync(cancellationToken);
        }

        // Active Directory users get their display name refreshed from the directory after the
        // reset is saved.
        if (manicTimeUser.IsActiveDirectoryUser)
        {
            await UpdateNameFromActiveDirectoryAsync(user, cancellationToken);
        }

        return user;
    }


    /// <summary>
    /// Loads the user with its properties, deletes this user's property rows that are not in that
    /// loaded set, then bulk-updates the email text on matching email values. Throws a fault
    /// carrying UserNotFoundDto when no non-deleted user has this id.
    /// </summary>
    public async Task ChangeUserEmailAsync(int userId, string email, CancellationToken cancellationToken)
    {
        var user = await databaseRepository.Private.ServerUsers.Include(x => x.UserProperties).SingleOrDefaultAsync(x => !x.Deleted && x.Id == userId, cancellationToken);

        if (user == null)
        {
            throw new FaultException<UserNotFoundDto>(new UserNotFoundDto(), "User not found");
        }

        // The filter is built lazily: each loop pass adds another Id exclusion, and nothing runs
        // until ExecuteDeleteAsync.
        var userPropertiesCommand = databaseRepository.PrivateWriteToken.UserProperties.AsEnumerable().Where(x => x.UserId == userId);

        if (user.UserProperties.Any())
        {
            foreach (var property in user.UserProperties)
            {
                userPropertiesCommand = userPropertiesCommand.Where(x => x.Id != property.Id);
            }
        }

        await userPropertiesCommand.ExecuteDeleteAsync(cancellationToken);

        // Selects only non-deleted email-type values whose property belongs to this user and has
        // Delete set to true; a null result skips the update below.
        var userPropertyValues = await databaseRepository.PrivateWriteToken.UserPropertyValues.AsEnumerable()
           .Where(x => !x.Deleted).Where(x=>x.PropertyType == UserPropertyValue.EmailValuePropertyType && x.UserProperty?.UserId == userId && x.UserProperty?.Delete == true)
           .ToArrayIfNotEmptyAsync(cancellationToken);

        if (userPropertyValues != null)
        {
            // The update matches the ids collected above and sets ValueString to the new email in
            // one statement.
            await databaseRepository.PrivateWriteToken.UserPropertyValues.AsEnumerable().Where(x => userPropertyValues.Select(y => y.Id).Contains(x.Id))
            .ExecuteUpdateAsync(x => x.SetProperty(x => x.ValueString, email), cancellationToken);
        }
    }

    /// <summary>
    /// Clears the reset key and stamps LastLoginAttempt with now for every non-deleted user whose
    /// reset is due by now or who has no login attempt. The users are collected first; a null
    /// result returns without an update.
    /// </summary>
    public async Task RemoveAllExpiredPasswordResetsAsync(CancellationToken cancellationToken)
    {
        var now = timeProvider.GetUtcNow();

        var users = await databaseRepository.PrivateWriteToken.ServerUsers.AsEnumerable()
            .Where(x => !x.Deleted)
            .Where(x => x.PasswordResetDueDate <= now || x.LastLoginAttempt == null)
            .ToArrayIfNotEmptyAsync(cancellationToken);

        if (users == null) return;

        // Matches rows by the ids read above, so the update touches the users selected there
        // rather than re-evaluating the due-date filter.
        await databaseRepository.PrivateWriteToken.ServerUsers.AsEnumerable().Where(x=>users.Any(y=>y.Id == x.Id))
            .ExecuteUpdateAsync(x => x.SetProperty(x => x.LastLoginAttempt, now).SetProperty(x => x.PasswordResetKey, (byte[]?)null), cancellationToken);
    }

    /// <summary>
    /// A single conditional update: no row changes when the user is deleted or missing, or already
    /// holds this exact error text.
    /// </summary>
    public async Task SetMailErrorAsync(int userId, string mailError, CancellationToken cancellationToken)
    {
        await databaseRepository.PrivateWriteToken.ServerUsers.AsEnumerable().Where(x => !x.Deleted)
            .Where(x => x.Id == userId && x.MailError != mailError)
            .ExecuteUpdateAsync(x => x.SetProperty(x => x.MailError, mailError), cancellationToken);
    }

    /// <summary>
    /// Marked Windows-only; inside, only users of type Windows are looked up, by the login
    /// MachineName\UserName.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private async Task UpdateNameFromActiveDirectoryAsync(ServerUser user, CancellationToken cancellationToken)
    {
        if (user.UserType == "Windows")
        {
            var userPrincipal = userCheckingService.GetUserPrincipalByLogin($@"{user.MachineName}\{user.UserName}");
            if (userPrincipal != null)
            {
                // Display name example: given name A and surname B give "A B"; the save and the
                // log entry happen only when this differs from the stored name.
                var activeDisplayName = $"{userPrincipal.GivenName} {userPrincipal.Surname}";
                if (activeDisplayName != user.DisplayName)
                {
                    var previousDisplayName = user.DisplayName;
                    user.DisplayName = activeDisplayName;
                    // Saves through the repository's Private context rather than through a scope.
                    await databaseRepository.Private.SaveChangesAsync(cancellationToken);
                    logger.LogInformation($"Set user ({$@"{user.MachineName}\{user.UserName}"}) name to \"{activeDisplayName}\", was \"{previousDisplayName}\"");
                }
            }
        }
    }

    /// <summary>
    /// With no license row there is no limit, and the method returns true. Otherwise it counts
    /// non-deleted users that are ready to start polling; e.g. a limit of 10 with 10 such users
    /// still returns true, because the comparison is less-or-equal.
    /// </summary>
    public async Task<bool> IsUserCountBelowLicenseLimitAsync(CancellationToken cancellationToken = default)
    {
        var licenseInfo = await databaseRepository.PrivateWriteToken.ClientInfos.FirstOrDefaultAsync(x => x.Name == ClientInfo.LicenseName);
        return licenseInfo == null || await databaseRepository.PrivateWriteToken.Users.AsEnumerable().Where(x => !x.Deleted && x.IsReadyToStartPolling).CountAsync(cancellationToken) <= licenseInfo.IntValue;
    }


    /// <summary>
    /// Builds a ManicTimeUser from the given fields without touching the database.
    /// </summary>
    public IUserSource CreateUserSource(string username, string displayName = null,
        string password = null,
        string token = null,
        string cookieSecret = null,
        string lockSecret = null,
        string passwordResetSecret = null) =>
        new ManicTimeUser(username, displayName, password, token, cookieSecret, lockSecret, passwordResetSecret);


    /// <summary>
    /// Deletes a user's category values, custom values, colors and reports; report descendants go
    /// first because their filter depends on the user's reports, which are deleted last.
    /// </summary>
    private async Task DeleteUserTimelinesAsync(int userId, CancellationToken cancellationToken)
    {
        var userCategoryValues = databaseRepository.PrivateWriteToken.UserCategoryValues.AsEnumerable()
            .Where(x => x.UserId == userId);
        await userCategoryValues.ExecuteDeleteAsync(cancellationToken);

        var userCategoryCustomValues = databaseRepository.PrivateWriteToken.UserCategoryCustomValues.AsEnumerable()
            .Where(x => x.UserId == userId);
        await userCategoryCustomValues.ExecuteDeleteAsync(cancellationToken);

        var categoryColors = databaseRepository.PrivateWriteToken.CategoryColors.AsEnumerable()
       .Where(x => x.UserId == userId);
        await categoryColors.ExecuteDeleteAsync(cancellationToken);

        // Not executed here; it serves as a subquery for the descendants and is then deleted
        // itself.
        var reports = databaseRepository.PrivateWriteToken.Reports.AsEnumerable()
          .Where(x => x.UserId == userId);

        var reportDescendants = databaseRepository.PrivateWriteToken.ReportDescendants.AsEnumerable()
            .Where(x => reports.Any(r => r.Id == x.ReportId));
        await reportDescendants.ExecuteDeleteAsync(cancellationToken);

        await reports.AsEnumerable().ExecuteDeleteAsync(cancellationToken);
    }

    /// <summary>
    /// Clears the user's references, reloads the row and saves it with IsActive false. The reload
    /// follows the bulk updates in RemoveAllUserReferencesAsync; the null-forgiving operator
    /// assumes that the id exists.
    /// </summary>
    public async Task<ServerUser> DeactivateAsync(ServerUser serverUser, CancellationToken cancellationToken)
    {
        await RemoveAllUserReferencesAsync(serverUser, cancellationToken);
        var user = (await databaseRepository.PrivateWriteToken.ServerUsers.SingleOrDefaultAsync(x => x.Id == serverUser.Id, cancellationToken: cancellationToken))!;
        user.IsActive = false;
        await databaseRepository.Private.SaveChangesAsync(cancellationToken);
        return user;
    }

    /// <summary>
    /// Removes the user's annual leave user rows, then the items and days, then the rules. Items
    /// and days are filtered by rule ids taken from the rules query, so the rules must still exist
    /// when those deletes run.
    /// </summary>
    private async Task DeleteCustomWorkTimeSettingsAsync(int userId, CancellationToken cancellationToken)
    {
        var userWorkTimeRule = databaseRepository.PrivateWriteToken.AnnualLeaveRules.AsEnumerable()
            .Where(isEditableByUserId: userId, canEditSource: false);

        var days = databaseRepository.PrivateWriteToken.AnnualLeaveDays.AsEnumerable()
            .Where(x => userWorkTimeRule.Any(r => r.Id == x.AnnualLeaveRuleId));

        var items = databaseRepository.PrivateWriteToken.AnnualLeaveItems.AsEnumerable()
            .Where(x => userWorkTimeRule.Any(r => r.Id == x.AnnualLeaveRuleId));

        await databaseRepository.PrivateWriteToken.AnnualLeaveUsers.AsEnumerable()
            .Where(x => x.UserId == userId).ExecuteDeleteAsync(cancellationToken);
        await items.ExecuteDeleteAsync(cancellationToken);
        await days.ExecuteDeleteAsync(cancellationToken);
        await userWorkTimeRule.ExecuteDeleteAsync(cancellationToken);
    }

    /// <summary>
    /// Order matters: rows that hold the user's id are removed before the rows they reference, and
    /// the final bulk update writes back the fields changed on the user object in memory.
    /// </summary>
    private async Task RemoveAllUserReferencesAsync(ServerUser user, CancellationToken cancellationToken)
    {
        // Replaces the tokens with id-based values, e.g. id 42 gives "42_token" and
        // "42_liveToken", and the keys with new arrays of the configured size; the update at the
        // end persists them.
        user.Token = user.Id + "_token";
        user.LiveToken = user.Id + "_liveToken";
        user.VerificationKey = new byte[serverConfig.Security.PasswordResetKeySize];
        user.PasswordResetKey = new byte[serverConfig.Security.PasswordResetKeySize];

        // When no user of type Deleted exists, RoleManager.MakeAsNotAdmin is called with this
        // user, the role secret and the type name Deleted.
        var adminDeletedUser = await databaseRepository.PrivateWriteToken.ServerUsers.SingleOrDefaultAsync(x => x.UserType == "Deleted", cancellationToken: cancellationToken)
                               ?? await RoleManager.MakeAsNotAdmin(user, serverConfig.Security.RoleSecret, databaseRepository.PrivateWriteToken, "Deleted", cancellationToken);

        var approvalLevels = databaseRepository.PrivateWriteToken.ApprovalLevels.AsEnumerable()
            .Where(x => x.DelegateUserId == user.Id);

        await approvalLevels.AsEnumerable().ExecuteDeleteAsync(cancellationToken);

        await databaseRepository.PrivateWriteToken.TimelinesGroupings.AsEnumerable()
            .Where(x => x.UserId == user.Id).ExecuteDeleteAsync(cancellationToken);

        await DeleteUserTimelinesAsync(user.Id, cancellationToken);
        await DeleteCustomWorkTimeSettingsAsync(user.Id, cancellationToken);

        // FirstAsync throws if no Everyone system group exists; the user keeps membership in that
        // group, and every other membership is deleted.
        var everyoneUserGroup =
            await databaseRepository.PrivateWriteToken.UserGroups.AsEnumerable()
                .Where(x => x.SystemGroup == UserGroup.EveryoneGroup)
                .FirstAsync(cancellationToken);

        await databaseRepository.PrivateWriteToken.UserGroupMemberships.AsEnumerable()
            .Where(x => x.UserId == user.Id && x.UserGroupId != everyoneUserGroup.Id)
            .ExecuteDeleteAsync(cancellationToken);

        var invitationsByEmails = databaseRepository.PrivateWriteToken.InvitationsByEmails.AsEnumerable()
            .Where(x => x.UserId == user.Id);

        await invitationsByEmails.ExecuteDeleteAsync(cancellationToken);

        var accessTokens = databaseRepository.PrivateWriteToken.AccessTokens.AsEnumerable()
            .Where(x => x.UserId == user.Id);

        await accessTokens.ExecuteDeleteAsync(cancellationToken);

        var invitations = databaseRepository.PrivateWriteToken.Invitations.AsEnumerable()
            .Where(x => x.UserId == user.Id);
        await invitations.ExecuteDeleteAsync(cancellationToken);

        // This user's member preferences that have no subscription; their ids feed both the
        // participant-preference query and the member delete.
        var reportDeliveryMemberPreferencesIds1 = databaseRepository.PrivateWriteToken.ReportDeliveryMemberPreferences
            .AsEnumerable().Where(x => x.UserId == user.Id && x.ReportDeliverySubscriptionId == null).Select(x => x.Id);

        // Lazy id query: it runs as part of the participant delete below, not here.
        var reportDeliveryParticipantPreferences = databaseRepository.PrivateWriteToken.ReportDeliveryParticipantPreferences.AsEnumerable()
            .Where(x => x.UserId == user.Id || reportDeliveryMemberPreferencesIds1.Contains(x.ReportDeliveryMemberPreferenceId))
            .Select(x => x.Id);

        await databaseRepository.PrivateWriteToken.ReportDeliveryMemberPreferences.AsEnumerable()
            .Where(x => x.UserId == user.Id || reportDeliveryMemberPreferencesIds1.Contains(x.Id))
            .ExecuteDeleteAsync(cancellationToken);

        await databaseRepository.PrivateWriteToken.ReportDeliveryParticipantPreferences.AsEnumerable()
            .Where(x => reportDeliveryParticipantPreferences.Contains(x.Id))
            .ExecuteDeleteAsync(cancellationToken);

        var userViewPreferencesIds = databaseRepository.PrivateWriteToken.UserViewPreferences
            .AsEnumerable()
            .Where(x => x.UserId == user.Id).Select(x => x.Id);

        await databaseRepository.PrivateWriteToken.TimelinesLayouts.AsEnumerable().Where(x => userViewPreferencesIds.Contains(x.Id)).ExecuteDeleteAsync(cancellationToken);
        await databaseRepository.PrivateWriteToken.UserViewPreferences.AsEnumerable().Where(x => userViewPreferencesIds.Contains(x.Id)).ExecuteDeleteAsync(cancellationToken);

        await databaseRepository.PrivateWriteToken.RecentApps.AsEnumerable().Where(x => x.UserId == user.Id).ExecuteDeleteAsync(cancellationToken);
        await databaseRepository.PrivateWriteToken.RecentTags.AsEnumerable().Where(x => x.UserId == user.Id).ExecuteDeleteAsync(cancellationToken);

        await databaseRepository.PrivateWriteToken.UserLogins.AsEnumerable().Where(x => x.UserId == user.Id).ExecuteDeleteAsync(cancellationToken);
        await databaseRepository.PrivateWriteToken.MessageEventActions.AsEnumerable().Where(x => x.UserId == user.Id).ExecuteDeleteAsync(cancellationToken);
        await databaseRepository.PrivateWriteToken.MessageEvents.AsEnumerable().Where(x => x.UserId == user.Id || x.AuthorUserId == user.Id).ExecuteDeleteAsync(cancellationToken);
        await databaseRepository.PrivateWriteToken.MessageGroupParticipantNotifications.AsEnumerable()
            .Where(x => x.MessageGroupParticipant != null && x.MessageGroupParticipant.UserId == user.Id)
            .ExecuteDeleteAsync(cancellationToken);

        await databaseRepository.PrivateWriteToken.MessageGroupParticipants.AsEnumerable().Where(x => x.UserId == user.Id).ExecuteDeleteAsync(cancellationToken);
        await databaseRepository.PrivateWriteToken.NotificationFailures.AsEnumerable().Where(x => x.UserId == user.Id).ExecuteDeleteAsync(cancellationToken);
        await databaseRepository.PrivateWriteToken.NotificationReports.AsEnumerable().Where(x => x.EmailRecipientUserId == user.Id).ExecuteDeleteAsync(cancellationToken);
        await databaseRepository.PrivateWriteToken.UserProperties.AsEnumerable().Where(x => x.UserId == user.Id).ExecuteDeleteAsync(cancellationToken);

        // Takes at most one report delivery owned by the user and deletes the participant
        // preferences under that delivery's subscriptions; the subscription-based deletes that
        // follow cover every delivery the user owns.
        var adminReportDelivery =
            await databaseRepository.PrivateWriteToken.ReportDeliveries
                .AsEnumerable()
                .Where(x => x.UserId == user.Id)
                .Select(x => x.Id)
                .Take(1)
                .ToArrayIfNotEmptyAsync(cancellationToken);

        if (adminReportDelivery != null)
        {
            var targetUsers = databaseRepository.PrivateWriteToken.ReportDeliveryParticipantPreferences.AsEnumerable()
                .Where(x => x.ReportDeliveryMemberPreference.ReportDeliverySubscription!.ReportDeliveryId == adminReportDelivery[0]);

            await targetUsers.ExecuteDeleteAsync(cancellationToken);
        }

        // The queries are composed, so deletions run in this order: pending notifications, member
        // preferences, participant preferences by subscription, subscriptions, then the deliveries
        // that the subscription query depends on.
        var enpointsAvailableTo = databaseRepository.PrivateWriteToken.ReportDeliveries.AsEnumerable()
            .Where(x => x.UserId == user.Id);

        var reportDeliverySubscriptions = databaseRepository.PrivateWriteToken.ReportDeliverySubscriptions.AsEnumerable()
            .Where(x => enpointsAvailableTo.Any(r => r.Id == x.ReportDeliveryId))
            .Select(x => x.Id);

        await databaseRepository.PrivateWriteToken.ReportDeliveryPendingNotifications.AsEnumerable().Where(x => x.UserId == user.Id).ExecuteDeleteAsync(cancellationToken);
        await databaseRepository.PrivateWriteToken.ReportDeliveryMemberPreferences.AsEnumerable().Where(x => x.UserId == user.Id).ExecuteDeleteAsync(cancellationToken);
        await databaseRepository.PrivateWriteToken.ReportDeliveryParticipantPreferences.AsEnumerable().Where(x => reportDeliverySubscriptions.Contains(x.ReportDeliveryMemberPreference.ReportDeliverySubscriptionId!.Value)).ExecuteDeleteAsync(cancellationToken);
        await databaseRepository.PrivateWriteToken.ReportDeliverySubscriptions.AsEnumerable().Where(x => reportDeliverySubscriptions.Contains(x.Id)).ExecuteDeleteAsync(cancellationToken);
        await databaseRepository.PrivateWriteToken.ReportDeliveries.AsEnumerable().Where(x => x.UserId == user.Id).ExecuteDeleteAsync(cancellationToken);
        var messageGroups = databaseRepository.PrivateWriteToken.MessageGroups.AsEnumerable()
            .Where(x => x.UserId == user.Id);
        await messageGroups.ExecuteDeleteAsync(cancellationToken);

        // Writes the user object's current field values back to its row in one statement,
        // including the tokens and keys set at the top of the method.
        await databaseRepository.PrivateWriteToken.ServerUsers.AsEnumerable()
            .Where(x => x.Id == user.Id).ExecuteUpdateAsync(
                x => x.SetProperty(y => y.PasswordResetKey, user.PasswordResetKey)
                    .SetProperty(y => y.Token, user.Token)
                    .SetProperty(y => y.LiveToken, user.LiveToken)
                    .SetProperty(y => y.VerificationKey, user.VerificationKey)
                    .SetProperty(y => y.UserType, user.UserType)
                    .SetProperty(y => y.IsAdmin, user.IsAdmin)
                    .SetProperty(y => y.AdminSignature, user.AdminSignature)
                    .SetProperty(y => y.IsActive, user.IsActive)
                    .SetProperty(y => y.ActiveUntil, user.ActiveUntil)
                    .SetProperty(y => y.ExpireOn, user.ExpireOn)

                , cancellationToken);

        // A validation failure is logged as an error with the user id and is not rethrown, so the
        // caller continues.
        try
        {
            databaseRepository.ValidateDatabase();
        }
        catch (Exception e)
        {
            logger.LogError($"User was not deleted properly for user {user.Id}", true, e);
        }
    }

    /// <summary>
    /// Reads the current user's permission rows keyed by target user id, then builds one frozen set
    /// per other user; the current user never gets an entry. Duplicate TargetUserId rows make
    /// ToDictionaryAsync throw. The order of steps sets precedence: the restriction flag replaces
    /// the stored result, mandatory exceptions and negatives then remove operations, and positives
    /// are added last.
    /// </summary>
    public async Task<Dictionary<int, IReadOnlySet<ServerUserOperation>>> GetAllowedOperationsAsync(IEnumerable<ServerUser> users, int currentUserId, CancellationToken cancellationToken = default)
    {
        var allAllowedOperations = await databaseRepository.Private.AccessControlPermissions
            .Where(x => x.YourUserId == currentUserId)
            .Select(x => new { x.DeniedOperations, x.TargetUserId })
            .ToDictionaryAsync(x => x.TargetUserId, x => x.DeniedOperations, cancellationToken);

        var allowedUsers = new Dictionary<int, IReadOnlySet<ServerUserOperation>>();

        foreach (var user in users)
        {
            if (user.Id == currentUserId)
            {
                continue;
            }

            // No row means every operation is allowed. A row with a null set means none is
            // allowed. Otherwise every operation but the denied ones is allowed.
            var result = allAllowedOperations.TryGetValue(user.Id, out var deniedOperations)
                ? deniedOperations == null ? new HashSet<ServerUserOperation>() : Enum.GetValues<ServerUserOperation>().Except(deniedOperations).ToHashSet()
                : Enum.GetValues<ServerUserOperation>().ToHashSet();

            // With the restriction flag set, non-Windows users get every operation except the
            // non-admin permission set, replacing the result from the stored rows.
            if (Env.Vars.HasFlag(Env.VarValues.RestrictNonAdministrators) && user.UserType != "Windows")
            {
                result = Enum.GetValues<ServerUserOperation>().Except(GetNonAdminPermissions()).ToHashSet();
            }

            // A null MandatoryExceptions removes nothing.
            result.ExceptWith(advancedProvider.MandatoryExceptions ?? []);

            var negations = userCheckingService.GetNegativeAllowedOperations(user);
            var positives = userCheckingService.GetPositiveAllowedOperations(user);

            // Example: if the negatives and positives both contain an operation, it ends up
            // allowed, because the union runs after the removal.
            result.ExceptWith(negations);
            result.UnionWith(positives);
            allowedUsers[user.Id] = result.ToFrozenSet();
        }

        return allowedUsers;
    }

    public async Task<bool> CheckAllowedOperationsAsync(ServerUser user, int currentUserId, ServerUserOperation serverUserOperation, CancellationToken cancellationToken = default)
    {
        // Single throws when the target user is the current user, since GetAllowedOperationsAsync
        // adds no entry for that id.
        return (await GetAllowedOperationsAsync([user], currentUserId, cancellationToken)).Single().Value.Contains(serverUserOperation);
    }
}
