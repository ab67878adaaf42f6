using Oblatix.ManicTime.Shared.DocumentDb;

namespace Oblatix.ManicTime.Server.Plugins.TagCombinationsStore;

/// <summary>
/// A named list of tag combinations.
/// </summary>
public record TagCombinationList(int Id, string Name, string[] TagCombinations);

/// <summary>
/// Tag combination lists in the "tagCombinationLists" collection; the database holds one tenant's data.
/// </summary>
public class TagCombinationListDatabase(DocumentDatabase documentDatabase)
{
    private const string Collection = "tagCombinationLists";

    public Task<TagCombinationList[]> GetAllAsync(CancellationToken cancellationToken) =>
        documentDatabase.GetAllAsync<TagCombinationList>(Collection, cancellationToken);

    /// <summary>
    /// A list with Id 0 gets the next free id.
    /// </summary>
    public async Task<TagCombinationList> SaveAsync(TagCombinationList list, CancellationToken cancellationToken)
    {
        if (list.Id == 0)
            list = list with { Id = await documentDatabase.NextIdAsync(Collection, cancellationToken).ConfigureAwait(false) };

        await documentDatabase.SaveAsync(Collection, list.Id.ToString(), list, cancellationToken).ConfigureAwait(false);
        return list;
    }

    public Task DeleteAllForTenantAsync(CancellationToken cancellationToken) =>
        documentDatabase.DeleteAllAsync(Collection, cancellationToken);
}
