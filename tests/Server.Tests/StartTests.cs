namespace Server.Tests;

public class StartTests
{
    [Fact]
    public async Task StartAnswersHttpAndStopIsLogged()
    {
        using var server = new TestServer();
        var client = server.Start();

        var response = await client.GetAsync("/");
        Assert.Equal(System.Net.HttpStatusCode.NotFound, response.StatusCode);
        Assert.True(Directory.Exists(Path.Combine(server.Dir, "data")));

        server.Stop();
        Assert.Contains("Server started on " + server.Url, server.Log);
        Assert.Contains("Stopping server (test)", server.Log);
    }
}
