/*
 * Drives the secure-note workspace and the item editor and details drawers. Typing in the
 * workspace marks the draft dirty against the loaded note and refreshes the read-mode preview and
 * the save, favorite and metrics controls. Saving reloads the stored item and writes back a full
 * edit that replaces only the title and body. The formatting handlers wrap the selection in
 * markdown markers. Favorite and trash actions call the core bridge and then refresh the vault.
 * The two open methods load one item by id and fill the editor or the details drawer before
 * opening it.
 */
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Navigation;
using Windows.Storage.Pickers;

namespace WelleZo;

public sealed partial class MainWindow : Window
{
    private void NoteWorkspaceTextChanged(object sender, TextChangedEventArgs e)
    {
        // While updatingNoteWorkspace is set, or no note is loaded, text changes are ignored, so
        // text assigned under that flag never marks the draft dirty.
        if (updatingNoteWorkspace || noteWorkspaceItem is null)
            return;
        // Only the title is trimmed before comparing, and missing notes count as empty. A title
        // box holding "  Plan " against the stored name "Plan" is therefore clean, but any body
        // edit, including whitespace, is dirty.
        noteWorkspaceDirty = !string.Equals(NoteWorkspaceTitleBox.Text.Trim(), noteWorkspaceItem.Name, StringComparison.Ordinal)
            || !string.Equals(NoteWorkspaceBodyBox.Text, noteWorkspaceItem.Notes ?? "", StringComparison.Ordinal);
        // The read-mode preview uses the same "Untitled note" fallback that saving applies, so the
        // preview matches what will be stored.
        NoteReadTitleText.Text = string.IsNullOrWhiteSpace(NoteWorkspaceTitleBox.Text) ? "Untitled note" : NoteWorkspaceTitleBox.Text.Trim();
        NoteReadBodyText.Text = string.IsNullOrWhiteSpace(NoteWorkspaceBodyBox.Text) ? "No content yet" : NoteWorkspaceBodyBox.Text;
        UpdateNoteWorkspaceState();
    }

    private void UpdateNoteWorkspaceState()
    {
        // Returning on a null button lets this run before the named elements are assigned without
        // throwing.
        if (SaveWorkspaceNoteButton is null)
            return;

        // Save is enabled only when a note is open and it has unsaved edits.
        SaveWorkspaceNoteButton.IsEnabled = noteWorkspaceItem is not null && noteWorkspaceDirty;
        SaveWorkspaceNoteIcon.Glyph = noteWorkspaceDirty ? "\uE74E" : "\uE73E";
        SaveWorkspaceNoteText.Text = noteWorkspaceDirty ? "Save" : "Saved";
        SaveWorkspaceNoteButton.Background = noteWorkspaceDirty
            ? new SolidColorBrush(Windows.UI.Color.FromArgb(255, 139, 92, 246))
            : (Brush)RootShell.Resources["SurfaceHover"];
        SaveWorkspaceNoteButton.Foreground = noteWorkspaceDirty
            ? new SolidColorBrush(Windows.UI.Color.FromArgb(255, 255, 255, 255))
            : (Brush)RootShell.Resources["TextMuted"];
        FavoriteWorkspaceNoteButton.IsEnabled = noteWorkspaceItem is not null;
        NoteWorkspaceCompactEditButton.IsEnabled = noteWorkspaceItem is not null;
        // The favorite styling reads the in-memory noteWorkspaceItem, which the favorite handler
        // replaces after a successful toggle.
        FavoriteWorkspaceNoteButton.Foreground = noteWorkspaceItem?.Favorite == true
            ? new SolidColorBrush(Windows.UI.Color.FromArgb(255, 253, 224, 71))
            : (Brush)RootShell.Resources["TextMuted"];
        FavoriteWorkspaceNoteIcon.Glyph = noteWorkspaceItem?.Favorite == true ? "\uE735" : "\uE734";
        NoteWorkspaceSaveStateText.Text = noteWorkspaceDirty ? "Unsaved changes" : "Saved locally";
        NoteWorkspaceSaveStateText.Foreground = (Brush)RootShell.Resources[noteWorkspaceDirty ? "Amber" : "Emerald"];

        var body = NoteWorkspaceBodyBox?.Text ?? "";
        // Whitespace-only bodies are counted as zero up front, because splitting an empty trimmed
        // string would still return one element. Otherwise runs of whitespace separate words, so
        // "a  b\n c" counts 3.
        var words = string.IsNullOrWhiteSpace(body) ? 0 : Regex.Split(body.Trim(), @"\s+").Length;
        // The character count is the raw string length, including whitespace and line breaks. A
        // body of "hi" reads "1 word  ·  2 characters".
        NoteWorkspaceMetricsText.Text = $"{words} word{(words == 1 ? "" : "s")}  ·  {body.Length} character{(body.Length == 1 ? "" : "s")}";
    }

