/*
 * Resizes and rearranges the main window's workspace sections and modal cards from responsive
 * layout plans. ApplyResponsiveModalLayout computes one modal layout from the workspace width and
 * another from the root shell's full width, then sizes every card from them and refreshes the
 * organizer panes. The organizer, entries header, bulk actions, editor form and entries table each
 * map a plan's flags onto grid column widths, row placement, spans, margins and visibility. The
 * entries table remembers its last applied flags in fields and pushes them to every active and
 * trashed item summary. The sidebar hover handlers and the two menu commands end the file, and the
 * commands ask to leave the item editor before switching views.
 */
using System.Collections;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.Windows.Storage.Pickers;
using Windows.Data.Json;
using Windows.Foundation;
using Windows.Graphics;
using Windows.Storage.Pickers;
using Windows.System;

namespace WelleZo;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Applies the same modal geometry before and after open/resize callbacks so the
    /// native clipping region and modal content cannot drift apart independently.
    /// </summary>
    private void ApplyResponsiveModalLayout(double workspaceWidth, double workspaceHeight)
    {
        // Returns without touching any size when a dimension is NaN, infinite, zero or negative,
        // as happens before the first layout pass.
        if (!double.IsFinite(workspaceWidth) || workspaceWidth <= 0 ||
            !double.IsFinite(workspaceHeight) || workspaceHeight <= 0)
            return;

        // This layout follows the workspace width and drives the sections that live inside the
        // workspace: the organizer and the generator.
        var modalLayout = ResponsiveWorkspaceLayout.CalculateModal(workspaceWidth, workspaceHeight);
        // Falls back to the workspace width while RootShell has not been measured yet (ActualWidth
        // is 0 or NaN), so the full-window cards still get a usable width.
        double fullWindowWidth = double.IsFinite(RootShell.ActualWidth) && RootShell.ActualWidth > 0
            ? RootShell.ActualWidth
            : workspaceWidth;
        // Overlay cards span the whole window, so their widths come from this second calculation;
        // the height is still the workspace height.
        var fullWindowLayout = ResponsiveWorkspaceLayout.CalculateModal(fullWindowWidth, workspaceHeight);
        double importsHorizontalPadding = ResponsiveWorkspaceLayout.Calculate(workspaceWidth).PagePadding;
        ImportsScroll.Padding = new Thickness(importsHorizontalPadding, 20, importsHorizontalPadding, 32);
        // Capped at 896 and floored at 1: a wide workspace always gets 896, while a narrow one
        // subtracts both side paddings and the scrollbar reserve, and Math.Max keeps the width
        // positive when the padding exceeds the workspace.
        ImportsSection.Width = Math.Min(896, Math.Max(1, workspaceWidth - importsHorizontalPadding * 2 - ResponsiveWorkspaceLayout.ScrollBarReserve));
        OrganizeSection.Width = modalLayout.LargeWidth;
        OrganizeSection.Height = modalLayout.OrganizeHeight;
        FolderManagementPanel.Height = modalLayout.OrganizeBodyHeight;
        TagManagementPanel.Height = modalLayout.OrganizeBodyHeight;
        // Must be stored before UpdateResponsiveOrganizerPanes runs, because
        // ApplyResponsiveOrganizerPanel reads this field to choose between two panes and compact
        // mode.
        organizeUsesTwoPanes = modalLayout.OrganizeUsesTwoPanes;
        UpdateResponsiveOrganizerPanes();
        GeneratorSection.Width = modalLayout.SmallWidth;
        TotpSetupCard.Width = fullWindowLayout.TotpWidth;
        TotpSetupCard.MaxHeight = fullWindowLayout.TotpMaximumHeight;
        // The rename, delete and canonical dialog cards keep their preferred width from a field
        // and only shrink when the full window is too narrow for it.
        SidebarRenameCard.Width = ResponsiveWorkspaceLayout.ConstrainModalWidth(
            fullWindowWidth,
            sidebarRenamePreferredWidth);
        SidebarRenameCard.MaxHeight = fullWindowLayout.CanonicalMaximumHeight;
        TagIconPickerCard.Width = fullWindowLayout.MediumWidth;
        TagIconPickerCard.Height = fullWindowLayout.TagIconPickerHeight;
        CryptoWizardCard.Width = fullWindowLayout.MediumWidth;
        CryptoWizardCard.MaxHeight = fullWindowLayout.CryptoWizardMaximumHeight;
        DeleteConfirmCard.Width = ResponsiveWorkspaceLayout.ConstrainModalWidth(fullWindowWidth, deleteConfirmPreferredWidth);
        DeleteConfirmCard.MaxHeight = fullWindowLayout.CanonicalMaximumHeight;
        CanonicalDialogCard.Width = ResponsiveWorkspaceLayout.ConstrainModalWidth(fullWindowWidth, canonicalDialogPreferredWidth);
        CanonicalDialogCard.MaxHeight = fullWindowLayout.CanonicalMaximumHeight;
        BulkMoveCard.Width = fullWindowLayout.MediumWidth;
        BulkMoveCard.MaxHeight = fullWindowLayout.BulkMoveMaximumHeight;
        BulkTagCard.Width = fullWindowLayout.MediumWidth;
        BulkTagCard.MaxHeight = fullWindowLayout.BulkTagMaximumHeight;
    }

    private void UpdateResponsiveOrganizerPanes()
    {
        // Returns when any pane or list has not been created yet, so the layout pass can run
        // before these elements exist.
        if (FolderManagementListPane is null ||
            FolderManagementDetailPane is null ||
            TagManagementListPane is null ||
            TagManagementDetailPane is null ||
            ManageFolderList is null ||
            ManageTagList is null)
        {
            return;
        }

        // The folder and tag organizers share one routine; each passes its own selection count,
        // columns, panes and compact bars.
        ApplyResponsiveOrganizerPanel(
            ManageFolderList.SelectedItems.Count,
            FolderManagementListColumnDefinition,
            FolderManagementDetailColumnDefinition,
            FolderManagementListPane,
            FolderManagementDetailPane,
            FolderCompactBackBar,
            FolderCompactSelectionBar,
            FolderCompactSelectionCountText);
        ApplyResponsiveOrganizerPanel(
            ManageTagList.SelectedItems.Count,
            TagManagementListColumnDefinition,
            TagManagementDetailColumnDefinition,
            TagManagementListPane,
            TagManagementDetailPane,
            TagCompactBackBar,
            TagCompactSelectionBar,
            TagCompactSelectionCountText);
    }

    private void ApplyResponsiveOrganizerPanel(
        int selectedCount,
        ColumnDefinition listColumn,
        ColumnDefinition detailColumn,
        Grid listPane,
        Grid detailPane,
        Border backBar,
        Border selectionBar,
        TextBlock selectionCountText)
    {
        // The compact detail view needs all three conditions: a single pane, detail requested, and
        // at least one selected item; with zero selections the list shows even when
        // organizeCompactShowDetail is set.
        var showCompactDetail = !organizeUsesTwoPanes &&
                                organizeCompactShowDetail &&
                                selectedCount > 0;
        // In two-pane mode both columns are one star; in compact mode exactly one column is one
        // star and the other is zero, matching the pane visibility set below.
        listColumn.Width = organizeUsesTwoPanes || !showCompactDetail
            ? new GridLength(1, GridUnitType.Star)
            : new GridLength(0);
        detailColumn.Width = organizeUsesTwoPanes || showCompactDetail
            ? new GridLength(1, GridUnitType.Star)
            : new GridLength(0);
        listPane.Visibility = organizeUsesTwoPanes || !showCompactDetail
            ? Visibility.Visible
            : Visibility.Collapsed;
        detailPane.Visibility = organizeUsesTwoPanes || showCompactDetail
            ? Visibility.Visible
            : Visibility.Collapsed;
        // The right-hand divider only makes sense when the detail pane sits beside the list.
        listPane.BorderThickness = organizeUsesTwoPanes
            ? new Thickness(0, 0, 1, 0)
            : new Thickness(0);
        backBar.Visibility = showCompactDetail ? Visibility.Visible : Visibility.Collapsed;
        // Shows only in compact list view with a selection, that is, whenever the list is visible
        // alone and something is selected.
        selectionBar.Visibility = !organizeUsesTwoPanes && !showCompactDetail && selectedCount > 0
            ? Visibility.Visible
            : Visibility.Collapsed;
        // For example, 1 gives "1 selected" and 3 gives "3 selected"; 0 gives "0 selected", but
        // the selection bar is collapsed then.
        selectionCountText.Text = selectedCount == 1 ? "1 selected" : $"{selectedCount} selected";
    }

    private double ConstrainFullWindowModalWidth(double maximumWidth)
    {
        // Before RootShell is measured, the fallback source width is the requested maximum plus 32
        // and at least 1, so the constraint is computed against a window slightly wider than the
        // card.
        var sourceWidth = double.IsFinite(RootShell.ActualWidth) && RootShell.ActualWidth > 0
            ? RootShell.ActualWidth
            : Math.Max(maximumWidth + 32, 1);
        return ResponsiveWorkspaceLayout.ConstrainModalWidth(sourceWidth, maximumWidth);
    }

    /// <summary>Keep header controls legible when the workspace is squeezed.</summary>
    private void ApplyResponsiveEntriesHeader(ResponsiveWorkspaceLayoutPlan layout)
    {
        EntriesToolbar.MinHeight = layout.EntriesHeaderMinimumHeight;
        // Side by side, the title takes a fixed 280 column and the actions fill the rest; stacked,
        // the title column takes all the width and the action column collapses to zero.
        EntriesToolbarTitleColumnDefinition.Width = layout.StackEntriesHeader
            ? new GridLength(1, GridUnitType.Star)
            : new GridLength(280);
        EntriesToolbarActionColumnDefinition.Width = layout.StackEntriesHeader
            ? new GridLength(0)
            : new GridLength(1, GridUnitType.Star);
        Grid.SetRow(EntriesToolbarTitlePanel, 0);
        Grid.SetColumn(EntriesToolbarTitlePanel, 0);
        // When stacked, the title spans both columns and the actions move to row 1 across both
        // columns, with a 12 top margin separating them from the title.
        Grid.SetColumnSpan(EntriesToolbarTitlePanel, layout.StackEntriesHeader ? 2 : 1);
        Grid.SetRow(EntriesToolbarActions, layout.StackEntriesHeader ? 1 : 0);
        Grid.SetColumn(EntriesToolbarActions, layout.StackEntriesHeader ? 0 : 1);
        Grid.SetColumnSpan(EntriesToolbarActions, layout.StackEntriesHeader ? 2 : 1);
        EntriesToolbarActions.Margin = layout.StackEntriesHeader
            ? new Thickness(0, 12, 0, 0)
            : new Thickness(0);

        // A stacked sort control drops its 180 column and moves to row 1, spanning four columns
        // under the other header controls.
        EntriesSortColumnDefinition.Width = layout.StackEntriesSort
            ? new GridLength(0)
            : new GridLength(180);
        // The density column is 76 wide only while its host is visible; otherwise it collapses to
        // zero.
        EntriesDensityColumnDefinition.Width = layout.ShowEntriesDensity
            ? new GridLength(76)
            : new GridLength(0);
        Grid.SetRow(EntriesSortHost, layout.StackEntriesSort ? 1 : 0);
        Grid.SetColumn(EntriesSortHost, layout.StackEntriesSort ? 0 : 2);
        Grid.SetColumnSpan(EntriesSortHost, layout.StackEntriesSort ? 4 : 1);
        EntriesSortHost.Margin = layout.StackEntriesSort
            ? new Thickness(0, 8, 0, 0)
            : new Thickness(0);
        EntriesDensityHost.Visibility = layout.ShowEntriesDensity
            ? Visibility.Visible : Visibility.Collapsed;

        NewItemButtonText.Visibility = layout.ShowEntryActionLabels
            ? Visibility.Visible
            : Visibility.Collapsed;
        // Runs after the grid changes above, so the bulk header geometry is recomputed against the
        // final header arrangement.
        UpdateBulkHeaderGeometry();
    }

    /// <summary>Shrink bulk controls only enough to preserve every action and its accessibility label.</summary>
    private void ApplyResponsiveBulkActions(ResponsiveBulkActionsLayoutPlan layout)
    {
        bulkHeaderHorizontalPadding = layout.HorizontalPadding;
        BulkSelectionPanel.Spacing = layout.SelectionSpacing;
        NormalBulkActionsPanel.Spacing = layout.ActionSpacing;
        TrashBulkActionsPanel.Spacing = layout.ActionSpacing;
        NormalBulkSeparator.Margin = new Thickness(layout.SeparatorMargin, 0, layout.SeparatorMargin, 0);
        TrashBulkSeparator.Margin = new Thickness(layout.SeparatorMargin, 0, layout.SeparatorMargin, 0);

        // The normal and trash action panels get the same button padding; icons are resized only
        // in buttons whose content is a StackPanel, and only the FontIcons placed directly in that
        // StackPanel.
        foreach (var panel in new[] { NormalBulkActionsPanel, TrashBulkActionsPanel })
        foreach (var button in panel.Children.OfType<Button>())
        {
            button.Padding = new Thickness(layout.ButtonHorizontalPadding, 6, layout.ButtonHorizontalPadding, 6);
            if (button.Content is not StackPanel content)
                continue;

            foreach (var icon in content.Children.OfType<FontIcon>())
                icon.FontSize = layout.IconSize;
        }

        // All six bulk labels follow one flag, so the normal and trash toolbars always hide or
        // show their text together.
        var labelVisibility = layout.ShowLabels ? Visibility.Visible : Visibility.Collapsed;
        BulkFavoriteLabel.Visibility = labelVisibility;
        BulkTagLabel.Visibility = labelVisibility;
        BulkMoveLabel.Visibility = labelVisibility;
        BulkDeleteLabel.Visibility = labelVisibility;
        BulkRestoreLabel.Visibility = labelVisibility;
        BulkPurgeLabel.Visibility = labelVisibility;
        UpdateBulkHeaderGeometry();
    }

    /// <summary>Make editor headers and secondary field pairs readable in squeezed sections.</summary>
    private void ApplyResponsiveEditorFormLayout(ResponsiveEditorFormLayoutPlan layout)
    {
        // Stacked, the type column collapses and an auto row opens, and the type selector moves to
        // row 1 spanning three columns with a 14 top margin; otherwise it sits in column 2 with a
        // fixed 210 width.
        EditorHeaderTypeColumnDefinition.Width = layout.StackHeader
            ? new GridLength(0)
            : new GridLength(210);
        EditorHeaderTypeRowDefinition.Height = layout.StackHeader
            ? GridLength.Auto
            : new GridLength(0);
        Grid.SetRow(EditorTypeSelectorHost, layout.StackHeader ? 1 : 0);
        Grid.SetColumn(EditorTypeSelectorHost, layout.StackHeader ? 0 : 2);
        Grid.SetColumnSpan(EditorTypeSelectorHost, layout.StackHeader ? 3 : 1);
        EditorTypeSelectorHost.Margin = layout.StackHeader
            ? new Thickness(0, 14, 0, 0)
            : new Thickness(0);
        TypeFieldsPanel.Padding = new Thickness(layout.TypeFieldsPadding);

        // The login username and password pair has its own flag and 16 spacing; the rich pairs
        // below share one flag and 8 spacing.
        PositionEditorFieldPair(
            LoginCredentialsGrid, LoginCredentialsSecondColumnDefinition,
            LoginCredentialsSecondRowDefinition, LoginPasswordPanel,
            layout.StackLoginCredentials, 16);

        // The first tuple casts its field to FrameworkElement so that the array's fourth element
        // type is FrameworkElement for every mix of text boxes, combo boxes and panels.
        var richFieldPairs = new[]
        {
            (CardIdentityGrid, CardIdentitySecondColumnDefinition,
                CardIdentitySecondRowDefinition, (FrameworkElement)CardBrandBox),
            (CardExpiryGrid, CardExpirySecondColumnDefinition,
                CardExpirySecondRowDefinition, CardExpiryYearCombo),
            (CardSecurityGrid, CardSecuritySecondColumnDefinition,
                CardSecuritySecondRowDefinition, CardPinBox),
            (IdentityTitleCompanyGrid, IdentityTitleCompanySecondColumnDefinition,
                IdentityTitleCompanySecondRowDefinition, IdentityCompanyBox),
            (IdentityFirstMiddleGrid, IdentityFirstMiddleSecondColumnDefinition,
                IdentityFirstMiddleSecondRowDefinition, IdentityMiddleNameBox),
            (IdentityLastEmailGrid, IdentityLastEmailSecondColumnDefinition,
                IdentityLastEmailSecondRowDefinition, IdentityEmailBox),
            (IdentityCityStateGrid, IdentityCityStateSecondColumnDefinition,
                IdentityCityStateSecondRowDefinition, IdentityStateBox),
            (IdentityPostalCountryGrid, IdentityPostalCountrySecondColumnDefinition,
                IdentityPostalCountrySecondRowDefinition, IdentityCountryBox),
            (SoftwareProductGrid, SoftwareProductSecondColumnDefinition,
                SoftwareProductSecondRowDefinition, SoftwareVersionBox),
            (SoftwareLicensedToGrid, SoftwareLicensedToSecondColumnDefinition,
                SoftwareLicensedToSecondRowDefinition, SoftwareDownloadUrlBox),
            (SoftwarePurchaseGrid, SoftwarePurchaseSecondColumnDefinition,
                SoftwarePurchaseSecondRowDefinition, SoftwareOrderNumberBox),
            (ApiTargetGrid, ApiTargetSecondColumnDefinition,
                ApiTargetSecondRowDefinition, ApiEnvironmentPanel),
            (SshDestinationGrid, SshDestinationSecondColumnDefinition,
                SshDestinationSecondRowDefinition, SshHostnameBox),
            (SshPortGrid, SshPortSecondColumnDefinition,
                SshPortSecondRowDefinition, SshFingerprintBox),
        };
        foreach (var (grid, secondColumn, secondRow, secondField) in richFieldPairs)
        {
            PositionEditorFieldPair(
                grid, secondColumn, secondRow, secondField, layout.StackRichFieldPairs, 8);
        }

        // Stored in a field as well as pushed to every current URL and custom field editor item,
        // so those rows stack the same way as the fixed field pairs.
        stackEditorRichFieldPairs = layout.StackRichFieldPairs;
        foreach (var item in urlEditorItems)
            item.SetCompactEditorLayout(stackEditorRichFieldPairs);
        foreach (var field in customFieldEditorItems)
            field.SetCompactEditorLayout(stackEditorRichFieldPairs);
    }

    private static void PositionEditorFieldPair(
        Grid grid,
        ColumnDefinition secondColumn,
        RowDefinition secondRow,
        FrameworkElement secondField,
        bool stack,
        double spacing)
    {
        // Stacked, the second column is zero and the second row is auto, the field moves to row 1
        // column 0, and the spacing becomes vertical; side by side, it is the reverse, so with
        // spacing 8 either ColumnSpacing or RowSpacing is 8 and the other is 0.
        secondColumn.Width = stack
            ? new GridLength(0)
            : new GridLength(1, GridUnitType.Star);
        secondRow.Height = stack
            ? GridLength.Auto
            : new GridLength(0);
        grid.ColumnSpacing = stack ? 0 : spacing;
        grid.RowSpacing = stack ? spacing : 0;
        Grid.SetRow(secondField, stack ? 1 : 0);
        Grid.SetColumn(secondField, stack ? 0 : 1);
    }

    /* Only the dynamic subset is hidden here; the fixed name and modified columns
     * keep every entry row readable at the minimum workspace width. */
    private void ApplyResponsiveEntriesTable(ResponsiveWorkspaceLayoutPlan layout)
    {
        // Skips the work when the same flags and padding were already applied;
        // entriesTableLayoutApplied forces the first call through even if the default field values
        // happen to match the plan.
        if (entriesTableLayoutApplied &&
            showEntriesUrlColumn == layout.ShowEntriesUrlColumn &&
            showEntriesTagsColumn == layout.ShowEntriesTagsColumn &&
            showEntriesSecurityColumn == layout.ShowEntriesSecurityColumn &&
            entriesTableHorizontalPadding == layout.EntriesHorizontalPadding)
        {
            return;
        }

        entriesTableLayoutApplied = true;
        showEntriesUrlColumn = layout.ShowEntriesUrlColumn;
        showEntriesTagsColumn = layout.ShowEntriesTagsColumn;
        showEntriesSecurityColumn = layout.ShowEntriesSecurityColumn;
        entriesTableHorizontalPadding = layout.EntriesHorizontalPadding;
        ItemsTableHeader.Padding = new Thickness(
            entriesTableHorizontalPadding,
            0,
            entriesTableHorizontalPadding,
            0);
        // The URL and tags columns each weigh 1.35 star and security weighs 1 star; a hidden
        // column drops to zero width so the remaining star columns share its space.
        ItemsHeaderUrlColumnDefinition.Width = showEntriesUrlColumn
            ? new GridLength(1.35, GridUnitType.Star)
            : new GridLength(0);
        ItemsHeaderTagsColumnDefinition.Width = showEntriesTagsColumn
            ? new GridLength(1.35, GridUnitType.Star)
            : new GridLength(0);
        ItemsHeaderSecurityColumnDefinition.Width = showEntriesSecurityColumn
            ? new GridLength(1, GridUnitType.Star)
            : new GridLength(0);
        ItemsHeaderUrlText.Visibility = showEntriesUrlColumn
            ? Visibility.Visible : Visibility.Collapsed;
        ItemsHeaderTagsText.Visibility = showEntriesTagsColumn
            ? Visibility.Visible : Visibility.Collapsed;
        ItemsHeaderSecurityText.Visibility = showEntriesSecurityColumn
            ? Visibility.Visible : Visibility.Collapsed;
        // Both the active and the trashed lists are updated, so rows in either list line up with
        // the header columns.
        ApplyResponsiveEntriesTableToItems(activeVaultItems);
        ApplyResponsiveEntriesTableToItems(trashedItems);
    }

    /// <summary>
    /// Reads the cached fields rather than a plan, so it must run after ApplyResponsiveEntriesTable
    /// has set them.
    /// </summary>
    private void ApplyResponsiveEntriesTableToItems(System.Collections.Generic.IEnumerable<ItemSummary> candidateItems)
    {
        foreach (var summary in candidateItems)
        {
            summary.ApplyResponsiveTableLayout(
                showEntriesUrlColumn,
                showEntriesTagsColumn,
                showEntriesSecurityColumn,
                entriesTableHorizontalPadding);
        }
    }

    /// <summary>
    /// Keeps editor columns proportional. The native editor scrollbar itself sits
    /// outside this padded viewport in the separate Grid column, so this only gives
    /// the form a balanced keyline spacing with the scrollbar track.
    /// </summary>
    private static void ApplyConstrainedContent(FrameworkElement content, ConstrainedContentLayout layout)
    {
        // The content gets an explicit width, is pinned to the left, and is offset by the left
        // margin, so its position comes only from the layout values.
        content.Width = layout.Width;
        content.HorizontalAlignment = HorizontalAlignment.Left;
        content.Margin = new Thickness(layout.LeftMargin, 0, 0, 0);
    }

    /// <summary>All Entries is a hover-only affordance on non-vault pages.</summary>
    private void AllEntriesNavGrid_PointerEntered(object sender, PointerRoutedEventArgs e)
    {
        // Returns in the vault view; elsewhere the hover paints the grid with the SidebarHover
        // resource and gives the label and icon one fixed opaque light color.
        if (sidebarView == "vault") return;
        AllEntriesNavGrid.Background = (Brush)RootShell.Resources["SidebarHover"];
        var hoverBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 203, 213, 225));
        AllEntriesLabelText.Foreground = hoverBrush;
        AllEntriesIconPath.Stroke = hoverBrush;
    }

    private void AllEntriesNavGrid_PointerExited(object sender, PointerRoutedEventArgs e)
    {
        // Leaving the grid hands the restore to ApplyAllEntriesSidebarState, which receives
        // whether the vault view is current.
        ApplyAllEntriesSidebarState(sidebarView == "vault");
    }

    private async void CommandsButton_Click(object sender, RoutedEventArgs e)
    {
        // Ignored without an open session or while the shortcut modal is already open.
        if (sessionId is null || ShortcutModalIsOpen) return;
        // The session id is captured before the await; if the session changes while the
        // confirmation is open, the view switch is abandoned rather than applied to another
        // session.
        var startedSessionId = sessionId.Value;
        if (!await ConfirmLeaveItemEditorAsync() || sessionId != startedSessionId) return;
        ShowMainView(ShortcutsScroll, ShortcutsSection);
        UpdateSidebarSelection("settings");
        ShortcutSearchBox.Focus(FocusState.Programmatic);
        StatusText.Text = "Keyboard shortcuts.";
    }

    private async void SearchEntriesMenuItem_Click(object sender, RoutedEventArgs e)
    {
        // Returns without a session or while the search box is disabled; the editor confirmation
        // must succeed before the entries view opens and the search box takes focus.
        if (sessionId is null || !SearchBox.IsEnabled) return;
        if (!await ConfirmLeaveItemEditorAsync()) return;
        ShowEntriesView();
        SearchBox.Focus(FocusState.Programmatic);
        StatusText.Text = "Search entries.";
    }
}
