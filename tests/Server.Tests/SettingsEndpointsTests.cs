/*
 * Exercises the screenshot-settings and setup endpoints over HTTP on a started TestServer, then
 * builds the same two controllers straight from the container under other authentication types.
 * The helpers save users to the user database, write global settings through a committed updater,
 * and sign a client in so that its cookie carries the session. StartWithAdminAsync combines them:
 * the first saved user, id 1, is placed in the Administrators role and the second is not. Each
 * test creates and disposes its own TestServer, so each starts from a new temp data folder.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Oblatix.ManicTime.Replication;
using Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.Screenshots;
using Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.Setup;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Tenants;
using Oblatix.ManicTime.Shared.Screenshots.Settings;
using Oblatix.ManicTime.Shared.Settings;
using Oblatix.ManicTime.Shared.Users;

namespace Server.Tests;

public class SettingsEndpointsTests
{
    /// <summary>
    /// Every user gets the same test password, which SignedInAsync sends. A non-null lockSecret is
    /// stored on the user, and the setup test expects checkUser to report such a user as Locked.
    /// </summary>
    private static async Task<ServerUser> SaveUserAsync(TestServer server, string username, string? lockSecret = null) =>
        await server.Get<IUserDatabase>().SaveAsync(ServerUser.CreateNew("ManicTime", username, username, username,
            server.Get<PasswordHasher>().HashPassword("secret1"), lockSecret: lockSecret), default);

    /// <summary>
    /// Nothing reaches the settings until CommitAsync runs. The using declaration disposes the
    /// updater only after the commit.
    /// </summary>
    private static async Task SetAsync(TestServer server, string key, object value)
    {
        using var updater = await server.Settings.GetUpdaterForGlobalScopeAsync();
        updater.Set(key, value);
        await updater.CommitAsync();
    }

    /// <summary>
    /// EnsureSuccessStatusCode throws if sign-in fails, so a failed sign-in shows up here rather
    /// than as an unexplained 401 in a later call.
    /// </summary>
    private static async Task<HttpClient> SignedInAsync(HttpClient client, string username)
    {
        (await client.PostAsJsonAsync("ui-api/signIn", new { username, password = "secret1" })).EnsureSuccessStatusCode();
        return client;
    }

    private static async Task<(HttpClient Admin, HttpClient Other)> StartWithAdminAsync(TestServer server)
    {
        // Start runs before any Get call, so server.Get resolves from the running server's
        // container rather than from one built separately.
        var admin = server.Start();
        await SaveUserAsync(server, "ann@example.com");
        await SaveUserAsync(server, "bob@example.com");
        // Roles list user ids as strings. The value "1" relies on the first saved user receiving
        // id 1.
        await SetAsync(server, "roles", new[] { new { roleId = "Administrators", name = "Administrators", users = new[] { "1" } } });
        return (await SignedInAsync(admin, "ann@example.com"), await SignedInAsync(server.NewClient(), "bob@example.com"));
    }

    /// <summary>
    /// Sends the tuples as URL-encoded form fields, in the order given.
    /// </summary>
    private static Task<HttpResponseMessage> PostFormAsync(HttpClient client, string url, params (string, string)[] form) =>
        client.PostAsync(url, new FormUrlEncodedContent(form.Select(f => KeyValuePair.Create(f.Item1, f.Item2))));

    [Fact]
    public async Task ScreenshotsSettingsAreReadAndSavedByAdministratorsOnly()
    {
        using var server = new TestServer();
        var (admin, other) = await StartWithAdminAsync(server);
        const string url = "ui-api/screenshotsSettings";

        // An anonymous client is expected to get 401, and a signed-in non-administrator 403, for
        // both reading and saving.
        Assert.Equal(HttpStatusCode.Unauthorized, (await server.NewClient().GetAsync(url)).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await other.GetAsync(url)).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await PostFormAsync(other, url, ("screenshotsEnabled", "true"))).StatusCode);

        // The form field names differ from the JSON names read back: path is returned as dir and
        // daysLimitValue as keepDays.
        await PostFormAsync(admin, url, ("screenshotsEnabled", "true"), ("path", "/shots"), ("isPathDefault", "false"), ("daysLimitValue", "30"));
        var read = await admin.GetFromJsonAsync<JsonElement>(url);
        Assert.Equal((true, "/shots", 30), (read.GetProperty("enabled").GetBoolean(), read.GetProperty("dir").GetString(), read.GetProperty("keepDays").GetInt32()));

        // Posting only screenshotsEnabled=false keeps the earlier path and day count, so the
        // stored record still holds /shots and 30.
        await PostFormAsync(admin, url, ("screenshotsEnabled", "false"));
        Assert.Equal(new ScreenshotsSettings(false, "/shots", null, 30, true), server.Settings.GetSnapshot().GetScreenshotsSettings());

        // With isPathDefault=true the posted path is discarded, so the expected record has a null
        // directory and 7 days.
        await PostFormAsync(admin, url, ("screenshotsEnabled", "true"), ("path", "/shots"), ("isPathDefault", "true"), ("daysLimitValue", "7"));
        Assert.Equal(new ScreenshotsSettings(true, null, null, 7, true), server.Settings.GetSnapshot().GetScreenshotsSettings());
    }

    [Fact]
    public async Task SetupGivesDeploymentChecksUsersAndDownloadsTheSettingsFile()
    {
        using var server = new TestServer();
        var (admin, other) = await StartWithAdminAsync(server);
        // The locked user is archived and then saved again, and checkUser is still expected to
        // answer Locked for it.
        await server.Get<IUserDatabase>().SaveAsync((await SaveUserAsync(server, "locked@example.com", "encrypted lock secret")).Archive(), default);
        // Seeds the deployment settings that GET ui-api/setup returns and that the downloaded file
        // embeds.
        await SetAsync(server, "deployment", new { server = new { password = "pw" } });

        Assert.Equal(HttpStatusCode.Forbidden, (await other.GetAsync("ui-api/setup")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await other.PostAsync("ui-api/setup", null)).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await other.GetAsync("ui-api/setup/checkUser?clientUsername=ann@example.com")).StatusCode);
        Assert.Equal("pw", (await admin.GetFromJsonAsync<JsonElement>("ui-api/setup")).GetProperty("server").GetProperty("password").GetString());

        foreach (var (name, expected) in new[] { ("ANN@example.com", ClientValidStatus.Valid), ("locked@example.com", ClientValidStatus.Locked), ("nobody@example.com", ClientValidStatus.Invalid), ("", ClientValidStatus.Invalid) })
            Assert.Equal((int)expected, await admin.GetFromJsonAsync<int>("ui-api/setup/checkUser?clientUsername=" + name));

        // POST returns the settings file as an attachment. The expected JSON pairs the server's
        // own URL with the stored password and adds an _override entry. ReplaceLineEndings keeps
        // the comparison independent of the platform's newline.
        var file = await admin.PostAsync("ui-api/setup", null);
        Assert.Equal("attachment; filename=ManicTimeTrackerSettings.json", file.Content.Headers.ContentDisposition!.ToString());
        Assert.Equal("{\n  \"server\": {\n    \"url\": \"" + server.Url + "\",\n    \"password\": \"pw\"\n  },\n  \"_override\": \"forbid\"\n}",
            (await file.Content.ReadAsStringAsync()).ReplaceLineEndings("\n"));
    }

    // Under OpenIdConnect only Enabled is shown and nothing is saved; under other than ManicTime a client
    // username needs a domain part.
    [Theory]
    [InlineData("OpenIdConnect", false)]
    [InlineData("Windows", true)]
    public async Task OtherAuthenticationTypes(string authenticationType, bool dirShownAndSaved)
    {
        // The authentication type is passed as a command-line argument and comes after
        // TestServer's own arguments.
        using var server = new TestServer("--AuthenticationType=" + authenticationType);
        var user = await SaveUserAsync(server, "ann@example.com");
        await SetAsync(server, "screenshots", new ScreenshotsSettings(true, "/shots", null, 5, true));
        // The server is never started. The controllers are built from the container inside a user
        // context scope that grants every operation in the global settings scope, so they run
        // without any HTTP request.
        using var _ = server.Get<IUserContextScopeFactory>().Create(new UserContext(user, AuthorizationToken.All, SettingsScopes.Global));
        var screenshots = ActivatorUtilities.CreateInstance<ScreenshotsSettingsController>(server.Container);
        var setup = ActivatorUtilities.CreateInstance<SetupController>(server.Container);

        var shown = screenshots.GetScreenshotsSettings(default);
        Assert.Equal((true, dirShownAndSaved ? "/shots" : null), (shown.Enabled, shown.Dir));
        // When dirShownAndSaved is false, the assertion expects Enabled to stay true; when it is
        // true, Enabled becomes false.
        await screenshots.SaveScreenshotsSettings(false, null, true, null);
        Assert.Equal(!dirShownAndSaved, server.Settings.GetSnapshot().GetScreenshotsSettings().Enabled);
        // A username that is valid under the default type is expected to be Invalid here.
        Assert.Equal(ClientValidStatus.Invalid, await setup.CheckUser("ann@example.com", null, false, default));
    }
}
