/*
 * Tests the UI request endpoint, which takes a request class name appended to
 * UiRequestsController.Route and a JSON body. The tests cover listing and deleting mail reports,
 * saving annual leaves, the status codes for unknown names and for anonymous, unauthorized or
 * deleted users, name lookup in RequestTypeCache, and how ToResultAsync writes results.
 * StartAsAdministratorAsync seeds users, the Administrators role, two email reports and a state
 * entry for the first report, then signs a client in. ReportIds flattens the stored reports and
 * state entries into one array for the assertions.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.Roles;
using Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.ManicTime.Server.LeaveOfAbsence.AnnualLeaveDays;
using Oblatix.ManicTime.Server.Mailing;
using Oblatix.ManicTime.Server.Mailing.Settings;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Ui;
using Oblatix.ManicTime.Server.UiHandlers.App.PrivateContent.Components.Administration.EmailReports;
using Oblatix.ManicTime.Shared.Mediator;
using Oblatix.ManicTime.Shared.Users;

namespace Server.Tests;

public class UiRequestsTests
{
    /// <summary>
    /// Users 1 (administrator) and 2, two email reports and the state of the first; client signed in as user 1.
    /// </summary>
    private static async Task<HttpClient> StartAsAdministratorAsync(TestServer server, string username = "ann@example.com")
    {
        var client = server.Start();
        foreach (var name in new[] { "ann@example.com", "bob@example.com", "cid@example.com" })
            await server.Get<IUserDatabase>().SaveAsync(ServerUser.CreateNew("ManicTime", name, name, name,
                server.Get<PasswordHasher>().HashPassword("secret1")), default);
        using (var updater = await server.Settings.GetUpdaterForGlobalScopeAsync())
        {
            updater.Set("roles", new[] { new RoleModel { RoleId = "Administrators", Name = "Administrators", Users = ["1"] } });
            updater.SetEmailReportingReports([Report("r1"), Report("r2")]);
            updater.SetEmailReportingStateReports([new EmailReportingStateReport("r1", new DateTime(2025, 6, 2), null, null)]);
            await updater.CommitAsync();
        }

        await client.PostAsJsonAsync("ui-api/signIn", new { username, password = "secret1" });
        return client;
    }

    /// <summary>
    /// All reports are Overtime reports with identical settings; only the id differs.
    /// </summary>
    private static EmailReportingReport Report(string id) =>
        new(id, 3, null, false, true, false, false, ["boss@example.com"], new TimeOnly(8, 0), EmailReportType.Overtime, 30);

    private static Task<HttpResponseMessage> SendAsync(HttpClient client, string requestName, object body) =>
        client.PostAsJsonAsync(UiRequestsController.Route + requestName, body);

    /// <summary>
    /// State entries are prefixed with "state " so they can be told apart from report ids in the
    /// same array.
    /// </summary>
    private static string[] ReportIds(TestServer server) =>
        server.Settings.GetSnapshot().Get<EmailReportingReport[]>("emailReporting.reports").Select(r => r.Id)
            .Concat(server.Settings.GetSnapshot().Get<EmailReportingStateReport[]>("emailReporting.stateReports").Select(s => "state " + s.Id)).ToArray();

    [Fact]
    public async Task GetMailingSettingsListsReportsWithTheirLastSendDates()
    {
        using var server = new TestServer();
        var client = await StartAsAdministratorAsync(server);

        var reports = (await (await SendAsync(client, "GetMailingSettingsRequest", new { })).Content.ReadFromJsonAsync<JsonElement>())
            .GetProperty("reports").EnumerateArray().ToArray();

        Assert.Equal(["r1", "r2"], reports.Select(r => r.GetProperty("id").GetString()));
        // The first report has a state entry, so its weeklyLastSend is that entry's date. The
        // second has none and gets JSON null.
        Assert.Equal(new DateTime(2025, 6, 2), reports[0].GetProperty("weeklyLastSend").GetDateTime());
        Assert.Equal(JsonValueKind.Null, reports[1].GetProperty("weeklyLastSend").ValueKind);
        // The report type is serialized as the integer value of EmailReportTypeModel.
        Assert.Equal((int)EmailReportTypeModel.Overtime, reports[1].GetProperty("emailReportType").GetInt32());
    }

    [Fact]
    public async Task DeleteMailReportRemovesReportAndStateButNothingForEmptyIdOrNonAdministrator()
    {
        using var server = new TestServer();
        var client = await StartAsAdministratorAsync(server);
        var bob = server.NewClient();
        await bob.PostAsJsonAsync("ui-api/signIn", new { username = "bob@example.com", password = "secret1" });

        Assert.Equal(HttpStatusCode.Forbidden, (await SendAsync(bob, "DeleteMailReportRequest", new { mailReportId = "r1" })).StatusCode);
        // An empty id is answered with 200, yet nothing is removed, as the unchanged list shows.
        Assert.Equal(HttpStatusCode.OK, (await SendAsync(client, "DeleteMailReportRequest", new { mailReportId = "" })).StatusCode);
        Assert.Equal(["r1", "r2", "state r1"], ReportIds(server));

        // Deleting r1 removes both the report and its state entry.
        await SendAsync(client, "DeleteMailReportRequest", new { mailReportId = "r1" });
        Assert.Equal(["r2"], ReportIds(server));
    }

    [Fact]
    public async Task SaveAnnualLeavesSavesUsersWithDaysAndSkipsUserWithNoneButNothingForNonAdministrator()
    {
        using var server = new TestServer();
        var client = await StartAsAdministratorAsync(server);
        var bob = server.NewClient();
        await bob.PostAsJsonAsync("ui-api/signIn", new { username = "bob@example.com", password = "secret1" });
        // The non-administrator is refused with 403.
        Assert.Equal(HttpStatusCode.Forbidden, (await SendAsync(bob, "SaveAnnualLeavesRequest", new { year = 2025, users = new[] { new { userId = 2, numberOfDays = 30 } } })).StatusCode);
        // User 3 has zero days and is expected to be skipped. User 2 has no carry-over days but
        // still gets the expiry date.
        var users = new[] { (1, 20, (int?)3), (2, 25, null), (3, 0, 5) }
            .Select(u => new { userId = u.Item1, username = "u" + u.Item1, numberOfDays = u.Item2, carryOverDays = u.Item3 });

        var response = await SendAsync(client, "SaveAnnualLeavesRequest", new { year = 2025, carryOverExpDate = new DateTime(2025, 3, 31), users });

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        // A second save for the same year replaces user 1's entry with 22 days rather than adding
        // a new one, and leaves user 2's entry as it was.
        await SendAsync(client, "SaveAnnualLeavesRequest", new { year = 2025, carryOverExpDate = new DateTime(2025, 3, 31), users = new[] { new { userId = 1, numberOfDays = 22, carryOverDays = 3 } } });
        Assert.Equal(
            [new AnnualLeave(1, 1, 2025, 22, new AnnualLeaveCarryOver(3, new DateTime(2025, 3, 31))),
             new AnnualLeave(2, 2, 2025, 25, new AnnualLeaveCarryOver(null, new DateTime(2025, 3, 31)))],
            (await server.Get<AnnualLeaveDatabase>().GetAllAsync(default)).OrderBy(a => a.Id));
    }

    [Fact]
    public async Task UnknownNameIs404AndPrivateRequestNeedsSignedInUserThatStillExists()
    {
        using var server = new TestServer();
        // Signs in as user 3, who holds no role.
        var client = await StartAsAdministratorAsync(server, "cid@example.com");
        var anonymous = server.NewClient();

        // An unknown request name is 404. The empty bodies below still produce the expected 401
        // and 403.
        Assert.Equal(HttpStatusCode.NotFound, (await SendAsync(client, "NoSuchRequest", new { })).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await SendAsync(anonymous, "SaveAnnualLeavesRequest", new { })).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await SendAsync(client, "SaveAnnualLeavesRequest", new { })).StatusCode);

        // After the signed-in user is deleted, the same cookie gets 401.
        await server.Get<IUserDatabase>().DeleteAsync(3, default);
        Assert.Equal(HttpStatusCode.Unauthorized, (await SendAsync(client, "SaveAnnualLeavesRequest", new { })).StatusCode);
    }

    /// <summary>
    /// The lookup ignores case and finds only request classes. A handler name, a model name or an
    /// unknown name gives null.
    /// </summary>
    [Theory]
    [InlineData("DeleteMailReportRequest", typeof(DeleteMailReportRequest))]
    [InlineData("getMailingSettingsRequest", typeof(GetMailingSettingsRequest))]
    [InlineData("DeleteMailReportRequestHandler", null)]
    [InlineData("EmailReportWithStateModel", null)]
    [InlineData("Nothing", null)]
    public void TypeCacheKnowsRequestClassesByNameInAnyCase(string name, Type? expected) =>
        Assert.Equal(expected, new RequestTypeCache().GetType(name));

    private record Item(int UserId);

    /// <summary>
    /// Task.Yield between the items makes the sequence truly asynchronous.
    /// </summary>
    private static async IAsyncEnumerable<Item> ItemsAsync()
    {
        yield return new Item(1);
        await Task.Yield();
        yield return new Item(2);
    }

    [Fact]
    public async Task AsyncSequenceIsWrittenAsNdJsonAnythingElseByTheJsonFormatter()
    {
        var response = new DefaultHttpContext { Response = { Body = new MemoryStream() } }.Response;

        // An async sequence is written straight to the response, one camelCase JSON object per
        // line, and EmptyResult comes back because the body is already written.
        Assert.IsType<EmptyResult>(await UiRequestsController.ToResultAsync(ItemsAsync(), response, default));
        Assert.Equal("application/x-ndjson", response.ContentType);
        Assert.Equal("{\"userId\":1}\n{\"userId\":2}\n", Encoding.UTF8.GetString(((MemoryStream)response.Body).ToArray()));

        // Any other value, here Unit.Value, comes back as an ObjectResult whose only formatter is
        // the UI request formatter.
        var result = Assert.IsType<ObjectResult>(await UiRequestsController.ToResultAsync(Unit.Value, response, default));
        Assert.Same(UiRequestJsonOutputFormatter.Default, Assert.Single(result.Formatters));
    }
}
