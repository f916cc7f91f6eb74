/*
 * Handles the tag-management pane of the main window: it shows the inspector and inline panels
 * that fit the tags selected in ManageTagList, and sends rename, create, delete, merge, icon and
 * metadata changes through PassaryCoreBridge for the current session. Each mutating handler
 * follows the same path: check that sessionId has a value and that the selection is valid, call
 * the bridge, show result.Error in StatusText on failure, and on success refresh the vault and
 * often the tag view and selection. The updatingTagManagementUi flag is shared state: while it is
 * set, the inspector fills its boxes from the selected tag without TagDeprecatedBox_Changed
 * treating that as a user edit. The inline confirmation panels are opened by one handler and
 * closed by cancel, confirm or CloseTagBulkConfirmations/CloseTagInlineDelete, which restore the
 * buttons they hid.
 */
using System;
using System.Linq;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Storage.Provider;
using Windows.Foundation;
using Windows.Media.Capture;
using Windows.Media.Core;
using Windows.Media.MediaProperties;
using Windows.Storage;
using Windows.Storage.Streams;
using Windows.System;
using Windows.Graphics.Capture;
using Windows.Graphics.Imaging;
using WinRT;
using WinRT.Interop;

namespace WelleZo;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Rebuilds the inspector from the current selection: no tags shows the empty inspector, one
    /// shows the single-tag editor, and two or more show the bulk panel. For example, selecting
    /// three tags shows only TagBulkInspector and enables only Merge, and only if a session is
    /// open.
    /// </summary>
    private void UpdateTagManagementInspector()
    {
        // Named XAML elements can still be null if selection events fire before the page is fully
        // loaded, so the update is skipped until the main controls exist.
        if (
            ManageTagList == null
            || TagEmptyInspector == null
            || TagSingleInspector == null
            || TagBulkInspector == null
            || RenameTagButton == null
            || DeleteTagButton == null
            || MergeTagsButton == null
        )
        {
            return;
        }

        var selectedTags = ManageTagList.SelectedItems.OfType<TagSummary>().ToArray();
        TagEmptyInspector.Visibility =
            selectedTags.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        TagSingleInspector.Visibility =
            selectedTags.Length == 1 ? Visibility.Visible : Visibility.Collapsed;
        TagBulkInspector.Visibility =
            selectedTags.Length > 1 ? Visibility.Visible : Visibility.Collapsed;
        // Rename and delete need exactly one tag, and merge needs at least two; none of them is
        // enabled without an open session.
        RenameTagButton.IsEnabled = sessionId.HasValue && selectedTags.Length == 1;
        DeleteTagButton.IsEnabled = sessionId.HasValue && selectedTags.Length == 1;
        MergeTagsButton.IsEnabled = sessionId.HasValue && selectedTags.Length > 1;

        if (selectedTags.Length == 1)
        {
            var selected = selectedTags[0];
            // The flag is raised around the programmatic edits so that setting
            // TagDeprecatedBox.IsChecked does not reach TagDeprecatedBox_Changed as a user change
            // and send a metadata update.
            updatingTagManagementUi = true;
            OldTagBox.Text = selected.Name;
            NewTagBox.Text = selected.Name;
            DeleteTagBox.Text = selected.Name;
            TagIconBox.Text = selected.Icon ?? "";
            // The aliases box is only for typing new aliases; the existing ones are shown through
            // TagAliasesList instead.
            TagAliasesBox.Text = "";
            TagAliasesList.ItemsSource = selected.Aliases;
            NoTagAliasesText.Visibility =
                selected.Aliases.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            TagDeprecatedBox.IsChecked = selected.Deprecated;
            updatingTagManagementUi = false;
            // Only a count of exactly 1 takes the singular form, so 0 gives "Used on 0 items".
            InspectedTagUsageText.Text =
                selected.ItemCount == 1 ? "Used on 1 item" : $"Used on {selected.ItemCount} items";
            // When the tag has no icon, or one the catalog does not resolve, the glyph falls back
            // to a default chosen from the tag name.
            TagIconPreviewGlyph.Glyph = NativeIconCatalog.GlyphFor(
                selected.Icon,
                NativeIconCatalog.DefaultTagGlyphFor(selected.Name)
            );
            TagIconPreviewNameText.Text = string.IsNullOrWhiteSpace(selected.Icon)
                ? "Default tag"
                : selected.Icon;
            // A tag with no Id is shown as a legacy tag, and the help text appears only in that
            // case.
            InspectedTagIdText.Text = selected.Id ?? "Legacy Tag";
            LegacyTagHelpText.Visibility = string.IsNullOrWhiteSpace(selected.Id)
                ? Visibility.Visible
                : Visibility.Collapsed;
            TagDeleteInlineTitleText.Text = $"Delete '{selected.Name}'?";
            TagDeleteInlineUsageText.Text =
                selected.ItemCount == 1 ? "Used on 1 item." : $"Used on {selected.ItemCount} items.";
            // The delete confirmation is reset on every selection change: the box starts
            // unchecked, it is shown only for tags in use, and the confirm button is enabled at
            // once only for unused tags.
            TagDeleteAcknowledgementBox.Content =
                $"I understand this will remove the tag from {selected.ItemCount} items";
            TagDeleteAcknowledgementBox.Visibility =
                selected.ItemCount > 0 ? Visibility.Visible : Visibility.Collapsed;
            TagDeleteAcknowledgementBox.IsChecked = false;
            ConfirmTagInlineDeleteButton.IsEnabled = selected.ItemCount == 0;
            ResetTagIconButton.Visibility =
                string.IsNullOrWhiteSpace(selected.Icon) ? Visibility.Collapsed : Visibility.Visible;
        }
        else if (selectedTags.Length > 1)
        {
            SelectedTagCountText.Text = $"{selectedTags.Length} tags selected";
            // The names are joined with ", " so that ConfirmMergeTagsButton_Click can split them
            // back on commas, e.g. tags "work" and "home" become "work, home".
            MergeTagsBox.Text = string.Join(", ", selectedTags.Select(tag => tag.Name));
            TagBulkDeleteTitleText.Text = $"Delete {selectedTags.Length} tags?";
        }

        // Both calls run for every selection count, including zero, so the merge state and pane
        // layout follow the selection.
        UpdateTagMergeState();
        UpdateResponsiveOrganizerPanes();
    }

    private void MergeTargetBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        UpdateTagMergeState();
    }

    /// <summary>
    /// Hides the merge and bulk-delete confirmations and restores the controls that opening them
    /// disabled or hid, then recomputes merge state. It returns early only when the two panels
    /// themselves are missing; each other control is checked on its own.
    /// </summary>
    private void CloseTagBulkConfirmations()
    {
        if (TagMergeConfirmPanel == null || TagBulkDeleteInlinePanel == null)
        {
            return;
        }

        TagMergeConfirmPanel.Visibility = Visibility.Collapsed;
        TagBulkDeleteInlinePanel.Visibility = Visibility.Collapsed;
        if (MergeTargetBox != null)
        {
            MergeTargetBox.IsEnabled = true;
        }
        if (MergeTagsButton != null)
        {
            MergeTagsButton.Visibility = Visibility.Visible;
        }
        if (DeleteSelectedTagsButton != null)
        {
            DeleteSelectedTagsButton.Visibility = Visibility.Visible;
        }
        UpdateTagMergeState();
    }

    private void OpenTagIconPickerButton_Click(object sender, RoutedEventArgs e)
    {
        // SingleOrDefault yields null for zero selected tags and throws if several are selected.
        var selected = ManageTagList.SelectedItems.OfType<TagSummary>().SingleOrDefault();
        if (selected is null)
        {
            StatusText.Text = "Select a tag first.";
            return;
        }
        // The search is cleared before the refresh so that the picker opens on the full,
        // unfiltered results.
        TagIconSearchBox.Text = "";
        RefreshTagIconPicker();
        TagIconPickerOverlay.Visibility = Visibility.Visible;
        TagIconSearchBox.Focus(FocusState.Programmatic);
    }

    private void CloseTagIconPickerButton_Click(object sender, RoutedEventArgs e)
    {
        CloseTagIconPicker();
    }

    private void CloseTagIconPicker()
    {
        // Dropping ItemsSource frees the result list while the picker is hidden; it is filled
        // again by RefreshTagIconPicker the next time the picker opens.
        TagIconPickerOverlay.Visibility = Visibility.Collapsed;
        TagIconSearchBox.Text = "";
        TagIconGrid.ItemsSource = null;
    }

    private void TagIconSearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        RefreshTagIconPicker();
    }

    /// <summary>
    /// Re-runs the catalog search on every keystroke, passing the selected tag's current icon along
    /// with the query. When nothing matches, the grid is hidden and the empty-state view is shown
    /// in its place.
    /// </summary>
    private void RefreshTagIconPicker()
    {
        if (TagIconGrid == null || TagIconSearchBox == null || TagIconEmptyState == null)
        {
            return;
        }

        var currentIcon = ManageTagList?.SelectedItems.OfType<TagSummary>().SingleOrDefault()?.Icon;
        var results = NativeIconCatalog.Search(TagIconSearchBox.Text, currentIcon);
        TagIconGrid.ItemsSource = results;
        TagIconGrid.Visibility = results.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        TagIconEmptyState.Visibility =
            results.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Only items of type NativeIconOption apply an icon; any other clicked item is ignored.
    /// </summary>
    private async void TagIconGrid_ItemClick(object sender, ItemClickEventArgs e)
    {
        if (e.ClickedItem is NativeIconOption option)
        {
            await ApplyTagIconAsync(option.Name);
        }
    }

    private async void ResetTagIconButton_Click(object sender, RoutedEventArgs e)
    {
        // Passing null clears the icon, which makes ApplyTagIconAsync report "Tag icon reset." and
        // the inspector fall back to the default tag glyph.
        await ApplyTagIconAsync(null);
    }

    /// <summary>
    /// Changes only the icon: the tag's current deprecated flag and aliases are passed back
    /// unchanged, because UpdateTagMetadata takes all three together.
    /// </summary>
    private async System.Threading.Tasks.Task ApplyTagIconAsync(string? icon)
    {
        if (sessionId is not { } id
            || ManageTagList.SelectedItems.OfType<TagSummary>().SingleOrDefault() is not { } tag)
        {
            StatusText.Text = "Select a tag first.";
            return;
        }
        var result = PassaryCoreBridge.UpdateTagMetadata(id, tag.Name, new TagMetadataInput(
            tag.Deprecated,
            icon,
            tag.Aliases
        ));
        if (!result.Ok)
        {
            StatusText.Text = result.Error ?? "Could not update the tag icon.";
            return;
        }
        // The picker is closed only on success; after a failure it stays open with the error shown
        // in StatusText.
        CloseTagIconPicker();
        await RefreshVaultAsync(icon is null ? "Tag icon reset." : "Tag icon updated.");
        RefreshTagManagementView();
        // The refresh rebuilds the tag list, so the same tag is found again by exact ordinal name
        // match and selected again so that the inspector stays on it.
        var updated = tags.FirstOrDefault(candidate => candidate.Name.Equals(tag.Name, StringComparison.Ordinal));
        if (updated is not null)
        {
            ManageTagList.SelectedItems.Add(updated);
        }
    }

    private void CopyInspectedTagIdButton_Click(object sender, RoutedEventArgs e)
    {
        var selected = ManageTagList.SelectedItems.OfType<TagSummary>().SingleOrDefault();
        // The pattern accepts only a non-empty Id; both null and "" are treated as a legacy tag
        // with nothing to copy.
        if (selected?.Id is not { Length: > 0 } id)
        {
            StatusText.Text = "Legacy tags do not have a stable ID.";
            return;
        }
        CopyToClipboard(id, "Tag ID", 30, false);
    }

    private async void TagDeprecatedBox_Changed(object sender, RoutedEventArgs e)
    {
        // Exits while the inspector is filling the box (flag raised), when no session is open, or
        // when there is not exactly one tag selected.
        if (updatingTagManagementUi
            || sessionId is not { } id
            || ManageTagList.SelectedItems.OfType<TagSummary>().SingleOrDefault() is not { } tag)
        {
            return;
        }
        var deprecated = TagDeprecatedBox.IsChecked == true;
        // If the box already matches the stored value, nothing is sent; this also covers the
        // revert made in the failure branch below.
        if (deprecated == tag.Deprecated)
        {
            return;
        }
        var result = PassaryCoreBridge.UpdateTagMetadata(id, tag.Name, new TagMetadataInput(
            deprecated,
            tag.Icon,
            tag.Aliases
        ));
        if (!result.Ok)
        {
            StatusText.Text = result.Error ?? "Could not update the tag.";
            // On failure the checkbox is set back to the stored value with the flag raised, so
            // that the revert does not start another update.
            updatingTagManagementUi = true;
            TagDeprecatedBox.IsChecked = tag.Deprecated;
            updatingTagManagementUi = false;
            return;
        }
        await RefreshAndReselectTagAsync(
            tag.Name,
            deprecated ? "Tag deprecated." : "Tag restored to suggestions."
        );
    }

    /// <summary>
    /// Shared by the rename and deprecate paths: refresh the vault with the status message, rebuild
    /// the tag view, then select the tag again by exact ordinal name. If no tag has that name after
    /// the refresh, the selection stays as the refresh left it.
    /// </summary>
    private async System.Threading.Tasks.Task RefreshAndReselectTagAsync(string tagName, string message)
    {
        await RefreshVaultAsync(message);
        RefreshTagManagementView();
        var updated = tags.FirstOrDefault(candidate => candidate.Name.Equals(
            tagName,
            StringComparison.Ordinal
        ));
        if (updated is not null)
        {
            ManageTagList.SelectedItems.Add(updated);
        }
    }

    private async void SaveTagMetadataButton_Click(object sender, RoutedEventArgs e)
    {
        if (sessionId is not { } id ||
            ManageTagList.SelectedItems.OfType<TagSummary>().SingleOrDefault() is not { } selected)
        {
            StatusText.Text = "Select a tag first.";
            return;
        }

        // Empty and whitespace-only pieces are dropped. For example, "a, ,b," becomes ["a","b"].
        // Duplicate entries are passed through as typed. The typed aliases are added to the tag's
        // existing ones, which the box does not hold, so saving the icon keeps them.
        var aliases = selected.Aliases.Concat(TagAliasesBox.Text
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)).ToArray();
        // A blank icon box is sent as null, meaning no icon; any other text is trimmed before it
        // is sent.
        var icon = string.IsNullOrWhiteSpace(TagIconBox.Text) ? null : TagIconBox.Text.Trim();
        var result = PassaryCoreBridge.UpdateTagMetadata(id, selected.Name, new TagMetadataInput(
            TagDeprecatedBox.IsChecked == true,
            icon,
            aliases
        ));
        if (!result.Ok)
        {
            StatusText.Text = result.Error ?? "Could not update tag metadata.";
            return;
        }
        // The alias box is cleared only on success, so the typed aliases are kept for a retry if
        // the save fails.
        TagAliasesBox.Text = "";
        await RefreshVaultAsync("Tag metadata updated.");
    }

    private async void RenameTagButton_Click(object sender, RoutedEventArgs e)
    {
        // Both names come from the text boxes rather than the selection, so a rename works as long
        // as the old name box holds an existing tag name.
        if (sessionId is not { } id || string.IsNullOrWhiteSpace(OldTagBox.Text) || string.IsNullOrWhiteSpace(NewTagBox.Text))
        {
            StatusText.Text = "Enter the old and new tag names.";
            return;
        }
        var result = PassaryCoreBridge.RenameTag(id, OldTagBox.Text, NewTagBox.Text);
        if (!result.Ok)
        {
            StatusText.Text = result.Error ?? "Could not rename tag.";
            return;
        }
        // The new name is trimmed before the lookup because the reselect compares names exactly
        // (ordinal); text with surrounding spaces would otherwise not match.
        var renamedTag = NewTagBox.Text.Trim();
        OldTagBox.Text = "";
        await RefreshAndReselectTagAsync(renamedTag, "Tag renamed.");
        // The undo offer is shown after the refresh, so it appears over the already updated view.
        ShowTagUndo("Tag renamed.");
    }

    private async void CreateTagButton_Click(object sender, RoutedEventArgs e)
    {
        if (sessionId is not { } id || string.IsNullOrWhiteSpace(CreateTagBox.Text))
        {
            StatusText.Text = "Enter a tag name.";
            return;
        }
        // The duplicate check is ordinal and case-sensitive against the loaded tags, so "Work" is
        // accepted when only "work" exists.
        var tag = CreateTagBox.Text.Trim();
        if (tags.Any(existing => existing.Name.Equals(tag, StringComparison.Ordinal)))
        {
            StatusText.Text = "That tag already exists.";
            return;
        }
        // A tag is created by writing default metadata (not deprecated, no icon, no aliases) under
        // the new name.
        var result = PassaryCoreBridge.UpdateTagMetadata(id, tag, new TagMetadataInput(
            false,
            null,
            Array.Empty<string>()
        ));
        if (!result.Ok)
        {
            StatusText.Text = result.Error ?? "Could not create tag.";
            return;
        }
        CreateTagBox.Text = "";
        await RefreshVaultAsync("Tag created.");
        RefreshTagManagementView();
        var created = tags.FirstOrDefault(existing => existing.Name.Equals(
            tag,
            StringComparison.Ordinal
        ));
        if (created is not null)
        {
            ManageTagList.SelectedItems.Add(created);
            // Setting this before the inspector update makes the compact layout switch to the
            // detail pane for the new tag.
            organizeCompactShowDetail = true;
            UpdateTagManagementInspector();
        }
    }

    /// <summary>
    /// Only opens the inline bulk-delete confirmation; nothing is deleted until
    /// ConfirmBulkTagDeleteButton_Click runs.
    /// </summary>
    private void DeleteSelectedTagsButton_Click(object sender, RoutedEventArgs e)
    {
        var selected = ManageTagList.SelectedItems.OfType<TagSummary>().ToArray();
        if (sessionId is null || selected.Length < 2)
        {
            StatusText.Text = "Select at least two tags.";
            return;
        }
        TagBulkDeleteTitleText.Text = $"Delete {selected.Length} tags?";
        DeleteSelectedTagsButton.Visibility = Visibility.Collapsed;
        TagBulkDeleteInlinePanel.Visibility = Visibility.Visible;
    }

    private void CancelBulkTagDeleteButton_Click(object sender, RoutedEventArgs e)
    {
        TagBulkDeleteInlinePanel.Visibility = Visibility.Collapsed;
        DeleteSelectedTagsButton.Visibility = Visibility.Visible;
    }

    private async void ConfirmBulkTagDeleteButton_Click(object sender, RoutedEventArgs e)
    {
        var selected = ManageTagList.SelectedItems.OfType<TagSummary>().ToArray();
        // The selection is checked again here because it may have changed while the confirmation
        // was open.
        if (sessionId is not ulong id || selected.Length < 2)
        {
            return;
        }
        // Tags are deleted one at a time. The loop stops at the first failure and returns before
        // the refresh below, and tags deleted before that point are not restored.
        foreach (var tag in selected)
        {
            var result = PassaryCoreBridge.DeleteTag(id, tag.Name);
            if (!result.Ok)
            {
                StatusText.Text = result.Error ?? $"Could not delete {tag.Name}.";
                return;
            }
        }
        // The selection is cleared before the refresh because the deleted tags will no longer be
        // in the list.
        ManageTagList.SelectedItems.Clear();
        CloseTagBulkConfirmations();
        await RefreshVaultAsync("Selected tags deleted.");
        RefreshTagManagementView();
        ShowTagUndo("Selected tags deleted.");
    }

    /// <summary>
    /// Opens the inline single-tag delete panel with the same confirmation setup as the inspector:
    /// tags in use need the acknowledgement checkbox, unused tags can be confirmed at once.
    /// </summary>
    private void DeleteTagButton_Click(object sender, RoutedEventArgs e)
    {
        var selected = ManageTagList.SelectedItems.OfType<TagSummary>().SingleOrDefault();
        if (selected is null)
        {
            StatusText.Text = "Select a tag to delete.";
            return;
        }
        TagDeleteInlineTitleText.Text = $"Delete '{selected.Name}'?";
        TagDeleteInlineUsageText.Text =
            selected.ItemCount == 1 ? "Used on 1 item." : $"Used on {selected.ItemCount} items.";
        TagDeleteAcknowledgementBox.Content =
            $"I understand this will remove the tag from {selected.ItemCount} items";
        TagDeleteAcknowledgementBox.Visibility =
            selected.ItemCount > 0 ? Visibility.Visible : Visibility.Collapsed;
        TagDeleteAcknowledgementBox.IsChecked = false;
        ConfirmTagInlineDeleteButton.IsEnabled = selected.ItemCount == 0;
        TagDeleteClosedPanel.Visibility = Visibility.Collapsed;
        TagDeleteInlinePanel.Visibility = Visibility.Visible;
    }

    private void TagDeleteAcknowledgementBox_Changed(object sender, RoutedEventArgs e)
    {
        var selected = ManageTagList.SelectedItems.OfType<TagSummary>().SingleOrDefault();
        if (selected is null)
        {
            ConfirmTagInlineDeleteButton.IsEnabled = false;
            return;
        }
        // Confirm is allowed for an unused tag, or for a used tag only after the box is checked;
        // unchecking it disables confirm again.
        ConfirmTagInlineDeleteButton.IsEnabled =
            selected.ItemCount == 0 || TagDeleteAcknowledgementBox.IsChecked == true;
    }

    private void CancelTagInlineDeleteButton_Click(object sender, RoutedEventArgs e)
    {
        CloseTagInlineDelete();
    }

    private void CloseTagInlineDelete()
    {
        if (TagDeleteClosedPanel is null || TagDeleteInlinePanel is null)
        {
            return;
        }
        TagDeleteClosedPanel.Visibility = Visibility.Visible;
        TagDeleteInlinePanel.Visibility = Visibility.Collapsed;
        // The acknowledgement is reset so that reopening the panel always asks for it again.
        TagDeleteAcknowledgementBox.IsChecked = false;
    }

    private async void ConfirmTagInlineDeleteButton_Click(object sender, RoutedEventArgs e)
    {
        // The acknowledgement rule is checked again here, so confirm cannot delete a tag in use
        // unless the box is checked, even if the button was enabled.
        if (sessionId is not { } id
            || ManageTagList.SelectedItems.OfType<TagSummary>().SingleOrDefault() is not { } tag
            || (tag.ItemCount > 0 && TagDeleteAcknowledgementBox.IsChecked != true))
        {
            return;
        }
        var result = PassaryCoreBridge.DeleteTag(id, tag.Name);
        if (!result.Ok)
        {
            StatusText.Text = result.Error ?? "Could not delete tag.";
            return;
        }
        // Selection is cleared first since the deleted tag disappears from the refreshed list.
        ManageTagList.SelectedItems.Clear();
        CloseTagInlineDelete();
        await RefreshVaultAsync("Tag deleted.");
        RefreshTagManagementView();
        ShowTagUndo("Tag deleted.");
    }

    /// <summary>
    /// Nothing is deleted here. The session id and tag name are captured in the delegate stored in
    /// pendingDeleteAction, and the deletion runs only when that delegate is invoked from the
    /// confirmation overlay.
    /// </summary>
    private void BeginTagDelete(string tag)
    {
        if (sessionId is not { } id || string.IsNullOrWhiteSpace(tag))
        {
            return;
        }
        DeleteConfirmTitleText.Text = "Delete Tag";
        DeleteConfirmActionButton.Content = "Delete";
        DeleteConfirmMessageText.Text = $"Are you sure you want to delete the tag \"{tag}\"? This will remove it from all items. Items themselves will not be deleted.";
        pendingDeleteAction = async () =>
        {
            var result = PassaryCoreBridge.DeleteTag(id, tag);
            if (!result.Ok)
            {
                StatusText.Text = result.Error ?? "Could not delete tag.";
                return;
            }
            // This path clears DeleteTagBox but does not rebuild the tag view or clear the
            // selection, unlike the inline delete path.
            DeleteTagBox.Text = "";
            await RefreshVaultAsync("Tag deleted.");
            ShowTagUndo("Tag deleted.");
        };
        DeleteConfirmOverlay.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Only validates the inputs and opens the merge confirmation; the target box is locked so that
    /// the target shown in the title cannot change before confirm.
    /// </summary>
    private void MergeTagsButton_Click(object sender, RoutedEventArgs e)
    {
        if (sessionId is null || string.IsNullOrWhiteSpace(MergeTagsBox.Text) || string.IsNullOrWhiteSpace(MergeTargetBox.Text))
        {
            StatusText.Text = "Enter source tags and target tag.";
            return;
        }
        TagMergeConfirmTitleText.Text = $"Merge into \"{MergeTargetBox.Text.Trim()}\"?";
        MergeTargetBox.IsEnabled = false;
        MergeTagsButton.Visibility = Visibility.Collapsed;
        TagMergePreviewCard.Visibility = Visibility.Collapsed;
        TagMergeConfirmPanel.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Undoes what MergeTagsButton_Click changed and recomputes merge state, so any preview that
    /// the state calls for can show again.
    /// </summary>
    private void CancelTagMergeConfirmButton_Click(object sender, RoutedEventArgs e)
    {
        TagMergeConfirmPanel.Visibility = Visibility.Collapsed;
        MergeTargetBox.IsEnabled = true;
        MergeTagsButton.Visibility = Visibility.Visible;
        UpdateTagMergeState();
    }

    private async void ConfirmMergeTagsButton_Click(object sender, RoutedEventArgs e)
    {
        if (sessionId is not { } id
            || string.IsNullOrWhiteSpace(MergeTagsBox.Text)
            || string.IsNullOrWhiteSpace(MergeTargetBox.Text))
        {
            return;
        }

        // The source list is parsed from the text box, not from the selection, so hand edits to
        // the box are respected; for example "a, b,,c" gives ["a","b","c"].
        var tagNames = MergeTagsBox.Text
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // The target is passed as typed; only the confirmation title shows it trimmed.
        var result = PassaryCoreBridge.MergeTags(id, tagNames, MergeTargetBox.Text);
        if (!result.Ok)
        {
            StatusText.Text = result.Error ?? "Could not merge tags.";
            return;
        }
        // Both boxes and the selection are cleared before the refresh, since the source tags no
        // longer exist after a successful merge.
        MergeTagsBox.Text = "";
        MergeTargetBox.Text = "";
        ManageTagList.SelectedItems.Clear();
        CloseTagBulkConfirmations();
        await RefreshVaultAsync("Tags merged.");
        RefreshTagManagementView();
        ShowTagUndo("Tags merged.");
    }
}
