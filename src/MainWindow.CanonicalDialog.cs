/*
 * Handles the window's menu commands, scrim taps and Esc presses that close overlays, and an
 * in-window modal dialog. It also drives the inactivity auto-lock timer, a debounced vault search,
 * and row-density styling. ShowCanonicalDialogAsync fills one shared overlay and returns the task
 * from a single completion slot. Every way out of that dialog (Close, Primary, Secondary, scrim
 * tap, Esc) ends in CompleteCanonicalDialog, which empties the slot and resolves the task. Key
 * presses and pointer moves restart the auto-lock timer; its tick captures recoverable changes,
 * then locks the session. Search text changes bump a version counter, so only the newest query's
 * result reaches searchMatchItemIds before the entry filter is reapplied.
 */
using System;
using System.IO.Pipes;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.Win32;
using Windows.Storage.Pickers;

namespace WelleZo;

public sealed partial class MainWindow
{
    /// <summary>
    /// Finds the id that Edit should act on. It returns null unless the entries view is showing and
    /// an open, non-deleted item is in front.
    /// </summary>
    private string? CurrentEditableItemId()
    {
        // With the entries view hidden, no entry is in front, whatever the detail fields still
        // hold.
        if (EntriesViewPanel.Visibility != Visibility.Visible)
        {
            return null;
        }

        // The details pane is checked before the note workspace, so it wins when both are visible.
        // An item with a DeletedAt value is never offered for editing.
        if (DetailsSection.Visibility == Visibility.Visible && detailsItem is { DeletedAt: null })
        {
            return detailsItem.Id;
        }

        if (NoteWorkspacePanel.Visibility == Visibility.Visible && noteWorkspaceItem is { DeletedAt: null })
        {
            return noteWorkspaceItem.Id;
        }

        return null;
    }

    private void UpdateEditCurrentEntryMenuState()
    {
        // The menu item is disabled while the locked view is up or when no editable entry is open.
        EditCurrentEntryMenuItem.IsEnabled =
            LockedView.Visibility != Visibility.Visible && CurrentEditableItemId() is not null;
    }

    private void EditCurrentEntryMenuItem_Click(object sender, RoutedEventArgs e)
    {
        // The target is recomputed at click time rather than trusting the menu's enabled state,
        // which may be stale.
        var id = CurrentEditableItemId();
        if (id is null)
        {
            StatusText.Text = "Open an entry before editing it.";
            return;
        }

        // The editor task is started and not awaited, so the click handler returns at once.
        _ = OpenItemEditorAsync(id);
    }

    private void ExitMenuItem_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private async void AboutMenuItem_Click(object sender, RoutedEventArgs e)
    {
        // The empty primary text hides the primary button, leaving only Close. The dialog result
        // is ignored.
        await ShowCanonicalDialogAsync(
            "About Passary",
            "Passary for Windows 0.1.0\n\nA local-first, accountless password manager. Vault data remains encrypted on this device unless you explicitly export or sync it.",
            "",
            "Close");
    }

    private void CloseCommandsButton_Click(object sender, RoutedEventArgs e)
    {
        // Returns to the entry list and marks the vault entry in the sidebar as selected.
        ShowEntriesView();
        UpdateSidebarSelection("vault");
    }

    // ------------------------------------------------------------------
    // Canonical overlay dismissal and keyboard handlers.
    // ------------------------------------------------------------------
    private void ModalBackdrop_Tapped(object sender, TappedRoutedEventArgs e)
    {
        // Without a named sender and a tree element as the tap source, there is nothing to test
        // against a card.
        if (sender is not FrameworkElement backdrop || e.OriginalSource is not DependencyObject source)
        {
            return;
        }

        // Preserve taps in the visible card itself, but allow taps in the
        // surrounding scrim to dismiss the overlay using the overlay's own
        // dirty-state and cancellation rules.
        FrameworkElement? card = backdrop.Name switch
        {
            "OrganizeScroll" => OrganizeSection,
            "TotpSetupOverlay" => TotpSetupCard,
            "SidebarRenameOverlay" => SidebarRenameCard,
            "TagIconPickerOverlay" => TagIconPickerCard,
            "CryptoWizardOverlay" => CryptoWizardCard,
            "BulkMoveOverlay" => BulkMoveCard,
            "BulkTagOverlay" => BulkTagCard,
            _ => null,
        };
        // Backdrops not in the table (card is null) do nothing. Taps whose source lies inside the
        // card are ignored.
        if (card is null || IsVisualDescendantOf(source, card))
        {
            return;
        }

        // Each case calls that overlay's own close or cancel handler. The bulk move and bulk tag
        // overlays share one handler.
        switch (backdrop.Name)
        {
            case "OrganizeScroll":
                CloseOrganizeButton_Click(sender, new RoutedEventArgs());
                break;
            case "TotpSetupOverlay":
                CancelTotpSetupButton_Click(sender, new RoutedEventArgs());
                break;
            case "SidebarRenameOverlay":
                CloseSidebarRenameOverlay();
                break;
            case "TagIconPickerOverlay":
                CloseTagIconPickerButton_Click(sender, new RoutedEventArgs());
                break;
            case "CryptoWizardOverlay":
                CancelCryptoWizardButton_Click(sender, new RoutedEventArgs());
                break;
            case "BulkMoveOverlay":
                CloseBulkOverlaysButton_Click(sender, new RoutedEventArgs());
                break;
            case "BulkTagOverlay":
                CloseBulkOverlaysButton_Click(sender, new RoutedEventArgs());
                break;
        }
    }

