/*
 * Reads and deletes Timeline documents in the "timelines" collection of the document database,
 * using each timeline key as the document id. Deleting logs the key, the reason and who asked,
 * naming "the server" when requestedBy is null.
 */
using Oblatix.ManicTime.Shared.DocumentDb;

namespace Oblatix.ManicTime.Shared.Timelines;

public interface ITimelineService
{
    Task<Timeline?> GetTimelineAsync(string timelineKey, CancellationToken cancellationToken);

    Task<Timeline[]> GetTimelinesAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Deletes the timeline and logs the reason (and who asked, when given).
    /// </summary>
    Task DeleteTimelineAsync(string timelineKey, string reason, object? requestedBy, CancellationToken cancellationToken);
}

/// <summary>
/// Timelines in the "timelines" collection, keyed by their timeline key.
/// </summary>
public class TimelineService(DocumentDatabase documentDatabase, ILogger<TimelineService> logger) : ITimelineService
{
    private const string Collection = "timelines";

    /// <summary>
    /// A key with no stored document gives null.
    /// </summary>
    public Task<Timeline?> GetTimelineAsync(string timelineKey, CancellationToken cancellationToken) =>
        documentDatabase.GetAsync<Timeline>(Collection, timelineKey, cancellationToken);

    public Task<Timeline[]> GetTimelinesAsync(CancellationToken cancellationToken) =>
        documentDatabase.GetAllAsync<Timeline>(Collection, cancellationToken);

    public async Task DeleteTimelineAsync(string timelineKey, string reason, object? requestedBy, CancellationToken cancellationToken)
    {
        // The log line is written only after the delete succeeds; a failing delete throws before
        // anything is logged.
        await documentDatabase.DeleteAsync(Collection, timelineKey, cancellationToken).ConfigureAwait(false);
        logger.LogInformation("Timeline {TimelineKey} deleted ({Reason}, requested by {RequestedBy})", timelineKey, reason, requestedBy ?? "the server");
    }
}
