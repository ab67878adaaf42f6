using Oblatix.ManicTime.Server.Exceptions;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.ManicTime.Server.Notifications;
using Oblatix.ManicTime.Server.Plugins.Api;
using Oblatix.ManicTime.Server.Plugins.TagCombinationsStore;
using Oblatix.ManicTime.Server.Screenshots;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.AsyncHelpers;
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.Notifications;
using Oblatix.ManicTime.Shared.Privileges;
using Oblatix.ManicTime.Shared.ProductivityAndCategories.Settings;
using Oblatix.ManicTime.Shared.Rules;
using Oblatix.ManicTime.Shared.Tags;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.Fragments;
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
        // The licence provider is resolved from the service provider rather than injected
        // directly.
        _licenseReader = serviceProvider.GetRequiredService<LicenseProvider>();
    }

    public Task DeleteAsync(int userId, CancellationToken cancellationToken)
    {
        return _userDatabase.DeleteAsync(userId, cancellationToken);
    }

    public Task RemoveAllDeletedUserReferencesAsync(CancellationToken cancellationToken)
    {
        return _userDatabase.RemoveAllDeletedUserReferencesAsync(cancellationToken);
    }

    [SupportedOSPlatform("windows")]
    public async Task UpdateNamesFromActiveDirectoryAsync(IEnumerable<ServerUser> users, CancellationToken cancellationToken)
    {
        // Users are updated in parallel. A failure for one user is logged and does not stop the
        // others.
        await Parallel.ForEachAsync(users, cancellationToken, async (user, token) =>
        {
            try
            {
                var principal = _windowsUserFinder.FindUserPrincipalByName(user.Name);

                if (principal != null)
                {
                    _logger.LogInformation("Updating user {UserName} from Active Directory", user.Name);
                    // The current Enabled flag is passed through, so a directory refresh keeps the
                    // user's enabled state.
                    await _userDatabase.UpdateFromActiveDirectoryAsync(user.Id, principal, user.Enabled, cancellationToken);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(
                    ex,
                    "Exception occurred during update of user {UserName} - {UserId}.",
                    user.Name,
                    user.Id);
            }
        });
    }

    [SupportedOSPlatform("windows")]
    public async Task RenameDuplicateUsernamesAsync(CancellationToken cancellationToken)
    {
        // Names already handled are skipped, so each group of case-insensitive duplicates is
        // renamed once.
        var processed = new HashSet<string>();
        var users = await GetUsersAsync(cancellationToken).ConfigureAwait(false);

        foreach (var user in users)
        {
            if (processed.Contains(user.Name))
            {
                continue;
            }

            var duplicateUsernameUsers = users
                .Where(u => u.Name != null && u.Name.Equals(user.Name, StringComparison.OrdinalIgnoreCase))
                .ToList();

            foreach (var duplicateUser in duplicateUsernameUsers)
            {
                string newName;

                // The new name is the directory common name when one is found, otherwise the
                // account name. The same lookup result is applied to every member of the group.
                if (!_windowsUserFinder.TryFindCommonName(user.Name, out newName))
                {
                    newName = duplicateUser.AccountName;
                }

                await UpdateUserNameAsync(duplicateUser.Id, newName, cancellationToken);

                processed.Add(duplicateUser.Name);
            }
        }
    }

    public async Task<ServerUser[]> GetOrCreateUsersAsync(IEnumerable<IUserSource> userSources, CancellationToken cancellationToken)
    {
        List<ServerUser> result = [];

        // Chunking caps concurrent lookups at 100 per batch, and batches run one after another.
        IEnumerable<IUserSource[]> userSourcesInChunks = userSources.Chunk(100);

        foreach (IUserSource[] chunk in userSourcesInChunks)
        {
            // Each chunk of up to 100 sources is resolved concurrently and then reloaded by Id.
            // Users that no longer load are dropped, so the result can be shorter than the input.
            var users = (await Task.WhenAll(chunk.Select(async x => await _userDatabase.GetAsync((await GetOrCreateUserAsync(x, cancellationToken).ConfigureAwait(false)).UserId, cancellationToken))).ConfigureAwait(false))
               .Where(u => u != null)
               .ToArray();

            result.AddRange(users);
        }

        return result.ToArray();
    }

    /// <summary>
    /// The lock is keyed by Sid, so requests for different SIDs still run in parallel, while a
    /// second request for the same SID waits and then finds the user the first one created.
    /// </summary>
    public async Task<GetOrCreateUserResult> GetOrCreateUserAsync(IUserSource userSource, CancellationToken cancellationToken)
    {
        // Ensure that only one user is created/gotten at a time. 
        // A scenario could happen that client is sending one request and DLL is sending next, so the computer would be 
        // created twice at the same time otherwise

        using var _ = await _getOrCreateUserLock.GetAsync(userSource.Sid, cancellationToken).ConfigureAwait(false);

        var serverUser = await GetAsync(userSource, cancellationToken);

        if (serverUser == null)
        {
            // Prevent creating of user with same sid but different username and vice versa.
            // Disable user with same name. Hostnames can collide since we use name for workstation and
            // hostname for user and we need it to be ok when switching from Windows to Azure AD authentication.
            if (userSource.SourceExtractorType == nameof(WorkstationEnvVariablesSourceExtractor)
                && await _userDatabase.HasUserWithName(userSource.Name))
            {
                await _userDatabase.SetEnabled(userSource.Name, false);
            }

            try
            {
                await CreateUserAsync(userSource, cancellationToken).ConfigureAwait(false);

                return new GetOrCreateUserResult
                {
                    UserId = (await GetAsync(userSource, cancellationToken))?.Id ?? throw new InvalidOperationException("Should never happen"),
                    Action = GetOrCreateUserAction.Created
                };
            }
            catch (Exception e)
            {
                // If creation threw but a user with this SID now exists, the caller still gets
                // that Id, marked CreateFailed.
                var idResult = await _userDatabase.GetUserIdBySid(userSource.Sid, cancellationToken);
                if (idResult.HasBeenFound)
                {
                    return new GetOrCreateUserResult
                    {
                        UserId = idResult.UserId,
                        Action = GetOrCreateUserAction.CreateFailed
                    };
                }

                // still fail despite the new user has not been created,
                // most likely, active directory is not in sync and
                // it's generating a different SID each time when the username is queried
                throw;
            }


        }
        else
        {
            return new GetOrCreateUserResult
            {
                UserId = serverUser.Id,
                Action = GetOrCreateUserAction.Gotten
            };
        }

    }

    public Task<ServerUser> GetAsync(IUserSource userSource, CancellationToken cancellationToken)
    {
        return _userDatabase.GetAsync(userSource, cancellationToken: cancellationToken);
    }

    /// <summary>
    /// Builds a new enabled, non-admin user from the global defaults, with no teams and one
    /// credential, then saves and commits it in its own unit of work. On a new user under a
    /// single-tenant business licence it also sends a notification.
    /// </summary>
    public async Task<ServerUser> CreateUserAsync(IUserSource manicTimeUser, CancellationToken cancellationToken)
    {
        var userSettings = _globalAppSettings.DefaultCommandLineSettings; // By default company wants to push command line settings and credential to new users
        var commandLineSettingsValue = userSettings != null ? new[] { userSettings } : null;

        int mtSessionSetting = _globalAppSettings.MtSessionMinutes, gapSettingMinutes = _globalAppSettings.GapMinutes;

        var credentials = new[]
        {
            new Credentials
            {
                Username = manicTimeUser.Name,
                Password = _passwordHasher.HashPassword(
                    new string($"{manicTimeUser.Name}{manicTimeUser.Sid}".Take(Credentials.PasswordMaxLength)
                    .ToArray())
                    .TrimEnd()) // The user has no real password. I'm using the sid unique value.
            }
        };

        var user = new ServerUser
        {
            Name = manicTimeUser.Name,
            Enabled = true,
            SourceExtractorType = manicTimeUser.SourceExtractorType,
            DisplayName = manicTimeUser.DisplayName,
            IsAdmin = false,
            ScreenshotLifetimeInDays = _globalAppSettings.ScreenshotRetentionPeriodInDays,
            LastBackend = null,
            UserSources = new[]
            {
                manicTimeUser
            },
            ApplicationSettings = new ApplicationSettings
            {
                LastSynchronized = DateTimeOffset.UtcNow, // expected convention
                ActivityDetectionProcNames = _globalAppSettings.ActivityDetectionProcNames.ToArray(),
                CommandLineSettings = commandLineSettingsValue,

                IdleTimeout = TimeSpan.FromMilliseconds(_globalAppSettings.IdleTimeoutInMs),
                ShouldShowPopupMessage = _globalAppSettings.ShouldShowPopupMessage,
                DontShowPopupMessageForMinutes = _globalAppSettings.DontShowPopupMessageForMinutes,
                MessageToShowWhilePopup = _globalAppSettings.MessageToShowWhilePopup == ""
                        ? null
                        : _globalAppSettings.MessageToShowWhilePopup,
                ShouldLogAppUsage = _globalAppSettings.ShouldLogAppUsage,
                ShouldCreateActivityIfIdleForRemainingTime = _globalAppSettings.ShouldCreateActivityIfIdleForRemainingTime,
                ScreenshotsEnabled = _globalAppSettings.ScreenshotsEnabled,
                ScreenshotFrequencyInSeconds = _globalAppSettings.ScreenshotFrequencyInSeconds,
                ScreenshotQuality = (long)_globalAppSettings.ScreenshotQuality,
                ScreenshotResolutionPercentage = _globalAppSettings.ScreenshotResolutionPercentage,
                ScreenshotTakeWhenWorkstationIsLocked = _globalAppSettings.ScreenshotTakeWhenWorkstationIsLocked,
                WorkingHoursStart = _globalAppSettings.WorkingHoursStart,
                WorkingHoursEnd = _globalAppSettings.WorkingHoursEnd,
                WorkingDays = _globalAppSettings.WorkingDays,
                TagWorkingHoursAndWorkingDays = (_globalAppSettings.TagWorkingHoursNames ?? new string[0]).ToArray(),
                GapFill = _globalAppSettings.GapFillEnabled,
                GapLength = TimeSpan.FromMinutes(gapSettingMinutes),
                MatchingMode = _globalAppSettings.MatchingMode ?? "Default",
                MtSessionLength = TimeSpan.FromMinutes(mtSessionSetting),
                ProductivityTrackingEnabled = _globalAppSettings.ProductivityTrackingSettings.Enabled,
                MaxApplicationPriority = _globalAppSettings.MaxApplicationPriority,
                LockSettingsOnClient = false,
                DashboardWorkspaceId = Guid.NewGuid(),
                ReportResultsPerPage = _globalAppSettings.ReportResultsPerPage == 0 ? 10 : _globalAppSettings.ReportResultsPerPage,
                SetHomePageOverride = _globalAppSettings.SetHomePageOverride == 0 ? 2 : _globalAppSettings.SetHomePageOverride, // 2 means Dashboard
                ScreenshotSource = _globalAppSettings.ScreenshotSource
            },
            Teams = new Guid[0],
            Credentials = credentials
        };

        using var uow = await _userContextScopeFactory.CreateUnitOfWorkAsync(cancellationToken);

        await _userDatabase.SaveAsync(user, cancellationToken);

        try
        {
            await uow.CommitAsync(cancellationToken);
        }
        catch
        {
            // Commit can fail when two machines sync a new user at the same moment. If the user
            // now exists, the in-memory object is returned; otherwise the error is rethrown so the
            // client retries.
            var hasNoExistingUser = await _userDatabase.GetAsync(manicTimeUser, cancellationToken: cancellationToken) == null;
            if (hasNoExistingUser)
            {
                throw;
            }

            // if fails, there is possibility of the race condition when two machines are trying to sync data with new user at the same time.
            // if user with such name exists, just try to sync data.
            // if not, fail the request and client should try again.
            return user;
        }

        // The notification is sent only after a successful commit, only in single-tenant mode, and
        // only for Corporate or CorporateWithSupport licences. If no licence can be read, nothing
        // is sent.
        bool isSingleTenant = !_multitenancySettings.IsEnabled;
        if (isSingleTenant)
        {
            var licenseData = _licenseReader.Read();
            var isBusinessLicense = licenseData != null && (
                licenseData.LicenseType == LicenseType.Corporate
                || licenseData.LicenseType == LicenseType.CorporateWithSupport
            );

            if (isBusinessLicense)
            {
                await _notificationService.SendAsync(new UserHasBeenCreatedNotification
                {
                    UserName = user.Name
                }, cancellationToken);
            }
        }

        return user;
    }

    public async Task<ServerUser> UnlockUserAsync(IUserSource user, CancellationToken cancellationToken)
    {
        // The stored source is updated first, so the following lookup sees the refreshed source
        // data.
        await _userDatabase.UpdateUserSource(user, cancellationToken);
        var serverUser = await GetAsync(user, cancellationToken);
        if (serverUser == null)
        {
            // A missing user is not an error here; null lets the client resend credentials.
            return null; // We will let the client to be resend credentials if needed.
        }

        await UnlockUserAsync(serverUser.Id, cancellationToken);
        return serverUser;
    }

    public async Task<ServerUser> LockUserAsync(IUserSource user, CancellationToken cancellationToken)
    {
        await _userDatabase.UpdateUserSource(user, cancellationToken);
        var serverUser = await GetAsync(user, cancellationToken).ConfigureAwait(false);
        // Locking requires that the user already exists.
        Guard.Assert(serverUser != null);
        await LockUserAsync(serverUser.Id, cancellationToken);
        return serverUser;
    }

    /// <summary>
    /// Sets the primary team (or clears it when the id is null) and returns the reloaded user.
    /// </summary>
    public async Task<ServerUser> SetPrimaryTeamAsync(int userId, int? primaryTeamId, CancellationToken cancellationToken = default)
    {
        await _userDatabase.SetPrimaryTeam(userId, primaryTeamId, cancellationToken);
        var result = await _userDatabase.GetAsync(userId, cancellationToken);
        return result;
    }
}