    /// <summary>
    /// Walks up the visual parents from source until the tree root, where GetParent yields null. It
    /// returns true when source is the ancestor itself or any element beneath it.
    /// </summary>
    private static bool IsVisualDescendantOf(DependencyObject? source, DependencyObject ancestor)
    {
        for (var current = source; current is not null; current = VisualTreeHelper.GetParent(current))
        {
            if (ReferenceEquals(current, ancestor))
            {
                return true;
            }
        }

        return false;
    }

    // WinUI's ContentDialog centers without capturing the full window and has
    // been the source of clipping when hosted from the custom shell.  These
    // private helpers are a client-area analogue of the Flutter UI canonical
    // dialogs (title, scrollable width-bounded content, right actions and the
    // focus path) while each caller still owns its business action and state
    // update closure.
    private Task<ContentDialogResult> ShowCanonicalDialogAsync(
        string title,
        object content,
        string primaryButtonText,
        string closeButtonText = "Cancel",
        string? secondaryButtonText = null,
        ContentDialogButton defaultButton = ContentDialogButton.Close,
        bool danger = false,
        double width = ResponsiveWorkspaceLayout.SmallModalMaximumWidth,
        bool primaryEnabled = true,
        Action? secondaryAction = null)
    {
        if (canonicalDialogCompletion is not null)
        {
            // A canonical dialog is app-modal.  Re-entering from an automatic
            // lock, file-picker callback or keyboard shortcut must not recreate
            // the single completion slot and strand the earlier prompt.
            return Task.FromResult(ContentDialogResult.None);
        }

        // RunContinuationsAsynchronously keeps the awaiting caller's code from running inline
        // inside TrySetResult, during the button's click handler.
        canonicalDialogCompletion = new TaskCompletionSource<ContentDialogResult>(TaskCreationOptions.RunContinuationsAsynchronously);
        CanonicalDialogTitleText.Text = title;
        // The requested width is kept in a field, while the card itself gets the value constrained
        // to the current window.
        canonicalDialogPreferredWidth = width;
        CanonicalDialogCard.Width = ConstrainFullWindowModalWidth(canonicalDialogPreferredWidth);
        // A plain string becomes a wrapping secondary-colour TextBlock. Any other object is placed
        // in the dialog unchanged.
        CanonicalDialogContent.Content = content is string text
            ? new TextBlock
            {
                Text = text,
                TextWrapping = TextWrapping.Wrap,
                Foreground = (Brush)RootShell.Resources["TextSecondary"],
                FontSize = 14,
                LineHeight = 21,
            }
            : content;
        CanonicalDialogCloseButton.Content = closeButtonText;
        // An empty or whitespace label collapses its button. The secondary and primary buttons
        // below follow the same rule.
        CanonicalDialogCloseButton.Visibility = string.IsNullOrWhiteSpace(closeButtonText)
            ? Visibility.Collapsed
            : Visibility.Visible;
        CanonicalDialogSecondaryButton.Content = secondaryButtonText ?? "";
        CanonicalDialogSecondaryButton.Visibility = string.IsNullOrWhiteSpace(secondaryButtonText)
            ? Visibility.Collapsed
            : Visibility.Visible;
        CanonicalDialogPrimaryButton.Content = primaryButtonText;
        CanonicalDialogPrimaryButton.Visibility = string.IsNullOrWhiteSpace(primaryButtonText)
            ? Visibility.Collapsed
            : Visibility.Visible;
        // The primary button can be shown but disabled, for example until the caller's content is
        // valid.
        CanonicalDialogPrimaryButton.IsEnabled = primaryEnabled;
        // danger swaps the primary button to the destructive style; the result returned is still
        // Primary.
        CanonicalDialogPrimaryButton.Style = (Style)RootShell.Resources[danger ? "DangerButton" : "DialogPrimaryButton"];
        // The secondary action is stored for this dialog only and cleared again by
        // CompleteCanonicalDialog.
        canonicalDialogSecondaryAction = secondaryAction;
        // Status text left by a previous dialog is cleared so it cannot show in the new one.
        CanonicalDialogActionStatusText.Text = "";
        CanonicalDialogActionStatusText.Visibility = Visibility.Collapsed;
        CanonicalDialogOverlay.Visibility = Visibility.Visible;
        // Focus is queued on the dispatcher so it runs after the overlay has become visible. A
        // requested primary or secondary default that is hidden falls back to the Close button.
        DispatcherQueue.TryEnqueue(() =>
        {
            Button focus = defaultButton switch
            {
                ContentDialogButton.Primary when CanonicalDialogPrimaryButton.Visibility == Visibility.Visible =>
                    CanonicalDialogPrimaryButton,
                ContentDialogButton.Secondary when CanonicalDialogSecondaryButton.Visibility == Visibility.Visible =>
                    CanonicalDialogSecondaryButton,
                _ => CanonicalDialogCloseButton,
            };
            focus.Focus(FocusState.Programmatic);
        });
        // The task stays pending until CompleteCanonicalDialog runs.
        return canonicalDialogCompletion.Task;
    }