    private async void SaveWorkspaceNoteButton_Click(object sender, RoutedEventArgs e)
    {
        // The vault is refreshed only if the save succeeded or there was nothing to save. On
        // failure the status text already holds the error.
        if (!SaveNoteWorkspaceDraft())
            return;
        await RefreshVaultAsync("Note saved.");
    }

    private bool SaveNoteWorkspaceDraft()
    {
        // A clean draft counts as saved, so callers can treat true as "nothing left unsaved".
        if (!noteWorkspaceDirty)
            return true;
        // Without a session or an open note there is nothing to write, and no status message is
        // shown.
        if (sessionId is not { } id || noteWorkspaceItem is not { } openNote)
            return false;
        // The item is re-read from the vault so every field other than title and notes comes from
        // the current stored state, not from the snapshot taken when the workspace opened.
        var reloaded = PassaryCoreBridge.ItemDetail(id, openNote.Id);
        // A failed load, or an item with DeletedAt set, aborts the save. The draft stays dirty and
        // open, so the typed text is not lost.
        if (!reloaded.Ok || reloaded.Item is not { DeletedAt: null } currentItem)
        {
            StatusText.Text = reloaded.Error ?? "The note is no longer available. Your draft has been kept open.";
            return false;
        }
        // A blank title is stored as "Untitled note". A non-blank one is trimmed.
        var title = string.IsNullOrWhiteSpace(NoteWorkspaceTitleBox.Text) ? "Untitled note" : NoteWorkspaceTitleBox.Text.Trim();
        // Every argument except title and body is copied from the freshly loaded item. A blank
        // body is sent as null. The literal null and false arguments are passed as written rather
        // than copied from currentItem.
        var input = new ItemEditInput(
            currentItem.Id,
            title,
            currentItem.Type,
            currentItem.Username,
            currentItem.Password,
            currentItem.Url,
            currentItem.PrimaryUrlMatchMode,
            currentItem.AdditionalUrlLines,
            currentItem.CustomFieldLines,
            currentItem.TypeFieldLines,
            string.IsNullOrWhiteSpace(NoteWorkspaceBodyBox.Text) ? null : NoteWorkspaceBodyBox.Text,
            currentItem.Tags,
            currentItem.FolderId,
            currentItem.Favorite,
            null,
            currentItem.AdditionalTotpLines,
            false,
            currentItem.ExpiresAt,
            currentItem.ReminderAt,
            currentItem.RelatedItemIds,
            currentItem.Urls,
            currentItem.TotpConfigs,
            currentItem.CustomFields);
        // The update is keyed by the reloaded item's id and the session id captured above.
        var response = PassaryCoreBridge.UpdateItem(id, currentItem.Id, input);
        if (!response.Ok)
        {
            StatusText.Text = response.Error ?? "Could not save the secure note.";
            return false;
        }
        noteWorkspaceSelectedId = currentItem.Id;
        // The dirty flag is cleared before LoadWorkspaceNote reloads the saved note into the
        // workspace.
        noteWorkspaceDirty = false;
        LoadWorkspaceNote(currentItem.Id);
        return true;
    }

    private void NoteWriteModeButton_Click(object sender, RoutedEventArgs e) => ShowNoteWorkspaceMode(true);
    private void NoteReadModeButton_Click(object sender, RoutedEventArgs e) => ShowNoteWorkspaceMode(false);

    /// <summary>
    /// Write mode shows the editor and the formatting toolbar and hides the read panel; read mode
    /// does the reverse. The two mode buttons swap between the selected and idle styles.
    /// </summary>
    private void ShowNoteWorkspaceMode(bool write)
    {
        // The remaining elements are assumed to exist whenever NoteWritePanel does.
        if (NoteWritePanel is null)
            return;
        NoteWritePanel.Visibility = write ? Visibility.Visible : Visibility.Collapsed;
        NoteReadPanel.Visibility = write ? Visibility.Collapsed : Visibility.Visible;
        NoteFormattingToolbar.Visibility = write ? Visibility.Visible : Visibility.Collapsed;
        NoteWriteModeButton.Style = (Style)RootShell.Resources[write ? "NoteModeSelectedButton" : "NoteModeIdleButton"];
        NoteReadModeButton.Style = (Style)RootShell.Resources[write ? "NoteModeIdleButton" : "NoteModeSelectedButton"];
    }

