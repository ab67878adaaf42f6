/*
 * Tests UserService and related services directly against a TestServer's container, mostly without
 * starting HTTP. The tests cover creating, locking and unlocking users, password reset and its
 * expiry, email, deactivation, primary team and mail error changes, and get-or-create for outside
 * user sources. Further tests cover deleting a user with all their data, renaming duplicate
 * usernames, allowed operations, visible users and timeline error text. NewServer applies
 * SecuritySettings on the built container. SaveAsync writes users straight to the user database,
 * and Mt builds the user object that service methods receive. The assertions rely on user ids
 * starting at 1 in save order.
 */
using System.Net;
using System.Net.Http.Json;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.AppSettings;
using Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.Roles;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.ManicTime.Server.LeaveOfAbsence.AnnualLeaveDays;
using Oblatix.ManicTime.Server.LeaveOfAbsence.Leaves;
using Oblatix.ManicTime.Server.Notifications;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Server.Teams;
using Oblatix.ManicTime.Server.Tenants;
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Server.Users.Filtering;
using Oblatix.ManicTime.Shared.DocumentDb;
using Oblatix.ManicTime.Shared.Notifications;
using Oblatix.ManicTime.Shared.ProductivityAndCategories.Settings;
using Oblatix.ManicTime.Shared.Settings;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Users;
using ServiceObjectModel;
using static Oblatix.ManicTime.Shared.Users.ServerUserOperation;

namespace Server.Tests;

public class UserServiceTests
{
    private static readonly CancellationToken Ct = CancellationToken.None;

    /// <summary>
    /// username[..3] requires names of at least three characters. Token and cookie secret are
    /// fixed, so the built users differ only in the fields a test sets.
    /// </summary>
    private static ManicTimeUser Mt(string username, string? lockSecret = null, string? password = "pa55word", string? reset = null, DateTime? resetDate = null) =>
        new(username, username[..3]) { LockSecret = lockSecret, Password = password, Token = "t", CookieSecret = "c", PasswordResetSecret = reset, PasswordResetDate = resetDate };

    private static TestServer NewServer(params string[] args)
    {
        var server = new TestServer(args);
        // The server is not started: Get builds the container as startup would, and the security
        // settings are applied to it before the test uses any service.
        server.Get<SecuritySettings>().Apply();
        return server;
    }

    /// <summary>
    /// The user key is lowercased. A locked user stores the text "lock", encrypted with
    /// TripleDesCipher, as its lock secret.
    /// </summary>
    private static Task<ServerUser> SaveAsync(TestServer server, string type, string username, bool locked = false) =>
        server.Get<IUserDatabase>().SaveAsync(ServerUser.CreateNew(type, username.ToLowerInvariant(), username, username[..3],
            server.Get<PasswordHasher>().HashPassword("pa55word"), "t", "c", locked ? TripleDesCipher.EncryptText("lock") : null), Ct);

    /// <summary>
    /// Writes a raw document into a named collection, without going through the service that owns
    /// that collection.
    /// </summary>
    private static Task SeedAsync<T>(TestServer server, string collection, string id, T document) =>
        server.Get<DocumentDatabase>().SaveAsync(collection, id, document, Ct);

    private static async Task<ServerUser> LoadAsync(TestServer server, int userId) =>
        (await server.Get<IUserDatabase>().GetAsync(UserDatabaseQuery.All.WithUserId(userId), Ct)).Single();

    /// <summary>
    /// A fake outside identity source. Its details arrive after a 50 ms delay, so concurrent
    /// get-or-create calls for the same key overlap.
    /// </summary>
    private sealed class SsoUser(string key) : IUserSource
    {
        public string UserType => "OpenIdConnect";
        public string UserKey => key;
        public string Username => key + "@sso";

        public async Task<UserDetails> GetUserDetailsAsync(TimeSpan timeout, CancellationToken ct)
        {
            await Task.Delay(50, ct);
            return new(UserType, key, Username, "Name " + key);
        }
    }

