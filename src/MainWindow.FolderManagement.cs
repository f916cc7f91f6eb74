/*
 * Drives the folder and tag management screens. The screens filter, sort and show the folder and
 * tag lists, and the folder inspector changes with how many folders are selected. Folder create,
 * update and delete calls go to PassaryCoreBridge using the active session, and folder rename is
 * also reached from a tag-style commit on focus loss or Enter. Every successful change awaits
 * RefreshVaultAsync before the views are rebuilt. The fields organizeCompactShowDetail,
 * folderManagementSortMode and tagManagementSortMode are shared across handlers and decide which
 * pane and which sort order the next refresh shows.
 */
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using System.Collections;
using System.IO.Pipes;
using System.Text.Json;
using Microsoft.Win32;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.Graphics;
using Windows.Storage;
using Windows.Storage.FileProperties;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using Windows.System;
using Windows.UI;
using Windows.UI.Text;
using WinRT.Interop;
using ZXing;
using ZXing.Common;
using ZXing.QrCode;

namespace WelleZo;

public sealed partial class MainWindow
{

    private void FolderSearchBox_KeyDown(object sender, KeyRoutedEventArgs e)
    {
        // Enter only creates when the create button is showing, which RefreshFolderManagementView
        // allows only for a non-empty query with no case-insensitive match, so the key follows the
        // same rule as the button.
        if (e.Key != VirtualKey.Enter || CreateFolderFromSearchButton.Visibility != Visibility.Visible) return;
        e.Handled = true;
        CreateFolderFromSearchButton_Click(sender, new RoutedEventArgs());
    }

    private void FolderSortNameButton_Click(object sender, RoutedEventArgs e)
    {
        folderManagementSortMode = "name";
        RefreshFolderManagementView();
    }

    private void FolderSortCountButton_Click(object sender, RoutedEventArgs e)
    {
        folderManagementSortMode = "count";
        RefreshFolderManagementView();
    }

    private void ToggleFolderAdvancedButton_Click(object sender, RoutedEventArgs e)
        => ToggleAdvancedPanel(FolderAdvancedPanel, FolderAdvancedChevron);

    private void ToggleTagAdvancedButton_Click(object sender, RoutedEventArgs e)
        => ToggleAdvancedPanel(TagAdvancedPanel, TagAdvancedChevron);

    /// <summary>
    /// Flips the panel between Visible and Collapsed and sets the chevron to the matching one of
    /// two glyphs; ManageTagList_SelectionChanged resets the tag chevron to the same closed glyph
    /// by hand.
    /// </summary>
    private static void ToggleAdvancedPanel(StackPanel panel, FontIcon chevron)
    {
        var open = panel.Visibility != Visibility.Visible;
        panel.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
        chevron.Glyph = open ? "\uE70E" : "\uE70D";
    }