    private void CompleteCanonicalDialog(ContentDialogResult result)
    {
        // The slot is copied and cleared before the task is resolved, so a continuation that opens
        // another dialog does not get the re-entry refusal.
        var completion = canonicalDialogCompletion;
        canonicalDialogCompletion = null;
        canonicalDialogSecondaryAction = null;
        CanonicalDialogOverlay.Visibility = Visibility.Collapsed;
        // Caller-supplied content is detached from the overlay when it closes.
        CanonicalDialogContent.Content = null;
        CanonicalDialogActionStatusText.Text = "";
        CanonicalDialogActionStatusText.Visibility = Visibility.Collapsed;
        // With no dialog open, completion is null and nothing is resolved. TrySetResult also
        // ignores an already-finished task.
        completion?.TrySetResult(result);
    }

    private void CanonicalDialogOverlay_Tapped(object sender, TappedRoutedEventArgs e)
    {
        // Only taps that land on the scrim itself dismiss the dialog; taps bubbling up from the
        // card's children do not. The result is None, the same as Close.
        if (ReferenceEquals(e.OriginalSource, CanonicalDialogOverlay))
        {
            CompleteCanonicalDialog(ContentDialogResult.None);
        }
    }

    private void CanonicalDialogCloseButton_Click(object sender, RoutedEventArgs e)
    {
        CompleteCanonicalDialog(ContentDialogResult.None);
    }

    private void CanonicalDialogSecondaryButton_Click(object sender, RoutedEventArgs e)
    {
        // A secondary action (for example move a recovery word forward) often
        // needs to validate its own input, so the dialog stays open and the
        // action itself decides when to complete it.
        if (canonicalDialogSecondaryAction is { } secondaryAction)
        {
            // The action must call CompleteCanonicalDialog itself when it is done. Until then the
            // caller's task stays pending.
            secondaryAction();
        }
        else
        {
            // Without a stored action, Secondary behaves like an ordinary closing button.
            CompleteCanonicalDialog(ContentDialogResult.Secondary);
        }
    }

    private void CanonicalDialogPrimaryButton_Click(object sender, RoutedEventArgs e)
    {
        CompleteCanonicalDialog(ContentDialogResult.Primary);
    }

