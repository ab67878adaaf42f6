/*
 * Tests licensing paths: a server with no licence check passing, the licence key text format, the
 * daily time-log signature, and the per-tenant WebCat key.
 */
using Microsoft.Data.Sqlite;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.ProductivityAndCategories.AutomaticCategoryAssignment.WebCat.ApiKeyProvider;
using Oblatix.ManicTime.Shared.DocumentDb;

namespace Server.Tests;

public class LicensingTests
{
    [Theory]
    [InlineData(null)]
    [InlineData("Product#Code")]
    public async Task UnlicensedServerHasNoLicenceAndNoOnPremisesKey(string? license)
    {
        using var server = new TestServer();
        if (license != null)
            await Set(server, "clientSettings.licensing.license", license);

        // The stored licence text is read back unchanged, yet the provider below still yields no
        // licence, and the on-premises key provider yields no key.
        Assert.Equal(license, server.Settings.GetSnapshotForGlobalScope(null, false).GetClientSettings().DeserializeGlobal()?.Licensing?.License);
        Assert.Null(server.Get<LicenseProvider>().GetLicense());
        var provider = server.Get<IWebCatApiKeyProvider>();
        Assert.IsType<Md5ApiKeyProvider>(provider);
        Assert.Null(await provider.GetHashedApiKeyAsync());
    }

    [Fact]
    public void LicenseKeyFormatParsesBackToTheSameKey()
    {
        // Spaces around each part are trimmed. Format writes "Product #Code", which parses back to
        // an equal key. A blank string parses to null, and a key with a null code formats as
        // empty.
        var key = LicenseKey.Parse(" Product # Code ")!;
        Assert.Equal(LicenseKey.Create("Product", "Code"), key);
        Assert.Equal("Product #Code", key.Format());
        Assert.Equal(key, LicenseKey.Parse(key.Format()));
        Assert.Null(LicenseKey.Parse(" "));
        Assert.Equal("", LicenseKey.Create("Product", null).Format());
    }

    [Fact]
    public async Task DailySignatureIsForTheMostRecentTimeLogAndAskedOncePerInstance()
    {
        using var server = new TestServer();
        var database = server.Get<DocumentDatabase>();
        var cached = server.Get<DailySignatureProvider>();
        Assert.Null(await cached.GetSignatureAsync());

        // Two time-log documents are saved; the SQL update below backdates "old" so that "new" is
        // the most recent.
        await database.SaveAsync("ReportingIndexTimeLog", "old", new { }, CancellationToken.None);
        await database.SaveAsync("ReportingIndexTimeLog", "new", new { }, CancellationToken.None);
        await using (var connection = new SqliteConnection($"Data Source={server.Dir}/data/documents.db"))
        {
            connection.Open();
            var command = connection.CreateCommand();
            command.CommandText = "UPDATE Documents SET UpdatedUtcTime = $time WHERE Id = 'old'";
            command.Parameters.AddWithValue("$time", "2020-01-01T00:00:00.0000000Z");
            command.ExecuteNonQuery();
        }

        // The cached instance still returns null after the data changes, while a fresh instance
        // computes a signature.
        Assert.Null(await cached.GetSignatureAsync());
        var parts = (await new DailySignatureProvider(database).GetSignatureAsync())!.Split('|');
        Assert.Equal(2, parts.Length);
        // The first part decodes to today's UTC day number as a 32-bit integer, and the second
        // decodes to 32 bytes.
        Assert.Equal(DateOnly.FromDateTime(DateTime.UtcNow).DayNumber, BitConverter.ToInt32(Convert.FromBase64String(parts[0])));
        Assert.Equal(32, Convert.FromBase64String(parts[1]).Length);
    }

    [Fact]
    public async Task MultitenantKeyComesFromSettingsAndIsReadAgainAfterACommit()
    {
        using var server = new TestServer("--Multitenancy:Enabled=true");
        var provider = server.Get<IWebCatApiKeyProvider>();
        Assert.IsType<CloudWebCatApiKeyProvider>(provider);
        Assert.Null(await provider.GetHashedApiKeyAsync());

        await Set(server, "automaticCategoryAssignment.apiKey", "first");
        Assert.Equal("first", await provider.GetHashedApiKeyAsync());
        // Setting the same value again must not log, which is why the count below is 2 for three
        // commits.
        await Set(server, "automaticCategoryAssignment.apiKey", "first");
        Assert.Equal("first", await provider.GetHashedApiKeyAsync());
        await Set(server, "automaticCategoryAssignment.apiKey", "second");
        Assert.Equal("second", await provider.GetHashedApiKeyAsync());

        // Splitting on the message gives one more piece than there are occurrences.
        Assert.Equal(2, server.Log.Split("WebCat API key has been set").Length - 1);
    }

    private static async Task Set(TestServer server, string key, string value)
    {
        using var updater = await server.Settings.GetUpdaterForGlobalScopeAsync();
        updater.Set(key, value);
        await updater.CommitAsync();
    }
}
