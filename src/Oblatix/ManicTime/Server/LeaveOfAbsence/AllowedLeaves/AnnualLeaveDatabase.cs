using Oblatix.ManicTime.Shared.DocumentDb;

namespace Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;

/// <summary>
/// Annual leaves in the "annualLeaves" collection, one per user and year.
/// </summary>
public class AnnualLeaveDatabase(DocumentDatabase documentDatabase)
{
    private const string Collection = "annualLeaves";

    public Task<AnnualLeave[]> GetAllAsync(CancellationToken cancellationToken) =>
        documentDatabase.GetAllAsync<AnnualLeave>(Collection, cancellationToken);

    /// <summary>
    /// A new annual leave (Id 0) replaces the one the user has for that year, or gets the next free id.
    /// </summary>
    public async Task<AnnualLeave> SaveAsync(AnnualLeave annualLeave, CancellationToken cancellationToken)
    {
        if (annualLeave.Id == 0)
        {
            var existing = (await GetAllAsync(cancellationToken).ConfigureAwait(false))
                .FirstOrDefault(a => a.UserId == annualLeave.UserId && a.Year == annualLeave.Year);
            annualLeave = annualLeave with { Id = existing?.Id ?? await documentDatabase.NextIdAsync(Collection, cancellationToken).ConfigureAwait(false) };
        }

        await documentDatabase.SaveAsync(Collection, annualLeave.Id.ToString(), annualLeave, cancellationToken).ConfigureAwait(false);
        return annualLeave;
    }

    public Task DeleteAsync(int id, CancellationToken cancellationToken) =>
        documentDatabase.DeleteAsync(Collection, id.ToString(), cancellationToken);
}
