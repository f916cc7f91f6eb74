/*
 * Runs the bulk actions on the ticked vault rows: favorite, move and tag changes, along with the
 * row context menu, row taps, hover colours and an undo toast for tag actions. Selection lives in
 * each visible item's IsSelected flag, and every bulk button passes a lambda to
 * RunBulkMutationAsync, which supplies the ids. In the move overlay, BulkFolderCombo.SelectedItem
 * is the target, with null meaning root; BulkFolderList only mirrors it. In the tag overlay,
 * bulkTags holds the committed chips and BulkTagBox holds text not yet committed. The undo toast
 * counts down from 8 on one reused DispatcherTimer.
 */
using System.Globalization;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.System;

namespace WelleZo;

public sealed partial class MainWindow
{
    /// <summary>
    /// The timer is stopped before the count is reset, so a second call during a running countdown
    /// starts again from 8 instead of carrying on from where the first one was.
    /// </summary>
    private void ShowTagUndo(string message)
    {
        TagUndoText.Text = message;
        TagUndoToast.Visibility = Visibility.Visible;
        tagUndoTimer?.Stop();
        tagUndoSecondsRemaining = 8;
        TagUndoCountdownText.Text = tagUndoSecondsRemaining.ToString(CultureInfo.InvariantCulture);
        tagUndoTimer ??= new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        // Removing the handler before adding it keeps exactly one Tick handler on the reused
        // timer; otherwise each call would add another, and the count would drop by more than one
        // each second.
        tagUndoTimer.Tick -= TagUndoTimer_Tick;
        tagUndoTimer.Tick += TagUndoTimer_Tick;
        tagUndoTimer.Start();
    }