    private async void RootShell_KeyDown(object sender, KeyRoutedEventArgs e)
    {
        // Every key counts as activity, including Esc and keys pressed on the locked view.
        ResetAutoLockTimer();

        // Esc: close any open overlay first.
        if (e.Key == Windows.System.VirtualKey.Escape)
        {
            // Only the first visible overlay in this chain is closed, so one Esc press closes one
            // layer. The order sets which layer counts as topmost.
            if (TotpSetupOverlay.Visibility == Visibility.Visible)
            {
                // TOTP setup is hidden and its state reset here directly, rather than through its
                // Cancel handler.
                TotpSetupOverlay.Visibility = Visibility.Collapsed;
                ResetTotpSetup();
            }
            else if (ItemTypePickerOverlay.Visibility == Visibility.Visible)
            {
                ItemTypePickerOverlay.Visibility = Visibility.Collapsed;
            }
            else if (TagIconPickerOverlay.Visibility == Visibility.Visible)
            {
                CloseTagIconPicker();
            }
            else if (CryptoWizardOverlay.Visibility == Visibility.Visible)
            {
                // Give keyboard users the same dirty-draft protection as the
                // visible Cancel action before an encryption session closes.
                CloseCryptoWizard();
            }
            else if (SidebarRenameOverlay.Visibility == Visibility.Visible)
            {
                CloseSidebarRenameOverlay();
            }
            else if (CanonicalDialogOverlay.Visibility == Visibility.Visible)
            {
                // Esc resolves the dialog with None, the same as its Close button.
                CompleteCanonicalDialog(ContentDialogResult.None);
            }
            else if (DeleteConfirmOverlay.Visibility == Visibility.Visible)
            {
                CancelDeleteButton_Click(sender, new RoutedEventArgs());
            }
            else if (BulkMoveOverlay.Visibility == Visibility.Visible)
            {
                CloseBulkOverlaysButton_Click(sender, new RoutedEventArgs());
            }
            else if (BulkTagOverlay.Visibility == Visibility.Visible)
            {
                CloseBulkOverlaysButton_Click(sender, new RoutedEventArgs());
            }
            else if (ShortcutsScroll.Visibility == Visibility.Visible)
            {
                // The key event args are passed on as the RoutedEventArgs the click handler
                // expects.
                CloseCommandsButton_Click(sender, e);
            }
            else if (ImportsScroll.Visibility == Visibility.Visible)
            {
                CloseImportsButton_Click(sender, new RoutedEventArgs());
            }
            else if (OrganizeScroll.Visibility == Visibility.Visible)
            {
                CloseOrganizeButton_Click(sender, new RoutedEventArgs());
            }
            else if (GeneratorSection.Visibility == Visibility.Visible)
            {
                CloseGeneratorButton_Click(sender, e);
            }
            else
            {
                // Settings and other warning-free panes can close immediately.
                // Item details/editors need the same unsaved-change guard as
                // the close button and backdrop.
                if (await ConfirmLeaveItemEditorAsync())
                {
                    CloseDrawers();
                }
            }
            // Esc is always marked handled, even when nothing was open, so it does not travel
            // further up the tree.
            e.Handled = true;
            return;
        }

        // While the vault is locked, only Esc handling and the activity reset above run;
        // configured shortcuts are not dispatched.
        if (LockedView.Visibility == Visibility.Visible)
        {
            return;
        }

        DispatchConfiguredShortcut(sender, e);
    }

    private void RootShell_PointerMoved(object sender, PointerRoutedEventArgs e)
    {
        // The pointer position is stored in RootShell coordinates before the activity reset.
        lastPointerPosition = e.GetCurrentPoint(RootShell).Position;
        ResetAutoLockTimer();
    }

