/*
 * Tests cookie sign-in through ui-api/signIn. The tests cover which users are refused, what GET
 * returns for the signed-in user, and how membership of the Administrators role maps to the
 * operations list. They also check that a cookie survives a restart while an unreadable key file
 * is removed. Users are saved with a lowercased key and a shared test password, so sign-in can be
 * tried with different letter cases.
 */
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.Roles;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Shared.Users;

namespace Server.Tests;

public class SignInTests
{
    private static Task<ServerUser> SaveUserAsync(TestServer server, string username, string? lockSecret = null) =>
        server.Get<IUserDatabase>().SaveAsync(ServerUser.CreateNew("ManicTime", username.ToLowerInvariant(), username, username,
            server.Get<PasswordHasher>().HashPassword("secret1"), lockSecret: lockSecret), default);

    private static async Task<HttpStatusCode> SignInAsync(HttpClient client, string username, string password) =>
        (await client.PostAsJsonAsync("ui-api/signIn", new { username, password })).StatusCode;

    /// <summary>
    /// Reads the operations array from GET ui-api/signIn as strings, so it can be compared with the
    /// names of the Operation enum.
    /// </summary>
    private static async Task<string[]> OperationsAsync(HttpClient client) =>
        (await client.GetFromJsonAsync<JsonElement>("ui-api/signIn")).GetProperty("operations").EnumerateArray().Select(o => o.GetString()!).ToArray();

    [Fact]
    public async Task RightPasswordGetsCookieAndWrongLockedArchivedOrUnknownAreRefused()
    {
        using var server = new TestServer();
        var client = server.Start();
        await SaveUserAsync(server, "Ann@example.com");
        await SaveUserAsync(server, "locked@example.com", "encrypted lock secret");
        await server.Get<IUserDatabase>().SaveAsync((await SaveUserAsync(server, "archived@example.com")).Archive(), default);

        // GET before sign-in is 401. Every refusal below is also 401, so the status alone does not
        // reveal which check failed.
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync("ui-api/signIn")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, await SignInAsync(client, "ann@example.com", "wrong"));
        Assert.Equal(HttpStatusCode.Unauthorized, await SignInAsync(client, "locked@example.com", "secret1"));
        Assert.Equal(HttpStatusCode.Unauthorized, await SignInAsync(client, "archived@example.com", "secret1"));
        Assert.Equal(HttpStatusCode.Unauthorized, await SignInAsync(client, "nobody@example.com", "secret1"));
        Assert.Equal(HttpStatusCode.NoContent, await SignInAsync(client, "ANN@example.com", "secret1"));

        var me = await client.GetFromJsonAsync<JsonElement>("ui-api/signIn");
        Assert.Equal(1, me.GetProperty("userId").GetInt32());
        // Sign-in leaves exactly one .key file in the auth folder, and that file does not contain
        // the text <key, so the key XML is not stored readable.
        var keyFile = Assert.Single(Directory.GetFiles(Path.Combine(server.Dir, "data", "manic-time-auth"), "*.key"));
        Assert.DoesNotContain("<key", File.ReadAllText(keyFile));
    }

    [Fact]
    public async Task AdministratorNamedInRolesHoldsEveryOperationOthersNone()
    {
        using var server = new TestServer();
        var admin = server.Start();
        var other = server.NewClient();
        await SaveUserAsync(server, "ann@example.com");
        await SaveUserAsync(server, "bob@example.com");
        using (var updater = await server.Settings.GetUpdaterForGlobalScopeAsync())
        {
            updater.Set("roles", new[] { new RoleModel { RoleId = "Administrators", Name = "Administrators", Users = ["1"] } });
            await updater.CommitAsync();
        }

        await SignInAsync(admin, "ann@example.com", "secret1");
        await SignInAsync(other, "bob@example.com", "secret1");
        // A member of the Administrators role gets every Operation name, in the order
        // Enum.GetNames returns them, while the other user gets none.
        Assert.Equal(Enum.GetNames<Operation>(), await OperationsAsync(admin));
        Assert.Empty(await OperationsAsync(other));

        // Removing user 1 from all server roles takes effect on the next request, with no new
        // sign-in.
        await server.Get<ServerRoleDatabase>().RemoveUserFromAllServerRolesAsync(1, default);
        Assert.Empty(await OperationsAsync(admin));
    }

    [Fact]
    public async Task CookieStillWorksAfterRestartAndForeignKeyFileIsDropped()
    {
        using var server = new TestServer();
        var client = server.Start();
        await SaveUserAsync(server, "ann@example.com");
        await SignInAsync(client, "ann@example.com", "secret1");
        server.Stop();

        var foreignKeyFile = Path.Combine(server.Dir, "data", "manic-time-auth", "foreign.key");
        // The file is encrypted with a new AES key that the server does not hold, so the server
        // cannot open it.
        using (var otherAes = Aes.Create())
            File.WriteAllBytes(foreignKeyFile, otherAes.EncryptCbc("<key />"u8, otherAes.IV));
        server.Start();

        // After the restart the old cookie still gets 200, the unreadable file is deleted and its
        // path is logged.
        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("ui-api/signIn")).StatusCode);
        Assert.False(File.Exists(foreignKeyFile));
        Assert.Contains("Cannot open key file " + foreignKeyFile, server.Log);
    }
}