    private async void CreateFolderFromSearchButton_Click(object sender, RoutedEventArgs e)
    {
        // Without an active session there is nothing to write to, so the handler returns without a
        // status message.
        if (sessionId is not { } activeSessionId) return;
        var name = FolderSearchBox.Text.Trim();
        // Duplicates are checked case-insensitively, so "Work" is refused when "work" already
        // exists.
        if (name.Length == 0 || folders.Any(folder =>
            folder.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
        {
            StatusText.Text = "Enter a unique folder name.";
            return;
        }

        // A new folder has no id, no parent and no icon; only the trimmed name is sent.
        var result = PassaryCoreBridge.AddFolder(
            activeSessionId,
            new FolderEditInput(null, name, null, null));
        if (!result.Ok)
        {
            StatusText.Text = result.Error ?? "Could not create folder.";
            return;
        }

        FolderSearchBox.Text = "";
        // The vault refresh is awaited first so the rebuilt list includes the new folder.
        await RefreshVaultAsync("Folder created.");
        RefreshFolderManagementView();
    }

    private void RefreshFolderManagementView()
    {
        // Returns early when the list or search box is not yet available, so the method is
        // harmless to call at any time.
        if (ManageFolderList is null || FolderSearchBox is null) return;

        var query = FolderSearchBox.Text.Trim();
        IEnumerable<FolderSummary> filtered = folders;
        if (query.Length > 0)
            filtered = filtered.Where(folder => folder.Name.Contains(query, StringComparison.OrdinalIgnoreCase));

        // In count mode folders with more items come first and ties fall back to culture-aware
        // name order, e.g. A(3), B(5), C(3) becomes B, A, C; name mode gives A, B, C.
        filtered = folderManagementSortMode == "count"
            ? filtered.OrderByDescending(folder => folder.ItemCount).ThenBy(folder => folder.Name, StringComparer.CurrentCulture)
            : filtered.OrderBy(folder => folder.Name, StringComparer.CurrentCulture);

        // The query is materialized once so the list and the count label show the same snapshot.
        var ordered = filtered.ToArray();
        ManageFolderList.ItemsSource = ordered;
        FolderManagementCountText.Text = ordered.Length == 1
            ? "1 folder"
            : $"{ordered.Length} folders";

        // The exact-match test looks at all folders, not just the filtered ones, and ignores case,
        // so the create button hides for "WORK" when "Work" exists.
        var exactExists = query.Length > 0 && folders.Any(folder =>
            folder.Name.Equals(query, StringComparison.OrdinalIgnoreCase));
        CreateFolderFromSearchButton.Visibility = query.Length > 0 && !exactExists
            ? Visibility.Visible
            : Visibility.Collapsed;
        CreateFolderFromSearchText.Text = query.Length > 0
            ? "Create “" + query + "”"
            : "Create folder";

        // The active sort button gets the SurfaceHover resource brush; the other gets a fully
        // transparent brush (alpha 0).
        FolderSortNameButton.Background = folderManagementSortMode == "name"
            ? (Brush)RootShell.Resources["SurfaceHover"]
            : new SolidColorBrush(ColorHelper.FromArgb(0, 0, 0, 0));
        FolderSortCountButton.Background = folderManagementSortMode == "count"
            ? (Brush)RootShell.Resources["SurfaceHover"]
            : new SolidColorBrush(ColorHelper.FromArgb(0, 0, 0, 0));

        // Resetting ItemsSource can change the selection, so the inspector is rebuilt afterwards.
        UpdateFolderManagementInspector();
    }

    private void ManageFolderList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Any open inline delete confirmation is closed so it cannot carry over to a different
        // folder.
        CloseFolderInlineDelete();
        // With nothing selected the compact layout falls back to the list pane.
        if (ManageFolderList.SelectedItems.Count == 0)
            organizeCompactShowDetail = false;
        UpdateFolderManagementInspector();
    }

    private void InspectFolderManagementRow_Tapped(object sender, TappedRoutedEventArgs e)
    {
        // Each row carries its FolderSummary in Tag; the tap is marked handled and the selection
        // is replaced by exactly that folder, then the compact detail pane is requested.
        if (sender is not FrameworkElement { Tag: FolderSummary folder }) return;
        e.Handled = true;
        ManageFolderList.SelectedItems.Clear();
        ManageFolderList.SelectedItems.Add(folder);
        organizeCompactShowDetail = true;
        UpdateFolderManagementInspector();
    }

    private void ClearFolderCompactSelectionButton_Click(object sender, RoutedEventArgs e)
    {
        ManageFolderList.SelectedItems.Clear();
        organizeCompactShowDetail = false;
        UpdateFolderManagementInspector();
    }

    private void ManageFolderCompactSelectionButton_Click(object sender, RoutedEventArgs e)
    {
        if (ManageFolderList.SelectedItems.Count == 0) return;
        organizeCompactShowDetail = true;
        // Only the pane layout changes here; the inspector already matches the selection.
        UpdateResponsiveOrganizerPanes();
    }

    private void BackToFolderManagementListButton_Click(object sender, RoutedEventArgs e)
    {
        organizeCompactShowDetail = false;
        UpdateResponsiveOrganizerPanes();
        // Focus returns to the list so keyboard users land back where they left.
        ManageFolderList.Focus(FocusState.Programmatic);
    }

    private void FolderNameBox_LostFocus(object sender, RoutedEventArgs e)
        => CommitInspectedFolderRename();

    private void FolderNameBox_KeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (e.Key != VirtualKey.Enter) return;
        e.Handled = true;
        CommitInspectedFolderRename();
    }

