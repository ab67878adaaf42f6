/*
 * Tests assigning users their primary team: the delayed run at start, folding of team saves into
 * one run, cancellation on stop, and grouping users by team.
 */
using System.Text.RegularExpressions;
using Oblatix.ManicTime.Server.PrimaryTeams;
using Oblatix.ManicTime.Shared.StartupServices;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Users;

namespace Server.Tests;

public class PrimaryTeamsTests
{
    private static readonly CancellationToken Ct = CancellationToken.None;

    /// <summary>
    /// Each user is saved with the same name as key, username and display name, and the primary
    /// team is optional.
    /// </summary>
    private static Task<ServerUser> SaveUserAsync(TestServer server, string name, int? primaryTeamId = null) =>
        server.Get<IUserDatabase>().SaveAsync(ServerUser.CreateNew("ManicTime", name, name, name).SetPrimaryTeamId(primaryTeamId), Ct);

    /// <summary>
    /// This reads the user back from storage, so it sees what a run has saved.
    /// </summary>
    private static async Task<int?> PrimaryTeamAsync(TestServer server, int userId) =>
        (await server.Get<IUserDatabase>().GetUsersAsync(Ct, userId)).Single().PrimaryTeamId;

    /// <summary>
    /// Each finished run logs this line once, so the count is the number of runs.
    /// </summary>
    private static int Runs(TestServer server) => Regex.Matches(server.Log, "Primary teams updated").Count;

    [Fact]
    public async Task StartSetsPrimaryTeamsAboutTenSecondsLater()
    {
        using var server = new TestServer();
        var ann = await SaveUserAsync(server, "ann");
        var bob = await SaveUserAsync(server, "bob");
        var teams = server.Get<TeamDatabase>();
        // Teams get ids 1 and 2 in save order: B is 1 and A is 2.
        await teams.SaveAsync(new Team(0, "B", [new TeamMember(bob.UserId)]), Ct);
        await teams.SaveAsync(new Team(0, "A", [new TeamMember(ann.UserId), new TeamMember(bob.UserId)]), Ct);

        server.Start();
        // At 8 seconds nothing must be set yet. The loop then polls every 100 ms for up to 8 more
        // seconds until a run is logged.
        await Task.Delay(8000);
        Assert.Null(await PrimaryTeamAsync(server, ann.UserId));
        for (var i = 0; i < 80 && Runs(server) == 0; i++)
            await Task.Delay(100);

        // ann is only in A, so gets 2. bob is in both teams and is expected to get 1.
        Assert.Equal(2, await PrimaryTeamAsync(server, ann.UserId));
        Assert.Equal(1, await PrimaryTeamAsync(server, bob.UserId));
    }

    [Fact]
    public async Task TeamSavesFoldIntoOneRunThatMovesOnlyWhatMustMove()
    {
        using var server = new TestServer();
        // Starting state: ann 1, bob 3, cid 1. One holds ann and cid, Two holds all three with cid
        // marked "env", and Three holds bob.
        var ann = await SaveUserAsync(server, "ann", 1);
        var bob = await SaveUserAsync(server, "bob", 3);
        var cid = await SaveUserAsync(server, "cid", 1);
        var teams = server.Get<TeamDatabase>();
        var team1 = await teams.SaveAsync(new Team(0, "One", [new TeamMember(ann.UserId), new TeamMember(cid.UserId)]), Ct);
        await teams.SaveAsync(new Team(0, "Two", [new TeamMember(ann.UserId), new TeamMember(bob.UserId), new TeamMember(cid.UserId, "env")]), Ct);
        await teams.SaveAsync(new Team(0, "Three", [new TeamMember(bob.UserId)]), Ct);
        server.Get<PrimaryTeamSavedObserver>().Start();

        // Two quick saves must fold into one run. Only ann (1 to 2) and cid (1 to none) change.
        // bob keeps 3 though he is also in Two.
        await teams.SaveAsync(team1.RemoveMember(ann.UserId), Ct);
        await teams.SaveAsync(team1.RemoveMember(ann.UserId).RemoveMember(cid.UserId), Ct);
        await Task.Delay(2500);

        Assert.Equal(1, Runs(server));
        Assert.Contains("Primary teams updated for 2 users.", server.Log);
        Assert.Equal(2, await PrimaryTeamAsync(server, ann.UserId));
        Assert.Equal(3, await PrimaryTeamAsync(server, bob.UserId));
        // cid gets no primary team even though cid is still in Two with the "env" argument.
        Assert.Null(await PrimaryTeamAsync(server, cid.UserId));
    }

    [Fact]
    public async Task StopCancelsAPendingRun()
    {
        using var server = new TestServer();
        await SaveUserAsync(server, "ann");
        var controller = server.Get<StartupServiceController>();
        await controller.StartAllServicesAsync(Ct);

        // Stopping must finish within 2 seconds. A run scheduled with no delay afterwards must
        // then not happen within 300 ms.
        await controller.StopAllServicesAsync(TimeSpan.FromMinutes(1), Ct).WaitAsync(TimeSpan.FromSeconds(2));
        server.Get<PrimaryTeamUpdaterScheduler>().Schedule(TimeSpan.Zero);
        await Task.Delay(300);

        Assert.Contains("Started PrimaryTeamsStartupService", server.Log);
        Assert.Equal(0, Runs(server));
    }

    [Fact]
    public void GroupByPrimaryTeamLeavesOutUsersWithoutOne()
    {
        var one = new Team(1, "One", []);
        // The pairs are id and team: 0 becomes no team, and team 9 is missing from the dictionary,
        // so only u1 and u3 form the single group under team 1.
        var users = new[] { (1, 1), (2, 0), (3, 1), (4, 9) }
            .Select(u => ServerUser.CreateNew("ManicTime", $"u{u.Item1}", "u", "u").SetPrimaryTeamId(u.Item2 == 0 ? null : u.Item2));

        var groups = users.GroupByPrimaryTeam(u => u, new Dictionary<int, Team> { [1] = one }).ToArray();

        Assert.Equal(one, Assert.Single(groups).Key);
        Assert.Equal(["u1", "u3"], groups[0].Select(u => u.UserKey));
    }
}