    /// <summary>
    /// Fires once a second. Starting from 8, the text shows 7 down to 1, and the eighth tick
    /// reaches 0, which stops the timer and hides the toast.
    /// </summary>
    private void TagUndoTimer_Tick(object? sender, object e)
    {
        tagUndoSecondsRemaining--;
        if (tagUndoSecondsRemaining <= 0)
        {
            tagUndoTimer?.Stop();
            TagUndoToast.Visibility = Visibility.Collapsed;
        }
        else
        {
            TagUndoCountdownText.Text = tagUndoSecondsRemaining.ToString(CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// With no session this returns silently. On failure the toast and its countdown keep running
    /// and only the status text shows the error.
    /// </summary>
    private async void UndoTagActionButton_Click(object sender, RoutedEventArgs e)
    {
        if (sessionId is not ulong id)
        {
            return;
        }

        var result = PassaryCoreBridge.UndoTagAction(id);
        if (!result.Ok)
        {
            StatusText.Text = result.Error ?? "Could not undo the tag action.";
            return;
        }

        tagUndoTimer?.Stop();
        TagUndoToast.Visibility = Visibility.Collapsed;
        await RefreshVaultAsync("Tag action undone.");
    }

    private async void BulkFavoriteButton_Click(object sender, RoutedEventArgs e)
    {
        var selectedItems = SelectedVisibleItems();
        // Any unfavorited item in the selection turns the action into "mark", so a mixed selection
        // of one favorite and one not becomes all favorites. Only an all-favorite selection is
        // unmarked, and an empty selection gives false.
        var markFavorite = selectedItems.Length != 0 && selectedItems.Any(item => !item.Favorite);

        // The lambda reads sessionId only when it is invoked, and the null-forgiving access
        // requires a session to exist at that moment.
        await RunBulkMutationAsync(ids => PassaryCoreBridge.BulkMarkFavorite(sessionId!.Value, ids, markFavorite),
            markFavorite ? "Selected items marked favorite." : "Selected items unmarked favorite.");
    }

    private async void BulkUnfavoriteButton_Click(object sender, RoutedEventArgs e)
    {
        await RunBulkMutationAsync(ids => PassaryCoreBridge.BulkMarkFavorite(sessionId!.Value, ids, false),
            "Selected items unmarked favorite.");
    }

    private async void BulkMoveButton_Click(object sender, RoutedEventArgs e)
    {
        // The target is read from the combo when the lambda runs, so a null selection passes a
        // null folder id (shown as "Root"). The overlays are closed once the awaited call returns.
        await RunBulkMutationAsync(ids => PassaryCoreBridge.BulkMoveItems(sessionId!.Value, ids, (BulkFolderCombo.SelectedItem as FolderSummary)?.Id),
            "Selected items moved.");
        CloseBulkOverlaysButton_Click(sender, e);
    }

    private async void BulkAddTagButton_Click(object sender, RoutedEventArgs e)
    {
        // Commits any text still in the box, so a tag typed without pressing Enter or a comma is
        // still included.
        CommitBulkTagBuffer();
        if (bulkTags.Count == 0)
        {
            StatusText.Text = "Add at least one tag for the selected items.";
            return;
        }

        // ToArray passes a snapshot, so the reset that follows cannot alter the list handed over.
        // The message picks singular or plural from the chip count.
        await RunBulkMutationAsync(ids => PassaryCoreBridge.BulkAddTags(sessionId!.Value, ids, bulkTags.ToArray()),
            bulkTags.Count == 1 ? "Tag added to selected items." : "Tags added to selected items.");
        ResetBulkTags();
        CloseBulkOverlaysButton_Click(sender, e);
    }

    private async void BulkRemoveTagButton_Click(object sender, RoutedEventArgs e)
    {
        // Removal uses the raw box text as one tag, not the chips, and passes it untrimmed.
        if (string.IsNullOrWhiteSpace(BulkTagBox.Text))
        {
            StatusText.Text = "Enter a tag for the selected items.";
            return;
        }

        await RunBulkMutationAsync(ids => PassaryCoreBridge.BulkRemoveTag(sessionId!.Value, ids, BulkTagBox.Text),
            "Tag removed from selected items.");
        BulkTagBox.Text = "";
        CloseBulkOverlaysButton_Click(sender, e);
    }

    private void ClearSelectionButton_Click(object sender, RoutedEventArgs e)
    {
        // Only visible rows are unticked; rows hidden by the current view keep their IsSelected
        // value.
        foreach (var item in visibleEntryItems)
        {
            item.IsSelected = false;
        }

        UpdateBulkActionState();
        UpdateSelectionSummary();
    }

    private void OpenBulkMoveButton_Click(object sender, RoutedEventArgs e)
    {
        var count = SelectedVisibleItems().Length;
        if (count == 0)
        {
            return;
        }

        // Each opening resets the overlay: no folder chosen (root), the inline create panel
        // closed, and its name box empty.
        BulkMoveTitleText.Text = count == 1 ? "Move Entry" : $"Move {count} Items";
        BulkFolderCombo.SelectedItem = null;
        BulkFolderList.ItemsSource = folders;
        BulkFolderList.SelectedItem = null;
        BulkInlineFolderPanel.Visibility = Visibility.Collapsed;
        BulkInlineFolderNameBox.Text = "";
        OpenBulkInlineFolderButton.Visibility = Visibility.Visible;
        UpdateBulkMoveTargetState();
        BulkMoveOverlay.Visibility = Visibility.Visible;
    }

    private void EntryRow_RightTapped(object sender, RightTappedRoutedEventArgs e)
    {
        // The row's Tag carries the item id, which is looked up in the full items list rather than
        // the visible one.
        if (sender is not FrameworkElement { Tag: string itemId }
            || items.FirstOrDefault(item => item.Id == itemId) is not { } item)
        {
            return;
        }

        var deleteItem = CreateVaultContextMenuItem(
            "Delete",
            "\uE74D",
            true);
        deleteItem.Tag = itemId;
        deleteItem.Click += DeleteRowButton_Click;

        var moveItem = CreateVaultContextMenuItem(
            "Move to Folder...",
            "\uE8B7");
        moveItem.Tag = itemId;
        // The handler captures itemId, so this menu entry opens the move overlay for this single
        // row.
        moveItem.Click += (_, args) => OpenSingleItemMove(itemId, moveItem, args);

        var menu = CreateVaultContextMenu();
        if (!string.IsNullOrEmpty(item.Username))
        {
            var copyUsernameItem = CreateVaultContextMenuItem(
                "Copy username",
                "\uE77B");
            copyUsernameItem.Tag = itemId;
            copyUsernameItem.Click += CopyUsernameRowButton_Click;
            menu.Items.Add(copyUsernameItem);
        }

        if (item.HasPassword)
        {
            var copyPasswordItem = CreateVaultContextMenuItem(
                "Copy password",
                "\uE8C8");
            copyPasswordItem.Tag = itemId;
            copyPasswordItem.Click += CopyPasswordRowButton_Click;
            menu.Items.Add(copyPasswordItem);
        }

        // The separator is added only when at least one copy entry exists, so Delete and Move are
        // never preceded by a stray line.
        if (menu.Items.Count > 0)
        {
            menu.Items.Add(new MenuFlyoutSeparator());
        }

        menu.Items.Add(deleteItem);
        menu.Items.Add(moveItem);
        menu.ShowAt(sender as UIElement, e.GetPosition(sender as UIElement));
        // Marking the event handled stops the right tap from routing further up once the menu is
        // shown.
        e.Handled = true;
    }

    private async void EntryRow_Tapped(object sender, TappedRoutedEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: string itemId })
        {
            return;
        }

        // Walks up from the element actually tapped toward the row. If a Button or CheckBox lies
        // in between, the tap belongs to that control and details are not opened.
        var source = e.OriginalSource as DependencyObject;
        while (source is not null && source != sender)
        {
            if (source is Button or CheckBox)
            {
                return;
            }

            source = VisualTreeHelper.GetParent(source);
        }

        await OpenItemDetailsAsync(itemId);
    }

    private void EntryRow_PointerEntered(object sender, PointerRoutedEventArgs e)
    {
        if (ItemFromTag(sender) is { } item)
        {
            item.RowHovered = true;
        }
    }

    private void EntryRow_PointerExited(object sender, PointerRoutedEventArgs e)
    {
        if (ItemFromTag(sender) is { } item)
        {
            item.RowHovered = false;
        }
    }

    private void EntryActionButton_PointerEntered(object sender, PointerRoutedEventArgs e)
    {
        if (sender is not Button { } button)
        {
            return;
        }

        // The button's role is recognised by its tooltip text. Delete gets a faint red background
        // (alpha 26) and a red foreground, while other buttons get the BorderStrong brush. Only
        // the favorite button's icon also turns yellow.
        var isDelete = ToolTipService.GetToolTip(button)?.ToString() == "Delete Entry";
        button.Background = isDelete
            ? new SolidColorBrush(ColorHelper.FromArgb(26, 239, 68, 68))
            : (Brush)RootShell.Resources["BorderStrong"];
        if (isDelete)
        {
            button.Foreground = (Brush)RootShell.Resources["Red"];
            return;
        }

        if (ToolTipService.GetToolTip(button)?.ToString() == "Toggle favorite"
            && button.Content is FontIcon icon)
        {
            icon.Foreground = new SolidColorBrush(ColorHelper.FromArgb(255, 250, 204, 21));
        }
    }

    private void EntryActionButton_PointerExited(object sender, PointerRoutedEventArgs e)
    {
        if (sender is not Button { } button)
        {
            return;
        }

        // This restores a transparent background. The favorite icon gets the item's own
        // FavoriteForeground back, because the hover colour overwrote it.
        button.Background = new SolidColorBrush(ColorHelper.FromArgb(0, 255, 255, 255));
        button.Foreground = ToolTipService.GetToolTip(button)?.ToString() == "Delete Entry"
            ? (Brush)RootShell.Resources["TextSecondary"]
            : (Brush)RootShell.Resources["TextMuted"];
        if (ToolTipService.GetToolTip(button)?.ToString() == "Toggle favorite"
            && button.Content is FontIcon icon
            && ItemFromTag(button) is { } item)
        {
            icon.Foreground = item.FavoriteForeground;
        }
    }

    private void EntryUrlButton_PointerEntered(object sender, PointerRoutedEventArgs e)
    {
        if (sender is Button button)
        {
            // URL buttons switch between two fixed colours on enter and exit, with no theme
            // resource involved.
            button.Foreground = new SolidColorBrush(ColorHelper.FromArgb(255, 167, 139, 250));
        }
    }

    private void EntryUrlButton_PointerExited(object sender, PointerRoutedEventArgs e)
    {
        if (sender is Button button)
        {
            button.Foreground = new SolidColorBrush(ColorHelper.FromArgb(255, 148, 163, 184));
        }
    }

    private void OpenSingleItemMove(string itemId, object sender, RoutedEventArgs e)
    {
        // The item is looked up among visible rows, so a row that is no longer visible does
        // nothing.
        var item = visibleEntryItems.FirstOrDefault(candidate => candidate.Id == itemId);
        if (item is null)
        {
            return;
        }

        // The flag stays true while IsSelected is rewritten and is cleared in finally, so an
        // exception cannot leave it set. Summary and bulk state are refreshed once afterwards.
        updatingSelectionUi = true;
        try
        {
            foreach (var entry in visibleEntryItems)
                entry.IsSelected = ReferenceEquals(entry, item);
        }
        finally
        {
            updatingSelectionUi = false;
        }
        UpdateBulkActionState();
        UpdateSelectionSummary();
        // The move overlay counts the selection, which is now exactly this row, so its title reads
        // "Move Entry".
        OpenBulkMoveButton_Click(sender, e);
    }

    private void OpenBulkTagButton_Click(object sender, RoutedEventArgs e)
    {
        var count = SelectedVisibleItems().Length;
        if (count == 0)
        {
            return;
        }

        // Chips and buffer are cleared on every opening. For example, three selected items give
        // the title "Add Tags to 3 Items".
        ResetBulkTags();
        BulkTagTitleText.Text = $"Add Tags to {count} {(count == 1 ? "Item" : "Items")}";
        BulkTagOverlay.Visibility = Visibility.Visible;
        BulkTagBox.Focus(FocusState.Programmatic);
    }

    /// <summary>
    /// This closes both overlays and resets the inline folder panel, so the next opening starts
    /// from a clean state.
    /// </summary>
    private void CloseBulkOverlaysButton_Click(object sender, RoutedEventArgs e)
    {
        BulkMoveOverlay.Visibility = Visibility.Collapsed;
        BulkTagOverlay.Visibility = Visibility.Collapsed;
        BulkInlineFolderPanel.Visibility = Visibility.Collapsed;
        BulkInlineFolderNameBox.Text = "";
        OpenBulkInlineFolderButton.Visibility = Visibility.Visible;
    }

    private void BulkMoveAllEntriesButton_Click(object sender, RoutedEventArgs e)
    {
        // Clearing both controls makes the target root, since a null combo selection means root
        // everywhere else.
        BulkFolderList.SelectedItem = null;
        BulkFolderCombo.SelectedItem = null;
        UpdateBulkMoveTargetState();
    }

    private void BulkFolderList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The list only drives the combo. The combo's value is what the move and folder creation
        // read.
        BulkFolderCombo.SelectedItem = BulkFolderList.SelectedItem;
        UpdateBulkMoveTargetState();
    }