    /// <summary>
    /// Commits the name box for the single inspected folder; an emptied box is restored to the
    /// current name instead of being saved.
    /// </summary>
    private void CommitInspectedFolderRename()
    {
        if (ManageFolderList.SelectedItems.OfType<FolderSummary>().SingleOrDefault() is not { } folder) return;
        var nextName = FolderNameBox.Text.Trim();
        if (nextName.Length == 0)
        {
            FolderNameBox.Text = folder.Name;
            return;
        }
        // Ordinal comparison means a case-only change such as "work" to "Work" still counts as a
        // rename.
        if (nextName.Equals(folder.Name, StringComparison.Ordinal)) return;
        // The save goes through RenameFolderButton_Click, which also sends the parent and icon
        // currently shown in the inspector.
        RenameFolderButton_Click(FolderNameBox, new RoutedEventArgs());
    }

    private void FolderMergeTargetBox_TextChanged(object sender, TextChangedEventArgs e)
        => UpdateFolderMergeState();

    /// <summary>
    /// Returns early unless all inspector controls exist. Exactly one of the empty, single and bulk
    /// panels is shown for 0, 1 or more selected folders. Rename and delete need a session and
    /// exactly one folder.
    /// </summary>
    private void UpdateFolderManagementInspector()
    {
        if (ManageFolderList is null || FolderEmptyInspector is null || FolderSingleInspector is null
            || FolderBulkInspector is null || RenameFolderButton is null || DeleteFolderButton is null) return;

        var selectedFolders = ManageFolderList.SelectedItems.OfType<FolderSummary>().ToArray();
        FolderEmptyInspector.Visibility = selectedFolders.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        FolderSingleInspector.Visibility = selectedFolders.Length == 1 ? Visibility.Visible : Visibility.Collapsed;
        FolderBulkInspector.Visibility = selectedFolders.Length > 1 ? Visibility.Visible : Visibility.Collapsed;
        RenameFolderButton.IsEnabled = sessionId is not null && selectedFolders.Length == 1;
        DeleteFolderButton.IsEnabled = sessionId is not null && selectedFolders.Length == 1;

        if (selectedFolders.Length == 1)
        {
            var folder = selectedFolders[0];
            FolderNameBox.Text = folder.Name;
            FolderIconBox.Text = folder.Icon ?? "";
            // Selects the parent entry by id; a folder with no matching parent leaves the combo
            // empty.
            ParentFolderCombo.SelectedItem = folders.FirstOrDefault(candidate => candidate.Id == folder.ParentId);
            InspectedFolderUsageText.Text = folder.ItemCount == 1
                ? "Contains 1 item"
                : $"Contains {folder.ItemCount} items";
            InspectedFolderIdText.Text = folder.Id;
            FolderDeleteInlineTitleText.Text = "Delete '" + folder.Name + "'?";
            // The inline delete texts are prepared here too, so they match the folder shown if the
            // confirmation is opened.
            FolderDeleteInlineUsageText.Text = folder.ItemCount == 1
                ? "1 item will be moved to Root."
                : $"{folder.ItemCount} items will be moved to Root.";
        }
        else if (selectedFolders.Length > 1)
        {
            SelectedFolderCountText.Text = $"{selectedFolders.Length} folders selected";
        }

        // The merge state and the responsive panes both depend on the selection, so they refresh
        // last.
        UpdateFolderMergeState();
        UpdateResponsiveOrganizerPanes();
    }

