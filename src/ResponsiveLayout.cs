/*
 * Declares four immutable value records that group layout choices for a locked screen, modal
 * dialogs, an editor form and a tile grid. They hold only data and no logic, and as record structs
 * they compare by value, so two plans with equal fields count as equal.
 */
using Microsoft.UI.Xaml;

namespace WelleZo;

internal readonly record struct ResponsiveLockedLayoutPlan(
    bool ShowBrandPanel,
    double BrandColumnWeight,
    double CardColumnWeight,
    double HorizontalPadding,
    double VerticalPadding,
    double CardWidth,
    int RecentVaultColumns,
    double RecentVaultTileWidth);

internal readonly record struct ResponsiveModalLayoutPlan(
    double SmallWidth,
    double TotpWidth,
    double MediumWidth,
    double LargeWidth,
    double OrganizeHeight,
    double OrganizeBodyHeight,
    bool OrganizeUsesTwoPanes,
    double TotpMaximumHeight,
    double TagIconPickerHeight,
    double CryptoWizardMaximumHeight,
    double CanonicalMaximumHeight,
    double BulkMoveMaximumHeight,
    double BulkTagMaximumHeight);

/// <summary>
/// The Stack flags are independent, so each part of the form can stack on its own.
/// </summary>
internal readonly record struct ResponsiveEditorFormLayoutPlan(
    bool StackHeader,
    bool StackLoginCredentials,
    bool StackRichFieldPairs,
    double TypeFieldsPadding);

internal readonly record struct ResponsiveTypedCollectionGridPlan(
    int Columns,
    double TileWidth,
    double TileHeight,
    double ColumnGap,
    double RowGap);
