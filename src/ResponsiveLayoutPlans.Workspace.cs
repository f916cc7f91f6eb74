/*
 * Declares immutable value records that carry responsive layout decisions: flags for stacking or
 * showing parts of the entries list and editor, plus padding, spacing and sizes. The workspace
 * plan nests a width-and-left-margin pair for each constrained content area, and a separate record
 * covers the bulk-actions bar.
 */
#nullable disable

namespace WelleZo
{
    /// <summary>
    /// Pairs a content width with the left margin that positions it; as a record struct, two
    /// instances are equal when both values match.
    /// </summary>
    internal readonly record struct ConstrainedContentLayout(
        double Width,
        double LeftMargin);

    /// <summary>
    /// Each parameter becomes an init-only property, so a `with` expression yields an adjusted copy
    /// and leaves the original plan unchanged.
    /// </summary>
    internal readonly record struct ResponsiveWorkspaceLayoutPlan(
        bool StackEntriesHeader,
        bool StackEntriesSort,
        bool ShowEntriesDensity,
        bool ShowEntryActionLabels,
        double EntriesHeaderMinimumHeight,
        bool ShowEntriesUrlColumn,
        bool ShowEntriesTagsColumn,
        bool ShowEntriesSecurityColumn,
        double EntriesHorizontalPadding,
        bool StackEditorRail,
        double EditorHorizontalPadding,
        double EditorTopPadding,
        double EditorBottomPadding,
        double EditorColumnSpacing,
        double EditorRailWidth,
        ConstrainedContentLayout EditorContent,
        double PagePadding,
        ConstrainedContentLayout SecurityContent,
        ConstrainedContentLayout SettingsContent,
        ConstrainedContentLayout RecoveryContent,
        double TypedHorizontalPadding,
        double TypedTopPadding,
        double TypedBottomPadding,
        ConstrainedContentLayout TypedContent);

    internal readonly record struct ResponsiveBulkActionsLayoutPlan(
        bool ShowLabels,
        double HorizontalPadding,
        double SelectionSpacing,
        double ActionSpacing,
        double ButtonHorizontalPadding,
        double IconSize,
        double SeparatorMargin);
}
