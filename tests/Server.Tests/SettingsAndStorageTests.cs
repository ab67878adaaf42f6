/*
 * Tests settings persistence and scopes, fallback to start-up arguments, document metadata and
 * ids, and JSON console output.
 */
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Configuration;
using Oblatix.ManicTime.Shared.ConsoleWriting;
using Oblatix.ManicTime.Shared.DocumentDb;
using Oblatix.ManicTime.Shared.Settings;

namespace Server.Tests;

public class SettingsAndStorageTests
{
    [Fact]
    public async Task CommittedValueReachesSnapshotSubscriberAndRestart()
    {
        using var server = new TestServer();
        IGlobalAppSettingsSnapshot? notified = null;
        // The subscriber receives the new snapshot when the commit happens.
        using var subscription = server.Settings.Subscribe(s => notified = s);

        using (var updater = await server.Settings.GetUpdaterForGlobalScopeAsync())
        {
            updater.Set("a.b.c", "value");
            await updater.CommitAsync();
        }

        Assert.Equal("value", server.Settings.GetSnapshot().Get<string>("a.b.c"));
        Assert.Equal("value", notified!.Get<string>("a.b.c"));
        // A new settings object built from the same arguments must read the committed value from
        // storage.
        var restarted = new GlobalAppSettings(BaseSettingsLoader.Load(server.Args));
        Assert.Equal("value", restarted.GetSnapshot().Get<string>("a.b.c"));
    }

    [Fact]
    public async Task UserScopeUpdaterWritesOnlyThatScope()
    {
        using var server = new TestServer();
        using (var updater = await server.Settings.GetUpdaterAsync([SettingsScopes.User(7)], cancellationToken: CancellationToken.None))
        {
            updater.Set("x", 1);
            updater.Set("y", 2);
            // Deleting y before the commit leaves x as the only root key.
            updater.Delete("y");
            Assert.Equal(["x"], updater.GetAllRootKeys());
            await updater.CommitAsync();
        }

        var settingsDir = Path.Combine(server.Dir, "data", "settings");
        // Only the user-7 file is written, and the global snapshot still returns the default 0 for
        // x.
        Assert.Equal(["user-7.json"], Directory.GetFiles(settingsDir).Select(Path.GetFileName));
        Assert.Equal(0, server.Settings.GetSnapshot().Get<int>("x"));
    }

    [Fact]
    public async Task DottedReadsFallBackToBaseSettings()
    {
        using var server = new TestServer("--Multitenancy:Enabled=true", "--MinActivityDate=2020-02-03");
        using (var updater = await server.Settings.GetUpdaterForGlobalScopeAsync())
        {
            // The stored false overrides the argument's true, so stored settings take precedence
            // over the start-up arguments.
            updater.Set("Multitenancy.Enabled", false);
            updater.Set("security.keys", new[] { "k" });
            await updater.CommitAsync();
        }

        var snapshot = server.Settings.GetSnapshot();
        Assert.False(snapshot.MultitenancyEnabled());
        Assert.Equal(["k"], snapshot.Get<string[]>("security.keys"));
        // A missing dotted key reads as null rather than failing.
        Assert.Null(snapshot.Get<string>("security.missing"));
        Assert.Equal(new DateTime(2020, 2, 3), snapshot.MinActivityDate());
        // The authentication type is "ManicTime" when nothing sets it, and the logs folder lies
        // under the server folder.
        Assert.Equal("ManicTime", snapshot.AuthenticationType());
        Assert.Equal(Path.Combine(server.Dir, "logs"), snapshot.LogsDir());
    }

    [Fact]
    public async Task MetadataIsPerCollection()
    {
        using var server = new TestServer();
        var database = server.Get<DocumentDatabase>();
        var before = DateTime.UtcNow.AddSeconds(-1);
        await database.SaveAsync("A", "1", new { Name = "one" }, CancellationToken.None);
        await database.SaveAsync("A", "2", new { Name = "two" }, CancellationToken.None);
        await database.SaveAsync("B", "1", new { Name = "other" }, CancellationToken.None);

        var metadata = await database.GetMetadataAsync("A", DocumentQuery.All, CancellationToken.None);

        Assert.Equal(["1", "2"], metadata.Select(m => m.Id).Order());
        Assert.All(metadata, m => Assert.InRange(m.UpdatedUtcTime, before, DateTime.UtcNow.AddSeconds(1)));
        // After ids "1" and "2" in A, the next id for A is 3. The document in B does not affect
        // A's metadata or id.
        Assert.Equal(3, await database.NextIdAsync("A", CancellationToken.None));
    }

    [Fact]
    public void JsonConsoleOutputBuffersUntilFullLineAndDropsOtherTypes()
    {
        var output = new StringWriter();
        var original = Console.Out;
        Console.SetOut(output);
        try
        {
            var writer = new JsonSerializedConsoleWriterOutput();
            // "a" has no line ending, so it is held until "b" ends the line. The line is written
            // as one Error entry with message "ab", and the entry of unknown type 99 produces no
            // output.
            writer.Write(ConsoleWriterEntryType.Info, "a", ConsoleLineEnding.None);
            writer.Write(ConsoleWriterEntryType.Error, "b", ConsoleLineEnding.Full);
            writer.Write((ConsoleWriterEntryType)99, "c", ConsoleLineEnding.Full);
        }
        finally
        {
            // Console output is restored in finally so a failing write does not leave other tests
            // writing into this buffer.
            Console.SetOut(original);
        }

        Assert.Equal("{\"Type\":\"Error\",\"Message\":\"ab\"}" + Environment.NewLine, output.ToString());
    }
}
