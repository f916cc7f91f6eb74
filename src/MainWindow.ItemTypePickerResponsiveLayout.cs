/*
 * Lays out the item-type picker for a workspace width. CalculateItemTypePicker returns the
 * padding, the title size and a StackGroups flag. The flag moves the work group from column 1,
 * beside the first group, to row 1 beneath it, and decides which of the two spacings is 20.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace WelleZo;

public sealed partial class MainWindow
{
    private void ApplyResponsiveItemTypePicker(double workspaceWidth)
    {
        var layout = ResponsiveWorkspaceLayout.CalculateItemTypePicker(workspaceWidth);

        ItemTypePickerScrollViewer.Padding = new Thickness(
            layout.HorizontalPadding,
            28,
            layout.HorizontalPadding,
            28);
        ItemTypePickerTitleText.FontSize = layout.TitleFontSize;
        // The column and the row are flipped together, so the moved group never lands in a
        // zero-size track.
        ItemTypePickerSecondGroupColumnDefinition.Width = layout.StackGroups
            ? new GridLength(0)
            : new GridLength(1, GridUnitType.Star);
        ItemTypePickerSecondGroupRowDefinition.Height = layout.StackGroups
            ? GridLength.Auto
            : new GridLength(0);
        ItemTypePickerGroupsGrid.ColumnSpacing = layout.StackGroups ? 0 : 20;
        ItemTypePickerGroupsGrid.RowSpacing = layout.StackGroups ? 20 : 0;
        Grid.SetRow(ItemTypePickerWorkGroup, layout.StackGroups ? 1 : 0);
        Grid.SetColumn(ItemTypePickerWorkGroup, layout.StackGroups ? 0 : 1);
    }
}