    [Fact]
    public async Task CreatedUserStaysLockedUntilItsLockSecretSetsThePassword()
    {
        using var server = new TestServer();
        var client = server.Start();
        var users = server.Get<UserService>();
        // Signs in as the first user with the shared test password, and returns only the status
        // code.
        Task<HttpStatusCode> SignInAsync() => client.PostAsJsonAsync("ui-api/signIn", new { username = "ann@example.com", password = "pa55word" }).ContinueWith(t => t.Result.StatusCode);

        // The created user's lock secret is stored encrypted, and the user is not archived. The
        // second created user is expected to come back archived.
        var ann = await users.CreateUserAsync(Mt("ann@example.com", "lock1"), Ct);
        Assert.Equal(("lock1", false), (TripleDesCipher.DecryptText(ann.LockSecret!), ann.Archived));
        Assert.True((await users.CreateUserAsync(Mt("bob@example.com", "lock2"), Ct)).Archived);
        // Creation throws ArgumentException when the lock secret is missing or the username is not
        // an email address.
        foreach (var refused in new[] { Mt("carl@example.com"), Mt("carl at example.com", "lock3") })
            await Assert.ThrowsAsync<ArgumentException>(() => users.CreateUserAsync(refused, Ct));
        // The new user still has a lock secret, so sign-in is refused.
        Assert.Equal(HttpStatusCode.Unauthorized, await SignInAsync());

        // Unlocking needs the matching secret: lock2 gives null, while lock1 clears the secret and
        // allows sign-in.
        Assert.Null(await users.UnlockUserAsync(Mt("ann@example.com", "lock2"), Ct));
        Assert.Null((await users.UnlockUserAsync(Mt("ann@example.com", "lock1"), Ct))!.LockSecret);
        Assert.Equal(HttpStatusCode.NoContent, await SignInAsync());

        // Locking again with a new secret makes sign-in fail once more.
        await users.LockUserAsync(Mt("ann@example.com", "lock4"), Ct);
        Assert.Equal(HttpStatusCode.Unauthorized, await SignInAsync());
    }

    [Fact]
    public async Task ForgottenPasswordIsResetOnlyWithItsSecretAndExpiresAfterADay()
    {
        using var server = NewServer();
        var users = server.Get<UserService>();
        var hasher = server.Get<PasswordHasher>();
        const string ann = "ann@example.com";
        await SaveAsync(server, "ManicTime", ann);
        var bob = await SaveAsync(server, "ManicTime", "bob@example.com");
        await SaveAsync(server, "ManicTime", "carl@example.com", locked: true);

        // A locked user cannot start a reset, so null comes back.
        Assert.Null(await users.ForgetPasswordAsync(Mt("carl@example.com", reset: "r", resetDate: DateTime.Now), Ct));
        await users.ForgetPasswordAsync(Mt(ann, reset: "r1", resetDate: DateTime.Now), Ct);
        // A reset with the wrong secret r2 returns null. The right secret r1 sets the new password
        // hash and clears the stored secret.
        Assert.Null(await users.ResetPasswordAsync(Mt(ann, password: "new1", reset: "r2"), Ct));
        var reset = await users.ResetPasswordAsync(Mt(ann, password: "new1", reset: "r1"), Ct);
        Assert.True(hasher.VerifyPassword("new1", reset!.Password) && reset.PasswordResetSecret == null);
        // The hard reset sets the password without any reset secret.
        Assert.True(hasher.VerifyPassword("new2", (await users.ResetPasswordHardAsync(Mt(ann, password: "new2"), Ct))!.Password));

        // Expiry is measured from the reset date: the entry dated 25 hours ago is removed and the
        // one dated 23 hours ago is kept, consistent with a one-day limit.
        await users.ForgetPasswordAsync(Mt(ann, reset: "r3", resetDate: DateTime.Now.AddHours(-25)), Ct);
        await users.ForgetPasswordAsync(Mt("bob@example.com", reset: "r4", resetDate: DateTime.Now.AddHours(-23)), Ct);
        await users.RemoveAllExpiredPasswordResetsAsync(Ct);
        Assert.Null((await LoadAsync(server, 1)).PasswordResetSecret);
        // The stored reset secret is encrypted, so it is decrypted before the comparison.
        Assert.Equal("r4", TripleDesCipher.DecryptText((await LoadAsync(server, bob.UserId)).PasswordResetSecret!));
    }

