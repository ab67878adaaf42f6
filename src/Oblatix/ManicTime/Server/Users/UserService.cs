/*
 * Part of the user service: it holds the databases and services the class works through and
 * provides a maintenance pass over usernames that match regardless of case. The pass loads every
 * user once, groups matching usernames in memory and calls UpdateUserNameAsync for each member of
 * a group. That helper reads the user by id again and saves the result of its Update call, so each
 * rename is a separate read and save.
 */
using Oblatix.ManicTime.Server.Exceptions;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.ManicTime.Server.Notifications;
using Oblatix.ManicTime.Server.Plugins.TagCombinationsStore;
using Oblatix.ManicTime.Server.Screenshots;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.AsyncHelpers;
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.Notifications;
using Oblatix.ManicTime.Shared.ProductivityAndCategories.Settings;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Versioning;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
    private readonly IUserDatabase _userDatabase;
    private readonly ServerRoleDatabase _serverRoleDatabase;
    private readonly TeamDatabase _teamDatabase;
    private readonly LeaveService _leaveService;
    private readonly LeaveTypeDatabase _leaveTypeDatabase;
    private readonly IWindowsUserFinder _windowsUserFinder;
    private readonly ITimelineService _timelineService;
    private readonly PasswordHasher _passwordHasher;
    private readonly ScreenshotsDiagnosticsService _screenshotsDiagnosticsService;
    private readonly GlobalAppSettings _globalAppSettings;
    private readonly ILogger<UserService> _logger;
    private readonly TokenGenerator _tokenGenerator;
    private readonly IUserContextScopeFactory _userContextScopeFactory;
    private readonly IMultitenancySettings _multitenancySettings;
    private readonly NotificationService _notificationService;
    private readonly TagCombinationListDatabase _tagCombinationListDatabase;
    private readonly AnnualLeaveDatabase _annualLeaveDatabase;
    private readonly AssignmentUpdaterFactory _assignmentUpdaterFactory;
    private readonly LicenseProvider _licenseReader;
    /// <summary>
    /// Fixed at true in this implementation, so callers checking it will treat users as editable.
    /// </summary>
    public bool CanEditUsers => true;
    private readonly AsyncLockWithKey _getOrCreateUserLock = new(true);

    public UserService(IUserDatabase userDatabase, ServerRoleDatabase serverRoleDatabase, TeamDatabase teamDatabase,
        LeaveService leaveService, LeaveTypeDatabase leaveTypeDatabase, IWindowsUserFinder windowsUserFinder,
        ITimelineService timelineService, PasswordHasher passwordHasher, ScreenshotsDiagnosticsService screenshotsDiagnosticsService,
        GlobalAppSettings globalAppSettings, ILogger<UserService> logger, TokenGenerator tokenGenerator,
        IUserContextScopeFactory userContextScopeFactory, IMultitenancySettings multitenancySettings,
        NotificationService notificationService, IServiceProvider serviceProvider, TagCombinationListDatabase tagCombinationListDatabase
        , AnnualLeaveDatabase annualLeaveDatabase, AssignmentUpdaterFactory assignmentUpdaterFactory)
    {
        _userDatabase = userDatabase;
        _serverRoleDatabase = serverRoleDatabase;
        _teamDatabase = teamDatabase;
        _leaveService = leaveService;
        _leaveTypeDatabase = leaveTypeDatabase;
        _windowsUserFinder = windowsUserFinder;
        _timelineService = timelineService;
        _passwordHasher = passwordHasher;
        _screenshotsDiagnosticsService = screenshotsDiagnosticsService;
        _globalAppSettings = globalAppSettings;
        _logger = logger;
        _tokenGenerator = tokenGenerator;
        _userContextScopeFactory = userContextScopeFactory;
        _multitenancySettings = multitenancySettings;
        _notificationService = notificationService;
        _tagCombinationListDatabase = tagCombinationListDatabase;
        _annualLeaveDatabase = annualLeaveDatabase;
        _assignmentUpdaterFactory = assignmentUpdaterFactory;
        // Taken from the service provider rather than passed as a parameter; GetRequiredService
        // throws if LicenseProvider is not registered, so construction fails in that case.
        _licenseReader = serviceProvider.GetRequiredService<LicenseProvider>();
    }

    [SupportedOSPlatform("windows")]
    public async Task RenameDuplicateUsernamesAsync(CancellationToken cancellationToken)
    {
        // Uses the default case-sensitive string comparer, while grouping below ignores case. That
        // is why every spelling in a group is added after it is handled.
        var processed = new HashSet<string>();
        var users = await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false);

        foreach (var user in users)
        {
            // Skips users whose exact spelling was already handled as part of an earlier group.
            // For "Ann" then "ann", handling "Ann" adds both spellings, so "ann" is skipped here.
            if (processed.Contains(user.Username))
            {
                continue;
            }

            // The group always includes the current user when its username is not null. A username
            // with no duplicates therefore still forms a group of one and is saved again. A null
            // username gives an empty group and nothing is renamed.
            var duplicateUsernameUsers = users
                .Where(u => u.Username != null && u.Username.Equals(user.Username, StringComparison.OrdinalIgnoreCase))
                .ToList();

            foreach (var duplicateUser in duplicateUsernameUsers)
            {
                string newName;

                // The lookup uses the group's first username, not the member's own. When a common
                // name is found, every member gets that same name. Otherwise each member keeps its
                // own spelling; for example, "Ann" and "ann" are saved unchanged.
                if (!_windowsUserFinder.TryFindCommonName(user.Username, out newName))
                {
                    newName = duplicateUser.Username;
                }

                // Saves are awaited one at a time, each through a fresh read by id.
                await UpdateUserNameAsync(duplicateUser.UserId, newName, cancellationToken);

                // Records the member's spelling from the list loaded at the start, not the new
                // name, so later users with that spelling are skipped.
                processed.Add(duplicateUser.Username);
            }
        }
    }

    /// <summary>
    /// Sets the username of the stored user, keeping its display name and key.
    /// </summary>
    public async Task UpdateUserNameAsync(int userId, string newName, CancellationToken cancellationToken)
    {
        // Single throws when no stored user, or more than one, matches the id, so an unknown id
        // fails before anything is saved.
        var user = (await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserId(userId), cancellationToken).ConfigureAwait(false)).Single();
        await _userDatabase.SaveAsync(user.Update(newName, user.DisplayName, user.UserKey), cancellationToken).ConfigureAwait(false);
    }
}
