/*
 * Runs the window's lock and close flows, the teardown before exit, and the full reload of a
 * session's vault view. Lock and close both refuse during credential recovery, confirm leaving the
 * item editor, and read the session summary from PassaryCoreBridge. If the vault is dirty, they
 * ask whether to save, discard or cancel, then lock the native session and reset the shell through
 * LockCurrentSession. RefreshVaultAsync serializes its native reads behind vaultRefreshGate and,
 * after each await, drops its work if sessionId or vaultRefreshVersion has changed. FlattenFolders
 * orders folders depth-first for display.
 */
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Windows.ApplicationModel.DataTransfer;
using Windows.ApplicationModel.Resources;
using Windows.Foundation;
using Windows.Graphics;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.System;
using Windows.UI;
using WinRT.Interop;
using ZXing;
using ZXing.Common;
using Button = Microsoft.UI.Xaml.Controls.Button;
using CheckBox = Microsoft.UI.Xaml.Controls.CheckBox;
using ComboBox = Microsoft.UI.Xaml.Controls.ComboBox;
using ContentDialog = Microsoft.UI.Xaml.Controls.ContentDialog;
using ListView = Microsoft.UI.Xaml.Controls.ListView;
using Orientation = Microsoft.UI.Xaml.Controls.Orientation;
using PasswordBox = Microsoft.UI.Xaml.Controls.PasswordBox;
using TextBox = Microsoft.UI.Xaml.Controls.TextBox;
using Window = Microsoft.UI.Xaml.Window;

