using Oblatix.ManicTime.Shared.DocumentDb;

namespace Oblatix.ManicTime.Server.Plugins.TagCombinationsStore;

/// <summary>
/// Tag combination lists in the "tagCombinationLists" collection; the database holds one tenant's data.
/// </summary>
public class TagCombinationListDatabase(DocumentDatabase documentDatabase)
{
    private const string Collection = "tagCombinationLists";

    public Task DeleteAllForTenantAsync(CancellationToken cancellationToken) =>
        documentDatabase.DeleteAllAsync(Collection, cancellationToken);
}