    private void CopyInspectedFolderIdButton_Click(object sender, RoutedEventArgs e)
    {
        if (ManageFolderList.SelectedItems.OfType<FolderSummary>().SingleOrDefault() is { } folder)
            CopyToClipboard(folder.Id, "Folder ID", 30);
    }

    private async void RenameFolderButton_Click(object sender, RoutedEventArgs e)
    {
        if (sessionId is not { } activeSessionId
            || ManageFolderList.SelectedItems.OfType<FolderSummary>().SingleOrDefault() is not { } folder
            || string.IsNullOrWhiteSpace(FolderNameBox.Text))
        {
            StatusText.Text = "Select a folder and enter its new name.";
            return;
        }

        // No selected parent yields null, which sends the folder to the top level.
        var selectedParent = (ParentFolderCombo.SelectedItem as FolderSummary)?.Id;
        // Choosing the folder itself as its own parent is refused before any bridge call.
        if (selectedParent == folder.Id)
        {
            StatusText.Text = "A folder cannot be its own parent.";
            return;
        }

        // A blank icon box is sent as null rather than as whitespace.
        var newIcon = string.IsNullOrWhiteSpace(FolderIconBox.Text) ? null : FolderIconBox.Text.Trim();
        // The update sends name, parent and icon together, so a rename also saves any parent or
        // icon edits in the inspector.
        var result = PassaryCoreBridge.UpdateFolder(
            activeSessionId,
            folder.Id,
            new FolderEditInput(folder.Id, FolderNameBox.Text.Trim(), selectedParent, newIcon));
        if (!result.Ok)
        {
            StatusText.Text = result.Error ?? "Could not rename folder.";
            return;
        }

        await RefreshVaultAsync("Folder renamed.");
    }

    /// <summary>
    /// Only clears the combo; the change is saved with the next rename commit.
    /// </summary>
    private void ClearParentFolderButton_Click(object sender, RoutedEventArgs e)
        => ParentFolderCombo.SelectedItem = null;

    /// <summary>
    /// Nothing is deleted here. The closed panel is swapped for the inline confirmation, whose
    /// confirm button does the deletion.
    /// </summary>
    private void DeleteFolderButton_Click(object sender, RoutedEventArgs e)
    {
        if (ManageFolderList.SelectedItems.OfType<FolderSummary>().SingleOrDefault() is not { } folder)
        {
            StatusText.Text = "Select a folder to delete.";
            return;
        }
        FolderDeleteInlineTitleText.Text = "Delete '" + folder.Name + "'?";
        FolderDeleteInlineUsageText.Text = folder.ItemCount == 1
            ? "1 item will be moved to Root."
            : $"{folder.ItemCount} items will be moved to Root.";
        FolderDeleteClosedPanel.Visibility = Visibility.Collapsed;
        FolderDeleteInlinePanel.Visibility = Visibility.Visible;
    }

    private void CancelFolderInlineDeleteButton_Click(object sender, RoutedEventArgs e)
    {
        CloseFolderInlineDelete();
    }

    private void CloseFolderInlineDelete()
    {
        // Guarded because selection handlers call this before the panels may be available.
        if (FolderDeleteClosedPanel is null || FolderDeleteInlinePanel is null) return;
        FolderDeleteClosedPanel.Visibility = Visibility.Visible;
        FolderDeleteInlinePanel.Visibility = Visibility.Collapsed;
    }

