using Oblatix.ManicTime.Shared.DocumentDb;
using Oblatix.ManicTime.Shared.LeaveOfAbsence;

namespace Oblatix.ManicTime.Server.LeaveOfAbsence;

/// <summary>
/// Leave types in the "leaveTypes" collection; the database holds one tenant's data.
/// </summary>
public class LeaveTypeDatabase(DocumentDatabase documentDatabase)
{
    private const string Collection = "leaveTypes";

    public Task<LeaveType[]> GetAllAsync(CancellationToken cancellationToken) =>
        documentDatabase.GetAllAsync<LeaveType>(Collection, cancellationToken);

    /// <summary>
    /// A leave type with Id 0 gets the next free id.
    /// </summary>
    public async Task<LeaveType> SaveAsync(LeaveType leaveType, CancellationToken cancellationToken)
    {
        if (leaveType.Id == 0)
            leaveType = leaveType with { Id = await documentDatabase.NextIdAsync(Collection, cancellationToken).ConfigureAwait(false) };

        await documentDatabase.SaveAsync(Collection, leaveType.Id.ToString(), leaveType, cancellationToken).ConfigureAwait(false);
        return leaveType;
    }

    public Task DeleteAllForTenantAsync(CancellationToken cancellationToken) =>
        documentDatabase.DeleteAllAsync(Collection, cancellationToken);
}
