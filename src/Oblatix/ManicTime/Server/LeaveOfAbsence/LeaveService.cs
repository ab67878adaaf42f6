/*
 * Deletes a user's leaves by loading every leave and filtering in memory.
 */
using Oblatix.ManicTime.Server.LeaveOfAbsence.Leaves;
using Oblatix.ManicTime.Shared.DocumentDb;

namespace Oblatix.ManicTime.Server.LeaveOfAbsence;

/// <summary>
/// Leaves in the "leaves" collection.
/// </summary>
public class LeaveService(DocumentDatabase documentDatabase)
{
    private const string Collection = "leaves";

    public Task<Leave[]> GetAllAsync(CancellationToken cancellationToken) =>
        documentDatabase.GetAllAsync<Leave>(Collection, cancellationToken);

    public async Task DeleteAllForUserAsync(int userId, CancellationToken cancellationToken)
    {
        // Each leave is deleted with its own call, keyed by its Id as a string, so a cancellation
        // partway through leaves the earlier deletions done.
        foreach (var leave in (await GetAllAsync(cancellationToken).ConfigureAwait(false)).Where(l => l.UserId == userId))
            await documentDatabase.DeleteAsync(Collection, leave.Id.ToString(), cancellationToken).ConfigureAwait(false);
    }
}