    private void NoteFormatButton_Click(object sender, RoutedEventArgs e)
    {
        // The format comes from the clicked element's string Tag. Nothing happens when the tag is
        // missing or no note is open.
        if (sender is not FrameworkElement { Tag: string format } || noteWorkspaceItem is null) return;
        // Each format gives a prefix, an optional suffix and sample text. Any unknown tag falls to
        // the last case, which inserts the plain word "text" with no markers.
        var (prefix, suffix, sample) = format switch
        {
            "heading" => ("## ", "", "Heading"),
            "bold" => ("**", "**", "important text"),
            "list" => ("- ", "", "List item"),
            "check" => ("- [ ] ", "", "Task"),
            "quote" => ("> ", "", "Quote"),
            "code" => ("`", "`", "code"),
            _ => ("", "", "text")
        };
        var start = NoteWorkspaceBodyBox.SelectionStart;
        var length = NoteWorkspaceBodyBox.SelectionLength;
        // With no selection, the sample text is inserted at the caret. Markers go at the caret
        // position, not at the start of the line.
        var selected = length > 0 ? NoteWorkspaceBodyBox.Text.Substring(start, length) : sample;
        // The text is rebuilt around the selection. In "abc" with "b" selected (start 1, length
        // 1), bold gives "a**b**c".
        NoteWorkspaceBodyBox.Text = NoteWorkspaceBodyBox.Text.Substring(0, start) + prefix + selected + suffix + NoteWorkspaceBodyBox.Text.Substring(start + length);
        // The wrapped text is reselected without its markers. In the example, the selection
        // becomes start 3, length 1, covering "b" again.
        NoteWorkspaceBodyBox.SelectionStart = start + prefix.Length;
        NoteWorkspaceBodyBox.SelectionLength = selected.Length;
        // Focus returns to the body so typing replaces the selected or sample text. The Text
        // assignment also raises the text-changed handler, which updates the dirty state.
        NoteWorkspaceBodyBox.Focus(FocusState.Programmatic);
    }

