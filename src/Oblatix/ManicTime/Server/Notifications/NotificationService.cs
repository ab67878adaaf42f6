/*
 * Deletes a user's notifications by loading all of them and filtering by UserId in memory.
 */
using Oblatix.ManicTime.Shared.DocumentDb;
using Oblatix.ManicTime.Shared.Notifications;

namespace Oblatix.ManicTime.Server.Notifications;

/// <summary>
/// Notifications in the "notifications" collection.
/// </summary>
public class NotificationService(DocumentDatabase documentDatabase)
{
    private const string Collection = "notifications";

    public Task<Notification[]> GetAllAsync(CancellationToken cancellationToken) =>
        documentDatabase.GetAllAsync<Notification>(Collection, cancellationToken);

    public async Task DeleteAllForUser(int userId, CancellationToken cancellationToken)
    {
        // Each deletion is a separate call keyed by the Id string, so a cancellation partway
        // through leaves the earlier deletions done.
        foreach (var notification in (await GetAllAsync(cancellationToken).ConfigureAwait(false)).Where(n => n.UserId == userId))
            await documentDatabase.DeleteAsync(Collection, notification.Id.ToString(), cancellationToken).ConfigureAwait(false);
    }
}
