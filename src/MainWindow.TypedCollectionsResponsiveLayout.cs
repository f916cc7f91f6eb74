/*
 * Keeps the typed-collection view in step with the workspace width. Content padding and
 * constraints come from CalculateTypedCollectionContent, and payment-card and SSH-key grids get
 * per-item tile sizes. A compact-rows flag, cached in compactTypedCollectionRows, picks the item
 * templates, the table headers and the license summary arrangement.
 * ApplyResponsiveTypedCollectionRows sets that flag before it re-applies the templates and headers
 * that depend on it.
 */
using System;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace WelleZo;

public sealed partial class MainWindow
{
    /// <summary>
    /// Writes tile sizes onto the active vault items of the current type, and does so only for
    /// payment-card and ssh-key, the two types shown in the grid panel.
    /// </summary>
    private void ApplyResponsiveTypedCollectionGrid(
        double workspaceWidth,
        ResponsiveTypedCollectionContentLayoutPlan layout)
    {
        var collectionType = activeItemType;
        if (!UsesTypedCollectionLayout()
            || collectionType is not ("payment-card" or "ssh-key"))
        {
            return;
        }

        // Padding is taken off both sides and the result is floored at 1. For example,
        // Content.Width 600 with padding 24 gives 552, while padding 400 would give -200 and
        // becomes 1.
        var availableContentWidth = Math.Max(1, layout.Content.Width - layout.HorizontalPadding * 2);
        var gridLayout = ResponsiveWorkspaceLayout.CalculateTypedCollectionGrid(
            collectionType,
            workspaceWidth,
            availableContentWidth);
        // Only items whose Type matches are resized; items of other types keep their earlier tile
        // sizes.
        foreach (var item in activeVaultItems.Where(item => item.Type == collectionType))
        {
            item.CollectionTileWidth = gridLayout.TileWidth;
            item.CollectionTileHeight = gridLayout.TileHeight;
        }
    }

    /// <summary>
    /// Re-runs the grid sizing from the view's current ActualWidth, computing a fresh content plan
    /// for the active type.
    /// </summary>
    private void RefreshResponsiveTypedCollectionGrid()
    {
        var workspaceWidth = WorkspaceView.ActualWidth;
        // Skips when the view has no usable width, such as zero, NaN or infinity, so no grid is
        // sized from it.
        if (!double.IsFinite(workspaceWidth) || workspaceWidth <= 0)
        {
            return;
        }

        ApplyResponsiveTypedCollectionGrid(
            workspaceWidth,
            ResponsiveWorkspaceLayout.CalculateTypedCollectionContent(
                workspaceWidth,
                activeItemType));
    }

    private void ApplyResponsiveTypedCollectionContentLayout(
        double workspaceWidth,
        string type)
    {
        var layout = ResponsiveWorkspaceLayout.CalculateTypedCollectionContent(
            workspaceWidth,
            type);
        TypedCollectionContentStack.Padding = new Thickness(
            layout.HorizontalPadding,
            layout.TopPadding,
            layout.HorizontalPadding,
            layout.BottomPadding);
        ApplyConstrainedContent(TypedCollectionContentStack, layout.Content);
    }

    private void ApplyResponsiveTypedCollectionRows(double workspaceWidth)
    {
        var compact = ResponsiveWorkspaceLayout.UsesCompactTypedRows(workspaceWidth);
        // Acts only when the compact choice flips, since the work below swaps templates and
        // panels.
        if (compactTypedCollectionRows == compact)
        {
            return;
        }

        compactTypedCollectionRows = compact;
        // Templates and headers are touched only while the typed collection layout shows an item
        // type. The license summary and the API hint are updated either way.
        if (UsesTypedCollectionLayout() && activeItemType is not null)
        {
            ApplyTypedCollectionTemplate(activeItemType);
            ApplyTypedCollectionTableHeaderVisibility(activeItemType);
        }

        ApplyLicenseSummaryLayout();
        ApiMaskedHintText.Visibility = compact ? Visibility.Collapsed : Visibility.Visible;
    }

