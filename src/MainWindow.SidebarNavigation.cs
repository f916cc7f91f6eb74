/*
 * Handles sidebar navigation and the responsive layout of the main window. Handlers that switch
 * views usually await ConfirmLeaveItemEditorAsync first and stop if it returns false. They then
 * show the target section, reset filter fields and call UpdateSidebarSelection to restyle the
 * sidebar. The folder and tag create dialogs share one overlay, distinguished by sidebarInputMode.
 * Size changes are coalesced through pending fields and resizeLayoutTimer, and RootShell_Loaded
 * hooks the XamlRoot's Changed event so the window's minimum size follows the monitor's
 * rasterization scale.
 */
using System;
using Windows.System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.ApplicationModel.DataTransfer;

namespace WelleZo;

public sealed partial class MainWindow
{
    /// <summary>
    /// One handler serves both the sidebar button and the editor's OpenGeneratorButton; when opened
    /// from the editor it skips the leave confirmation and records that origin in
    /// generatorOpenedForEditor.
    /// </summary>
    private async void GeneratorNavButton_Click(object sender, RoutedEventArgs e)
    {
        var openedFromEditor = sender == OpenGeneratorButton;
        if (!openedFromEditor && !await ConfirmLeaveItemEditorAsync()) return;
        generatorOpenedForEditor = openedFromEditor;
        OpenDrawer(GeneratorSection);
        // A fresh password is generated only while the generate button is enabled.
        if (GeneratePasswordButton.IsEnabled) RegeneratePassword();
        StatusText.Text = "Password Generator.";
    }

    private async void ImportsNavButton_Click(object sender, RoutedEventArgs e)
    {
        if (!await ConfirmLeaveItemEditorAsync()) return;
        OpenImportDialog("keepass");
    }

    /// <summary>
    /// Closing imports discards pending import state and returns to the unfiltered vault view,
    /// clearing all three sidebar list selections so none stays highlighted.
    /// </summary>
    private void CloseImportsButton_Click(object sender, RoutedEventArgs e)
    {
        ClearPendingImportState();
        activeFilter = "all";
        activeFolderId = null;
        activeTag = null;
        activeItemType = null;
        SidebarFolderList.SelectedItem = null;
        SidebarTagList.SelectedItem = null;
        SidebarCollectionList.SelectedItem = null;
        ShowEntriesView();
        UpdateSidebarSelection("vault");
        ApplyEntryFilter();
    }

    private async void ImportKeePassSettingsButton_Click(object sender, RoutedEventArgs e)
    {
        if (!await ConfirmLeaveItemEditorAsync()) return;
        OpenImportDialog("keepass");
    }

    /// <summary>
    /// Shares OrganizeSection with ManageTagsSidebarButton_Click; the two differ in title, visible
    /// panel, which input and selection are cleared, and focus.
    /// </summary>
    private async void OrganizeNavButton_Click(object sender, RoutedEventArgs e)
    {
        if (!await ConfirmLeaveItemEditorAsync()) return;
        CloseDrawers();
        organizeCompactShowDetail = false;
        OrganizeScroll.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
        OrganizeSection.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
        OrganizeTitleText.Text = "Manage Folders";
        FolderManagementPanel.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
        TagManagementPanel.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
        // The search text and selection are cleared before RefreshFolderManagementView so the
        // folder list opens unfiltered.
        FolderSearchBox.Text = "";
        ManageFolderList.SelectedItems.Clear();
        RefreshFolderManagementView();
        UpdateResponsiveOrganizerPanes();
        StatusText.Text = "Manage folders.";
    }

    private void CreateFolderSidebarButton_Click(object sender, RoutedEventArgs e)
    {
        OpenSidebarCreateFolderDialog();
    }

    /// <summary>
    /// A null parent creates a top-level folder; otherwise the parent id is kept in
    /// sidebarCreateFolderParentId. Clearing sidebarRenameFolder and sidebarRenameTag ensures no
    /// earlier rename target is still set when the shared overlay opens.
    /// </summary>
    private void OpenSidebarCreateFolderDialog(FolderSummary? parent = null)
    {
        sidebarRenamePreferredWidth = ResponsiveWorkspaceLayout.MediumModalMaximumWidth;
        // The card width is the preferred medium modal width, limited by
        // ConstrainFullWindowModalWidth to the current window.
        SidebarRenameCard.Width = ConstrainFullWindowModalWidth(sidebarRenamePreferredWidth);
        SidebarRenameContent.Spacing = 16;
        sidebarInputMode = "create-folder";
        sidebarCreateFolderParentId = parent?.Id;
        sidebarRenameFolder = null;
        sidebarRenameTag = null;
        SidebarRenameTitleText.Text = parent is null ? "Create New Folder" : "Create New Subfolder";
        SidebarRenameMessageText.Text = parent is null ? "Enter a name for the new folder." : $"Create a folder inside “{parent.Name}”.";
        SidebarRenameMessageText.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
        SidebarRenameNameBox.Header = "Folder Name";
        SidebarRenameNameBox.PlaceholderText = "e.g. Finance";
        ConfirmSidebarRenameButton.Content = "Create Folder";
        SidebarTagSuggestionsPanel.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
        SidebarRenameNameBox.Text = "";
        SidebarRenameOverlay.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
        SidebarRenameNameBox.Focus(FocusState.Programmatic);
    }

