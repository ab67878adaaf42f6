using Oblatix.ManicTime.Shared.DocumentDb;

namespace Oblatix.ManicTime.Server.LeaveOfAbsence;

/// <summary>
/// Leave types in the "leaveTypes" collection; the database holds one tenant's data.
/// </summary>
public class LeaveTypeDatabase(DocumentDatabase documentDatabase)
{
    private const string Collection = "leaveTypes";

    public Task DeleteAllForTenantAsync(CancellationToken cancellationToken) =>
        documentDatabase.DeleteAllAsync(Collection, cancellationToken);
}
