namespace WelleZo;

/// <summary>
/// Describes the outer padding for typed collection page layouts.
/// Content sizing itself stays in <see cref="ConstrainedContentLayout"/>.
/// </summary>
internal readonly record struct ResponsiveTypedCollectionContentLayoutPlan(
    double HorizontalPadding,
    double TopPadding,
    double BottomPadding,
    ConstrainedContentLayout Content);

/// <summary>
/// Describes whether the desktop note editor is shown and the height of the note workspace.
/// </summary>
internal readonly record struct ResponsiveNoteWorkspaceLayoutPlan(
    bool ShowEditor,
    double Height);

/// <summary>
/// Describes how type choices should use a constrained desktop column.
/// </summary>
internal readonly record struct ResponsiveItemTypePickerLayoutPlan(
    bool StackGroups,
    double HorizontalPadding,
    double TitleFontSize);