    private async void ConfirmFolderInlineDeleteButton_Click(object sender, RoutedEventArgs e)
    {
        // Re-reads the selection at confirm time, so the folder deleted is whichever single folder
        // is selected then.
        if (sessionId is not { } activeSessionId
            || ManageFolderList.SelectedItems.OfType<FolderSummary>().SingleOrDefault() is not { } folder)
            return;
        var result = PassaryCoreBridge.DeleteFolder(activeSessionId, folder.Id);
        if (!result.Ok)
        {
            StatusText.Text = result.Error ?? "Could not delete folder.";
            return;
        }
        // The selection is cleared before refreshing so the deleted folder is not left selected in
        // the inspector.
        ManageFolderList.SelectedItems.Clear();
        CloseFolderInlineDelete();
        await RefreshVaultAsync("Folder deleted.");
        RefreshFolderManagementView();
    }

    /// <summary>
    /// Deletes through the shared confirmation overlay. The session id and folder are captured now,
    /// and the stored action runs only when the overlay's action is invoked.
    /// </summary>
    private void BeginFolderDelete(FolderSummary folder)
    {
        if (sessionId is not { } activeSessionId) return;
        DeleteConfirmTitleText.Text = "Delete Folder";
        DeleteConfirmActionButton.Content = "Delete";
        DeleteConfirmMessageText.Text =
            "Are you sure you want to delete this folder? Items inside will be moved to 'All Entries'.";
        pendingDeleteAction = async () =>
        {
            var result = PassaryCoreBridge.DeleteFolder(activeSessionId, folder.Id);
            if (!result.Ok)
            {
                StatusText.Text = result.Error ?? "Could not delete folder.";
                return;
            }

            ManageFolderList.SelectedItems.Clear();
            // The folder picker is cleared as well, so it does not keep pointing at the deleted
            // folder.
            FolderCombo.SelectedItem = null;
            await RefreshVaultAsync("Folder deleted.");
            RefreshFolderManagementView();
        };
        DeleteConfirmOverlay.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// A new tag selection closes the inline delete and bulk confirmations and collapses the
    /// advanced panel, so none of them apply to the wrong tags.
    /// </summary>
    private void ManageTagList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        CloseTagInlineDelete();
        CloseTagBulkConfirmations();
        TagAdvancedPanel.Visibility = Visibility.Collapsed;
        TagAdvancedChevron.Glyph = "\uE70D";
        if (ManageTagList.SelectedItems.Count == 0)
            organizeCompactShowDetail = false;
        UpdateTagManagementInspector();
    }