    private async void ManageTagsSidebarButton_Click(object sender, RoutedEventArgs e)
    {
        if (!await ConfirmLeaveItemEditorAsync()) return;
        CloseDrawers();
        organizeCompactShowDetail = false;
        OrganizeScroll.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
        OrganizeSection.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
        OrganizeTitleText.Text = "Manage Tags";
        FolderManagementPanel.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
        TagManagementPanel.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
        CreateTagBox.Text = "";
        ManageTagList.SelectedItems.Clear();
        RefreshTagManagementView();
        UpdateResponsiveOrganizerPanes();
        ManageTagList.Focus(FocusState.Programmatic);
        StatusText.Text = "Manage tags.";
    }

    /// <summary>
    /// Uses the same overlay in tag mode with the small modal width, wider spacing, a visible
    /// message, no header and the suggestion panel, which UpdateSidebarTagSuggestions fills before
    /// the overlay is shown.
    /// </summary>
    private void CreateTagSidebarButton_Click(object sender, RoutedEventArgs e)
    {
        sidebarRenamePreferredWidth = ResponsiveWorkspaceLayout.SmallModalMaximumWidth;
        SidebarRenameCard.Width = ConstrainFullWindowModalWidth(sidebarRenamePreferredWidth);
        SidebarRenameContent.Spacing = 24;
        sidebarInputMode = "create-tag";
        sidebarCreateFolderParentId = null;
        sidebarRenameFolder = null;
        sidebarRenameTag = null;
        SidebarRenameTitleText.Text = "Create New Tag";
        SidebarRenameMessageText.Text = "Enter a name for the new tag.";
        SidebarRenameMessageText.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
        SidebarRenameNameBox.Header = null;
        SidebarRenameNameBox.PlaceholderText = "e.g. Finance";
        ConfirmSidebarRenameButton.Content = "Create";
        SidebarTagSuggestionsPanel.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
        SidebarRenameNameBox.Text = "";
        UpdateSidebarTagSuggestions();
        SidebarRenameOverlay.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
        SidebarRenameNameBox.Focus(FocusState.Programmatic);
    }

    /// <summary>
    /// Only hides the organize section; filters and sidebar selection are left as they were.
    /// </summary>
    private void CloseOrganizeButton_Click(object sender, RoutedEventArgs e)
    {
        OrganizeScroll.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
        OrganizeSection.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
    }

    private async void SettingsNavButton_Click(object sender, RoutedEventArgs e)
    {
        if (!await ConfirmLeaveItemEditorAsync()) return;
        HideChangePasswordFeedback();
        ShowMainView(SettingsScroll, SettingsSection);
        ApplySettingsCategory();
        UpdateSidebarSelection("settings");
        StatusText.Text = "Settings.";
    }

    private async void RecoveryNavButton_Click(object sender, RoutedEventArgs e)
    {
        if (!await ConfirmLeaveItemEditorAsync()) return;
        ShowMainView(RecoveryScroll, RecoverySection);
        UpdateSidebarSelection("recovery");
        StatusText.Text = "Recovery.";
    }

    /// <summary>
    /// Resets every filter to the unfiltered vault view before refreshing, and passes the hint text
    /// along to RefreshVaultAsync.
    /// </summary>
    private async void OpenRecoveryHistoryButton_Click(object sender, RoutedEventArgs e)
    {
        if (!await ConfirmLeaveItemEditorAsync()) return;
        activeFilter = "all"; activeFolderId = null; activeTag = null; activeItemType = null;
        SidebarFolderList.SelectedItem = null;
        SidebarTagList.SelectedItem = null;
        SidebarCollectionList.SelectedItem = null;
        ShowEntriesView();
        UpdateSidebarSelection("vault");
        RefreshVaultAsync("Open an entry to compare and restore its encrypted history.");
    }

