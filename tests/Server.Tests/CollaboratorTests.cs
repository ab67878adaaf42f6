/*
 * Tests the keyed async lock and the removal of a user's e-mail reports together with their
 * states.
 */
using Microsoft.Extensions.Logging.Abstractions;
using Oblatix.ManicTime.Server.Mailing;
using Oblatix.ManicTime.Server.Mailing.Settings;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.AsyncHelpers;
using Oblatix.ManicTime.Shared.Settings;

namespace Server.Tests;

public class CollaboratorTests
{
    private static readonly CancellationToken Ct = CancellationToken.None;

    [Theory]
    [InlineData("a", "a", true)]
    [InlineData("a", "A", true)]
    [InlineData("a", "b", false)]
    public async Task LockWithKeyHasOneHolderPerKey(string first, string second, bool waits)
    {
        // With this instance, keys that differ only in case share one holder, as the "a"/"A" row
        // expects.
        var locks = new AsyncLockWithKey(true);
        var held = await locks.LockAsync(first, Ct);
        var next = locks.LockAsync(second, Ct);
        // This gives an unblocked second request time to complete before its state is checked.
        await Task.Delay(50);
        Assert.Equal(!waits, next.IsCompleted);

        // After the first holder is released, the second must get the lock, and then the first key
        // must be free again.
        held.Dispose();
        (await next.WaitAsync(TimeSpan.FromSeconds(5))).Dispose();
        (await locks.LockAsync(first, Ct).WaitAsync(TimeSpan.FromSeconds(5))).Dispose();
    }

    [Fact]
    public async Task EmailReportGarbageOfAUserGoesWithItsStates()
    {
        using var server = new TestServer();
        // A report with a user id gets null in the second argument, and one without gets 1.
        EmailReportingReport Report(string id, int? userId) =>
            new(id, userId == null ? 1 : null, userId, true, false, false, false, ["a@b.c"], new TimeOnly(8, 0), EmailReportType.Overtime, 2);
        using (var updater = await server.Settings.GetUpdaterForGlobalScopeAsync())
        {
            updater.SetEmailReportingReports([Report("r1", 3), Report("r2", 4), Report("r3", null)]);
            updater.SetEmailReportingStateReports([new("r1", DateTime.UtcNow, null, null), new("r2", null, null, null)]);
            // Collecting for user 3 removes r1 and its state. r2, owned by user 4, and r3, owned
            // by no user, stay, as do r2's state.
            updater.CollectUserEmailReportGarbage(3, NullLogger.Instance);
            await updater.CommitAsync();
        }

        var snapshot = server.Settings.GetSnapshot();
        Assert.Equal(["r2", "r3"], snapshot.Get<EmailReportingReport[]>("emailReporting.reports").Select(r => r.Id));
        var kept = snapshot.Get<EmailReportingReport[]>("emailReporting.reports")[0];
        Assert.Equal((4, new TimeOnly(8, 0), EmailReportType.Overtime, "a@b.c"), (kept.UserId, kept.StartTime, kept.EmailReportType, kept.Recipients[0]));
        Assert.Equal(["r2"], snapshot.Get<EmailReportingStateReport[]>("emailReporting.stateReports").Select(r => r.Id));

        // An updater over a scope without email reporting does not copy the global reports into it.
        using (var updater = await server.Settings.GetUpdaterAsync([SettingsScopes.User(4)]))
        {
            updater.CollectUserEmailReportGarbage(4, NullLogger.Instance);
            await updater.CommitAsync();
        }
        // The user-4 scope file must not contain the e-mail reporting key at all.
        Assert.DoesNotContain("emailReporting", File.ReadAllText(Path.Combine(server.Dir, "data/settings/user-4.json")));
    }
}
