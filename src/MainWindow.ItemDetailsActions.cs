/*
 * Handles the main window's buttons and check boxes for an entry's details pane, its list rows,
 * passkeys, version history, TOTP codes and encrypted attachments. Most handlers find their target
 * in the sender's Tag or DataContext, or in the shared detailsItem and selectedItem fields. They
 * need an open sessionId, call PassaryCoreBridge, and write any error to StatusText. Most vault
 * changes are followed by RefreshVaultAsync, and details-pane actions then reopen the item
 * details. Handlers that await a dialog, picker or background task capture the session and item
 * ids first and compare them afterwards, so a result is not applied to a session or item that has
 * changed. Row deletes only store a closure in pendingDeleteAction and show a confirmation
 * overlay.
 */
using System.Runtime.InteropServices.WindowsRuntime;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Storage.Pickers;
using Windows.System;
using Windows.UI;
using WinRT.Interop;

namespace WelleZo;

public sealed partial class MainWindow
{
    /// <summary>
    /// Flips a passkey between "active" and "hidden" using the PasskeySummary carried in the
    /// button's Tag. The handler does nothing without an open session or that tag.
    /// </summary>
    private async void TogglePasskeyStateButton_Click(object sender, RoutedEventArgs e)
    {
        if (sessionId is not ulong id
            || sender is not FrameworkElement control
            || control.Tag is not PasskeySummary passkey)
        {
            return;
        }

        // The comparison ignores case, so "Active" or "ACTIVE" becomes "hidden". Any other current
        // state, including an unknown one, becomes "active".
        string nextState = passkey.State.Equals("active", StringComparison.OrdinalIgnoreCase)
            ? "hidden"
            : "active";
        CoreEnvelope<SessionSummary> result = PassaryCoreBridge.SetPasskeyState(id, passkey.ItemId, passkey.PasskeyId, nextState);
        // On failure the bridge's error text is shown, or a generic message when it has none, and
        // the view is left unchanged.
        if (!result.Ok)
        {
            StatusText.Text = result.Error ?? "Could not update the passkey.";
            return;
        }

        // The status message follows the state just requested. The details pane is then reopened
        // for the same item, so it is rebuilt after the vault reload.
        await RefreshVaultAsync(nextState == "active" ? "Passkey restored." : "Passkey hidden.");
        await OpenItemDetailsAsync(passkey.ItemId);
    }

    /// <summary>
    /// Permanently deletes one passkey after a danger-styled confirmation. The target comes from
    /// the PasskeySummary in the button's Tag.
    /// </summary>
    private async void DeletePasskeyButton_Click(object sender, RoutedEventArgs e)
    {
        if (sessionId is not ulong id
            || sender is not FrameworkElement control
            || control.Tag is not PasskeySummary passkey)
        {
            return;
        }

        // A blank or whitespace username is replaced by "this account", so the prompt still reads
        // as a sentence.
        string username = string.IsNullOrWhiteSpace(passkey.Username) ? "this account" : passkey.Username;
        ContentDialogResult confirmed = await ShowCanonicalDialogAsync(
            "Permanently delete passkey?",
            $"Delete the passkey for {username} at {passkey.RpId}? This cannot be undone from item history.",
            "Delete permanently",
            "Keep passkey",
            danger: true);
        // Only the primary "Delete permanently" button goes on. Closing the dialog or choosing
        // "Keep passkey" returns without touching the vault.
        if (confirmed != ContentDialogResult.Primary)
        {
            return;
        }

        CoreEnvelope<SessionSummary> result = PassaryCoreBridge.DeletePasskey(id, passkey.ItemId, passkey.PasskeyId);
        if (!result.Ok)
        {
            StatusText.Text = result.Error ?? "Could not delete the passkey.";
            return;
        }

        await RefreshVaultAsync("Passkey deleted permanently.");
        await OpenItemDetailsAsync(passkey.ItemId);
    }

    private async void OpenDetailsRowButton_Click(object sender, RoutedEventArgs e)
    {
        // The row's Tag holds the item id, which ItemFromTag resolves against the loaded items. An
        // id that is no longer there opens nothing.
        if (ItemFromTag(sender) is ItemSummary item)
        {
            await OpenItemDetailsAsync(item.Id);
        }
    }