    [Fact]
    public async Task EmailDeactivationPrimaryTeamAndMailErrorAreSavedWhereAllowed()
    {
        using var server = NewServer();
        var users = server.Get<UserService>();
        var ann = await SaveAsync(server, "ManicTime", "ann@example.com");
        var win = await SaveAsync(server, "Windows", @"dom\win");
        var locked = await SaveAsync(server, "ManicTime", "carl@example.com", locked: true);

        // Changing the email updates both the username and the user key, keeps the password hash
        // and issues a new token.
        await users.ChangeUserEmailAsync(ann.UserId, "ann2@example.com", Ct);
        var changed = await LoadAsync(server, ann.UserId);
        Assert.Equal(("ann2@example.com", "ann2@example.com", ann.Password), (changed.Username, changed.UserKey, changed.Password));
        Assert.NotEqual(ann.Token, changed.Token);
        // An unknown id throws NotFoundException, and a user of another type throws
        // UserNotFoundException.
        await Assert.ThrowsAsync<NotFoundException>(() => users.ChangeUserEmailAsync(99, "x@y.z", Ct));
        await Assert.ThrowsAsync<UserNotFoundException>(() => users.ChangeUserEmailAsync(win.UserId, "x@y.z", Ct));

        // Deactivation and the primary team id (5) are both returned on the updated user.
        Assert.True((await users.DeactivateUserAsync(changed, Ct))!.Deactivated);
        Assert.Equal(5, (await users.SetPrimaryTeamAsync(ann.UserId, 5, Ct))!.PrimaryTeamId);
        // The mail error is stored for the locked user, while the active user and the Windows user
        // each throw InvalidOperationException.
        await users.SetMailErrorAsync(locked.UserId, "bounced", Ct);
        Assert.Equal("bounced", (await LoadAsync(server, locked.UserId)).MailError);
        foreach (var refused in new[] { ann, win })
            await Assert.ThrowsAsync<InvalidOperationException>(() => users.SetMailErrorAsync(refused.UserId, "bounced", Ct));
    }

    [Fact]
    public async Task GetOrCreateMakesAnOutsideUserOnceAndNeverAManicTimeUser()
    {
        using var server = NewServer();
        var users = server.Get<UserService>();

        // Four concurrent calls for the same outside user: exactly one creates it, and all get
        // user id 1, with the username and display name taken from the source.
        var results = await Task.WhenAll(new int[4].Select(_ => users.GetOrCreateUserAsync(new SsoUser("a"), Ct)));
        Assert.Single(results, r => !r.Existing);
        Assert.Equal([1], results.Select(r => r.ServerUser.UserId).Distinct());
        Assert.Equal(("a@sso", "Name a"), (results[0].ServerUser.Username, results[0].ServerUser.DisplayName));
        // A user built by Mt is never created here; an unknown one throws UserNotFoundException.
        await Assert.ThrowsAsync<UserNotFoundException>(() => users.GetOrCreateUserAsync(Mt("nobody@example.com"), Ct));

        // The batch call returns the existing user 1 unarchived and creates user 2, which comes
        // back archived.
        var many = await users.GetOrCreateUsersAsync([new SsoUser("a"), new SsoUser("b")], Ct);
        Assert.Equal([(1, false), (2, true)], many.Select(u => (u.UserId, u.Archived)));
        // A later single call finds user 2 and reports it as existing.
        var again = await users.GetOrCreateUserAsync(new SsoUser("b"), Ct);
        Assert.Equal((2, true), (again.ServerUser.UserId, again.Existing));
    }

