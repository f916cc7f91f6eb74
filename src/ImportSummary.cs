/*
 * Immutable record of six import counts, compared by value.
 */
namespace WelleZo;

internal sealed record ImportSummary(
    int ImportedItems,
    int ImportedFolders,
    int Skipped,
    int Duplicates,
    int Conflicts,
    int TotalRows);