    /// <summary>
    /// Shows the details password either in clear or as a mask clamped to 12–24 bullets. A
    /// 5-character password shows 12, a 16-character one shows 16 and a 40-character one shows 24,
    /// so short and long lengths are not shown exactly. With no details item, the empty string
    /// still yields 12 bullets.
    /// </summary>
    private void UpdateDetailsPasswordDisplay()
    {
        string password = detailsItem?.Password ?? "";
        DetailsPasswordText.Text = showDetailsPassword
            ? password
            : new string('•', Math.Min(Math.Max(password.Length, 12), 24));
    }

    private void ToggleDetailsPasswordButton_Click(object sender, RoutedEventArgs e)
    {
        // The flag is flipped first so the redraw below reads the new value.
        showDetailsPassword = !showDetailsPassword;
        UpdateDetailsPasswordDisplay();
    }

    private void CopyDetailsUsernameButton_Click(object sender, RoutedEventArgs e)
    {
        // Null-conditional access lets this run with no details item open. Empty usernames are
        // skipped, and the copied feedback appears only when the clipboard write reports success.
        if (!string.IsNullOrEmpty(detailsItem?.Username)
            && CopyToClipboard(detailsItem.Username, "Username"))
        {
            ShowCopiedButtonFeedback(sender);
        }
    }

    private void CopyDetailsPasswordButton_Click(object sender, RoutedEventArgs e)
    {
        if (!string.IsNullOrEmpty(detailsItem?.Password)
            && CopyToClipboard(detailsItem.Password, "Password"))
        {
            ShowCopiedButtonFeedback(sender);
        }
    }

    private void CopyDetailsUrlRuleButton_Click(object sender, RoutedEventArgs e)
    {
        // The URL to copy comes from the button's Tag rather than from detailsItem, because each
        // URL rule row carries its own value.
        if (sender is FrameworkElement element
            && element.Tag is string value
            && !string.IsNullOrWhiteSpace(value)
            && CopyToClipboard(value, "Website URL"))
        {
            ShowCopiedButtonFeedback(sender);
        }
    }

    private async void OpenDetailsUrlRuleButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement element || element.Tag is not string value)
        {
            return;
        }

        string raw = value.Trim();
        if (string.IsNullOrWhiteSpace(raw))
        {
            return;
        }

        string candidate = raw.Contains("://", StringComparison.OrdinalIgnoreCase) ? raw : $"https://{raw}";
        if (Uri.TryCreate(candidate, UriKind.Absolute, out Uri? uri)
            && (string.Equals(uri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase)
                || string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)))
        {
            // LaunchUriAsync returns false when nothing handles the URI, which is reported in the
            // status bar. A successful launch leaves the status untouched.
            if (!await Launcher.LaunchUriAsync(uri))
            {
                StatusText.Text = "Could not open the default browser.";
            }

            return;
        }

        StatusText.Text = "This website URL should include http:// or https://.";
    }

    /// <summary>
    /// Formats a stored timestamp in local time with the current culture's short date and time
    /// pattern ("g"). Text that does not parse as a date is returned unchanged, and null becomes an
    /// empty string.
    /// </summary>
    private static string DetailsDateDisplay(string value)
    {
        return DateTimeOffset.TryParse(value, out DateTimeOffset parsed) ? parsed.LocalDateTime.ToString("g") : value ?? "";
    }

    private void CopyDetailsExpiresButton_Click(object sender, RoutedEventArgs e)
    {
        // Copies what the expiry label currently shows, which is the formatted local value, not
        // the raw stored timestamp.
        if (!string.IsNullOrWhiteSpace(DetailsExpiresText.Text) &&
            CopyToClipboard(DetailsExpiresText.Text, "Expiry date"))
        {
            ShowCopiedButtonFeedback(sender);
        }
    }

    private void CopyDetailsReminderButton_Click(object sender, RoutedEventArgs e)
    {
        if (!string.IsNullOrWhiteSpace(DetailsReminderText.Text) &&
            CopyToClipboard(DetailsReminderText.Text, "Reminder date"))
        {
            ShowCopiedButtonFeedback(sender);
        }
    }

    private void ToggleDetailsCustomFieldButton_Click(object sender, RoutedEventArgs e)
    {
        // The property pattern matches only when the sender is an element whose Tag is a custom
        // field item. Reveal state lives on that item, not on the window.
        if (sender is FrameworkElement { Tag: VaultCustomFieldEditorItem field })
        {
            field.ToggleReveal();
        }
    }

    private void CopyDetailsCustomFieldButton_Click(object sender, RoutedEventArgs e)
    {
        // The clipboard label falls back to "Custom field" when the field has no label.
        if (sender is FrameworkElement { Tag: VaultCustomFieldEditorItem field } &&
            CopyToClipboard(field.Value, string.IsNullOrWhiteSpace(field.Label) ? "Custom field" : field.Label))
        {
            ShowCopiedButtonFeedback(sender);
        }
    }

    private void CopyHistoryPasswordButton_Click(object sender, RoutedEventArgs e)
    {
        // Unlike the history toggle below, this reads the entry from DataContext rather than Tag.
        // It shows no button feedback after copying.
        if (sender is FrameworkElement { DataContext: PasswordHistoryItem item })
        {
            CopyToClipboard(item.Password, "Historical password");
        }
    }

    private void ToggleHistoryPasswordButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { Tag: PasswordHistoryItem item })
        {
            item.ToggleReveal();
        }
    }

    /// <summary>
    /// Makes a historical version current again. The session id and item id are captured before the
    /// dialog is awaited, because the user can switch items or lose the session while it is open.
    /// </summary>
    private async void RestoreItemVersionButton_Click(object sender, RoutedEventArgs e)
    {
        if (sessionId is not ulong id
            || detailsItem is null
            || sender is not FrameworkElement { Tag: ItemVersionSummary version })
        {
            return;
        }

        string itemId = detailsItem.Id;
        ContentDialogResult action = await ShowCanonicalDialogAsync(
            "Restore this entry version?",
            "The selected historical state will become current. The current state is retained as the newest encrypted history entry.",
            "Restore version", danger: false);
        if (action != ContentDialogResult.Primary)
        {
            return;
        }

        // After the dialog, a different session or a different details item means the choice no
        // longer matches what is on screen, so the restore is dropped.
        if (sessionId != id || detailsItem?.Id != itemId)
        {
            return;
        }

        // The bridge receives the captured ids, not the current fields, so the request targets
        // exactly the item the dialog was shown for.
        CoreEnvelope<SessionSummary> result = PassaryCoreBridge.RestoreItemVersion(id, itemId, version.Id);
        if (!result.Ok)
        {
            StatusText.Text = result.Error ?? "Could not restore the selected version.";
            return;
        }

        await RefreshVaultAsync("Entry version restored.");
        await OpenItemDetailsAsync(itemId);
    }

    /// <summary>
    /// Removes all stored versions of the open entry and keeps its current state. It uses the same
    /// capture-then-recheck steps as the restore handler.
    /// </summary>
    private async void ClearItemHistoryButton_Click(object sender, RoutedEventArgs e)
    {
        if (sessionId is not ulong id || detailsItem is null)
        {
            return;
        }

        string itemId = detailsItem.Id;
        ContentDialogResult action = await ShowCanonicalDialogAsync(
            "Clear this entry history?",
            "Every historical version stored in the live encrypted vault will be removed. The current entry is kept. Older encrypted backups may still contain history.",
            "Clear history", danger: true);
        if (action != ContentDialogResult.Primary)
        {
            return;
        }

        if (sessionId != id || detailsItem?.Id != itemId)
        {
            return;
        }

        CoreEnvelope<SessionSummary> result = PassaryCoreBridge.ClearItemHistory(id, itemId);
        if (!result.Ok)
        {
            StatusText.Text = result.Error ?? "Could not clear item history.";
            return;
        }

        await RefreshVaultAsync("Entry history cleared.");
        await OpenItemDetailsAsync(itemId);
    }

    private void StartDetailsTotpTimer()
    {
        // Stopping first means a repeated call does not leave the timer running while its handler
        // is rewired. The timer object itself is created only once and then reused.
        detailsTotpTimer?.Stop();
        detailsTotpTimer ??= new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(1),
        };

        // Removing the handler before adding it keeps exactly one subscription however often this
        // method runs, so each one-second tick regenerates the codes once.
        detailsTotpTimer.Tick -= DetailsTotpTimer_Tick;
        detailsTotpTimer.Tick += DetailsTotpTimer_Tick;
        // Codes are computed at once, so they appear without waiting for the first tick.
        UpdateDetailsTotp();
        detailsTotpTimer.Start();
    }

    private void DetailsTotpTimer_Tick(object? sender, object e)
    {
        UpdateDetailsTotp();
    }

    /// <summary>
    /// Regenerates TOTP codes through the bridge for every TOTP on the details item, or only for
    /// requestedTotp when one is given. Each code is pushed with its seconds left into its
    /// TotpSummary.
    /// </summary>
    private void UpdateDetailsTotp(TotpSummary? requestedTotp = null)
    {
        if (sessionId is not ulong id || detailsItem is null)
        {
            return;
        }

        foreach (TotpSummary totp in requestedTotp is null ? detailsItem.Totps : [requestedTotp])
        {
            CoreEnvelope<string> result = PassaryCoreBridge.TotpCode(id, detailsItem.Id, totp.Id);
            // A failure for one TOTP is shown in the status bar but does not stop the loop, so
            // later entries still update. With several failures, the last message stays.
            if (!result.Ok || result.Code is null)
            {
                StatusText.Text = result.Error ?? "Could not generate TOTP.";
                continue;
            }

            // Remaining seconds count down to the next period boundary in Unix time. With a
            // 30-second period at 1,000,010, 1,000,010 % 30 = 20, so 10 seconds remain. A period
            // of zero or less is clamped to 1, which always yields 1.
            int duration = Math.Max(1, totp.Period);
            long remaining = duration - (DateTimeOffset.UtcNow.ToUnixTimeSeconds() % duration);
            totp.UpdateCode(result.Code, remaining);
        }
    }

    private void CopyDetailsTotpButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: TotpSummary totp })
        {
            return;
        }

        // If no code has been generated yet for this entry, one is computed on demand so the first
        // click can still copy.
        if (string.IsNullOrWhiteSpace(totp.Code))
        {
            UpdateDetailsTotp(totp);
        }

        if (!string.IsNullOrWhiteSpace(totp.Code) &&
            CopyToClipboard(totp.Code, "One-time password"))
        {
            ShowCopiedButtonFeedback(sender);
        }
    }

    private async void EditDetailsButton_Click(object sender, RoutedEventArgs e)
    {
        if (detailsItem is not null)
        {
            await OpenItemEditorAsync(detailsItem.Id);
        }
    }

    /// <summary>
    /// Row buttons store the item id string in Tag, and it is looked up in the loaded items list.
    /// The result is null when the tag is missing or no item has that id.
    /// </summary>
    private ItemSummary? ItemFromTag(object sender)
    {
        if (sender is not FrameworkElement { Tag: string itemId })
        {
            return null;
        }

        return items.FirstOrDefault(item => item.Id == itemId);
    }

    private void ItemSelectionBox_Checked(object sender, RoutedEventArgs e)
    {
        // While updatingSelectionUi is set, check events are ignored, so they neither change item
        // selection nor update the bulk action state and summary.
        if (updatingSelectionUi || ItemFromTag(sender) is not ItemSummary item)
        {
            return;
        }

        item.IsSelected = true;
        UpdateBulkActionState();
        UpdateSelectionSummary();
    }

    private void ItemSelectionBox_Unchecked(object sender, RoutedEventArgs e)
    {
        if (updatingSelectionUi || ItemFromTag(sender) is not ItemSummary item)
        {
            return;
        }

        item.IsSelected = false;
        UpdateBulkActionState();
        UpdateSelectionSummary();
    }

    private void SelectAllItemsBox_Checked(object sender, RoutedEventArgs e)
    {
        if (updatingSelectionUi)
        {
            return;
        }

        // Only entries in visibleEntryItems are selected. Entries outside it keep whatever
        // selection they had.
        foreach (ItemSummary item in visibleEntryItems)
        {
            item.IsSelected = true;
        }

        UpdateBulkActionState();
        UpdateSelectionSummary();
    }

    private void SelectAllItemsBox_Unchecked(object sender, RoutedEventArgs e)
    {
        if (updatingSelectionUi)
        {
            return;
        }

        foreach (ItemSummary item in visibleEntryItems)
        {
            item.IsSelected = false;
        }

        UpdateBulkActionState();
        UpdateSelectionSummary();
    }

    private async void FavoriteRowButton_Click(object sender, RoutedEventArgs e)
    {
        if (sessionId is not ulong id || ItemFromTag(sender) is not ItemSummary item)
        {
            return;
        }

        // Favorite is toggled through the bulk call with a one-element id list, sending the
        // opposite of the row's current flag.
        CoreEnvelope<SessionSummary> result = PassaryCoreBridge.BulkMarkFavorite(id, [item.Id], !item.Favorite);
        if (!result.Ok)
        {
            StatusText.Text = result.Error ?? "Could not update favorite.";
            return;
        }

        // The message is picked from item.Favorite before the refresh runs, so true here means the
        // entry was just removed from favorites.
        await RefreshVaultAsync(item.Favorite ? "Favorite removed." : "Entry added to favorites.");
    }

    private void CopyUsernameRowButton_Click(object sender, RoutedEventArgs e)
    {
        // Every failed check, including no open session or an unknown row, shows the same "no
        // username" message.
        if (sessionId is not ulong id
            || ItemFromTag(sender) is not ItemSummary item
            || item.Username is not { Length: > 0 } username)
        {
            StatusText.Text = "This entry has no username.";
            return;
        }

        if (CopyToClipboard(username, "Username"))
        {
            // A successful copy records the item as used without reloading the vault.
            MarkItemUsedWithoutRefresh(id, item.Id);
        }
    }

    private async void OpenUrlRowButton_Click(object sender, RoutedEventArgs e)
    {
        if (ItemFromTag(sender) is ItemSummary item)
        {
            await OpenItemUrlAsync(item);
        }
    }

    private void CopyPasswordRowButton_Click(object sender, RoutedEventArgs e)
    {
        if (sessionId is not ulong id || ItemFromTag(sender) is not ItemSummary item)
        {
            return;
        }

        // The password is read from a freshly fetched item detail rather than from the row
        // summary.
        CoreEnvelope<ItemDetail> detail = PassaryCoreBridge.ItemDetail(id, item.Id);
        if (!detail.Ok || string.IsNullOrEmpty(detail.Item?.Password))
        {
            // A failed fetch and a missing password share one path, and the bridge error is shown
            // when there is one.
            StatusText.Text = detail.Error ?? "This entry has no password.";
            return;
        }

        if (CopyToClipboard(detail.Item.Password, "Password"))
        {
            MarkItemUsedWithoutRefresh(id, item.Id);
        }
    }

    /// <summary>
    /// Records use of an item without a vault reload. Only when the bridge succeeds does it set
    /// recentActivityNeedsRefresh and increment recentActivityRevision.
    /// </summary>
    private void MarkItemUsedWithoutRefresh(ulong id, string itemId)
    {
        CoreEnvelope<SessionSummary> result = PassaryCoreBridge.MarkItemUsed(id, itemId);
        if (!result.Ok)
        {
            StatusText.Text = result.Error ?? "Could not update recent activity.";
            return;
        }

        recentActivityNeedsRefresh = true;
        recentActivityRevision++;
    }

    /// <summary>
    /// Makes the same bridge call as MarkItemUsedWithoutRefresh but reloads the vault at once,
    /// passing the current status text as the refresh message.
    /// </summary>
    private async Task MarkItemUsedAsync(ulong id, string itemId)
    {
        CoreEnvelope<SessionSummary> result = PassaryCoreBridge.MarkItemUsed(id, itemId);
        if (!result.Ok)
        {
            StatusText.Text = result.Error ?? "Could not update recent activity.";
            return;
        }

        recentActivityRevision++;
        await RefreshVaultAsync(StatusText.Text);
    }

    private async void EditRowButton_Click(object sender, RoutedEventArgs e)
    {
        if (ItemFromTag(sender) is ItemSummary item)
        {
            await OpenItemEditorAsync(item.Id);
        }
    }

    /// <summary>
    /// Nothing is deleted here. The trash move is stored in pendingDeleteAction and the
    /// confirmation overlay is shown.
    /// </summary>
    private void DeleteRowButton_Click(object sender, RoutedEventArgs e)
    {
        if (sessionId is not ulong id || ItemFromTag(sender) is not ItemSummary item)
        {
            return;
        }

        ConfigureMoveToTrashConfirmation(item.Name, 1);
        // The closure captures id and item as they are now, so it acts on this row even if the
        // selection changes before confirmation.
        pendingDeleteAction = async () =>
        {
            CoreEnvelope<SessionSummary> result = PassaryCoreBridge.DeleteItem(id, item.Id);
            if (!result.Ok)
            {
                StatusText.Text = result.Error ?? "Could not move the item to trash.";
                return;
            }

            await RefreshVaultAsync("Item moved to trash.");
        };
        DeleteConfirmOverlay.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Fills the shared delete overlay for a trash move. With count 1 and a non-blank name, the
    /// message quotes the name; otherwise it uses the count, so count 3 gives "Move 3 entries to
    /// Trash?".
    /// </summary>
    private void ConfigureMoveToTrashConfirmation(string itemName, int count)
    {
        deleteConfirmPreferredWidth = ResponsiveWorkspaceLayout.MediumModalMaximumWidth;
        // The preferred width is stored as well as applied, and the applied width goes through
        // ConstrainFullWindowModalWidth.
        DeleteConfirmCard.Width = ConstrainFullWindowModalWidth(deleteConfirmPreferredWidth);
        DeleteConfirmFooter.Padding = new Thickness(24, 16, 24, 24);
        bool single = count == 1;
        DeleteConfirmTitleText.Text = single ? "Move Entry to Trash" : "Move Entries to Trash";
        DeleteConfirmActionButton.Content = "Move to Trash";
        DeleteConfirmMessageText.Text = single && !string.IsNullOrWhiteSpace(itemName)
            ? $"Move \"{itemName}\" to Trash? You can restore it from Recovery until retention removes it."
            : $"Move {count} entries to Trash? You can restore them from Recovery until retention removes them.";
    }

    private async void RestoreRowButton_Click(object sender, RoutedEventArgs e)
    {
        if (sessionId is not ulong id || ItemFromTag(sender) is not ItemSummary item)
        {
            return;
        }

        // Restore uses the bulk call with a one-item list.
        CoreEnvelope<SessionSummary> result = PassaryCoreBridge.RestoreItems(id, [item.Id]);
        if (!result.Ok)
        {
            StatusText.Text = result.Error ?? "Could not restore the item.";
            return;
        }

        await RefreshVaultAsync("Item restored.");
    }

    private async void AddAttachmentButton_Click(object sender, RoutedEventArgs e)
    {
        // Editor attachments need a saved item, so without a session or selectedItem the user is
        // told to save first.
        if (sessionId is not ulong id || selectedItem is null)
        {
            StatusText.Text = "Save the entry before adding an attachment.";
            return;
        }

        await AttachEncryptedFileAsync(id, selectedItem.Id, reopenDetails: false);
    }

    private async void DetailsAddAttachmentButton_Click(object sender, RoutedEventArgs e)
    {
        // The property pattern allows attachments only for details entries whose DeletedAt is
        // null, so trashed entries cannot gain attachments.
        if (sessionId is not ulong id || detailsItem is not { DeletedAt: null })
        {
            return;
        }

        await AttachEncryptedFileAsync(id, detailsItem.Id, reopenDetails: true);
    }

    /// <summary>
    /// Picks a file, encrypts it into the item through the bridge, and updates either the details
    /// pane or the editor. The reopenDetails flag also chooses which error label and busy
    /// indicators are used.
    /// </summary>
    private async Task AddAttachmentAsync(ulong id, string itemId, bool reopenDetails)
    {
        var picker = new FileOpenPicker();
        // A WinRT picker used from a desktop window needs the window handle before it can be
        // shown.
        InitializeWithWindow.Initialize(picker, HWND);
        // The "*" filter lets any file type be picked.
        picker.FileTypeFilter.Add("*");
        Windows.Storage.StorageFile? file;
        try
        {
            file = await picker.PickSingleFileAsync();
        }
        catch (Exception exception)
        {
            ShowAttachmentError(reopenDetails, $"Could not open the file picker: {exception.Message}");
            return;
        }
        // A null file means the picker was closed without a choice.
        if (file is null)
        {
            StatusText.Text = "Add attachment cancelled.";
            return;
        }

        ClearAttachmentError(reopenDetails);
        // Busy state is set before the background work and cleared in the finally block, so the
        // controls are re-enabled whichever path the method takes from here.
        SetAttachmentEncryptionBusy(reopenDetails, true);
        try
        {
            CoreEnvelope<SessionSummary> result = await Task.Run(async () =>
            {
                // File reading and the bridge call run on the thread pool, which keeps the UI
                // thread free. ToArray comes from the WindowsRuntime buffer extensions imported
                // above.
                byte[] plaintext = (await Windows.Storage.FileIO.ReadBufferAsync(file)).ToArray();
                try
                {
                    return PassaryCoreBridge.AddAttachment(
                        id,
                        itemId,
                        file.Name,
                        file.FileType ?? "",
                        plaintext);
                }
                finally
                {
                    // The plaintext copy is zeroed once the bridge returns or throws, so the
                    // readable bytes do not stay in this array.
                    Array.Clear(plaintext, 0, plaintext.Length);
                }
            });

            // Besides a failed result, the outcome is discarded when the session or the target
            // item changed during encryption. In that case the result may carry no error, and the
            // generic message is shown.
            if (!result.Ok || sessionId != id || (reopenDetails
                ? detailsItem?.Id != itemId
                : selectedItem?.Id != itemId))
            {
                ShowAttachmentError(reopenDetails, result.Error ?? "Could not encrypt the attachment.");
                return;
            }

            // Details mode reloads the vault and reopens the details. Editor mode first reloads
            // the editor's attachment list and then the vault.
            if (reopenDetails)
            {
                await RefreshVaultAsync("Attachment encrypted and added to the entry.");
                await OpenItemDetailsAsync(itemId);
            }
            else
            {
                RefreshEditorAttachments(id, itemId);
                await RefreshVaultAsync("Attachment encrypted.");
            }
            // This is set last, so it replaces any status the refresh calls wrote.
            StatusText.Text = "Attachment encrypted and added to the entry.";
        }
        catch (Exception exception)
        {
            ShowAttachmentError(reopenDetails, $"Could not encrypt and store this file: {exception.Message}");
        }
        finally
        {
            SetAttachmentEncryptionBusy(reopenDetails, false);
        }
    }

    private void SetAttachmentEncryptionBusy(bool details, bool busy)
    {
        // At most one "encrypting" label shows, the one for the requested surface. With details
        // true and busy true, the details label shows and the editor's collapses.
        AttachmentEncryptingText.Visibility = !details && busy ? Visibility.Visible : Visibility.Collapsed;
        DetailsAttachmentEncryptingText.Visibility = details && busy ? Visibility.Visible : Visibility.Collapsed;
        SetAttachmentOperationBusy(details, busy);
    }

    private void SetAttachmentOperationBusy(bool details, bool busy)
    {
        if (details)
        {
            DetailsAddAttachmentButton.IsEnabled = !busy;
            DetailsAttachmentsList.IsEnabled = !busy;
            return;
        }

        // In the editor, the add button stays disabled after the work ends unless an item is
        // selected.
        AddAttachmentButton.IsEnabled = !busy && selectedItem is not null;
        EditorAttachmentsList.IsEnabled = !busy;
    }

    private void ClearAttachmentError(bool details)
    {
        TextBlock label = details ? DetailsAttachmentErrorText : AttachmentErrorText;
        label.Text = "";
        label.Visibility = Visibility.Collapsed;
    }

    private void ShowAttachmentError(bool details, string message)
    {
        // The message goes both to the surface's own error label and to the status bar.
        TextBlock label = details ? DetailsAttachmentErrorText : AttachmentErrorText;
        label.Text = message;
        label.Visibility = Visibility.Visible;
        StatusText.Text = message;
    }

    private async void DownloadAttachmentButton_Click(object sender, RoutedEventArgs e)
    {
        // Works from either the editor or the details pane, so only one of selectedItem and
        // detailsItem needs to be set.
        if (sessionId is not ulong id
            || (selectedItem is null && detailsItem is null)
            || sender is not FrameworkElement control
            || control.Tag is not AttachmentSummary attachment)
        {
            return;
        }

        // When both are set, the editor's selectedItem wins. The null-forgiving operator relies on
        // the guard above, which ensures detailsItem is non-null whenever selectedItem is null.
        string itemId = selectedItem?.Id ?? detailsItem!.Id;
        var picker = new FileSavePicker();
        InitializeWithWindow.Initialize(picker, HWND);
        // The save dialog offers one type, labeled with the attachment category (or "Attachment")
        // and using its extension. An empty extension gives ".".
        picker.FileTypeChoices.Add(
            string.IsNullOrWhiteSpace(attachment.Category) ? "Attachment" : attachment.Category,
            [string.IsNullOrWhiteSpace(attachment.Extension) ? "." : $".{attachment.Extension}"]);
        picker.SuggestedFileName = attachment.Name;

        Windows.Storage.StorageFile? file;
        try
        {
            file = await picker.PickSaveFileAsync();
        }
        catch (Exception exception)
        {
            StatusText.Text = $"Could not open the save picker: {exception.Message}";
            return;
        }
        if (file is null)
        {
            StatusText.Text = "Save attachment cancelled.";
            return;
        }

        try
        {
            // Decryption runs off the UI thread. The session is checked again afterwards, so
            // nothing is written once the session has changed.
            CoreEnvelope<byte[]> result = await Task.Run(() =>
                PassaryCoreBridge.ReadAttachment(id, itemId, attachment.Id));
            if (!result.Ok || result.Attachment is null || sessionId != id)
            {
                StatusText.Text = result.Error ?? "Could not decrypt the attachment.";
                return;
            }

            try
            {
                await Windows.Storage.FileIO.WriteBytesAsync(file, result.Attachment);
            }
            finally
            {
                // The decrypted bytes are zeroed after writing, even when the write throws.
                Array.Clear(result.Attachment, 0, result.Attachment.Length);
            }

            StatusText.Text = "Attachment decrypted and saved.";
        }
        catch (Exception exception)
        {
            StatusText.Text = $"Could not decrypt and save this file: {exception.Message}";
        }
    }

    private async void RemoveAttachmentButton_Click(object sender, RoutedEventArgs e)
    {
        // Editor removal needs a selected item. The details variant below also refuses trashed
        // entries.
        if (sessionId is not ulong id
            || selectedItem is null
            || sender is not FrameworkElement control
            || control.Tag is not AttachmentSummary attachment)
        {
            return;
        }

        await RemoveAttachmentAsync(id, selectedItem.Id, attachment, reopenDetails: false);
    }

    private async void RemoveDetailsAttachmentButton_Click(object sender, RoutedEventArgs e)
    {
        if (sessionId is not ulong id
            || detailsItem is null
            || detailsItem.DeletedAt is not null
            || sender is not FrameworkElement control
            || control.Tag is not AttachmentSummary attachment)
        {
            return;
        }

        await RemoveAttachmentAsync(id, detailsItem.Id, attachment, reopenDetails: true);
    }

    private async Task RemoveAttachmentAsync(
        ulong id,
        string itemId,
        AttachmentSummary attachment,
        bool reopenDetails)
    {
        // Any earlier error on this surface is cleared before the confirmation is shown.
        ClearAttachmentError(reopenDetails);
        ContentDialogResult confirmed = await ShowCanonicalDialogAsync(
            "Remove encrypted attachment?",
            $"Remove “{attachment.Name}” from this entry? Historical versions can retain it until history is cleared.",
            "Remove", danger: true);
        if (confirmed != ContentDialogResult.Primary)
        {
            return;
        }

        // The session can change while the dialog is open. Never remove
        // anything from a stale continuation.
        if (sessionId != id) return;

        CoreEnvelope<SessionSummary> result = PassaryCoreBridge.RemoveAttachment(id, itemId, attachment.Id);
        if (!result.Ok)
        {
            ShowAttachmentError(reopenDetails, result.Error ?? "Could not remove the attachment.");
            return;
        }

        // Details mode reloads and then reopens the details. Editor mode refreshes its list before
        // the vault reload, and the final status line overrides whatever the refreshes set.
        if (reopenDetails)
        {
            await RefreshVaultAsync("Attachment removed from the current entry.");
            await OpenItemDetailsAsync(itemId);
        }
        else
        {
            RefreshEditorAttachments(id, itemId);
            await RefreshVaultAsync("Attachment removed from the current entry.");
        }
        StatusText.Text = "Attachment removed from the current entry.";
    }

    /// <summary>
    /// Replaces selectedItem with a fresh detail from the bridge and shows either the attachment
    /// list or its empty state. Nothing changes when the fetch fails.
    /// </summary>
    private void RefreshEditorAttachments(ulong id, string itemId)
    {
        if (sessionId != id || selectedItem?.Id != itemId)
        {
            return; // Do not apply a response for a stale session/selection.
        }

        CoreEnvelope<ItemDetail> detail = PassaryCoreBridge.ItemDetail(id, itemId);
        if (!detail.Ok || detail.Item is not ItemDetail updated)
        {
            return;
        }

        selectedItem = updated;
        EditorAttachmentsList.ItemsSource = updated.Attachments;
        EditorAttachmentsList.Visibility =
            updated.Attachments.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        EditorAttachmentsEmptyState.Visibility =
            updated.Attachments.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Stages a permanent delete for a trashed row. It uses the same overlay and
    /// pendingDeleteAction slot as the trash move, so the last handler to run replaces any action
    /// staged earlier.
    /// </summary>
    private void PurgeRowButton_Click(object sender, RoutedEventArgs e)
    {
        if (sessionId is not ulong id || ItemFromTag(sender) is not ItemSummary item)
        {
            return;
        }

        DeleteConfirmTitleText.Text = "Delete entry permanently?";
        DeleteConfirmActionButton.Content = "Delete Permanently";
        DeleteConfirmMessageText.Text =
            $"Permanently delete “{item.Name}” from encrypted trash? This cannot be undone.";
        // The closure captures the session id and this row's item, and purges it through the bulk
        // call with a one-item list.
        pendingDeleteAction = async () =>
        {
            CoreEnvelope<SessionSummary> result = PassaryCoreBridge.PurgeItems(id, [item.Id]);
            if (!result.Ok)
            {
                StatusText.Text = result.Error ?? "Could not permanently delete the item.";
                return;
            }

            await RefreshVaultAsync("Trash item permanently deleted.");
        };
        DeleteConfirmOverlay.Visibility = Visibility.Visible;
    }
}
