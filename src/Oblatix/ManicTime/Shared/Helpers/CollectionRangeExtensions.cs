/*
 * Removes each item from the collection. Copying items first lets it enumerate the collection
 * itself.
 */
namespace Oblatix.ManicTime.Shared.Helpers;

public static class CollectionRangeExtensions
{
    public static void RemoveRange<T>(this ICollection<T> collection, IEnumerable<T> items)
    {
        foreach (var item in items.ToArray())
            collection.Remove(item);
    }
}