    private void AutoLockCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The item's Tag holds a whole number of minutes; items whose tag does not parse are
        // ignored. Zero disables auto-lock, because ResetAutoLockTimer starts nothing when minutes
        // are zero or less.
        if (AutoLockCombo?.SelectedItem is ComboBoxItem item &&
            int.TryParse(item.Tag?.ToString(), out var minutes))
        {
            autoLockMinutes = minutes;
            ResetAutoLockTimer();
            // These flags keep programmatic selection changes, made while the preferences UI is
            // filled, from writing preferences back.
            if (preferencesUiReady && !updatingPreferencesUi)
            {
                // The combo is the editable control materialized by Preferences.
                // It must persist as a vault-scoped local preference.
                _ = PersistLocalPreferencesAsync();
                if (SecurityAutoLockText is not null)
                {
                    SecurityAutoLockText.Text = AutoLockSummary();
                }
                if (StatusText is not null)
                {
                    // For example, 1 gives "Auto-lock set to 1 minute." and 5 gives "Auto-lock set
                    // to 5 minutes.".
                    StatusText.Text = minutes == 0 ? "Auto-lock disabled." : $"Auto-lock set to {minutes} minute{(minutes == 1 ? "" : "s")}.";
                }
            }
        }
    }

    private void ResetAutoLockTimer()
    {
        // Stopping first means every call restarts the full interval instead of keeping the old
        // countdown.
        autoLockTimer?.Stop();
        // Without an open session, or with zero or negative minutes, the timer is left stopped.
        if (sessionId is null || autoLockMinutes <= 0)
        {
            return;
        }
        // One timer instance is created lazily and then reused across resets.
        autoLockTimer ??= new Microsoft.UI.Xaml.DispatcherTimer();
        autoLockTimer.Interval = TimeSpan.FromMinutes(autoLockMinutes);
        // Removing the handler before adding it keeps exactly one Tick subscription, however often
        // the timer is reset.
        autoLockTimer.Tick -= AutoLockTimer_Tick;
        autoLockTimer.Tick += AutoLockTimer_Tick;
        autoLockTimer.Start();
    }

    private void AutoLockTimer_Tick(object? sender, object e)
    {
        // The timer is stopped on its first tick, so it fires at most once per reset.
        autoLockTimer?.Stop();
        if (sessionId is not { } activeSessionId)
        {
            return;
        }

        var encryptedRecoveryAvailable = false;
        var recoveryDiagnosticAvailable = false;
        try
        {
            // The result is true when unsaved changes for this session were captured as an
            // encrypted recovery copy.
            encryptedRecoveryAvailable = CaptureLockedChanges(activeSessionId);
        }
        catch (Exception)
        {
            // The vault lock itself is still the primary service responsibility;
            // a recovery-file I/O issue must not leave an opaque exception from
            // the timer callback and prevent the existing fail-closed lock path.
            recoveryDiagnosticAvailable = true;
        }
        finally
        {
            // Route this through the shared close path so Rust sessions,
            // one-time reveals and in-memory vault bytes are cleared together.
            LockCurrentSession(clearVaultPath: false);
        }
        // The locked screen is put in unlock mode, not vault-creation mode.
        SetCreateVaultMode(false);
        // A recovery entry with no OriginalPath belongs to a vault that was never saved to a file.
        // The path label is changed so it does not point at a saved file.
        if (vaultPath is not null &&
            lockedChanges.TryGetValue(vaultPath, out var recovery) &&
            recovery.OriginalPath is null)
        {
            // A newly-created locked workspace should not imply that its only
            // recovery file is the ordinary saved vault path.
            SelectedVaultText.Text = "Unsaved vault (encrypted recovery in this app)";
        }
        AutoLockNoticeCard.Visibility = Visibility.Visible;
        // Three messages are possible: changes captured, capture threw an exception, or the lock
        // happened with nothing captured.
        StatusText.Text = encryptedRecoveryAvailable
            ? "Vault automatically locked. Unlock again to recover unsaved changes before closing the app."
            : recoveryDiagnosticAvailable
                ? "Vault automatically locked. Unsaved changes could not be encrypted for recovery; reopen the last saved copy."
                : "Vault automatically locked.";
    }

    private void CloseGeneratorButton_Click(object sender, RoutedEventArgs e)
    {
        // When the generator was opened from the item editor, closing it returns to the inspector
        // drawer instead of closing all drawers.
        if (generatorOpenedForEditor)
        {
            // Creation uses this same pane as a child tool. Return to the
            // current, possibly unsaved editor rather than collapsing the
            // drawer and discarding the draft.
            OpenDrawer(InspectorSection);
        }
        else
        {
            CloseDrawers();
        }
    }

    private async void CloseEditorButton_Click(object sender, RoutedEventArgs e)
    {
        // The inspector-mode Close action uses the same dirty-state confirmation
        // as Esc and the scrim, so no visible exit path can discard edits.
        if (await ConfirmLeaveItemEditorAsync())
        {
            CloseDrawers();
        }
    }

    private void DrawerBackdrop_Tapped(object sender, TappedRoutedEventArgs e)
    {
        // A drawer scrim tap follows the generator's close rule: it goes back to the editor when
        // the generator was opened from there, and otherwise closes the drawers.
        CloseGeneratorButton_Click(sender, e);
    }

    private async void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (ClearSearchButton is not null)
        {
            // The clear button shows only while the box holds text.
            ClearSearchButton.Visibility = string.IsNullOrEmpty(SearchBox.Text) ? Visibility.Collapsed : Visibility.Visible;
        }
        // Debounced and core-backed: the UI filters the core's current
        // envelope instead of trial-decrypting every item which is already
        // loaded for browsing.
        if (await RefreshEntrySearchMatchesAsync(debounce: true))
        {
            // The filter is applied only when this refresh was not replaced by a newer keystroke.
            ApplyEntryFilter();
        }
    }

    private async Task<bool> RefreshEntrySearchMatchesAsync(bool debounce)
    {
        var query = SearchBox.Text;
        // Each call takes a new version number. A later call changes entrySearchVersion, which
        // marks this one as stale.
        var searchVersion = ++entrySearchVersion;
        // An empty query or no open session sets searchMatchItemIds to null and returns true, so
        // the caller re-filters at once without waiting.
        if (query.Length == 0 || sessionId is not { } activeSessionId)
        {
            searchMatchItemIds = null;
            return true;
        }

        if (debounce)
        {
            // Typing "abc" quickly starts three calls. After the 120 ms delay, the first two see a
            // newer version or different text and return false, so only the last one queries the
            // core.
            await Task.Delay(120);
        }

        // Identify the newest UI intent and suppress a stale core response
        // after any suspension.
        if (searchVersion != entrySearchVersion || !query.Equals(SearchBox.Text, StringComparison.Ordinal) ||
            sessionId != activeSessionId)
        {
            return false;
        }

        // The search runs on the thread pool. Afterwards version, text and session are checked
        // again, because any of them may have changed while it ran.
        var matches = await Task.Run(() => PassaryCoreBridge.SearchItemIds(activeSessionId, query));
        if (searchVersion != entrySearchVersion || !query.Equals(SearchBox.Text, StringComparison.Ordinal) ||
            sessionId != activeSessionId)
        {
            return false;
        }
        if (!matches.Ok)
        {
            // On failure, the core's error message is shown, or a generic message when there is
            // none.
            StatusText.Text = matches.Error ?? "Could not search vault entries.";
            // A failed search stores an empty set instead of keeping the previous query's matches.
            searchMatchItemIds = [];
            return true;
        }

        // A null Items list counts as no matches. The ids go into an ordinal set for exact
        // lookups.
        searchMatchItemIds = (matches.Items ?? []).ToHashSet(StringComparer.Ordinal);
        return true;
    }

    private void ClearSearchButton_Click(object sender, RoutedEventArgs e)
    {
        // Changing the text fires TextChanged, which refreshes the matches and hides this button.
        SearchBox.Text = "";
        SearchBox.Focus(FocusState.Programmatic);
    }

    private void SortCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        ApplyEntryFilter();
    }

    private void ComfortableDensityButton_Click(object sender, RoutedEventArgs e)
    {
        ApplyRowDensity(false, persist: true);
    }

    private void CompactDensityButton_Click(object sender, RoutedEventArgs e)
    {
        ApplyRowDensity(true, persist: true);
    }

    private void CompactRowsMenuItem_Click(object sender, RoutedEventArgs e)
    {
        // The toggle menu item has already flipped IsChecked by the time Click runs, so its new
        // state is the density to apply.
        ApplyRowDensity(CompactRowsMenuItem.IsChecked, persist: true);
    }

    // Row density is a UI-only preference: each row re-renders with the matching
    // height/icon/badge-font parts and the segmented pill pair mirrors the
    // View -> Row Density menu item.
    private void ApplyRowDensity(bool compact, bool persist)
    {
        // The density flag is stored and mirrored onto the menu check, so the menu and the pill
        // buttons agree however density was changed.
        compactRowDensity = compact;
        CompactRowsMenuItem.IsChecked = compact;
        // Swapping ItemContainerStyle restyles the list containers in one step, for both
        // comfortable and compact rows.
        ItemsList.ItemContainerStyle = (Style)RootShell.Resources[compact ? "CompactEntryRow" : "ComfortableEntryRow"];
        // Each loaded summary gets the flag so rows that already exist re-render for the new
        // density.
        foreach (var summary in items)
        {
            summary.CompactDisplay = compact;
        }
        ApplySidebarDensity(compact);
        var selectedBrush = (Brush)RootShell.Resources["SurfaceHover"];
        // A fully transparent brush clears the background of the pill that is not selected.
        var transparent = new SolidColorBrush(Windows.UI.Color.FromArgb(0, 0, 0, 0));
        var primaryText = (Brush)RootShell.Resources["TextPrimary"];
        var mutedText = (Brush)RootShell.Resources["TextMuted"];
        // The selected pill gets the hover surface and primary text; the other gets a clear
        // background and muted text.
        CompactDensityButton.Background = compact ? selectedBrush : transparent;
        CompactDensityButton.Foreground = compact ? primaryText : mutedText;
        ComfortableDensityButton.Background = compact ? transparent : selectedBrush;
        ComfortableDensityButton.Foreground = compact ? mutedText : primaryText;
        // The bulk-selection header geometry is recomputed after the row style changes.
        UpdateBulkHeaderGeometry();
        // Only user-driven changes persist, and only once the preferences UI is ready and not
        // being filled.
        if (persist && preferencesUiReady && !updatingPreferencesUi)
        {
            _ = PersistLocalPreferencesAsync();
        }
    }

    private void ApplySidebarDensity(bool compact)
    {
        // Folders and both tag lists use the sub-list style; collections use the main list style.
        // Each has its own compact variant.
        var collectionStyle = (Style)RootShell.Resources[compact ? "SidebarListItemCompact" : "SidebarListItem"];
        var compactCollectionStyle = (Style)RootShell.Resources[compact ? "SidebarSubListItemCompact" : "SidebarSubListItem"];
        SidebarFolderList.ItemContainerStyle = compactCollectionStyle;
        SidebarCollectionList.ItemContainerStyle = collectionStyle;
        SidebarTagList.ItemContainerStyle = compactCollectionStyle;
        SidebarUnusedTagList.ItemContainerStyle = compactCollectionStyle;
        // Compact mode tightens section gaps from 32 to 20 and the in-section gaps from 12 to 6.
        // The navigation and tools spacing stays at 4 either way.
        SidebarSectionsStack.Spacing = compact ? 20 : 32;
        SidebarCollectionsSection.Spacing = compact ? 6 : 12;
        SidebarTagsSection.Spacing = compact ? 6 : 12;
        SidebarPrimaryNavigation.Spacing = 4;
        SidebarToolsSection.Spacing = 4;
        SidebarToolsHeading.Margin = compact ? new Thickness(12, 0, 0, 2) : new Thickness(12, 0, 0, 8);
        AllEntriesNavGrid.MinHeight = compact ? 28 : 40;
        // Each fixed navigation button gets the same height, padding and font size as the All
        // Entries row for the chosen density.
        foreach (var navButton in new[] { FavoritesNavButton, RecentNavButton, SecurityNavButton, RecoveryNavButton, SettingsNavButton, GeneratorNavButton })
        {
            navButton.MinHeight = compact ? 28 : 40;
            navButton.Padding = compact ? new Thickness(12, 6, 12, 6) : new Thickness(12, 10, 12, 10);
            navButton.FontSize = compact ? 12 : 14;
        }
    }

    private void ApplyItemTypePickerParity()
    {
        // Category labels carry no item type tag; only the concrete type
        // buttons get the canonical row separators. Applying this after
        // construction keeps the checked-in picker markup compact.
        if (ItemTypePickerContent.Children.Count < 2 ||
            ItemTypePickerContent.Children[1] is not Grid typeSection)
        {
            return;
        }
        // Each category is a Border whose child is a StackPanel. Borders with any other child are
        // skipped.
        foreach (var categoryStack in typeSection.Children.OfType<Border>().Select(border => border.Child).OfType<StackPanel>())
        {
            // Only buttons tagged with a known item type are treated as type rows; category labels
            // and other children are left alone.
            var typeButtons = categoryStack.Children
                .OfType<Button>()
                .Where(button => button.Tag is string type && ItemTypeProfile.Types.Contains(type))
                .ToArray();
            foreach (var typeButton in typeButtons)
            {
                ApplyItemTypePickerButtonParity(typeButton);
            }
            // A hairline is inserted before every type button except the first. For three buttons
            // this gives button, line, button, line, button.
            for (var index = typeButtons.Length - 1; index > 0; index--)
            {
                // The separator is white at alpha 11 of 255, a faint one-pixel line on the dark
                // surface.
                categoryStack.Children.Insert(categoryStack.Children.IndexOf(typeButtons[index]), new Border
                {
                    Height = 1,
                    Background = new SolidColorBrush(Windows.UI.Color.FromArgb(11, 255, 255, 255)),
                });
            }
        }
    }
}