    [Fact]
    public async Task DeleteRemovesEverythingOfTheUserAndLastItsRecord()
    {
        using var server = NewServer();
        var settings = server.Settings;
        var db = server.Get<IUserDatabase>();
        var screenshots = Path.Combine(server.Dir, "data/screenshots");
        // Roles and custom work time reference users 1 and 2, as do the assignments and team
        // below. The loop then gives each of users 1 to 3 a timeline, leave, notification, annual
        // leave, screenshot folder and user-scope setting.
        using (var updater = await settings.GetUpdaterForGlobalScopeAsync())
        {
            updater.Set("roles", new[] { new RoleModel { RoleId = ServerRoleDatabase.Administrators, Users = ["1", "2"] } });
            updater.SetWorkTimeCustomWorkTime([new() { UserIds = [1] }, new() { UserIds = [2] }]);
            await updater.CommitAsync();
        }
        using (var assignments = await server.Get<AssignmentUpdaterFactory>().CreateAsync(Ct))
        {
            assignments.Assignments.AddRange([new(1, "app", "Work"), new(2, "app", "Work")]);
            await assignments.CommitAsync(Ct);
        }
        await server.Get<TeamDatabase>().SaveAsync(new Team(0, "A", [new(1), new(2)]), Ct);
        foreach (var id in new[] { 1, 2, 3 })
        {
            await SaveAsync(server, "ManicTime", $"u{id}@example.com");
            await SeedAsync(server, "timelines", $"t{id}", new Timeline($"t{id}", id, new("s", new("Usage")), null));
            await SeedAsync(server, "leaves", $"{id}", new Leave(id, id, 1, default, default));
            await SeedAsync(server, "notifications", $"{id}", new Notification(id, id, "hi", DateTime.UtcNow));
            await server.Get<AnnualLeaveDatabase>().SaveAsync(AnnualLeave.CreateNew(id, 2025, 20, AnnualLeaveCarryOver.Create(null, null)), Ct);
            Directory.CreateDirectory(Path.Combine(screenshots, id.ToString()));
            using var userScope = await settings.GetUpdaterAsync([SettingsScopes.User(id)]);
            userScope.Set("theme", "dark");
            await userScope.CommitAsync();
        }
        // User 1 is archived and user 3 only marked deleted. DeleteAsync handles user 1, and
        // RemoveAllDeletedUserReferencesAsync must clear user 3.
        await db.SaveAsync((await LoadAsync(server, 1)).Archive(), Ct);
        await db.SaveAsync((await LoadAsync(server, 3)).Delete(), Ct);

        var users = server.Get<UserService>();
        await users.DeleteAsync(1, Ct);
        await users.RemoveAllDeletedUserReferencesAsync(Ct);

        // Only user 2 remains, even when records marked as deleted are included.
        Assert.Equal([2], (await db.GetAsync(UserDatabaseQuery.All with { IncludeMarkedAsDeleted = true }, Ct)).Select(u => u.UserId));
        Assert.Equal(["t2"], (await server.Get<ITimelineService>().GetTimelinesAsync(Ct)).Select(t => t.TimelineKey));
        Assert.Equal([2], (await server.Get<LeaveService>().GetAllAsync(Ct)).Select(l => l.UserId));
        Assert.Equal([2], (await server.Get<NotificationService>().GetAllAsync(Ct)).Select(n => n.UserId));
        Assert.Equal([2], (await server.Get<AnnualLeaveDatabase>().GetAllAsync(Ct)).Select(l => l.UserId));
        // The team is kept, with user 2 as its only member.
        Assert.Equal([2], Assert.Single(await server.Get<TeamDatabase>().GetAllAsync(Ct)).Members.Select(m => m.UserId));
        // Screenshot folders are named by user id, so only folder 2 survives.
        Assert.Equal(["2"], Directory.GetDirectories(screenshots).Select(Path.GetFileName));
        using (var assignments = await server.Get<AssignmentUpdaterFactory>().CreateAsync(Ct))
            Assert.Equal([2], assignments.Assignments.Select(a => a.UserId));
        using (var updater = await settings.GetUpdaterForGlobalScopeAsync())
        {
            Assert.Equal(["2"], updater.Get<RoleModel[]>("roles").Single().Users);
            Assert.Equal([2], updater.GetWorkTimeCustomWorkTime().SelectMany(w => w.UserIds));
        }
        // Only user 2 still has keys in its user settings scope.
        foreach (var id in new[] { 1, 2, 3 })
            using (var userScope = await settings.GetUpdaterAsync([SettingsScopes.User(id)]))
                Assert.Equal(id == 2, userScope.GetAllRootKeys().Any());
    }

    [Fact]
    public async Task DuplicateUsernamesAreRenamedAllButTheFirst()
    {
        using var server = NewServer();
        // Each user gets a new random key, and three of the usernames differ only in letter case.
        foreach (var username in new[] { "ann@x.y", "ANN@x.y", "bob@x.y", "Ann@x.y" })
            await server.Get<IUserDatabase>().SaveAsync(ServerUser.CreateNew("ManicTime", Guid.NewGuid().ToString(), username, "Ann"), Ct);

        await server.Get<UserService>().RenameDuplicateUsernames(Ct);

        Assert.Equal(["ann@x.y", "ANN@x.y_old", "bob@x.y", "Ann@x.y_old1"],
            (await server.Get<IUserDatabase>().GetAllUsersAsync(Ct)).Select(u => u.Username));
    }