    private void UpdateBulkMoveTargetState()
    {
        // A null target highlights the "all entries" button with a selection brush and a 1px
        // border; otherwise it gets a transparent background and no border.
        var allEntriesSelected = BulkFolderCombo.SelectedItem is null;
        BulkMoveAllEntriesButton.Background = allEntriesSelected
            ? (Brush)RootShell.Resources["SidebarSelectionBrush"]
            : new SolidColorBrush(ColorHelper.FromArgb(0, 0, 0, 0));
        BulkMoveAllEntriesButton.BorderBrush = allEntriesSelected
            ? (Brush)RootShell.Resources["SidebarSelectionBorder"]
            : new SolidColorBrush(ColorHelper.FromArgb(0, 0, 0, 0));
        BulkMoveAllEntriesButton.BorderThickness = allEntriesSelected
            ? new Thickness(1)
            : new Thickness(0);

        var target = BulkFolderCombo.SelectedItem as FolderSummary;
        // Shows where a new folder would be created, for example "CREATING INSIDE: Root" when no
        // folder is chosen.
        BulkInlineFolderParentText.Text = "CREATING INSIDE: " + (target?.Name ?? "Root");
    }

    private void OpenBulkInlineFolderButton_Click(object sender, RoutedEventArgs e)
    {
        UpdateBulkMoveTargetState();
        BulkInlineFolderPanel.Visibility = Visibility.Visible;
        OpenBulkInlineFolderButton.Visibility = Visibility.Collapsed;
        BulkInlineFolderNameBox.Focus(FocusState.Keyboard);
    }

