/*
 * Regroups items from the given groups by footprint, keeping the first item seen for each id.
 */
namespace BelneZa.Assistant.Core;

public static class MerchantSizeGroups
{
    /// <summary>
    /// Size[0] is width and Size[1] is height. Items in a size are ordered by rarity descending,
    /// then by name. Sizes are ordered by slot count descending, then by width, then by height.
    /// </summary>
    public static MerchantSizeGroup[] Create(IEnumerable<MerchantGroup> soundGroups)
        => soundGroups
            .SelectMany(group => group.Items)
            .DistinctBy(item => item.Id)
            .Select(item => (Item: item, Width: item.Size[0], Height: item.Size[1]))
            .GroupBy(entry => (entry.Width, entry.Height))
            .Select(group => new MerchantSizeGroup(
                group.Key.Width,
                group.Key.Height,
                group
                    .Select(entry => entry.Item)
                    .OrderByDescending(item => item.Rarity)
                    .ThenBy(item => item.Name)
                    .ToArray()))
            .OrderByDescending(group => group.SlotCount)
            .ThenBy(group => group.Width)
            .ThenBy(group => group.Height)
            .ToArray();
}
