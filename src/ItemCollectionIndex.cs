/*
 * Counts item summaries in a single pass, by folder and by type, and also counts favorites and
 * recently used items. The result is held behind read-only lookups. Build is the only way to
 * create an instance, and the counts do not change after it.
 */
namespace WelleZo;

internal sealed class ItemCollectionIndex
{
    private readonly Dictionary<string, int> folderCounts;
    private readonly Dictionary<string, int> typeCounts;

    private ItemCollectionIndex(
        Dictionary<string, int> folderCounts,
        Dictionary<string, int> typeCounts,
        int favoriteCount,
        int recentCount)
    {
        this.folderCounts = folderCounts;
        this.typeCounts = typeCounts;
        FavoriteCount = favoriteCount;
        RecentCount = recentCount;
    }

    public int FavoriteCount { get; }

    public int RecentCount { get; }

    /// <summary>
    /// A folder id that was never seen returns 0 rather than throwing; keys compare ordinally, so
    /// ids that differ only in case are counted apart.
    /// </summary>
    public int FolderCount(string folderId) =>
        folderCounts.GetValueOrDefault(folderId);

    public int TypeCount(string type) =>
        typeCounts.GetValueOrDefault(type);

    /// <summary>
    /// Enumerates items exactly once. An item without a folder adds to no folder count but still
    /// counts toward its type. An empty sequence yields zero for every count.
    /// </summary>
    public static ItemCollectionIndex Build(IEnumerable<ItemSummary> items)
    {
        var folderCounts = new Dictionary<string, int>(StringComparer.Ordinal);
        var typeCounts = new Dictionary<string, int>(StringComparer.Ordinal);
        var favoriteCount = 0;
        var recentCount = 0;

        foreach (var item in items)
        {
            if (item.FolderId is { } folderId)
                folderCounts[folderId] = folderCounts.GetValueOrDefault(folderId) + 1;

            typeCounts[item.Type] = typeCounts.GetValueOrDefault(item.Type) + 1;
            if (item.Favorite)
                favoriteCount++;
            if (item.LastUsedAt is not null)
                recentCount++;
        }

        return new ItemCollectionIndex(folderCounts, typeCounts, favoriteCount, recentCount);
    }
}
