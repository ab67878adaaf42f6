/*
 * Tests run against an in-process TestServer: the user database's filtering of archived and
 * deleted users and its lookups, salted password hashing, and encrypted text that outlives a
 * rebuild of the security settings. A final test checks which friendly names the XML key
 * repository accepts. Each test builds and disposes its own server.
 */
using System.Xml.Linq;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.Users;

namespace Server.Tests;

public class UsersStoreTests
{
    [Fact]
    public async Task QueriesHoldArchivedAndLeaveOutDeletedUnlessAsked()
    {
        using var server = new TestServer();
        var users = server.Get<IUserDatabase>();
        var ann = await users.SaveAsync(ServerUser.CreateNew("ManicTime", "ann@example.com", "Ann@example.com", "Ann"), default);
        await users.SaveAsync(ServerUser.CreateNew("ManicTime", "bob@example.com", "bob@example.com", "Bob").Archive(), default);
        await users.SaveAsync(ServerUser.CreateNew("Windows", "S-1-5-21", @"domain\carl", "Carl").Delete(), default);
        // Saving the updated user keeps id 1 rather than adding a user, so the lookup by the new
        // key below finds her.
        await users.SaveAsync(ann.Update("ann2@example.com", "Ann", "ann2@example.com"), default);

        async Task<string> Ids(UserDatabaseQuery query) => string.Join(",", (await users.GetAsync(query, default)).Select(u => u.UserId));
        var all = UserDatabaseQuery.All;
        Assert.Equal("1,2", await Ids(all));
        // Archived Bob, id 2, is dropped.
        Assert.Equal("1", await Ids(all with { IncludeArchived = false }));
        Assert.Equal("1,2,3", await Ids(all with { IncludeMarkedAsDeleted = true }));
        // The key match ignores case: BOB finds bob.
        Assert.Equal("2", await Ids(all.WithUserTypeAndKey("ManicTime", "BOB@example.com")));
        Assert.Equal("1", await Ids(all.WithUserTypeAndKey("ManicTime", "ann2@example.com")));
        // Id 3 is marked as deleted, so the id filter still leaves it out.
        Assert.Equal("2", await Ids(all.WithUserIds(2, 3)));
    }

    [Fact]
    public void PasswordHashIsSaltedAndCheckedAndSecretsOutliveARestart()
    {
        using var server = new TestServer();
        var hasher = new PasswordHasher();
        var hash = hasher.HashPassword("pa55word");
        // Two hashes of one password differ, so a salt goes into each hash.
        Assert.NotEqual(hash, hasher.HashPassword("pa55word"));
        Assert.True(hasher.VerifyPassword("pa55word", hash));
        Assert.False(hasher.VerifyPassword("pa55worD", hash));
        Assert.False(hasher.VerifyPassword("pa55word", null));

        server.Get<SecuritySettings>().Apply();
        var encrypted = TripleDesCipher.EncryptText("lock secret");
        Assert.DoesNotContain("lock", encrypted);
        // New settings built from the same stored settings must still decrypt the text.
        new SecuritySettings(server.Settings).Apply();
        Assert.Equal("lock secret", TripleDesCipher.DecryptText(encrypted));
    }

    [Theory]
    [InlineData("key-1_a", true)]
    [InlineData("../key", false)]
    [InlineData("key.xml", false)]
    [InlineData("", false)]
    public void KeyFileNameMayHoldOnlyLettersDigitsDashAndUnderscore(string friendlyName, bool stored)
    {
        using var server = new TestServer();
        server.Get<SecuritySettings>().Apply();
        var repository = server.Get<FileSystemXmlRepository>();

        // Kept as a lambda so one call can be asserted to throw or be run.
        var store = () => repository.StoreElement(new XElement("key"), friendlyName);
        if (!stored)
        {
            Assert.Throws<InvalidOperationException>(store);
            return;
        }

        store();
        // Reading back exactly one element shows that the store wrote it.
        Assert.Equal("key", Assert.Single(repository.GetAllElements()).Name.LocalName);
    }
}
