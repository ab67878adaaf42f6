using Microsoft.Extensions.Logging.Abstractions;
using Oblatix.ManicTime.Server.ActiveDirectory;
using Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.ManicTime.Server.LeaveOfAbsence.AnnualLeaveDays;
using Oblatix.ManicTime.Server.Mailing;
using Oblatix.ManicTime.Server.Mailing.Settings;
using Oblatix.ManicTime.Server.Screenshots;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.AsyncHelpers;
using Oblatix.ManicTime.Shared.Screenshots.Settings;
using Oblatix.ManicTime.Shared.Settings;
using Oblatix.ManicTime.Shared.Teams;

namespace Server.Tests;

public class CollaboratorTests
{
    private static readonly CancellationToken Ct = CancellationToken.None;

    [Fact]
    public async Task TeamSavePublishesTeamSavedAndRemoveMemberKeepsTheOthers()
    {
        using var server = new TestServer();
        var saved = new List<TeamSaved>();
        using var _ = server.Get<IObservable<TeamSaved>>().Subscribe(saved.Add);
        var teams = server.Get<TeamDatabase>();

        var team = await teams.SaveAsync(new Team(0, "A", [new(1), new(2, "env")]), Ct);
        await teams.SaveAsync(team.RemoveMember(1), Ct);

        Assert.Equal([team.Id, team.Id], saved.Select(s => s.Team.Id));
        Assert.Equal(2, Assert.Single(Assert.Single(await teams.GetAllAsync(Ct)).Members).UserId);
        if (!OperatingSystem.IsWindows())
            Assert.Null(server.Container.GetService(typeof(IActiveDirectoryApi)));
    }

    [Theory]
    [InlineData("a", "a", true)]
    [InlineData("a", "A", true)]
    [InlineData("a", "b", false)]
    public async Task LockWithKeyHasOneHolderPerKey(string first, string second, bool waits)
    {
        var locks = new AsyncLockWithKey(true);
        var held = await locks.LockAsync(first, Ct);
        var next = locks.LockAsync(second, Ct);
        await Task.Delay(50);
        Assert.Equal(!waits, next.IsCompleted);

        held.Dispose();
        (await next.WaitAsync(TimeSpan.FromSeconds(5))).Dispose();
        (await locks.LockAsync(first, Ct).WaitAsync(TimeSpan.FromSeconds(5))).Dispose();
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task DeleteScreenshotsRemovesOnlyThatUsersFolder(bool configuredDir)
    {
        using var server = new TestServer();
        var root = Path.Combine(server.Dir, configuredDir ? "shots" : "data/screenshots");
        if (configuredDir)
        {
            using var updater = await server.Settings.GetUpdaterForGlobalScopeAsync();
            updater.SetScreenshotsSettings(new ScreenshotsSettings(true, root, null, 5, true));
            await updater.CommitAsync();
        }
        Directory.CreateDirectory(Path.Combine(root, "7", "2024"));
        Directory.CreateDirectory(Path.Combine(root, "70"));

        await server.Get<ScreenshotsDiagnosticsService>().DeleteScreenshotsForUserAsync("7", Ct);
        await server.Get<ScreenshotsDiagnosticsService>().DeleteScreenshotsForUserAsync("8", Ct);

        Assert.Equal(["70"], Directory.GetDirectories(root).Select(Path.GetFileName));
    }

    [Fact]
    public async Task EmailReportGarbageOfAUserGoesWithItsStates()
    {
        using var server = new TestServer();
        EmailReportingReport Report(string id, int? userId) =>
            new(id, userId == null ? 1 : null, userId, true, false, false, false, ["a@b.c"], new TimeOnly(8, 0), EmailReportType.Overtime, 2);
        using (var updater = await server.Settings.GetUpdaterForGlobalScopeAsync())
        {
            updater.SetEmailReportingReports([Report("r1", 3), Report("r2", 4), Report("r3", null)]);
            updater.SetEmailReportingStateReports([new("r1", DateTime.UtcNow, null, null), new("r2", null, null, null)]);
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
        Assert.DoesNotContain("emailReporting", File.ReadAllText(Path.Combine(server.Dir, "data/settings/user-4.json")));
    }

    [Fact]
    public async Task AnnualLeavesRoundTripOnePerUserAndYear()
    {
        using var server = new TestServer();
        var leaves = server.Get<AnnualLeaveDatabase>();
        var expires = new DateTime(2025, 3, 31);

        var first = await leaves.SaveAsync(AnnualLeave.CreateNew(userAccountId: 1, year: 2025, days: 20, carryOver: AnnualLeaveCarryOver.Create(3, expires)), Ct);
        var other = await leaves.SaveAsync(AnnualLeave.CreateNew(userAccountId: 2, year: 2025, days: 25, carryOver: AnnualLeaveCarryOver.Create(null, null)), Ct);
        await leaves.SaveAsync(AnnualLeave.CreateNew(userAccountId: 1, year: 2025, days: 22, carryOver: AnnualLeaveCarryOver.Create(3, expires)), Ct);
        await leaves.DeleteAsync(other.Id, Ct);

        Assert.Equal(first with { Days = 22 }, Assert.Single(await leaves.GetAllAsync(Ct)));
    }
}