    private void ApplyTypedCollectionTemplate(string type)
    {
        // The card, SSH-key and note templates have no compact form, and any unrecognised type
        // falls back to the note template.
        var templateKey = type switch
        {
            "secure-note" => "NoteCollectionTemplate",
            "payment-card" => "CardCollectionTemplate",
            "identity" => compactTypedCollectionRows
                ? "IdentityCompactCollectionTemplate" : "IdentityCollectionTemplate",
            "software-license" => compactTypedCollectionRows
                ? "LicenseCompactCollectionTemplate" : "LicenseCollectionTemplate",
            "api-credential" => compactTypedCollectionRows
                ? "ApiCompactCollectionTemplate" : "ApiCollectionTemplate",
            "ssh-key" => "SshCollectionTemplate",
            "wifi" => compactTypedCollectionRows
                ? "WifiCompactCollectionTemplate" : "WifiCollectionTemplate",
            "generic" => compactTypedCollectionRows
                ? "CustomCompactCollectionTemplate" : "CustomCollectionTemplate",
            _ => "NoteCollectionTemplate"
        };
        // Payment cards and SSH keys use the grid panel, matching the tiles sized in
        // ApplyResponsiveTypedCollectionGrid; every other type uses the list panel.
        var useGrid = type is "payment-card" or "ssh-key";
        TypedItemsList.ItemTemplate =
            (DataTemplate)RootShell.Resources[templateKey];
        TypedItemsList.ItemsPanel =
            (ItemsPanelTemplate)RootShell.Resources[useGrid
                ? "TypedCollectionGridPanel"
                : "TypedCollectionListPanel"];
    }

    /// <summary>
    /// At most one of these headers is visible, and none in compact mode.
    /// </summary>
    private void ApplyTypedCollectionTableHeaderVisibility(string type)
    {
        LicenseTableHeaderPanel.Visibility = type == "software-license" && !compactTypedCollectionRows
            ? Visibility.Visible
            : Visibility.Collapsed;
        ApiTableHeaderPanel.Visibility = type == "api-credential" && !compactTypedCollectionRows
            ? Visibility.Visible
            : Visibility.Collapsed;
        CustomTableHeaderPanel.Visibility = type == "generic" && !compactTypedCollectionRows
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    /// <summary>
    /// Wide mode puts the four summary cards in one row of four star columns. Compact mode zeroes
    /// columns 3 and 4 and moves the expiring and expired cards into row 1, forming a two-by-two
    /// grid.
    /// </summary>
    private void ApplyLicenseSummaryLayout()
    {
        LicenseSummaryColumn1.Width = new GridLength(1, GridUnitType.Star);
        LicenseSummaryColumn2.Width = new GridLength(1, GridUnitType.Star);
        LicenseSummaryColumn3.Width = compactTypedCollectionRows
            ? new GridLength(0)
            : new GridLength(1, GridUnitType.Star);
        LicenseSummaryColumn4.Width = compactTypedCollectionRows
            ? new GridLength(0)
            : new GridLength(1, GridUnitType.Star);
        LicenseSummarySecondRow.Height = compactTypedCollectionRows
            ? GridLength.Auto
            : new GridLength(0);
        Grid.SetRow(LicenseSummaryTotalCard, 0);
        Grid.SetColumn(LicenseSummaryTotalCard, 0);
        Grid.SetRow(LicenseSummaryActiveCard, 0);
        Grid.SetColumn(LicenseSummaryActiveCard, 1);
        Grid.SetRow(LicenseSummaryExpiringCard, compactTypedCollectionRows ? 1 : 0);
        Grid.SetColumn(LicenseSummaryExpiringCard, compactTypedCollectionRows ? 0 : 2);
        Grid.SetRow(LicenseSummaryExpiredCard, compactTypedCollectionRows ? 1 : 0);
        Grid.SetColumn(LicenseSummaryExpiredCard, compactTypedCollectionRows ? 1 : 3);
    }
}