    private void InspectTagManagementRow_Tapped(object sender, TappedRoutedEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: TagSummary tag }) return;
        e.Handled = true;
        ManageTagList.SelectedItems.Clear();
        ManageTagList.SelectedItems.Add(tag);
        organizeCompactShowDetail = true;
        UpdateTagManagementInspector();
    }

    private void ClearTagCompactSelectionButton_Click(object sender, RoutedEventArgs e)
    {
        ManageTagList.SelectedItems.Clear();
        organizeCompactShowDetail = false;
        UpdateTagManagementInspector();
    }

    private void ManageTagCompactSelectionButton_Click(object sender, RoutedEventArgs e)
    {
        if (ManageTagList.SelectedItems.Count == 0) return;
        organizeCompactShowDetail = true;
        UpdateResponsiveOrganizerPanes();
    }

    private void BackToTagManagementListButton_Click(object sender, RoutedEventArgs e)
    {
        organizeCompactShowDetail = false;
        UpdateResponsiveOrganizerPanes();
        ManageTagList.Focus(FocusState.Programmatic);
    }

    private void NewTagBox_LostFocus(object sender, RoutedEventArgs e)
        => CommitInspectedTagRename();

    private void NewTagBox_KeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (e.Key != VirtualKey.Enter) return;
        e.Handled = true;
        CommitInspectedTagRename();
    }

    /// <summary>
    /// Restores the old name when the box is emptied or the new name clashes with another tag. The
    /// clash test is case-sensitive, and the tag's own name was already ruled out by the equality
    /// check above.
    /// </summary>
    private void CommitInspectedTagRename()
    {
        if (ManageTagList.SelectedItems.OfType<TagSummary>().SingleOrDefault() is not { } tag) return;
        var name = NewTagBox.Text.Trim();
        if (name.Length == 0) { NewTagBox.Text = tag.Name; return; }
        if (name.Equals(tag.Name, StringComparison.Ordinal)) return;
        if (tags.Any(candidate => candidate.Name.Equals(name, StringComparison.Ordinal)))
        {
            NewTagBox.Text = tag.Name;
            StatusText.Text = "Names must be unique.";
            return;
        }
        // The rename goes through RenameTagButton_Click, with the current name placed in OldTagBox
        // and the new name left in NewTagBox.
        OldTagBox.Text = tag.Name;
        RenameTagButton_Click(NewTagBox, new RoutedEventArgs());
    }

    /// <summary>
    /// The create box also acts as the filter, so each keystroke re-filters the list and updates
    /// the create button.
    /// </summary>
    private void CreateTagBox_TextChanged(object sender, TextChangedEventArgs e)
        => RefreshTagManagementView();

    private void CreateTagBox_KeyDown(object sender, KeyRoutedEventArgs e)
    {
        // As with folders, Enter only acts while the create button is visible.
        if (e.Key != VirtualKey.Enter || CreateTagButton.Visibility != Visibility.Visible) return;
        e.Handled = true;
        CreateTagButton_Click(sender, new RoutedEventArgs());
    }

    private void TagSortNameButton_Click(object sender, RoutedEventArgs e)
    {
        tagManagementSortMode = "name";
        RefreshTagManagementView();
    }

    private void TagSortCountButton_Click(object sender, RoutedEventArgs e)
    {
        tagManagementSortMode = "count";
        RefreshTagManagementView();
    }

    /// <summary>
    /// Works like RefreshFolderManagementView but reads its query from CreateTagBox and ends by
    /// refreshing the tag inspector.
    /// </summary>
    private void RefreshTagManagementView()
    {
        if (ManageTagList is null || CreateTagBox is null) return;

        var query = CreateTagBox.Text.Trim();
        IEnumerable<TagSummary> filtered = tags;
        if (query.Length > 0)
            filtered = filtered.Where(tag => tag.Name.Contains(query, StringComparison.OrdinalIgnoreCase));

        // Count mode orders by descending item count with culture-aware name as the tie-break;
        // name mode sorts by name alone.
        filtered = tagManagementSortMode == "count"
            ? filtered.OrderByDescending(tag => tag.ItemCount).ThenBy(tag => tag.Name, StringComparer.CurrentCulture)
            : filtered.OrderBy(tag => tag.Name, StringComparer.CurrentCulture);

        var ordered = filtered.ToArray();
        ManageTagList.ItemsSource = ordered;
        TagManagementCountText.Text = ordered.Length == 1
            ? "1 tag"
            : $"{ordered.Length} tags";

        // Unlike folders, tag matching is case-sensitive: with a tag "work", typing "Work" still
        // offers "Create “Work”".
        var exactExists = query.Length > 0 && tags.Any(tag =>
            tag.Name.Equals(query, StringComparison.Ordinal));
        CreateTagButton.Visibility = query.Length > 0 && !exactExists
            ? Visibility.Visible
            : Visibility.Collapsed;
        CreateTagButtonText.Text = query.Length > 0
            ? "Create “" + query + "”"
            : "Create tag";

        TagSortNameButton.Background = tagManagementSortMode == "name"
            ? (Brush)RootShell.Resources["SurfaceHover"]
            : new SolidColorBrush(ColorHelper.FromArgb(0, 0, 0, 0));
        TagSortCountButton.Background = tagManagementSortMode == "count"
            ? (Brush)RootShell.Resources["SurfaceHover"]
            : new SolidColorBrush(ColorHelper.FromArgb(0, 0, 0, 0));

        // Rebuilt last because replacing ItemsSource can change the tag selection.
        UpdateTagManagementInspector();
    }
}