    private void CancelBulkInlineFolderButton_Click(object sender, RoutedEventArgs e)
    {
        BulkInlineFolderNameBox.Text = "";
        BulkInlineFolderPanel.Visibility = Visibility.Collapsed;
        OpenBulkInlineFolderButton.Visibility = Visibility.Visible;
    }

    private void BulkInlineFolderNameBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // The create button is enabled only with a session and a name that is not blank.
        CreateBulkInlineFolderButton.IsEnabled = sessionId is not null && !string.IsNullOrWhiteSpace(BulkInlineFolderNameBox.Text);
    }

    private void BulkInlineFolderNameBox_KeyDown(object sender, KeyRoutedEventArgs e)
    {
        // Enter creates only when the button is enabled, so a blank name is ignored. Escape always
        // cancels.
        if (e.Key == VirtualKey.Enter && CreateBulkInlineFolderButton.IsEnabled)
        {
            e.Handled = true;
            CreateBulkInlineFolderButton_Click(sender, new RoutedEventArgs());
        }
        else if (e.Key == VirtualKey.Escape)
        {
            e.Handled = true;
            CancelBulkInlineFolderButton_Click(sender, new RoutedEventArgs());
        }
    }

    private async void CreateBulkInlineFolderButton_Click(object sender, RoutedEventArgs e)
    {
        // The new folder's parent is the current move target, so with no folder chosen it is
        // created at root.
        if (sessionId is not ulong id || string.IsNullOrWhiteSpace(BulkInlineFolderNameBox.Text))
        {
            StatusText.Text = "Enter a folder name.";
            return;
        }

        var name = BulkInlineFolderNameBox.Text.Trim();
        var parentId = (BulkFolderCombo.SelectedItem as FolderSummary)?.Id;
        // The ids known before, so the folder just created is the one whose id is new.
        var knownFolderIds = folders.Select(folder => folder.Id).ToHashSet();
        // The ticked ids are captured before the refresh so they can be restored afterwards.
        var selectedIds = SelectedItemIds();
        var result = PassaryCoreBridge.AddFolder(id, new FolderEditInput(null, name, parentId, null));
        if (!result.Ok)
        {
            StatusText.Text = result.Error ?? "Could not add folder.";
            return;
        }

        BulkInlineFolderNameBox.Text = "";
        await RefreshVaultAsync("Folder added.");
        // The refresh rebuilds every row unticked, so the rows ticked for the move are ticked again.
        foreach (var item in visibleEntryItems.Where(item => selectedIds.Contains(item.Id)))
        {
            item.IsSelected = true;
        }
        UpdateBulkActionState();
        UpdateSelectionSummary();
        BulkFolderList.ItemsSource = folders;
        // Picks the first folder whose id was not known before. For example, known {a, b} with {a,
        // b, c} after the refresh gives c. If none is found the result is null, which means root.
        var createdFolder = folders.FirstOrDefault(folder => !knownFolderIds.Contains(folder.Id));
        BulkFolderList.SelectedItem = createdFolder;
        BulkFolderCombo.SelectedItem = createdFolder;
        // The move overlay stays open with the new folder preselected, so the move can then be
        // confirmed into it.
        BulkMoveOverlay.Visibility = Visibility.Visible;
        BulkInlineFolderPanel.Visibility = Visibility.Collapsed;
        OpenBulkInlineFolderButton.Visibility = Visibility.Visible;
        UpdateBulkMoveTargetState();
    }

    private void BulkSuggestedTagButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: string tag })
        {
            AddBulkTag(tag);
        }
    }

    private void RemoveBulkTagChipButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { Tag: string tag })
        {
            // This removes every chip equal to the tag under ordinal, case-sensitive comparison.
            bulkTags.RemoveAll(value => value.Equals(tag, StringComparison.Ordinal));
            RefreshBulkTagUi();
        }
    }

    private void BulkTagBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // The guard skips text that SetBulkTagBuffer writes itself, since that write would
        // otherwise fire this handler again.
        if (updatingBulkTags || !BulkTagBox.Text.Contains(','))
        {
            return;
        }

        // Every part before the last comma becomes a tag, and the remainder stays in the box.
        // "work,home, x" adds work and home and leaves "x"; "work," adds work and leaves an empty
        // box.
        var parts = BulkTagBox.Text
            .Split(',');
        foreach (var tag in parts.Take(parts.Length - 1))
        {
            AddBulkTag(tag);
        }

        SetBulkTagBuffer(parts[^1].TrimStart());
    }

    private void BulkTagBox_KeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (e.Key == VirtualKey.Enter)
        {
            CommitBulkTagBuffer();
            e.Handled = true;
        }
        else if (e.Key == VirtualKey.Back && BulkTagBox.Text.Length == 0 && bulkTags.Count > 0)
        {
            bulkTags.RemoveAt(bulkTags.Count - 1);
            RefreshBulkTagUi();
            e.Handled = true;
        }
    }

    private void CommitBulkTagBuffer()
    {
        AddBulkTag(BulkTagBox.Text);
        SetBulkTagBuffer("");
    }

    private void AddBulkTag(string value)
    {
        // Trimmed, blank values are dropped, and so are exact duplicates. The ordinal check keeps
        // "Work" and "work" as separate tags.
        var tag = value.Trim();
        if (tag.Length == 0 || bulkTags.Contains(tag, StringComparer.Ordinal))
        {
            return;
        }

        bulkTags.Add(tag);
        RefreshBulkTagUi();
    }

    private void ResetBulkTags()
    {
        bulkTags.Clear();
        SetBulkTagBuffer("");
        RefreshBulkTagUi();
    }

    private void SetBulkTagBuffer(string value)
    {
        // The flag blocks comma splitting for this programmatic write. The caret is then moved to
        // the end so typing continues after the kept text.
        updatingBulkTags = true;
        BulkTagBox.Text = value;
        BulkTagBox.SelectionStart = BulkTagBox.Text.Length;
        updatingBulkTags = false;
    }

    private void RefreshBulkTagUi()
    {
        // When the chip control is null, nothing here is refreshed.
        if (BulkTagChips is null)
        {
            return;
        }

        BulkTagChips.ItemsSource = bulkTags.ToArray();
        var usedTags = tags.Select(tag => tag.Name).Distinct(StringComparer.Ordinal).ToArray();
        // Suggestions are distinct existing tag names that are not yet chips. The "all added" note
        // shows only when tags exist and every one is already a chip.
        var suggestions = usedTags.Where(tag => !bulkTags.Contains(tag, StringComparer.Ordinal)).ToArray();
        BulkTagSuggestions.ItemsSource = suggestions;
        BulkTagsAllAddedText.Visibility = usedTags.Length > 0 && suggestions.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        // Add needs a session, at least one selected visible item and at least one chip.
        BulkAddTagButton.IsEnabled = sessionId is not null && SelectedVisibleItems().Length > 0 && bulkTags.Count > 0;
    }
}
