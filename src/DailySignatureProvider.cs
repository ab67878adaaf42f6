/*
 * Produces a date-based signed token from the reporting index. It reads all ReportingIndexTimeLog
 * metadata, takes the day of the latest update, and returns that day number with its HMAC-SHA256
 * as a base64 pair. The result, including null, is computed once per instance and cached, so later
 * calls return it without touching the database.
 */
using System.Security.Cryptography;
using System.Text;
using Oblatix.ManicTime.Shared.DocumentDb;

internal class DailySignatureProvider
{
    private readonly DocumentDatabase _database;
    private string? _signature;
    private bool _signatureComputed;
    private string _activityServerKey = string.Empty;

    public DailySignatureProvider(DocumentDatabase database)
    {
        _database = database;
        InitializeServerKey();
    }

    private void InitializeServerKey()
    {
        _activityServerKey = "SIGNATURE_KEY_PLACEHOLDER";
    }

    public async Task<string?> GetSignatureAsync()
    {
        // A cached null is also returned, so metadata added after the first call is never reread
        // by this instance.
        if (_signatureComputed)
            return _signature;

        var dbMetadatas = await _database.GetMetadataAsync("ReportingIndexTimeLog", DocumentQuery.All, CancellationToken.None);

        // Picks the most recent (largest) UpdatedUtcTime among the metadata; with no metadata this stays null.
        DateTime? mostRecentMetadataDateTime = dbMetadatas
            .MaxBy(w => w.UpdatedUtcTime)
            ?.UpdatedUtcTime;

        DateOnly? mostRecentMetadataDateOnly = mostRecentMetadataDateTime == null
            ? null
            : DateOnly.FromDateTime(mostRecentMetadataDateTime.Value);

        if (mostRecentMetadataDateOnly == null)
        {
            _signature = null;
        }
        else
        {
            // DayNumber counts days from 1 January of year 1, so 2 January of year 1 gives 1; the
            // int becomes 4 bytes in machine byte order.
            var daysAsBytes = BitConverter.GetBytes(mostRecentMetadataDateOnly.Value.DayNumber);
            _signature = CreateMessageWithHash(daysAsBytes);
        }

        _signatureComputed = true;
        return _signature;
    }
    
    private string CreateMessageWithHash(byte[] messageBytes)
    {
        using var hmacsha256 = new HMACSHA256(Encoding.UTF8.GetBytes(_activityServerKey));
        var hashValue = hmacsha256.ComputeHash(messageBytes);
        // Result is base64(message)|base64(hash); a 4-byte message gives 8 characters and the
        // 32-byte hash gives 44.
        return Convert.ToBase64String(messageBytes) + "|" + Convert.ToBase64String(hashValue);
    }
}