    /// <summary>
    /// Applies the same markdown wrapping to the item editor's notes box. No open workspace note is
    /// required.
    /// </summary>
    private void EditorNoteFormatButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: string format }) return;
        var (prefix, suffix, sample) = format switch
        {
            "heading" => ("## ", "", "Heading"),
            "bold" => ("**", "**", "important text"),
            "list" => ("- ", "", "List item"),
            "check" => ("- [ ] ", "", "Task"),
            "quote" => ("> ", "", "Quote"),
            "code" => ("`", "`", "code"),
            _ => ("", "", "")
        };
        // An unknown tag produces an empty prefix here, so the click does nothing instead of
        // inserting text.
        if (prefix.Length == 0) return;
        var start = NotesBox.SelectionStart;
        var length = NotesBox.SelectionLength;
        var selected = length > 0 ? NotesBox.Text.Substring(start, length) : sample;
        NotesBox.Text = NotesBox.Text.Substring(0, start) + prefix + selected + suffix + NotesBox.Text.Substring(start + length);
        NotesBox.SelectionStart = start + prefix.Length;
        NotesBox.SelectionLength = selected.Length;
        NotesBox.Focus(FocusState.Programmatic);
    }

    private async void EditWorkspaceNoteButton_Click(object sender, RoutedEventArgs e)
    {
        // Opens the full item editor for the note shown in the workspace. It does nothing when no
        // note is loaded.
        if (noteWorkspaceItem is not null)
            await OpenItemEditorAsync(noteWorkspaceItem.Id);
    }

    private async void FavoriteWorkspaceNoteButton_Click(object sender, RoutedEventArgs e)
    {
        if (sessionId is not { } id || noteWorkspaceItem is not { } item)
            return;
        // The bulk call is used with a one-element id array and sets favorite to the opposite of
        // the current value.
        var response = PassaryCoreBridge.BulkMarkFavorite(id, [item.Id], !item.Favorite);
        if (!response.Ok)
        {
            StatusText.Text = response.Error ?? "Could not update the note favorite.";
            return;
        }
        noteWorkspaceSelectedId = item.Id;
        // The item is updated locally with a record copy, so the star reflects the change before
        // the vault refresh completes.
        noteWorkspaceItem = item with { Favorite = !item.Favorite };
        UpdateNoteWorkspaceState();
        // item still holds the value from before the toggle. A note that was a favorite reports
        // "Favorite removed."
        await RefreshVaultAsync(item.Favorite ? "Favorite removed." : "Note added to favorites.");
    }

    private void DeleteWorkspaceNoteButton_Click(object sender, RoutedEventArgs e)
    {
        // The session id and note snapshot are captured here and used later by the stored action.
        if (sessionId is not { } id || noteWorkspaceItem is not { } detail)
            return;
        // The confirmation is configured for this note's name with a count of 1.
        ConfigureMoveToTrashConfirmation(detail.Name, 1);
        // Nothing is deleted in this handler. The lambda is stored in pendingDeleteAction and the
        // overlay is shown; the workspace is cleared only after DeleteItem reports success.
        pendingDeleteAction = async () =>
        {
            var response = PassaryCoreBridge.DeleteItem(id, detail.Id);
            if (!response.Ok)
            {
                StatusText.Text = response.Error ?? "Could not move the note to trash.";
                return;
            }
            ClearNoteWorkspace();
            await RefreshVaultAsync("Note moved to trash.");
        };
        DeleteConfirmOverlay.Visibility = Visibility.Visible;
    }

    private async Task OpenItemEditorAsync(string itemId)
    {
        // Loading stops if the user declines to leave the current editor.
        if (!await ConfirmLeaveItemEditorAsync())
            return;
        ClearAttachmentError(false);
        // The session is checked after the leave confirmation has completed.
        if (sessionId is not { } id) return;
        var response = PassaryCoreBridge.ItemDetail(id, itemId);
        if (!response.Ok || response.Item is null)
        {
            StatusText.Text = response.Error ?? "Could not load item.";
            return;
        }

        // selectedItem is set before the form is filled. The check after the metrics refresh
        // compares against it.
        selectedItem = response.Item;
        EditorTitleText.Text = "Edit " + response.Item.Name;
        ItemTypeCombo.SelectedValue = response.Item.Type;
        NameBox.Text = response.Item.Name;
        UsernameBox.Text = response.Item.Username ?? "";
        ItemPasswordBox.Password = response.Item.Password ?? "";
        PopulateUrlEditor(response.Item.Urls);
        PopulateCustomFieldEditor(response.Item.CustomFields, response.Item.Type, response.Item.TypeFieldLines);
        PopulateTypedEditorFields(response.Item.Type, response.Item.TypeFieldLines);
        SetSshPrivateKeyRevealed(false);
        SetEditorTags(response.Item.Tags);
        // A null folder id, or one that matches no loaded folder, selects the root entry instead
        // of leaving the combo empty.
        FolderCombo.SelectedItem = response.Item.FolderId is null
            ? EditorRootFolder
            : folders.FirstOrDefault(folder => folder.Id == response.Item.FolderId) ?? EditorRootFolder;
        PopulateTotpEditor(response.Item.TotpConfigs);
        NotesBox.Text = response.Item.Notes ?? "";
        PopulateEditorDateTime(ExpiresPicker, ExpiresTimePicker, response.Item.ExpiresAt);
        PopulateEditorDateTime(ReminderPicker, ReminderTimePicker, response.Item.ReminderAt);
        UpdateEditorScheduleDisplay();
        PopulateRelatedItemEditor(response.Item.Id, response.Item.RelatedItemIds);
        var attachments = response.Item.Attachments;
        EditorAttachmentsList.ItemsSource = attachments;
        // Exactly one of the attachment list and its empty state is visible.
        EditorAttachmentsList.Visibility = attachments.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        EditorAttachmentsEmptyState.Visibility = attachments.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        AddAttachmentButton.IsEnabled = true;
        AttachmentHelpText.Text = "Files are chunk-encrypted inside the V3 vault. Maximum 25.0 MiB per file.";
        FavoriteBox.IsChecked = response.Item.Favorite;
        DeleteItemButton.IsEnabled = true;
        // Copy is enabled from the password box contents, so an item with no password leaves it
        // disabled.
        CopyPasswordButton.IsEnabled = !string.IsNullOrEmpty(ItemPasswordBox.Password);
        ShowTotpButton.IsEnabled = response.Item.HasTotp;
        ClearFolderButton.IsEnabled = response.Item.FolderId is not null;
        // Any TOTP code left from a previously opened item is cleared.
        TotpCodeText.Text = "";
        UpdateEditorProfile();
        await RefreshMetricsAsync();
        // The metrics refresh is awaited, so the session or selected item may change before it
        // returns. In that case the drawer is not opened for the stale item.
        if (sessionId != id || selectedItem?.Id != itemId)
            return;
        UpdateEditorBreadcrumb(response.Item.Type);
        OpenDrawer(InspectorSection);
    }

    private async Task OpenItemDetailsAsync(string itemId)
    {
        if (!await ConfirmLeaveItemEditorAsync())
            return;
        // Clears attachment errors for the details view rather than the editor, which passes
        // false.
        ClearAttachmentError(details: true);
        if (sessionId is not { } id) return;
        var response = PassaryCoreBridge.ItemDetail(id, itemId);
        if (!response.Ok || response.Item is null)
        {
            StatusText.Text = response.Error ?? "Could not load item.";
            return;
        }

        detailsItem = response.Item;
        showDetailsPassword = false;
        DetailsTagText.Text = ItemTypeProfile.SingularLabelFor(response.Item.Type);
        DetailsNameText.Text = response.Item.Name;
        var isLogin = response.Item.Type.Equals("login", StringComparison.Ordinal);
        DetailsLoginSecretsPanel.Visibility = isLogin ? Visibility.Visible : Visibility.Collapsed;
        DetailsCredentialsPanel.Visibility = Visibility.Visible;
        var urls = response.Item.Urls;
        // A single legacy URL row is built only when the item has no structured URLs but its plain
        // Url field is non-blank. Otherwise the legacy list is empty.
        var displayUrls = urls.Length == 0 && !string.IsNullOrWhiteSpace(response.Item.Url)
            ? new[] { new VaultUrlEditorItem(null, response.Item.Url, response.Item.PrimaryUrlMatchMode) }
            : Array.Empty<VaultUrlEditorItem>();
        // Because of that rule, at most one of the structured and legacy URL panels is visible,
        // and both are hidden when there is no URL at all.
        DetailsUrlPanel.Visibility = urls.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        DetailsUrlsList.ItemsSource = urls;
        DetailsLegacyUrlPanel.Visibility = displayUrls.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        DetailsLegacyUrlList.ItemsSource = displayUrls;
        DetailsUsernameText.Text = response.Item.Username ?? "-";
        DetailsStrengthText.Text = response.Item.PasswordStrengthLabel;
        DetailsTagsPanel.Visibility = response.Item.Tags.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        DetailsTagsList.ItemsSource = response.Item.Tags.Select(EntryTagChip.ForTag).ToArray();
        DetailsNotesPanel.Visibility = string.IsNullOrWhiteSpace(response.Item.Notes) ? Visibility.Collapsed : Visibility.Visible;
        DetailsNotesText.Text = response.Item.Notes ?? "";
        var typedFields = BuildTypedDetailFields(response.Item);
        DetailsRichFieldsPanel.Visibility = typedFields.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        DetailsRichFieldsHeadingText.Text = ItemTypeProfile.ProfileLabelFor(response.Item.Type).ToUpperInvariant();
        DetailsTypedFieldsList.ItemsSource = typedFields;
        // Custom fields are mapped into editor rows so the details list can reuse the editor item
        // type.
        var customFields = response.Item.CustomFields.Select(value => new VaultCustomFieldEditorItem(value.Id, value.Label, value.Value, value.Type, value.AutofillName)).ToArray();
        DetailsCustomFieldsPanel.Visibility = customFields.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        DetailsCustomFieldsList.ItemsSource = customFields;
        DetailsExpiresText.Text = DetailsDateDisplay(response.Item.ExpiresAt);
        DetailsReminderText.Text = DetailsDateDisplay(response.Item.ReminderAt);
        DetailsExpiresRow.Visibility = string.IsNullOrWhiteSpace(response.Item.ExpiresAt) ? Visibility.Collapsed : Visibility.Visible;
        DetailsReminderRow.Visibility = string.IsNullOrWhiteSpace(response.Item.ReminderAt) ? Visibility.Collapsed : Visibility.Visible;
        // The dates panel is shown when either the expiry row or the reminder row is visible.
        DetailsDatesPanel.Visibility = DetailsExpiresRow.Visibility == Visibility.Visible || DetailsReminderRow.Visibility == Visibility.Visible ? Visibility.Visible : Visibility.Collapsed;
        DetailsCreatedText.Text = "Created: " + DetailsDateDisplay(response.Item.CreatedAt);
        DetailsUpdatedText.Text = "Updated: " + DetailsDateDisplay(response.Item.UpdatedAt);
        PopulateDetailsRelatedItems(response.Item.RelatedItemIds);
        // For an item in trash (DeletedAt set), the attachment panel and add button are hidden and
        // the list is bound to an empty array. For other items, each attachment's mutation
        // controls are visible.
        var attachments = response.Item.Attachments.Select(attachment => attachment with
        {
            MutationVisibility = response.Item.DeletedAt is null ? Visibility.Visible : Visibility.Collapsed
        }).ToArray();
        var attachmentPanelVisibility = response.Item.DeletedAt is null ? Visibility.Visible : Visibility.Collapsed;
        DetailsAttachmentsPanel.Visibility = attachmentPanelVisibility;
        DetailsAddAttachmentButton.Visibility = attachmentPanelVisibility;
        DetailsAttachmentsList.ItemsSource = response.Item.DeletedAt is null ? attachments : Array.Empty<AttachmentSummary>();
        DetailsAttachmentsEmptyState.Visibility = response.Item.DeletedAt is null && attachments.Length == 0 ? Visibility.Visible : Visibility.Collapsed;

        // Passkeys are fetched for the whole session, then filtered to this item by exact id. A
        // failure only hides the passkey panel and sets the status text; the rest of the drawer
        // still opens.
        var passkeyResponse = PassaryCoreBridge.LifecyclePasskeys(id);
        if (!passkeyResponse.Ok)
        {
            StatusText.Text = passkeyResponse.Error ?? "Could not load passkeys.";
            DetailsPasskeysPanel.Visibility = Visibility.Collapsed;
            DetailsPasskeysList.ItemsSource = null;
        }
        else
        {
            var passkeys = (passkeyResponse.Passkeys ?? Array.Empty<PasskeySummary>()).Where(passkey => passkey.ItemId.Equals(itemId, StringComparison.Ordinal)).ToArray();
            DetailsPasskeysPanel.Visibility = passkeys.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
            DetailsPasskeysList.ItemsSource = passkeys;
            // The label is singular only for exactly one passkey, so zero reads "0 credentials".
            DetailsPasskeysCountText.Text = passkeys.Length == 1 ? "1 credential" : $"{passkeys.Length} credentials";
        }

        // Items in trash cannot be edited from the details drawer.
        DetailsEditButton.Visibility = response.Item.DeletedAt is null ? Visibility.Visible : Visibility.Collapsed;
        DetailsTotpPanel.Visibility = response.Item.HasTotp ? Visibility.Visible : Visibility.Collapsed;
        DetailsTotpList.ItemsSource = response.Item.Totps;
        // The TOTP timer runs only while the shown item has TOTP, and it is stopped when an item
        // without TOTP is opened.
        if (response.Item.HasTotp)
        {
            StartDetailsTotpTimer();
        }
        else
        {
            detailsTotpTimer?.Stop();
        }
        DetailsHistoryPanel.Visibility = response.Item.PasswordHistory.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        DetailsHistoryList.ItemsSource = response.Item.PasswordHistory;
        DetailsItemHistoryPanel.Visibility = response.Item.Versions.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        DetailsItemHistoryList.ItemsSource = response.Item.Versions;
        UpdateDetailsPasswordDisplay();
        var score = PasswordStrengthRank(response.Item.PasswordStrengthLabel);
        // Before layout the track may report zero width, so 250 is used as a fallback.
        var trackWidth = DetailsStrengthTrack.ActualWidth > 0 ? DetailsStrengthTrack.ActualWidth : 250;
        // The bar fills rank/5 of the track, with a floor of 15%. A rank of 3 on a 250-wide track
        // gives 150, and a rank of 0 still gives 37.5.
        DetailsStrengthBar.Width = trackWidth * Math.Max(0.15, score / 5.0);
        OpenDrawer(DetailsSection);
        // The drawer is opened before metrics are refreshed, so the details appear without waiting
        // on that call.
        await RefreshMetricsAsync();
    }
}