    /// <summary>
    /// Recognises "vault", "favorites", "recent", "security", "recovery" and "settings"; any other
    /// value leaves every button in its default style and the All Entries row unselected.
    /// </summary>
    private void UpdateSidebarSelection(string view)
    {
        sidebarView = view;
        ApplyAllEntriesSidebarState(view == "vault");
        SetSidebarButtonState(FavoritesNavButton, view == "favorites", "SidebarButtonActive");
        SetSidebarButtonState(RecentNavButton, view == "recent", "SidebarButtonActive");
        SetSidebarButtonState(SecurityNavButton, view == "security", "SidebarToolButtonActive");
        SetSidebarButtonState(RecoveryNavButton, view == "recovery", "SidebarToolButtonActive");
        SetSidebarButtonState(SettingsNavButton, view == "settings", "SidebarToolButtonActive");
        var muted = (Brush)RootShell.Resources["TextSecondary"];
        // The active favorites and recent icons get fixed colours, and the TextSecondary brush
        // otherwise.
        FavoritesNavIcon.Foreground = view == "favorites" ? new SolidColorBrush(Windows.UI.Color.FromArgb(255, 253, 224, 71)) : muted;
        RecentNavIcon.Foreground = view == "recent" ? new SolidColorBrush(Windows.UI.Color.FromArgb(255, 147, 197, 253)) : muted;
    }
    private void ApplyAllEntriesSidebarState(bool selected)
    {
        // Alpha 0 makes the row show no background or border when unselected.
        var transparent = new SolidColorBrush(Windows.UI.Color.FromArgb(0, 0, 0, 0));
        AllEntriesNavGrid.Background = selected ? (Brush)RootShell.Resources["SidebarSelectionBrush"] : transparent;
        AllEntriesNavGrid.BorderBrush = selected ? (Brush)RootShell.Resources["SidebarSelectionBorder"] : transparent;
        AllEntriesLabelText.Foreground = selected
            ? new SolidColorBrush(Windows.UI.Color.FromArgb(255, 255, 255, 255))
            : (Brush)RootShell.Resources["TextSecondary"];
        AllEntriesIconPath.Stroke = selected
            ? new SolidColorBrush(Windows.UI.Color.FromArgb(255, 167, 139, 250))
            : (Brush)RootShell.Resources["TextSecondary"];
    }
    /// <summary>
    /// The style is reassigned only when it differs, so repeated calls do not restyle buttons that
    /// are already correct.
    /// </summary>
    private void SetSidebarButtonState(Button button, bool selected, string selectedStyleKey)
    {
        var style = (Style)RootShell.Resources[selected ? selectedStyleKey : "SidebarButton"];
        if (!ReferenceEquals(button.Style, style)) button.Style = style;
    }
    private void WorkspaceView_Loaded(object sender, RoutedEventArgs e)
    {
        ApplyResponsiveWorkspaceLayout(WorkspaceView.ActualWidth, WorkspaceView.ActualHeight);
    }

