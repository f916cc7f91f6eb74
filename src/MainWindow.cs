/*
 * Handles the main window's sidebar: styling for item-type picker buttons, hover-revealed inline
 * actions on rows, folder collapse toggles, right-click menus, and clicks on the folder, tag and
 * collection lists. One overlay serves renaming folders and tags and creating folders and tags;
 * each opener fills its fields and sets sidebarInputMode, and ConfirmSidebarRenameButton_Click
 * picks the action from that mode or from whichever of sidebarRenameFolder and sidebarRenameTag is
 * set. A successful confirm calls PassaryCoreBridge, closes the overlay and then awaits
 * RefreshVaultAsync. A list click first asks ConfirmLeaveItemEditorAsync, then sets one of
 * activeFolderId, activeTag or activeItemType, clears the other two and reapplies the entry
 * filter.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using System.IO.Compression;
using Windows.UI;
using WinRT.Interop;

namespace WelleZo;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Restyles a picker button from its string Tag. It expects Grid content holding a Border icon
    /// shell, a StackPanel of labels and a chevron FontIcon in column 2, and it skips any of these
    /// it cannot find.
    /// </summary>
    private static void ApplyItemTypePickerButtonParity(Button button)
    {
        // A button without a string Tag is left entirely unstyled, not even sized.
        if (button.Tag is not string type)
        {
            return;
        }

        // Any tag not listed here, including an empty string, falls through to the last accent
        // colour.
        Color accent = type switch
        {
            "login" => Color.FromArgb(255, 167, 139, 250),
            "secure-note" => Color.FromArgb(255, 192, 132, 252),
            "payment-card" => Color.FromArgb(255, 96, 165, 250),
            "identity" => Color.FromArgb(255, 56, 189, 248),
            "software-license" => Color.FromArgb(255, 52, 211, 153),
            "api-credential" => Color.FromArgb(255, 74, 222, 128),
            "ssh-key" => Color.FromArgb(255, 34, 211, 238),
            "wifi" => Color.FromArgb(255, 129, 140, 248),
            _ => Color.FromArgb(255, 232, 121, 249)
        };

        button.MinHeight = 64;
        button.Padding = new Thickness(16, 14, 16, 14);
        // Only the left edge gets a border, so the accent shows as a 2-pixel stripe on hover and
        // is transparent otherwise.
        button.BorderThickness = new Thickness(2, 0, 0, 0);
        button.CornerRadius = new CornerRadius(0);
        // These button-level resources override the theme's hover and pressed backgrounds with
        // white at alpha 12 and 38 out of 255, about 5% and 15% over the existing background.
        button.Resources["ButtonBackgroundPointerOver"] = new SolidColorBrush(Color.FromArgb(12, 255, 255, 255));
        button.Resources["ButtonBackgroundPressed"] = new SolidColorBrush(Color.FromArgb(38, 255, 255, 255));
        // The lambdas capture this call's accent, so each button keeps its own hover colour.
        button.PointerEntered += (_, _) => button.BorderBrush = new SolidColorBrush(accent);
        button.PointerExited += (_, _) => button.BorderBrush = new SolidColorBrush(Color.FromArgb(0, 0, 0, 0));

        // The sizing and hover setup above still apply when the content is not a Grid; only the
        // inner restyling is skipped.
        if (button.Content is not Grid parts)
        {
            return;
        }

        // The first Border child is taken as the icon shell, and only a FontIcon set directly as
        // its Child gets the accent colour.
        if (parts.Children.OfType<Border>().FirstOrDefault() is { } iconShell)
        {
            iconShell.Background = new SolidColorBrush(Color.FromArgb(10, 255, 255, 255));
            iconShell.BorderBrush = new SolidColorBrush(Color.FromArgb(26, 255, 255, 255));
            if (iconShell.Child is FontIcon icon)
            {
                icon.Foreground = new SolidColorBrush(accent);
                icon.FontSize = 16;
            }
        }

        if (parts.Children.OfType<StackPanel>().FirstOrDefault() is { } textStack)
        {
            textStack.Spacing = 2;
            // The first label is treated as the title and the second as the subtitle; any further
            // labels keep their size.
            var labels = textStack.Children.OfType<TextBlock>().ToArray();
            if (labels.Length > 0)
            {
                labels[0].FontSize = 14;
            }
            if (labels.Length > 1)
            {
                labels[1].FontSize = 11;
            }
        }

        // The chevron is found by its grid column, so a FontIcon in another column is never
        // resized here.
        if (parts.Children.OfType<FontIcon>().FirstOrDefault(icon => Grid.GetColumn(icon) == 2) is { } chevron)
        {
            chevron.FontSize = 16;
        }
    }

    /// <summary>
    /// Hovering a row shows its inline actions by setting their opacity; because opacity changes do
    /// not affect layout, the row does not shift.
    /// </summary>
    private void SidebarInlineActionRow_PointerEntered(object sender, PointerRoutedEventArgs e)
    {
        SetSidebarInlineActions(sender, 1);
    }

    private void SidebarInlineActionRow_PointerExited(object sender, PointerRoutedEventArgs e)
    {
        SetSidebarInlineActions(sender, 0);
    }

    /// <summary>
    /// Toggles the folder's collapsed state. Folders without children are ignored because there is
    /// nothing to hide.
    /// </summary>
    private void SidebarFolderChevronButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: FolderSummary folder } || !folder.HasChildren)
        {
            return;
        }

        // HashSet.Add returns false when the id is already present, so a second click removes it
        // and expands the folder again.
        if (!collapsedSidebarFolderIds.Add(folder.Id))
        {
            collapsedSidebarFolderIds.Remove(folder.Id);
        }

        RefreshSidebarFolderList();
    }

    private static void SetSidebarInlineActions(object? sender, double opacity)
    {
        SetNamedDescendantOpacity(sender, "SidebarInlineActions", opacity);
    }

    /// <summary>
    /// Does nothing if the sender is not a FrameworkElement or no descendant carries the name.
    /// </summary>
    private static void SetNamedDescendantOpacity(object? sender, string name, double opacity)
    {
        if (sender is not FrameworkElement root)
        {
            return;
        }

        if (FindNamedDescendant(root, name) is { } element)
        {
            element.Opacity = opacity;
        }
    }

    /// <summary>
    /// Depth-first, pre-order search over the visual tree that returns the first match. Only
    /// elements already in the visual tree are found, and an element named like the root is not
    /// matched because the root is never tested.
    /// </summary>
    private static FrameworkElement? FindNamedDescendant(DependencyObject root, string name)
    {
        var count = VisualTreeHelper.GetChildrenCount(root);
        for (var i = 0; i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(root, i);
            if (child is FrameworkElement element && element.Name == name)
            {
                return element;
            }

            if (FindNamedDescendant(child, name) is { } nested)
            {
                return nested;
            }
        }

        return null;
    }

    /// <summary>
    /// Sets up the shared overlay for a folder rename. Its fields and layout differ from the tag
    /// variant: medium width, spacing 16, a header and a hidden message.
    /// </summary>
    private void SidebarRenameFolderButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: FolderSummary folder })
        {
            return;
        }

        sidebarRenamePreferredWidth = ResponsiveWorkspaceLayout.MediumModalMaximumWidth;
        SidebarRenameCard.Width = ConstrainFullWindowModalWidth(sidebarRenamePreferredWidth);
        SidebarRenameContent.Spacing = 16;
        // Clearing sidebarRenameTag and the parent id makes sure the confirm handler does not pick
        // up state left by an earlier dialog.
        sidebarRenameFolder = folder;
        sidebarRenameTag = null;
        sidebarInputMode = "rename-folder";
        sidebarCreateFolderParentId = null;
        SidebarRenameTitleText.Text = "Rename Folder";
        SidebarRenameMessageText.Text = "Enter a new name for “" + folder.Name + "”.";
        SidebarRenameMessageText.Visibility = Visibility.Collapsed;
        SidebarRenameNameBox.Header = "Folder Name";
        SidebarRenameNameBox.PlaceholderText = "e.g. Finance";
        ConfirmSidebarRenameButton.Content = "Rename";
        SidebarTagSuggestionsPanel.Visibility = Visibility.Collapsed;
        SidebarRenameNameBox.Text = folder.Name;
        SidebarRenameOverlay.Visibility = Visibility.Visible;
        // Selecting all the text means typing replaces the current name.
        SidebarRenameNameBox.Focus(FocusState.Programmatic);
        SidebarRenameNameBox.SelectAll();
    }

    /// <summary>
    /// Tag variant of the overlay: small width, spacing 24, a visible message and no header.
    /// </summary>
    private void SidebarRenameTagButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: TagSummary tag })
        {
            return;
        }

        sidebarRenamePreferredWidth = ResponsiveWorkspaceLayout.SmallModalMaximumWidth;
        SidebarRenameCard.Width = ConstrainFullWindowModalWidth(sidebarRenamePreferredWidth);
        SidebarRenameContent.Spacing = 24;
        sidebarRenameFolder = null;
        sidebarRenameTag = tag;
        sidebarInputMode = "rename-tag";
        sidebarCreateFolderParentId = null;
        SidebarRenameTitleText.Text = "Rename Tag";
        SidebarRenameMessageText.Text = "Enter a new name for “" + tag.Name + "”.";
        SidebarRenameMessageText.Visibility = Visibility.Visible;
        SidebarRenameNameBox.Header = null;
        SidebarRenameNameBox.PlaceholderText = "New tag name";
        ConfirmSidebarRenameButton.Content = "Rename";
        SidebarTagSuggestionsPanel.Visibility = Visibility.Collapsed;
        SidebarRenameNameBox.Text = tag.Name;
        SidebarRenameOverlay.Visibility = Visibility.Visible;
        SidebarRenameNameBox.Focus(FocusState.Programmatic);
        SidebarRenameNameBox.SelectAll();
    }

    private void SidebarDeleteFolderButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: FolderSummary folder })
        {
            return;
        }

        BeginFolderDelete(folder);
    }

    private void SidebarDeleteTagButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: TagSummary tag })
        {
            return;
        }

        BeginTagDelete(tag.Name);
    }

    /// <summary>
    /// Builds a new menu on each right-tap. Every item carries the folder in its Tag, so the same
    /// click handlers the sidebar buttons use can read it.
    /// </summary>
    private void SidebarFolderRow_RightTapped(object sender, RightTappedRoutedEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: FolderSummary folder })
        {
            return;
        }

        MenuFlyoutItem renameItem = CreateVaultContextMenuItem("Rename", "\uE70F");
        renameItem.Tag = folder;
        renameItem.Click += SidebarRenameFolderButton_Click;

        MenuFlyoutItem deleteItem = CreateVaultContextMenuItem("Delete", "\uE74D", danger: true);
        deleteItem.Tag = folder;
        deleteItem.Click += SidebarDeleteFolderButton_Click;

        MenuFlyoutItem subfolderItem = CreateVaultContextMenuItem("New Subfolder", "\uE710");
        subfolderItem.Tag = folder;
        subfolderItem.Click += (_, _) => OpenSidebarCreateFolderDialog(folder);

        MenuFlyout menu = CreateVaultContextMenu();
        menu.Items.Add(renameItem);
        menu.Items.Add(deleteItem);
        menu.Items.Add(subfolderItem);
        // The menu opens at the pointer position relative to the row.
        menu.ShowAt(sender as FrameworkElement, e.GetPosition(sender as UIElement));
        // Marking the event handled stops the right-tap from bubbling to parent elements.
        e.Handled = true;
    }

    private MenuFlyout CreateVaultContextMenu()
    {
        return new()
        {
            MenuFlyoutPresenterStyle = (Style)RootShell.Resources["VaultContextMenuPresenterStyle"]
        };
    }

    /// <summary>
    /// A danger item gets its own style and red hover and pressed colours; the others get
    /// slate-grey ones.
    /// </summary>
    private MenuFlyoutItem CreateVaultContextMenuItem(string text, string glyph, bool danger = false)
    {
        MenuFlyoutItem item = new()
        {
            Text = text,
            Icon = new FontIcon
            {
                Glyph = glyph,
                FontFamily = new FontFamily("Segoe Fluent Icons"),
                FontSize = 14
            },
            Style = (Style)RootShell.Resources[danger ? "VaultContextMenuDangerItemStyle" : "VaultContextMenuItemStyle"]
        };
        item.Resources["MenuFlyoutItemBackgroundPointerOver"] = new SolidColorBrush(
            danger ? Color.FromArgb(0x1A, 0xEF, 0x44, 0x44) : Color.FromArgb(0x80, 0x33, 0x41, 0x55));
        item.Resources["MenuFlyoutItemBackgroundPressed"] = new SolidColorBrush(
            danger ? Color.FromArgb(0x33, 0xEF, 0x44, 0x44) : Color.FromArgb(0xFF, 0x33, 0x41, 0x55));
        item.Resources["MenuFlyoutItemForegroundPointerOver"] = new SolidColorBrush(
            danger ? Color.FromArgb(0xFF, 0xF8, 0x71, 0x71) : Color.FromArgb(0xFF, 0xE2, 0xE8, 0xF0));
        // The pressed foreground shares the pointer-over brush instance, so both states show the
        // same text colour.
        item.Resources["MenuFlyoutItemForegroundPressed"] = item.Resources["MenuFlyoutItemForegroundPointerOver"];
        return item;
    }

    private void CancelSidebarRenameButton_Click(object sender, RoutedEventArgs e)
    {
        CloseSidebarRenameOverlay();
    }

    private void SidebarRenameNameBox_KeyDown(object sender, KeyRoutedEventArgs e)
    {
        // Up and Down move through suggestions with wraparound, only while creating a tag. With 3
        // suggestions, Down from -1 gives 0 and Up from 0 gives (0-1+3)%3 = 2, while Up from -1
        // gives 1.
        if (sidebarInputMode == "create-tag" && sidebarTagSuggestions.Length > 0 && e.Key is Windows.System.VirtualKey.Down or Windows.System.VirtualKey.Up)
        {
            e.Handled = true;
            sidebarTagSuggestionIndex = e.Key == Windows.System.VirtualKey.Down
                ? (sidebarTagSuggestionIndex + 1) % sidebarTagSuggestions.Length
                : (sidebarTagSuggestionIndex - 1 + sidebarTagSuggestions.Length) % sidebarTagSuggestions.Length;
            return;
        }

        // Enter confirms with the current text. In create-tag mode a highlighted suggestion first
        // replaces the typed text.
        if (e.Key == Windows.System.VirtualKey.Enter)
        {
            e.Handled = true;
            if (sidebarInputMode == "create-tag" &&
                sidebarTagSuggestionIndex >= 0 &&
                sidebarTagSuggestionIndex < sidebarTagSuggestions.Length)
            {
                SidebarRenameNameBox.Text = sidebarTagSuggestions[sidebarTagSuggestionIndex];
            }
            // A chosen suggestion is an existing tag name. It still goes through the confirm
            // handler, which rejects a tag name that already exists.
            ConfirmSidebarRenameButton_Click(sender, new RoutedEventArgs());
            return;
        }

        // Escape discards the input and closes the overlay.
        if (e.Key == Windows.System.VirtualKey.Escape)
        {
            e.Handled = true;
            CloseSidebarRenameOverlay();
        }
    }

    private void SidebarRenameNameBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Guards against the handler running before ConfirmSidebarRenameButton has been assigned.
        if (ConfirmSidebarRenameButton is null)
        {
            return;
        }

        var candidate = SidebarRenameNameBox.Text.Trim();
        // The duplicate check applies only when creating a tag and is ordinal, so "Work" and
        // "work" count as different names. Renames are only checked for blank text here.
        var nameExists = sidebarInputMode == "create-tag" &&
            tags.Any(tag => tag.Name.Equals(candidate, StringComparison.Ordinal));
        ConfirmSidebarRenameButton.IsEnabled = candidate.Length > 0 && !nameExists;
        if (sidebarInputMode == "create-tag")
        {
            UpdateSidebarTagSuggestions();
        }
    }

    /// <summary>
    /// Suggestions are tag names that contain the trimmed query, ignoring case, sorted ordinally
    /// and capped at 20. An empty query lists the first 20 tags.
    /// </summary>
    private void UpdateSidebarTagSuggestions()
    {
        if (SidebarTagSuggestions is null)
        {
            return;
        }

        var query = SidebarRenameNameBox?.Text?.Trim() ?? string.Empty;
        sidebarTagSuggestions = tags
            .Select(tag => tag.Name)
            .Where(tag => query.Length == 0 || tag.Contains(query, StringComparison.OrdinalIgnoreCase))
            .OrderBy(tag => tag, StringComparer.Ordinal)
            .Take(20)
            .ToArray();
        // Resetting to -1 leaves nothing highlighted, so Enter submits the typed text until an
        // arrow key is pressed.
        sidebarTagSuggestionIndex = -1;
        SidebarTagSuggestions.ItemsSource = sidebarTagSuggestions;
        SidebarTagSuggestionsTitleText.Text = query.Length == 0 ? "EXISTING TAGS" : "SIMILAR EXISTING TAGS";
        SidebarTagSuggestionsPanel.Visibility = sidebarTagSuggestions.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// The action depends on the mode first (create-folder, create-tag) and then on which rename
    /// target is set. On any failure the overlay stays open with the entered name so it can be
    /// corrected. The bridge calls are synchronous; only the refresh is awaited.
    /// </summary>
    private async void ConfirmSidebarRenameButton_Click(object sender, RoutedEventArgs e)
    {
        // A missing session shows the same "Enter a new name." message as blank input.
        if (sessionId is not { } currentSessionId || string.IsNullOrWhiteSpace(SidebarRenameNameBox.Text))
        {
            StatusText.Text = "Enter a new name.";
            return;
        }

        var nextName = SidebarRenameNameBox.Text.Trim();
        if (sidebarInputMode == "create-folder")
        {
            // The parent id is copied before CloseSidebarRenameOverlay clears the field.
            var createParentId = sidebarCreateFolderParentId;
            CoreEnvelope<SessionSummary> result = PassaryCoreBridge.AddFolder(currentSessionId, new FolderEditInput(null, nextName, createParentId, null));
            if (!result.Ok)
            {
                StatusText.Text = result.Error ?? "Could not create folder.";
                return;
            }
            // Expanding the parent makes the new subfolder visible after the refresh.
            if (createParentId is not null)
            {
                collapsedSidebarFolderIds.Remove(createParentId);
            }
            CloseSidebarRenameOverlay();
            await RefreshVaultAsync("Folder added.");
        }
        else if (sidebarInputMode == "create-tag")
        {
            // This repeats the TextChanged check because Enter can reach here while the button is
            // disabled.
            if (tags.Any(existing => existing.Name.Equals(nextName, StringComparison.Ordinal)))
            {
                StatusText.Text = "That tag already exists.";
                return;
            }
            // A new tag is created by writing metadata for the new name; there is no separate
            // create call.
            CoreEnvelope<SessionSummary> result = PassaryCoreBridge.UpdateTagMetadata(currentSessionId, nextName, new TagMetadataInput(false, null, Array.Empty<string>()));
            if (!result.Ok)
            {
                StatusText.Text = result.Error ?? "Could not create tag.";
                return;
            }
            CloseSidebarRenameOverlay();
            await RefreshVaultAsync("Tag created.");
        }
        else if (sidebarRenameFolder is { } folder)
        {
            // The rename keeps the folder's parent and icon and changes only the name.
            CoreEnvelope<SessionSummary> result = PassaryCoreBridge.UpdateFolder(
                currentSessionId,
                folder.Id,
                new FolderEditInput(folder.Id, nextName, folder.ParentId, folder.Icon));
            if (!result.Ok)
            {
                StatusText.Text = result.Error ?? "Could not rename folder.";
                return;
            }

            CloseSidebarRenameOverlay();
            await RefreshVaultAsync("Folder renamed.");
        }
        else if (sidebarRenameTag is { } tag)
        {
            CoreEnvelope<SessionSummary> result = PassaryCoreBridge.RenameTag(currentSessionId, tag.Name, nextName);

            if (!result.Ok)
            {
                StatusText.Text = result.Error ?? "Could not rename tag.";
                return;
            }

            CloseSidebarRenameOverlay();
            await RefreshVaultAsync("Tag renamed.");
            // Undo is offered only after the refresh has finished.
            ShowTagUndo("Tag renamed.");
        }
    }

    /// <summary>
    /// Returns the overlay to its defaults (small width, spacing 16, visible message, no header)
    /// and clears every mode and target field. This way the next opener starts from a known state
    /// and a stale folder or tag cannot drive a later confirm.
    /// </summary>
    private void CloseSidebarRenameOverlay()
    {
        SidebarRenameOverlay.Visibility = Visibility.Collapsed;
        sidebarRenamePreferredWidth = ResponsiveWorkspaceLayout.SmallModalMaximumWidth;
        SidebarRenameCard.Width = ConstrainFullWindowModalWidth(sidebarRenamePreferredWidth);
        SidebarRenameContent.Spacing = 16;
        SidebarRenameNameBox.Text = string.Empty;
        SidebarRenameNameBox.Header = null;
        SidebarRenameMessageText.Visibility = Visibility.Visible;
        sidebarRenameFolder = null;
        sidebarRenameTag = null;
        sidebarInputMode = null;
        sidebarCreateFolderParentId = null;
        SidebarTagSuggestions.ItemsSource = null;
        sidebarTagSuggestions = [];
        sidebarTagSuggestionIndex = -1;
        SidebarTagSuggestionsPanel.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// updatingSidebarFolderUi suppresses clicks raised while the list is being updated from code.
    /// </summary>
    private async void SidebarFolderList_ItemClick(object sender, ItemClickEventArgs e)
    {
        if (updatingSidebarFolderUi || e.ClickedItem is not FolderSummary folder)
        {
            return;
        }

        // If leaving the item editor is declined, the selection and filters stay unchanged.
        if (!await ConfirmLeaveItemEditorAsync())
        {
            return;
        }

        SidebarFolderList.SelectedItem = folder;
        activeFolderId = folder.Id;
        activeTag = null;
        activeItemType = null;
        // Choosing a folder resets the filter to "all" and clears the tag and type filters, so
        // only the folder narrows the entries.
        activeFilter = "all";
        SidebarTagList.SelectedItem = null;
        SidebarCollectionList.SelectedItem = null;
        ShowEntriesView();
        UpdateSidebarSelection("folder");
        // The entry source is reset to all vault items before filtering.
        items = activeVaultItems;
        ApplyEntryFilter();
        StatusText.Text = "Folder: " + folder.Name;
    }

    /// <summary>
    /// Serves both the used and unused tag lists; the sender decides which list keeps the
    /// selection.
    /// </summary>
    private async void SidebarTagList_ItemClick(object sender, ItemClickEventArgs e)
    {
        if (updatingSidebarTagUi ||
            sender is not ListView list ||
            e.ClickedItem is not TagSummary tag)
        {
            return;
        }

        if (!await ConfirmLeaveItemEditorAsync())
        {
            return;
        }

        list.SelectedItem = tag;
        activeTag = tag.Name;
        activeFolderId = null;
        activeItemType = null;
        activeFilter = "all";
        SidebarFolderList.SelectedItem = null;
        SidebarCollectionList.SelectedItem = null;
        // Only the list that was not clicked is cleared, so at most one tag list shows a
        // selection.
        if (!ReferenceEquals(list, SidebarTagList))
        {
            SidebarTagList.SelectedItem = null;
        }
        if (!ReferenceEquals(list, SidebarUnusedTagList))
        {
            SidebarUnusedTagList.SelectedItem = null;
        }
        ShowEntriesView();
        UpdateSidebarSelection("tag");
        items = activeVaultItems;
        ApplyEntryFilter();
        StatusText.Text = "Tag: " + tag.Name;
    }

    /// <summary>
    /// Deselected containers are sent to the "Unselected" visual state without a transition, so
    /// their selected look drops right away.
    /// </summary>
    private void SidebarCollectionList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        foreach (var item in e.RemovedItems)
        {
            if (SidebarCollectionList.ContainerFromItem(item) is ListViewItem container)
            {
                VisualStateManager.GoToState(container, "Unselected", false);
            }
        }
    }

    /// <summary>
    /// Picks an item-type collection as the filter, clearing the folder and tag filters and all
    /// three other sidebar selections.
    /// </summary>
    private async void SidebarCollectionList_ItemClick(object sender, ItemClickEventArgs e)
    {
        if (updatingCollectionUi || e.ClickedItem is not ItemTypeCollection collection)
        {
            return;
        }

        if (!await ConfirmLeaveItemEditorAsync())
        {
            return;
        }

        SidebarCollectionList.SelectedItem = collection;
        activeItemType = collection.Type;
        activeFolderId = null;
        activeTag = null;
        activeFilter = "all";
        SidebarFolderList.SelectedItem = null;
        SidebarTagList.SelectedItem = null;
        SidebarUnusedTagList.SelectedItem = null;
        ShowEntriesView();
        UpdateSidebarSelection("collection");
        ApplyEntryFilter();
        // The collection UI is refreshed after ApplyEntryFilter, so it reflects the newly filtered
        // entries.
        UpdateCollectionUi();
        StatusText.Text = "Collection: " + collection.Label + ".";
    }

    /// <summary>
    /// Shows or hides the unused tags list and swaps the chevron glyph to match.
    /// </summary>
    private void UnusedTagsButton_Click(object sender, RoutedEventArgs e)
    {
        var visible = SidebarUnusedTagList.Visibility != Visibility.Visible;
        SidebarUnusedTagList.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        UnusedTagsChevron.Glyph = visible ? "\uE70D" : "\uE76C";
    }
}