    [Theory]
    [InlineData("ManicTime")]
    [InlineData("Windows")]
    public async Task AllowedOperationsFollowAuthenticationSelfAndLicenceLimit(string authenticationType)
    {
        using var server = NewServer("--AuthenticationType=" + authenticationType);
        var users = server.Get<UserService>();
        var ann = await SaveAsync(server, "ManicTime", "ann@example.com");
        var bob = await server.Get<IUserDatabase>().SaveAsync((await SaveAsync(server, "ManicTime", "bob@example.com")).Archive(), Ct);
        var win = await SaveAsync(server, "Windows", @"dom\win");
        // Email and password editing are expected only in the first theory case; in the Windows
        // case no edit operations are expected.
        ServerUserOperation[] edit = authenticationType == "ManicTime" ? [EditEmail, EditPassword] : [];

        // The caller is user 1. For itself it may only edit; for the archived user it may also
        // Delete; for the Windows user it may Archive and Delete.
        var operations = await users.GetAllowedOperationsForUsersAsync(ann.UserId, [ann, bob, win], Ct);
        Assert.Equal(edit.ToHashSet(), operations[ann.UserId]);
        Assert.Equal(edit.Append(Delete).ToHashSet(), operations[bob.UserId]);
        Assert.Equal([Archive, Delete], operations[win.UserId].Order());
        // Unarchive is refused while user 1 and the Windows user are active, and allowed once both
        // are archived.
        Assert.False(await users.IsOperationAllowedAsync(ann.UserId, bob, Unarchive, Ct));

        foreach (var active in new[] { ann, win })
            await server.Get<IUserDatabase>().SaveAsync(active.Archive(), Ct);
        Assert.True(await users.IsOperationAllowedAsync(ann.UserId, bob, Unarchive, Ct));
        Assert.Contains(Unarchive, await users.GetAllowedOperationsAsync(bob, ann.UserId, Ct));
    }

    [Fact]
    public async Task VisibleUsersAreAllForViewUsersHoldersElseSelfAndOnlySelfWhenMultitenant()
    {
        // The same checks run with multitenancy off and on, each on a new server.
        foreach (var multitenant in new[] { false, true })
        {
            using var server = NewServer("--Multitenancy:Enabled=" + multitenant);
            foreach (var username in new[] { "ann@example.com", "bob@example.com", "carl@example.com", "dan@example.com" })
                await SaveAsync(server, "ManicTime", username);
            await server.Get<TeamDatabase>().SaveAsync(new Team(0, "A", [new(1), new(2)]), Ct);
            await server.Get<TeamDatabase>().SaveAsync(new Team(0, "B", [new(3)]), Ct);
            var ann = await LoadAsync(server, 1);

            // Runs a call as user 1 with the given token inside a user-scope context, which is
            // disposed after the await.
            async Task<T> AsAnnAsync<T>(AuthorizationToken token, Func<Task<T>> call)
            {
                using (server.Get<IUserContextScopeFactory>().Create(new UserContext(ann, token, SettingsScopes.User(1))))
                    return await call();
            }
            Task<string> VisibleAsync(AuthorizationToken token, int[]? ids) =>
                AsAnnAsync(token, async () => string.Join(",", (await server.Get<VisibleUsersChecker>().GetUsersVisibleToCurrentUserAsync(ids, Ct)).Select(u => u.UserId)));

            // With every operation granted, a single tenant sees all four users or exactly the
            // requested 2 and 3. With multitenancy, user 1 sees only itself, and an empty result
            // for a list that excludes it.
            Assert.Equal(multitenant ? "1" : "1,2,3,4", await VisibleAsync(AuthorizationToken.All, null));
            Assert.Equal(multitenant ? "" : "2,3", await VisibleAsync(AuthorizationToken.All, [2, 3]));
            // Without a token only user 1 itself is visible, even when other ids are requested.
            Assert.Equal("1", await VisibleAsync(AuthorizationToken.NotSet, [1, 2, 3]));
            // An empty id list gives no users.
            Assert.Empty(await VisibleAsync(AuthorizationToken.All, []));
            // Teammates are users who share a team with user 1: team A adds user 2, while user 3
            // is only in team B.
            var teamMates = await AsAnnAsync(new AuthorizationToken([Operation.ViewUsers]),
                () => server.Get<TeamMembersChecker>().GetOtherTeamMembersCurrentUserIsAuthorizedAsync(Operation.ViewUsers, Ct));
            Assert.Equal([2], teamMates.Select(m => m.UserId));
        }
    }

    [Fact]
    public async Task TimelineErrorMessageNamesOwnerAndDeviceElseTheBareKey()
    {
        using var server = NewServer();
        await SaveAsync(server, "ManicTime", "ann@example.com");
        await SeedAsync(server, "timelines", "t1", new Timeline("t1", 1, new("s", new("Usage")), "Laptop"));
        var error = new InvalidOperationException("boom");
        var helper = server.Get<ErrorHelper>();
        // For a known timeline the message lists key, owner name as saved (the first three
        // characters of the username), device and type before the exception text; for an unknown
        // key it gives only the key.
        Assert.Equal($"Error on timeline t1, ann, Laptop, Usage. {error}", await helper.CreateTimelineErrorMessageAsync(error, "t1", Ct));
        Assert.Equal($"Error on timeline t2. {error}", await helper.CreateTimelineErrorMessageAsync(error, "t2", Ct));
    }
}