    /// <summary>
    /// Stores only the latest size and starts the timer if it is idle, so the many SizeChanged
    /// events of a window drag produce one layout pass per tick.
    /// </summary>
    private void WorkspaceView_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        pendingWorkspaceSize = e.NewSize;
        if (!resizeLayoutTimer.IsEnabled)
        {
            resizeLayoutTimer.Start();
        }
    }

    private void LockedView_Loaded(object sender, RoutedEventArgs e)
    {
        ApplyResponsiveLockedLayout(LockedView.ActualWidth);
    }

    private void LockedView_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Shares resizeLayoutTimer with the workspace view; each view has its own pending field,
        // so one tick can apply both.
        pendingLockedWidth = e.NewSize.Width;
        if (!resizeLayoutTimer.IsEnabled)
        {
            resizeLayoutTimer.Start();
        }
    }

    /// <summary>
    /// Stops the timer first so the next SizeChanged can restart it. The pending values are copied
    /// and then cleared so each size is applied once, and a size for a view that is no longer
    /// visible is dropped.
    /// </summary>
    private void ResizeLayoutTimer_Tick(object? sender, object? e)
    {
        resizeLayoutTimer.Stop();
        var lockedWidth = pendingLockedWidth;
        var workspaceSize = pendingWorkspaceSize;
        pendingLockedWidth = null;
        pendingWorkspaceSize = null;

        if (lockedWidth is { } width && LockedView.Visibility == Microsoft.UI.Xaml.Visibility.Visible)
        {
            ApplyResponsiveLockedLayout(width);
        }

        if (workspaceSize is { } size && WorkspaceView.Visibility == Microsoft.UI.Xaml.Visibility.Visible)
        {
            ApplyResponsiveWorkspaceLayout(size.Width, size.Height);
        }
    }

    /// <summary>
    /// Loaded can fire more than once, so the same XamlRoot returns early. A new root unhooks the
    /// old Changed handler to avoid duplicate subscriptions, and minimumWindowScale is reset to 0
    /// so the equality check in UpdateMinimumWindowSize cannot skip the first update.
    /// </summary>
    private void RootShell_Loaded(object sender, RoutedEventArgs e)
    {
        var xamlRoot = RootShell.XamlRoot;
        if (xamlRoot is null || ReferenceEquals(xamlRoot, windowXamlRoot)) return;
        if (windowXamlRoot is not null) windowXamlRoot.Changed -= WindowXamlRoot_Changed;
        windowXamlRoot = xamlRoot;
        minimumWindowScale = 0;
        windowXamlRoot.Changed += WindowXamlRoot_Changed;
        UpdateMinimumWindowSize();
    }
    private void WindowXamlRoot_Changed(Microsoft.UI.Xaml.XamlRoot sender, Microsoft.UI.Xaml.XamlRootChangedEventArgs args)
    {
        UpdateMinimumWindowSize();
    }
    private void UpdateMinimumWindowSize()
    {
        // The AppWindow's minimum width is measured in physical pixels. Multiply
        // the effective app-scale constant by that monitor's actual DPI scale.
        var scale = windowXamlRoot?.RasterizationScale ?? 1;
        // Ignores non-finite or non-positive scales. An unchanged scale is skipped, so Changed
        // events that do not change the scale do no work, while a move from scale 1.0 to 1.5
        // recomputes the minimum.
        if (!double.IsFinite(scale) || scale <= 0 || scale == minimumWindowScale) return;
        minimumWindowScale = scale;
        // Only an overlapped presenter receives the minimum size.
        if (base.AppWindow.Presenter is Microsoft.UI.Windowing.OverlappedPresenter presenter)
        {
            var minimum = ResponsiveWorkspaceLayout.MinimumWindowPixels(scale);
            presenter.PreferredMinimumWidth = minimum.Width;
            presenter.PreferredMinimumHeight = minimum.Height;
        }
    }

    private void ApplyResponsiveLockedLayout(double width)
    {
        // Ignores the zero or NaN widths that can arrive before layout.
        if (!double.IsFinite(width) || width <= 0) return;
        var layout = ResponsiveWorkspaceLayout.CalculateLocked(width);
        // A hidden brand panel gets a zero-width column, so the card column takes all the star
        // space.
        LockedBrandColumnDefinition.Width = layout.ShowBrandPanel
            ? new GridLength(layout.BrandColumnWeight, GridUnitType.Star)
            : new GridLength(0);
        LockedCardColumnDefinition.Width = new GridLength(layout.CardColumnWeight, GridUnitType.Star);
        LockedBrandPane.Visibility = layout.ShowBrandPanel
            ? Microsoft.UI.Xaml.Visibility.Visible
            : Microsoft.UI.Xaml.Visibility.Collapsed;
        LockedCardPane.Padding = new Thickness(
            layout.HorizontalPadding, layout.VerticalPadding, layout.HorizontalPadding, layout.VerticalPadding);
        LockedCard.Width = layout.CardWidth;
        ApplyRecentVaultCardWidth(layout.RecentVaultTileWidth);
        // A card narrower than 500 switches the vault manager actions and the credential layout to
        // their compact form.
        var compactVaultManager = layout.CardWidth < 500;
        ApplyResponsiveVaultManagerActions(compactVaultManager);
        ApplyResponsiveCredentialLayout(compactVaultManager);
    }
    /// <summary>
    /// When stacked, the second row sizes to content, the second column collapses to zero and the
    /// Create button moves under Import. Side by side, two equal star columns with spacing 12 hold
    /// Import and Create in one row.
    /// </summary>
    private void ApplyResponsiveVaultManagerActions(bool stackActions)
    {
        VaultManagerActionGrid.ColumnSpacing = stackActions ? 0 : 12;
        VaultManagerActionGrid.RowSpacing = stackActions ? 10 : 0;
        VaultManagerSecondaryActionRowDefinition.Height = stackActions
            ? GridLength.Auto
            : new GridLength(0);
        VaultManagerPrimaryActionColumnDefinition.Width = new GridLength(
            1, GridUnitType.Star);
        VaultManagerSecondaryActionColumnDefinition.Width = stackActions
            ? new GridLength(0)
            : new GridLength(1, GridUnitType.Star);
        Grid.SetColumn(VaultManagerImportButton, 0);
        Grid.SetRow(VaultManagerImportButton, 0);
        Grid.SetColumn(VaultManagerCreateButton, stackActions ? 0 : 1);
        Grid.SetRow(VaultManagerCreateButton, stackActions ? 1 : 0);
    }

}