namespace WelleZo;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Locks the open session once the user has resolved any unsaved changes. Each early return
    /// leaves the session unlocked, and most of them explain why in StatusText.
    /// </summary>
    private async void LockButton_Click(object sender, RoutedEventArgs e)
    {
        // Locking during credential recovery is refused outright, not queued.
        if (credentialRecoveryInProgress)
        {
            StatusText.Text = "Wait for credential recovery to finish before locking.";
            return;
        }
        // The session id is captured before the editor confirmation awaits. If another flow
        // replaces or closes the session meanwhile, sessionId no longer equals id and this stale
        // click is dropped.
        if (sessionId is not { } id ||
            !await ConfirmLeaveItemEditorAsync() ||
            sessionId != id)
        {
            return;
        }

        // Dirty state is read from the native core, not from UI flags. A failed read aborts the
        // lock, so unconfirmed changes are never thrown away by default.
        var summary = PassaryCoreBridge.GetSessionSummary(id);
        if (!summary.Ok || summary.Summary is null)
        {
            StatusText.Text = summary.Error ?? "Could not check the vault before locking.";
            return;
        }

        var discardChanges = false;
        // A clean vault skips the dialog and locks with discardChanges left false.
        if (summary.Summary.Dirty)
        {
            // The Primary result means save, None means cancel, and any other result falls through
            // to locking without saving.
            var choice = await ShowCanonicalDialogAsync(
                "Save changes before locking?",
                "The current vault has encrypted changes that are not confirmed on disk.",
                "Save and lock",
                "Cancel",
                "Lock without saving",
                ContentDialogButton.Primary);
            // Checked again after the dialog await, for the same reason as the check after the
            // editor confirmation.
            if (sessionId != id)
            {
                return;
            }

            if (choice == ContentDialogResult.None)
            {
                StatusText.Text = "Lock canceled.";
                return;
            }
            if (choice == ContentDialogResult.Primary)
            {
                // A failed save stops the lock, so the dirty session stays open.
                if (!await SaveCurrentVaultAsync(id, "Vault saved."))
                {
                    return;
                }
            }
            else
            {
                // Only the explicit "Lock without saving" choice passes true, which lets the
                // native lock drop the unsaved changes.
                discardChanges = true;
            }
        }

        // The native lock result is checked before the UI is reset, so a refused lock leaves the
        // shell matching the still-open session.
        var locked = PassaryCoreBridge.TryLockSession(id, discardChanges);
        if (!locked.Ok)
        {
            StatusText.Text = locked.Error ?? "Could not lock the vault.";
            return;
        }
        LockCurrentSession(true, true);
        StatusText.Text = "Vault locked.";
    }

    /// <summary>
    /// Runs as async void, so the real close happens later through Close(). By then closeApproved
    /// is set, and the re-raised Closing event takes the fast path below.
    /// </summary>
    private async void AppWindow_Closing(AppWindow sender, AppWindowClosingEventArgs args)
    {
        // Closing during credential recovery is cancelled rather than deferred.
        if (credentialRecoveryInProgress)
        {
            args.Cancel = true;
            StatusText.Text = "Wait for credential recovery to finish before closing.";
            return;
        }
        // Fast path: a close that was already approved, or a window with no open session, shuts
        // down immediately without prompting.
        if (closeApproved || sessionId is not { } id)
        {
            PrepareForShutdown();
            return;
        }

        // Cancel is set before the first await, because the caller reads the event args as soon as
        // this handler yields.
        args.Cancel = true;
        // Further close requests while the prompt flow is running are cancelled silently instead
        // of opening a second dialog.
        if (closeDialogActive)
        {
            return;
        }

        // closeDialogActive is reset in finally, so any return or exception allows the next close
        // attempt.
        closeDialogActive = true;
        try
        {
            if (!await ConfirmLeaveItemEditorAsync() ||
                sessionId != id)
            {
                return;
            }

            var summary = PassaryCoreBridge.GetSessionSummary(id);
            if (!summary.Ok || summary.Summary is null)
            {
                StatusText.Text = summary.Error ?? "Could not check the vault before closing.";
                return;
            }

            // Clean vault: close directly. PrepareForShutdown locks the native session itself.
            if (!summary.Summary.Dirty)
            {
                closeApproved = true;
                PrepareForShutdown();
                Close();
                return;
            }

            var choice = await ShowCanonicalDialogAsync(
                "Save changes before closing?",
                "The current vault has encrypted changes that are not confirmed on disk.",
                "Save and close",
                "Cancel",
                "Close without saving",
                ContentDialogButton.Primary);
            // Checked again after the dialog await, in case the session changed while the dialog
            // was open.
            if (sessionId != id)
            {
                return;
            }

            if (choice == ContentDialogResult.None)
            {
                StatusText.Text = "Close canceled.";
                return;
            }
            if (choice == ContentDialogResult.Primary)
            {
                if (!await SaveCurrentVaultAsync(id, "Vault saved."))
                {
                    return;
                }
                // Saving awaits, so the session identity is checked once more before locking.
                if (sessionId != id)
                {
                    return;
                }

                // Locks without discarding after the save. If the native core refuses (the
                // fallback message covers changes that arrived during the save), the window stays
                // open so the user can save again.
                var locked = PassaryCoreBridge.TryLockSession(id, discardChanges: false);
                if (!locked.Ok)
                {
                    StatusText.Text = locked.Error ?? "New changes arrived while saving. Save again before closing.";
                    return;
                }
                LockCurrentSession(true, true);
            }
            else
            {
                // The "Close without saving" choice discards explicitly through the native lock.
                var locked = PassaryCoreBridge.TryLockSession(id, true);
                if (!locked.Ok)
                {
                    StatusText.Text = locked.Error ?? "Could not discard changes before closing.";
                    return;
                }
                LockCurrentSession(true, true);
            }

            // closeApproved is set before Close() so the Closing event raised by Close() skips the
            // prompt.
            closeApproved = true;
            PrepareForShutdown();
            Close();
        }
        catch (Exception ex)
        {
            // An exception leaves the window open with the message shown, because args.Cancel was
            // already set.
            StatusText.Text = "Could not close safely: " + ex.Message;
        }
        finally
        {
            closeDialogActive = false;
        }
    }

    // Invalidates async UI work and zeroizes native sessions before COM teardown.
    private void PrepareForShutdown()
    {
        // Guard makes teardown run once. The approved close path calls this method and then
        // Close(), which re-enters the Closing handler and calls it again.
        if (shutdownPrepared)
        {
            return;
        }
        shutdownPrepared = true;
        // Incrementing these counters lets async work that captured the earlier values detect that
        // it is stale.
        vaultSessionVersion++;
        breachCheckCancellation?.Cancel();
        importVersion++;
        DisposeAutomaticEncryptedSync();
        StopNativeExtensionBridge();
        nativeExtensionBridgeProtocol?.ClearUnlockedAuthorization();
        // The native session is locked without the dirty check used by the lock and close flows.
        // Clearing sessionId makes every pending sessionId != id check in this file fail.
        if (sessionId is { } id)
        {
            PassaryCoreBridge.LockSession(id);
            sessionId = null;
        }
        // Each keyfile buffer is zeroed in place before its reference is dropped, so the bytes do
        // not remain in an unreferenced array.
        ClearSensitiveBuffer(ref keyfileBytes);
        ClearSensitiveBuffer(ref changePasswordKeyfileBytes);
        ClearSensitiveBuffer(ref cryptoWizardKeyfileBytes);
        ClearSensitiveBuffer(ref pendingKeePassKeyfileBytes);
        ClearSensitiveBuffer(ref recoverySnapshotKeyfileBytes);
        ClearSensitiveBuffer(ref recoveryCredentialKeyfileBytes);
        pendingImportFile = null;
        // The clipboard is cleared and every timer stopped, so no tick handler runs against
        // torn-down state.
        TryClearClipboard();
        clipboardTimer?.Stop();
        autoLockTimer?.Stop();
        passwordAnalysisTimer?.Stop();
        statusToastTimer?.Stop();
        copyToastTimer?.Stop();
        saveStateTimer?.Stop();
        tagUndoTimer?.Stop();
        detailsTotpTimer?.Stop();
        totpSetupTimer?.Stop();
        resizeLayoutTimer.Stop();
        // The Changed handler is detached, so the root no longer calls back into this window.
        if (windowXamlRoot is not null)
        {
            windowXamlRoot.Changed -= WindowXamlRoot_Changed;
            windowXamlRoot = null;
        }
    }

    /// <summary>
    /// Zeroes the array with CryptographicOperations.ZeroMemory, then nulls the caller's field
    /// through ref. A null buffer is a no-op, so clearing the same field twice is harmless.
    /// </summary>
    private static void ClearSensitiveBuffer(ref byte[]? buffer)
    {
        if (buffer is not null)
        {
            CryptographicOperations.ZeroMemory(buffer);
            buffer = null;
        }
    }


    /// <summary>
    /// Builds one status line from the import counts. For example, label "CSV" with 12 items, 3
    /// folders, 1 duplicate, 0 conflicts and 2 skipped gives "CSV imported 12 items and 3 folders ·
    /// 1 duplicates · 0 conflicts · 2 skipped." Counts are not pluralized.
    /// </summary>
    private static string ImportStatus(string label, ImportSummary summary)
    {
        return $"{label} imported {summary.ImportedItems} items and {summary.ImportedFolders} folders · {summary.Duplicates} duplicates · {summary.Conflicts} conflicts · {summary.Skipped} skipped.";
    }

    /// <summary>
    /// Reloads items, folders, tags, recovery policy, device grants and settings in that order,
    /// rebinding each UI area as its data arrives. It then unlocks the shell and writes the status
    /// last. Each native read runs on the thread pool and is followed by a staleness check.
    /// </summary>
    private async Task RefreshVaultAsync(string status)
    {
        if (sessionId is not { } id)
        {
            return;
        }
        // Captured before any await, then compared at the end to decide whether this refresh may
        // clear recentActivityNeedsRefresh.
        var recentRevisionAtStart = recentActivityRevision;

        // Claim the vault gate before starting the serial Native Core calls.
        var refreshVersion = ++vaultRefreshVersion;
        // The version is incremented before waiting, so only the latest request does the full
        // work. For example, if refresh A (version 5) holds the gate while B (version 6) waits,
        // A's next check sees 6 and returns, and B then proceeds.
        await vaultRefreshGate.WaitAsync();
        try
        {
            // This early return, like every other one, still reaches the Release in finally.
            if (sessionId != id || refreshVersion != vaultRefreshVersion)
            {
                return;
            }

            // Task.Run keeps the native read off the UI thread, and the continuation resumes on
            // the UI context to touch controls.
            var envelope = await Task.Run(() => PassaryCoreBridge.AllItemSummaries(id));
            if (sessionId != id || refreshVersion != vaultRefreshVersion)
            {
                return;
            }
            // A failed read leaves the previously bound lists untouched, and every later step,
            // including SetShellLocked(false), is skipped.
            if (!envelope.Ok)
            {
                StatusText.Text = envelope.Error ?? "Could not refresh vault items.";
                return;
            }

            // A null item list counts as an empty vault. Items are split on DeletedAt: null means
            // active, any value means in Trash.
            var allItems = envelope.Items ?? Array.Empty<ItemSummary>();
            activeVaultItems = [.. allItems.Where(item => item.DeletedAt is null)];
            var activeItems = activeVaultItems;
            var trashItems = allItems.Where(item => item.DeletedAt is not null).ToArray();
            foreach (var item in activeItems.Concat(trashItems))
            {
                // Keep browsing density as a presentation setting. It must not
                // change the folder/type/favorite item the row represents.
                item.CompactDisplay = compactRowDensity;
            }
            // The snapshot's revision is only known after the Native Core read
            // commits. Apply the table-width marker after that read, not to the
            // optimistic editor-save row shown before persistence finished.
            ApplyResponsiveEntriesTableToItems(activeItems);
            ApplyResponsiveEntriesTableToItems(trashItems);
            trashedItems = trashItems;
            RecoveryTrashList.ItemsSource = trashedItems;
            RecoveryTrashEmptyText.Visibility = trashedItems.Length == 0
                ? Visibility.Visible
                : Visibility.Collapsed;

            // The history list holds active items with HistoryCount above zero, sorted descending
            // by ordinal comparison of the UpdatedAt strings rather than by parsed dates.
            var recoveryHistoryItems = activeItems
                .Where(item => item.HistoryCount > 0)
                .OrderByDescending(item => item.UpdatedAt, StringComparer.Ordinal)
                .ToArray();
            RecoveryHistoryItemsList.ItemsSource = recoveryHistoryItems;
            RecoveryHistoryEmptyText.Visibility = recoveryHistoryItems.Length == 0
                ? Visibility.Visible
                : Visibility.Collapsed;
            // items holds the collection the entries list filters, chosen by whether the Trash
            // filter is active.
            items = activeFilter == "trash" ? trashItems : activeItems;
            // Establish the loaded-vault query scope before the Folders call.
            // Its first await can otherwise render every active item during that
            // gap; a later bounded FTS match pass (including an exact empty
            // result for the same revision) always owns the published rows.
            await RefreshEntrySearchMatchesAsync(debounce: false);

            var folderEnvelope = await Task.Run(() => PassaryCoreBridge.FolderSummaries(id));
            if (sessionId != id || refreshVersion != vaultRefreshVersion)
            {
                return;
            }
            if (!folderEnvelope.Ok)
            {
                StatusText.Text = folderEnvelope.Error ?? "Could not refresh vault folders.";
                return;
            }

            // Folder routing belongs to the loaded active snapshot. Retaining
            // both collections keeps this aggregation independent of whether
            // Trash is currently selected.
            var collectionIndex = ItemCollectionIndex.Build(activeItems);
            // Folders are flattened into display order, and each copy gets its ItemCount from the
            // active-item index.
            folders = FlattenFolders(
                    folderEnvelope.Folders ?? Array.Empty<FolderSummary>())
                .Select(folder => folder with
                {
                    ItemCount = collectionIndex.FolderCount(folder.Id)
                })
                .ToArray();
            // Loaded folder metadata must not overwrite an unsaved text-only edit.
            // Metadata controls still rebind immediately because their options and
            // selections can change independently of editor draft truth.
            var editorFolderId = SelectedEditorFolderId();
            FolderCombo.ItemsSource = EditorFolderOptions();
            FolderCombo.SelectedItem = folders.FirstOrDefault(folder => folder.Id == editorFolderId)
                ?? EditorRootFolder;
            BulkFolderCombo.ItemsSource = folders;
            BulkFolderList.ItemsSource = folders;
            ParentFolderCombo.ItemsSource = folders;
            RefreshSidebarFolderList();
            RefreshFolderManagementView();

            var tagEnvelope = await Task.Run(() => PassaryCoreBridge.TagSummaries(id));
            if (sessionId != id || refreshVersion != vaultRefreshVersion)
            {
                return;
            }
            if (!tagEnvelope.Ok)
            {
                StatusText.Text = tagEnvelope.Error ?? "Could not refresh vault tags.";
                return;
            }
            tags = tagEnvelope.Tags ?? Array.Empty<TagSummary>();
            var usedSidebarTags = tags.Where(static tag => tag.ItemCount > 0).ToArray();
            var unusedSidebarTags = tags.Where(static tag => tag.ItemCount == 0).ToArray();
            // The flag is raised while ItemsSource and SelectedItem change, so tag selection
            // handlers can tell programmatic changes from user clicks.
            updatingSidebarTagUi = true;
            SidebarTagList.ItemsSource = usedSidebarTags;
            SidebarUnusedTagList.ItemsSource = unusedSidebarTags;
            // The active tag is reselected by ordinal name match among used tags only. An active
            // tag whose count dropped to zero ends up with no selection.
            SidebarTagList.SelectedItem = activeTag is null
                ? null
                : usedSidebarTags.FirstOrDefault(tag => tag.Name.Equals(activeTag, StringComparison.Ordinal));
            updatingSidebarTagUi = false;
            UnusedTagsLabelText.Text = $"UNUSED TAGS ({unusedSidebarTags.Length})";
            UnusedTagsButton.Visibility = unusedSidebarTags.Length > 0
                ? Visibility.Visible
                : Visibility.Collapsed;
            // When no unused tags remain, the unused list is collapsed and its chevron reset, so
            // it does not reappear already expanded.
            if (unusedSidebarTags.Length == 0)
            {
                SidebarUnusedTagList.Visibility = Visibility.Collapsed;
                UnusedTagsChevron.Glyph = "\uE76C";
            }
            UpdateSuggestedTags();
            RefreshTagManagementView();

            VaultItemCountText.Text = activeItems.Length.ToString();
            VaultTrashItemCountText.Text = $"{trashItems.Length} in Trash";
            VaultTrashItemCountText.Visibility = trashItems.Length > 0
                ? Visibility.Visible
                : Visibility.Collapsed;
            VaultFolderCountText.Text = folders.Length.ToString();
            FavoriteCountText.Text = collectionIndex.FavoriteCount
                .ToString(CultureInfo.InvariantCulture);
            RecentCountText.Text = collectionIndex.RecentCount
                .ToString(CultureInfo.InvariantCulture);
            TrashCountText.Text = trashItems.Length.ToString();
            // One collection is built per catalog type, in ItemTypeProfile.Types order, with its
            // count from the index. Types with zero items are included.
            var activeItemTypes = ItemTypeProfile.Types.Select(type =>
                    new ItemTypeCollection(
                        type,
                        ItemTypeProfile.LabelFor(type),
                        ItemTypeProfile.NativeGlyphFor(type),
                        collectionIndex.TypeCount(type)))
                .ToArray();
            // The bound collections are read back from the list. A null or differently typed
            // ItemsSource yields an empty array, which forces a rebind below.
            var currentCollections =
                (SidebarCollectionList.ItemsSource as IEnumerable<ItemTypeCollection>)?.ToArray()
                ?? Array.Empty<ItemTypeCollection>();
            // Selector.Sync deliberately preserves a same-key replacement row,
            // including stale counts/colors. Verify the rendered collection
            // identities first and rebind only on an actual vault-refresh
            // change. Clear the marker in finally: the delegate path does not
            // always reproduce the current object for an equal key (for example
            // when the persisted last-used type is outside the v1 catalog), so
            // SelectionChanged cannot be required to clear it.
            updatingCollectionUi = true;
            try
            {
                // SequenceEqual uses ItemTypeCollection equality, so the list is rebound only when
                // some type's label, glyph or count actually differs.
                if (!currentCollections.SequenceEqual(activeItemTypes))
                {
                    SidebarCollectionList.ItemsSource = activeItemTypes;
                    currentCollections = activeItemTypes;
                }

                var selectedCollection = activeItemType is null
                    ? null
                    : currentCollections.FirstOrDefault(collection =>
                        collection.Type == activeItemType);
                // Selection is assigned only when it differs, which avoids a redundant
                // SelectionChanged.
                if (!Equals(SidebarCollectionList.SelectedItem, selectedCollection))
                {
                    SidebarCollectionList.SelectedItem = selectedCollection;
                }
            }
            finally
            {
                updatingCollectionUi = false;
            }

            var recoveryPolicyEnvelope = await Task.Run(
                () => PassaryCoreBridge.GetRecoveryPolicy(id));
            if (sessionId != id || refreshVersion != vaultRefreshVersion)
            {
                return;
            }
            // A failed policy read is not reported. The earlier recoveryPolicy and box texts stay,
            // and the policy buttons below are enabled only if some policy has been loaded.
            if (recoveryPolicyEnvelope.Ok &&
                recoveryPolicyEnvelope.Item is { } policy)
            {
                recoveryPolicy = policy;
                TrashRetentionDaysBox.Text = policy.TrashRetentionDays.ToString();
                SnapshotIntervalHoursBox.Text = policy.AutomaticSnapshotIntervalHours.ToString();
                SnapshotRetentionDaysBox.Text = policy.AutomaticSnapshotRetentionDays.ToString();
                MaximumSnapshotsBox.Text = policy.MaxAutomaticSnapshots.ToString();
                RestoreVerificationDaysBox.Text = policy.RestoreVerificationIntervalDays.ToString();
            }

            var devicesEnvelope = await Task.Run(() => PassaryCoreBridge.DeviceGrants(id));
            if (sessionId != id || refreshVersion != vaultRefreshVersion)
            {
                return;
            }
            // A failed device-grant read shows an empty list and writes no status.
            var devices = devicesEnvelope.Ok
                ? devicesEnvelope.Devices ?? Array.Empty<DeviceGrantSummary>()
                : Array.Empty<DeviceGrantSummary>();
            EnrolledDevicesList.ItemsSource = devices.Select(device =>
                    new DeviceGrantViewModel(
                        device,
                        new ResponsiveSettingsListRowLayout(settingsStackListRows)))
                .ToArray();

            var settingsEnvelope = await Task.Run(() => PassaryCoreBridge.VaultSettings(id));
            if (sessionId != id || refreshVersion != vaultRefreshVersion)
            {
                return;
            }
            // Pairings are read only from a successful settings envelope; otherwise the list is
            // empty.
            var pairings = settingsEnvelope.Ok && settingsEnvelope.Settings is not null
                ? ReadExtensionPairings(settingsEnvelope.Settings)
                : Array.Empty<BrowserExtensionPairing>();
            ExtensionPairingsList.ItemsSource = pairings.Select(pairing =>
                    new BrowserExtensionPairingViewModel(
                        pairing,
                        new ResponsiveSettingsListRowLayout(settingsStackListRows)))
                .ToArray();
            // The badge text and both brushes switch between two fixed states depending on whether
            // any pairing exists.
            ExtensionPairingStatusText.Text = pairings.Length == 0 ? "Required" : "Paired";
            ExtensionPairingStatusBadge.Background = new SolidColorBrush(pairings.Length == 0
                ? Color.FromArgb(0x1A, 0xF5, 0x9E, 0x0B)
                : Color.FromArgb(0x1A, 0x10, 0xB9, 0x81));
            ExtensionPairingStatusText.Foreground = new SolidColorBrush(pairings.Length == 0
                ? Color.FromArgb(0xFF, 0xFC, 0xD3, 0x4D)
                : Color.FromArgb(0xFF, 0x34, 0xD3, 0x99));
            ExtensionPairingSummaryCard.Visibility = pairings.Length == 0
                ? Visibility.Collapsed
                : Visibility.Visible;
            // The summary is singular for exactly one pairing. Its zero-pairing text is never
            // seen, because the card is collapsed in that case.
            ExtensionPairingSummaryText.Text = pairings.Length == 1
                ? "1 browser installation is paired."
                : $"{pairings.Length} browser installations are paired.";
            // Sync adapters receive null when the settings read failed.
            RefreshSyncAdapters(settingsEnvelope.Ok ? settingsEnvelope.Settings : null);
            AutoLockNoticeCard.Visibility = Visibility.Collapsed;

            // The shell unlocks only after every required read succeeded; the optional reads above
            // either succeeded or were tolerated.
            SetShellLocked(false);
            // Opening a backup is not the same operation as persisting edits to
            // the loaded vault. Its display label and file identity must reset.
            VaultInfoText.Text = vaultPath is null ? "Unsaved vault" : Path.GetFileName(vaultPath);
            // The status text picks the save indicator. Any message containing "saved" in any
            // case, such as "Vault saved.", shows the just-saved state; anything else shows the
            // saved-file state.
            if (status.Contains("saved", StringComparison.OrdinalIgnoreCase))
            {
                ShowJustSavedState();
            }
            else
            {
                ShowSavedFileState();
            }
            ApplyEntryFilter();
            UpdateCollectionUi();
            // A newer tag/item mutation retained the shared marker and queued its
            // own refresh. Do not let this older snapshot clear that durable
            // coalescing flag before the newer refresh runs.
            if (recentRevisionAtStart == recentActivityRevision)
            {
                // For example, a revision of 7 at the start and 8 now leaves the flag set for the
                // newer refresh.
                recentActivityNeedsRefresh = false;
            }
            RekeyButton.IsEnabled = true;
            UpdateKeyfileButtons();
            ReencryptButton.IsEnabled = true;
            UpdateEditorSaveButton();
            // New items cannot be created while the Trash filter is active, and the menu entry
            // mirrors the button.
            NewItemButton.IsEnabled = activeFilter != "trash";
            NewEntryMenuItem.IsEnabled = NewItemButton.IsEnabled;
            GeneratePasswordButton.IsEnabled = true;
            OpenGeneratorButton.IsEnabled = true;
            SelectImportFileButton.IsEnabled = true;
            UpdateImportActionState();
            AddFolderButton.IsEnabled = true;
            ChooseBackupFolderButton.IsEnabled = true;
            SaveRecoveryPolicyButton.IsEnabled = recoveryPolicy is not null;
            ApplyTrashRetentionButton.IsEnabled = recoveryPolicy is not null;
            AddSelectedFolderSyncButton.IsEnabled = syncBusyId is null;
            ReviewDeviceEnrollmentButton.IsEnabled =
                !string.IsNullOrWhiteSpace(DeviceEnrollmentCodeBox.Text);
            PairExtensionButton.IsEnabled =
                !string.IsNullOrWhiteSpace(ExtensionPairingCodeBox.Password);
            RemoveAllExtensionPairingsButton.IsEnabled = pairings.Length > 0;
            RemoveAllExtensionPairingsButton.Visibility = pairings.Length > 0
                ? Visibility.Visible
                : Visibility.Collapsed;
            // Rename and delete need exactly one selected row; merge needs two or more tags.
            RenameFolderButton.IsEnabled = ManageFolderList.SelectedItems.Count == 1;
            DeleteFolderButton.IsEnabled = ManageFolderList.SelectedItems.Count == 1;
            RenameTagButton.IsEnabled = ManageTagList.SelectedItems.Count == 1;
            DeleteTagButton.IsEnabled = ManageTagList.SelectedItems.Count == 1;
            MergeTagsButton.IsEnabled = ManageTagList.SelectedItems.Count > 1;
            UpdateBulkActionState();
            ClearFolderButton.IsEnabled = SelectedEditorFolderId() is not null;
            UpdateRecoveryUi();
            // Device-unlock UI and metrics both await, so staleness is checked after each before
            // the final status is written.
            await UpdateDeviceUnlockUiAsync();
            if (sessionId != id || refreshVersion != vaultRefreshVersion)
            {
                return;
            }
            await RefreshMetricsAsync();
            if (sessionId != id || refreshVersion != vaultRefreshVersion)
            {
                return;
            }
            // The status is written last, so it appears only after a refresh that ran to
            // completion.
            StatusText.Text = status;
        }
        finally
        {
            // Releasing in finally frees the gate for the next queued refresh after any return or
            // exception.
            vaultRefreshGate.Release();
        }
    }

    /// <summary>
    /// Produces depth-first display order: root folders (ParentId null) sorted by name in the
    /// current culture, each followed by its descendants one depth deeper. For example, folders A,
    /// B (child of A) and C give A at 0, B at 1, C at 0.
    /// </summary>
    private static FolderSummary[] FlattenFolders(FolderSummary[] source)
    {
        var result = new List<FolderSummary>();
        // Track folders that have already been laid out to stop infinite walks
        // on corrupt parent_id cycles before the native indent cap is reached.
        var visited = new HashSet<string>(StringComparer.Ordinal);
        // Each call scans the whole source, so the work grows roughly with the square of the
        // folder count.
        void AddChildrenOf(string? parentId, int depth)
        {
            foreach (var folder in source.Where(folder => folder.ParentId == parentId)
                .OrderBy(folder => folder.Name, StringComparer.CurrentCulture))
            {
                // A folder already placed is skipped, which cuts a parent cycle at its second
                // visit.
                if (!visited.Add(folder.Id))
                {
                    continue;
                }
                // HasChildren is true when any folder names this one as its parent, even a child
                // that is later skipped as already visited.
                result.Add(folder with
                {
                    DisplayName = folder.Name,
                    Depth = depth,
                    HasChildren = source.Any(candidate =>
                        candidate.ParentId == folder.Id)
                });
                AddChildrenOf(folder.Id, depth + 1);
            }
        }
        AddChildrenOf(null, 0);
        // Folders not reached from a root, because their parent is missing or part of a cycle, are
        // appended at depth 0 with their children at depth 1. For example, X and Y that are each
        // other's parent are both unreached; X is placed at 0 and Y under it at 1.
        foreach (var orphan in source.Where(folder => !visited.Contains(folder.Id))
            .OrderBy(folder => folder.Name, StringComparer.CurrentCulture))
        {
            // OrderBy buffers the filtered folders when this loop starts, so an orphan placed
            // under an earlier orphan still appears here and must be skipped.
            if (!visited.Add(orphan.Id))
            {
                continue;
            }
            result.Add(orphan with
            {
                DisplayName = orphan.Name,
                Depth = 0,
                HasChildren = source.Any(candidate => candidate.ParentId == orphan.Id)
            });
            AddChildrenOf(orphan.Id, 1);
        }
        return result.ToArray();
    }
}
