/*
 * Ends an unlocked vault session and returns the window to its locked shell. It also keeps the
 * saved/unsaved indicator in the top bar current. LockCurrentSession stops background work and
 * asks the native core to lock the session. It then wipes keyfile bytes, empties every cached
 * collection and the controls bound to them, resets the editor through ClearEditor, and finally
 * calls SetShellLocked(true). The save-state methods share lastSavedAt and the lazily created
 * saveStateTimer. ShowJustSavedState, ShowSavedFileState and ShowSavedTimestamp first defer to
 * TryShowUnsavedState, so a dirty session shows the amber unsaved label instead of a saved time.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.Graphics;
using Windows.Security.Credentials.UI;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using Windows.UI;
using WinRT.Interop;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using ZXing;
using ZXing.Common;
using ZXing.QrCode;
using ZXing.Rendering;

namespace WelleZo;

public sealed partial class MainWindow
{
    /// <summary>
    /// Resets the item editor to a blank form for initialType. updatingEditorFields stays true for
    /// every control reset in the try block and is cleared in finally even if a step throws. The
    /// three Update calls after it run only once the flag is false, so they see the finished blank
    /// state rather than each intermediate edit.
    /// </summary>
    private void ClearEditor(string initialType = "login")
    {
        updatingEditorFields = true;
        try
        {
            TotpSetupOverlay.Visibility = Visibility.Collapsed;
            ResetTotpSetup();
            selectedItem = null;
            NameBox.Text = "";
            ItemTypeCombo.SelectedValue = initialType;
            UsernameBox.Text = "";
            ItemPasswordBox.Password = "";
            PopulateUrlEditor(Array.Empty<VaultUrlEditorItem>());
            PopulateCustomFieldEditor(Array.Empty<VaultCustomFieldEditorItem>(), initialType, Array.Empty<string>());
            ClearTypedEditorFields();
            SetSshPrivateKeyRevealed(true);
            SetEditorTags(Array.Empty<string>());
            FolderCombo.SelectedItem = EditorRootFolder;
            PopulateTotpEditor(Array.Empty<VaultTotpEditorItem>());
            TotpCodeText.Text = "";
            NotesBox.Text = "";
            ExpiresPicker.Date = null;
            ReminderPicker.Date = null;
            // Both time pickers default to the current hour and minute with seconds dropped, so
            // 14:37:52 becomes 14:37:00. The date pickers stay null, so no expiry or reminder is
            // actually set.
            var now = DateTimeOffset.Now;
            ExpiresTimePicker.Time = new TimeSpan(now.Hour, now.Minute, 0);
            ReminderTimePicker.Time = new TimeSpan(now.Hour, now.Minute, 0);
            UpdateEditorScheduleDisplay();
            PopulateRelatedItemEditor(null, Array.Empty<string>());
            EditorAttachmentsList.ItemsSource = Array.Empty<AttachmentSummary>();
            EditorAttachmentsList.Visibility = Visibility.Collapsed;
            EditorAttachmentsEmptyState.Visibility = Visibility.Collapsed;
            // The blank entry has no saved item yet, so attachments stay disabled and the help
            // text says why.
            AddAttachmentButton.IsEnabled = false;
            AttachmentHelpText.Text = "Save this entry before adding attachments.";
            FavoriteBox.IsChecked = false;
            PasswordStrengthPanel.Visibility = Visibility.Collapsed;
            PasswordReuseWarning.Visibility = Visibility.Collapsed;
            InlineFolderNameBox.Text = "";
            InlineFolderPanel.Visibility = Visibility.Collapsed;
            FolderSelectionPanel.Visibility = Visibility.Visible;
            DeleteItemButton.IsEnabled = false;
            CopyPasswordButton.IsEnabled = false;
            ShowTotpButton.IsEnabled = false;
            ClearFolderButton.IsEnabled = false;
        }
        finally { updatingEditorFields = false; }
        UpdateEditorProfile();
        UpdateEditorSaveButton();
        UpdateEditorPreview();
    }

    /// <summary>
    /// clearVaultPath false keeps vaultPath, which makes the locked shell show the credential panel
    /// instead of the vault manager. clearKeyfile false keeps the keyfile bytes, so the download
    /// and clear keyfile buttons stay enabled. nativeAlreadyLocked skips the native LockSession
    /// call when the core has already locked this session.
    /// </summary>
    private void LockCurrentSession(bool clearVaultPath = true, bool clearKeyfile = true, bool nativeAlreadyLocked = false)
    {
        // The counter is incremented before any teardown, so every later session starts from a
        // different value.
        vaultSessionVersion++;
        breachCheckCancellation?.Cancel();
        PauseAutomaticEncryptedSync();
        nativeExtensionBridgeProtocol?.ClearUnlockedAuthorization();
        // The native lock runs only when a session id exists. The id and the related vault fields
        // below are cleared in every case.
        if (sessionId is { } id)
        {
            if (!nativeAlreadyLocked)
                PassaryCoreBridge.LockSession(id);
        }
        sessionId = null;
        currentVaultId = null;
        vaultDiskFingerprint = null;
        recoveryPolicy = null;
        // Replaces the recovery state with one whose eleven fields are all null.
        recoveryState = new WindowsRecoveryState(null, null, null, null, null, null, null, null, null, null, null);
        RecoverySnapshotPasswordBox.Password = "";
        ClearRecoverySnapshotKeyfile(false);
        UpdateRecoverySnapshotCredentialUi();
        RecoveryCredentialPasswordBox.Password = "";
        ClearRecoveryCredentialKeyfile(false);
        UpdateRecoveryCredentialUi();
        AdvancedCryptoDetailsPanel.Visibility = Visibility.Collapsed;
        AdvancedCryptoChevron.Glyph = "\uE70D";
        if (clearVaultPath) vaultPath = null;
        if (clearKeyfile)
        {
            // Overwrites the keyfile buffer with zeros in place before dropping the reference, so
            // the key bytes do not sit in the discarded array.
            if (keyfileBytes is not null) CryptographicOperations.ZeroMemory(keyfileBytes);
            keyfileBytes = null; keyfileName = null; keyfileFingerprint = null;
            generatedKeyfileNeedsBackup = false;
        }
        // The chained assignment empties the unlock, current, new and confirm password boxes in
        // one statement.
        PasswordBox.Password = CurrentPasswordBox.Password = NewPasswordBox.Password = ConfirmNewPasswordBox.Password = ""; ClearChangePasswordKeyfile();
        KeePassPasswordBox.Password = "";
        ClearPendingImportState();
        // The clipboard is cleared first, then the clipboard timer is stopped, along with the
        // auto-lock, analysis, tag-undo and TOTP timers.
        TryClearClipboard();
        clipboardTimer?.Stop();
        autoLockTimer?.Stop();
        passwordAnalysisTimer?.Stop();
        tagUndoTimer?.Stop();
        detailsTotpTimer?.Stop();
        // Every cached collection is swapped for an empty array, and the lists below are then
        // rebound to those same empty arrays.
        items = Array.Empty<ItemSummary>();
        activeVaultItems = Array.Empty<ItemSummary>();
        trashedItems = Array.Empty<ItemSummary>();
        visibleEntryItems = Array.Empty<ItemSummary>();
        folders = Array.Empty<FolderSummary>();
        tags = Array.Empty<TagSummary>();
        pendingDeviceEnrollmentReview = null;
        compromisedPasswordCounts.Clear();
        securityIssues = Array.Empty<SecurityIssue>();
        masterPasswordAssessment = null;
        detailsItem = null;
        ClearNoteWorkspace();
        generatedPassword = null;
        ItemsList.ItemsSource = items;
        TypedItemsList.ItemsSource = items;
        NoteWorkspaceItemsList.ItemsSource = items;
        RecoveryTrashList.ItemsSource = trashedItems;
        RecoveryTrashEmptyText.Visibility = Visibility.Visible;
        RecoveryHistoryItemsList.ItemsSource = Array.Empty<ItemSummary>();
        RecoveryHistoryEmptyText.Visibility = Visibility.Visible;
        RecoverySnapshotsList.ItemsSource = Array.Empty<RecoverySnapshotSummary>();
        RecoverySnapshotsEmptyText.Visibility = Visibility.Visible;
        SidebarFolderList.ItemsSource = folders;
        ManageFolderList.ItemsSource = folders;
        SidebarTagList.ItemsSource = tags;
        SidebarUnusedTagList.ItemsSource = tags;
        SidebarCollectionList.ItemsSource = Array.Empty<ItemTypeCollection>();
        EnrolledDevicesList.ItemsSource = Array.Empty<DeviceGrantViewModel>();
        ExtensionPairingsList.ItemsSource = Array.Empty<BrowserExtensionPairingViewModel>();
        ClearSyncUi();
        ManageTagList.ItemsSource = tags;
        // FolderCombo is given fresh options here, before ClearEditor selects EditorRootFolder in
        // it.
        FolderCombo.ItemsSource = EditorFolderOptions();
        BulkFolderCombo.ItemsSource = folders;
        BulkFolderList.ItemsSource = folders;
        ParentFolderCombo.ItemsSource = folders;
        GeneratedPasswordBox.Text = "";
        // The editor reset comes after the item and folder data are emptied, so its preview and
        // profile refresh see no session data.
        ClearEditor();
        RekeyButton.IsEnabled = false;
        ApplyKeyfileButton.IsEnabled = false;
        RemoveKeyfileButton.IsEnabled = false;
        ReencryptButton.IsEnabled = false;
        EnableWindowsHelloButton.IsEnabled = false;
        EnableWindowsHelloButton.Visibility = Visibility.Visible;
        RefreshWindowsHelloButton.IsEnabled = false;
        RefreshWindowsHelloButton.Visibility = Visibility.Collapsed;
        DisableWindowsHelloButton.IsEnabled = false;
        DisableWindowsHelloButton.Visibility = Visibility.Collapsed;
        SetWindowsHelloStatusBadge("UNAVAILABLE", Color.FromArgb(0xFF, 0x94, 0xA3, 0xB8));
        WindowsHelloStatusText.Text = "Device unlock status is unavailable.";
        BreachCheckConsentBox.IsChecked = false;
        BreachCheckStatusText.Text = "";
        RunBreachCheckButton.IsEnabled = false;
        DeviceEnrollmentCodeBox.Text = "";
        DeviceEnrollmentReviewPanel.Visibility = Visibility.Collapsed;
        ReviewDeviceEnrollmentButton.IsEnabled = false;
        ApproveDeviceEnrollmentButton.IsEnabled = false;
        ExtensionPairingCodeBox.Password = "";
        ExtensionPairingStatusText.Text = "Required";
        ExtensionPairingStatusBadge.Background = new SolidColorBrush(Color.FromArgb(0x1A, 0xF5, 0x9E, 0x0B));
        ExtensionPairingStatusText.Foreground = new SolidColorBrush(Color.FromArgb(0xFF, 0xFC, 0xD3, 0x4D));
        ExtensionPairingSummaryCard.Visibility = Visibility.Collapsed;
        ExtensionPairingSummaryText.Text = "";
        PairExtensionButton.IsEnabled = false;
        RemoveAllExtensionPairingsButton.IsEnabled = false;
        RemoveAllExtensionPairingsButton.Visibility = Visibility.Collapsed;
        // These two buttons reflect whether the keyfile survived, which is only when clearKeyfile
        // was false.
        DownloadKeyfileButton.IsEnabled = keyfileBytes is not null;
        ClearKeyfileButton.IsEnabled = keyfileBytes is not null;
        SaveItemButton.IsEnabled = false;
        NewItemButton.IsEnabled = false; GeneratePasswordButton.IsEnabled = false; OpenGeneratorButton.IsEnabled = false; CopyGeneratedPasswordButton.IsEnabled = false; UseGeneratedPasswordButton.IsEnabled = false;
        SelectImportFileButton.IsEnabled = false; RunImportButton.IsEnabled = false;
        ChooseBackupFolderButton.IsEnabled = false; CreateRecoverySnapshotButton.IsEnabled = false;
        VerifyRecoverySnapshotButton.IsEnabled = false; CreateRecoveryKitButton.IsEnabled = false;
        ExportPendingLockedRecoveryButton.IsEnabled = false;
        ExportPendingLockedRecoveryButton.Visibility = Visibility.Collapsed;
        ForgetBackupFolderButton.IsEnabled = false;
        RestoreCredentialRecoveryButton.IsEnabled = false;
        SaveRecoveryPolicyButton.IsEnabled = false;
        ApplyTrashRetentionButton.IsEnabled = false;
        AddSelectedFolderSyncButton.IsEnabled = false;
        AddFolderButton.IsEnabled = DeleteFolderButton.IsEnabled = RenameFolderButton.IsEnabled = false;
        RenameTagButton.IsEnabled = DeleteTagButton.IsEnabled = MergeTagsButton.IsEnabled = false;
        BulkFavoriteButton.IsEnabled = BulkUnfavoriteButton.IsEnabled = BulkMoveButton.IsEnabled = BulkAddTagButton.IsEnabled = BulkRemoveTagButton.IsEnabled = BulkDeleteButton.IsEnabled = false;
        BulkFolderCombo.SelectedItem = null;
        ParentFolderCombo.SelectedItem = null;
        ResetBulkTags();
        FolderNameBox.Text = ""; FolderMergeTargetBox.Text = ""; FolderIconBox.Text = ""; OldTagBox.Text = ""; NewTagBox.Text = ""; DeleteTagBox.Text = "";
        MergeTagsBox.Text = ""; MergeTargetBox.Text = ""; CreateTagBox.Text = ""; TagIconBox.Text = ""; TagAliasesBox.Text = ""; TagDeprecatedBox.IsChecked = false;
        TagUndoToast.Visibility = Visibility.Collapsed;
        ResetSecurityCenterUi();
        DetailsTotpList.ItemsSource = Array.Empty<TotpSummary>();
        DetailsTagsList.ItemsSource = Array.Empty<EntryTagChip>();
        DetailsHistoryList.ItemsSource = Array.Empty<PasswordHistoryItem>();
        DetailsItemHistoryList.ItemsSource = Array.Empty<ItemVersionSummary>();
        DetailsAttachmentsList.ItemsSource = Array.Empty<AttachmentSummary>();
        DetailsTypedFieldsList.ItemsSource = Array.Empty<VaultCustomFieldEditorItem>();
        DetailsUrlsList.ItemsSource = Array.Empty<VaultUrlEditorItem>();
        DetailsLegacyUrlList.ItemsSource = Array.Empty<VaultUrlEditorItem>();
        DetailsCustomFieldsList.ItemsSource = Array.Empty<VaultCustomFieldEditorItem>();
        DetailsCustomFieldsPanel.Visibility = Visibility.Collapsed;
        DetailsRelatedItemsList.ItemsSource = Array.Empty<RelatedItemOption>();
        DetailsRelatedItemsPanel.Visibility = Visibility.Collapsed;
        BackupHealthText.Text = "Unconfigured";
        RecoveryHealthMessageText.Text = "No encrypted recovery snapshot is available yet.";
        SetRecoveryHealthAppearance("unconfigured");
        BackupDestinationText.Text = "No user-selected folder is configured.";
        CredentialRecoveryText.Text = "No previous credential envelope is available.";
        VaultItemCountText.Text = "0";
        VaultTrashItemCountText.Text = "";
        VaultTrashItemCountText.Visibility = Visibility.Collapsed;
        VaultFolderCountText.Text = "0";
        TrashCountText.Text = "0";
        activeFilter = "all";
        activeFolderId = null;
        activeTag = null;
        activeItemType = null;
        SearchBox.Text = "";
        CloseDrawers();
        CloseSidebarRenameOverlay();
        CloseTagIconPicker();
        CloseCryptoWizard();
        // An open canonical dialog is completed with ContentDialogResult.None instead of being
        // left visible over the locked shell.
        if (CanonicalDialogOverlay.Visibility == Visibility.Visible) CompleteCanonicalDialog(ContentDialogResult.None);
        DeleteConfirmOverlay.Visibility = Visibility.Collapsed;
        ItemTypePickerOverlay.Visibility = Visibility.Collapsed;
        pendingDeleteAction = null;
        // The shell switches to its locked layout only after all state above has been cleared. The
        // keyfile buttons are then refreshed for the locked state.
        SetShellLocked(true);
        UpdateKeyfileButtons();
    }

    /// <summary>
    /// Asks the core for the active session's keyfile fingerprint and copies it. Nothing happens
    /// without a session. A failed or blank result shows the core's error, or a fallback message
    /// when the core gives none.
    /// </summary>
    private void CopyKeyfileFingerprintButton_Click(object sender, RoutedEventArgs e)
    {
        if (sessionId is not { } session)
            return;
        var result = PassaryCoreBridge.SessionKeyfileFingerprint(session);
        if (!result.Ok || string.IsNullOrWhiteSpace(result.Fingerprint))
        {
            StatusText.Text = result.Error ?? "The active keyfile fingerprint is unavailable.";
            return;
        }
        CopyToClipboard(result.Fingerprint, "Keyfile fingerprint", 30);
    }

    /// <summary>
    /// Shows an emerald "Saved just now" label, which turns into a timestamp after two seconds,
    /// unless the session still has unsaved work. Removing the Tick handler before adding it keeps
    /// repeated saves from attaching duplicate handlers. Stop then Start restarts the two-second
    /// window on each save.
    /// </summary>
    private void ShowJustSavedState()
    {
        if (TryShowUnsavedState())
            return;

        lastSavedAt = DateTimeOffset.Now;
        SaveStateIndicator.Visibility = SaveStateText.Visibility = Visibility.Visible;
        SaveStateIndicator.Fill = new SolidColorBrush(Color.FromArgb(255, 16, 185, 129));
        SaveStateText.Foreground = (Brush)RootShell.Resources["Emerald"]; SaveStateText.Text = "Saved just now";
        // The timer is created once on first use and reused afterwards.
        saveStateTimer ??= new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        saveStateTimer.Tick -= SaveStateTimer_Tick; saveStateTimer.Stop();
        saveStateTimer.Tick += SaveStateTimer_Tick; saveStateTimer.Start();
    }

    /// <summary>
    /// Shows the vault file's last write time as the saved time. The pending timer is stopped first
    /// so a leftover tick cannot overwrite this result. Without a path or an existing file, the
    /// indicator is hidden and lastSavedAt is cleared.
    /// </summary>
    private void ShowSavedFileState()
    {
        saveStateTimer?.Stop();
        if (TryShowUnsavedState())
            return;
        if (vaultPath is null || !File.Exists(vaultPath))
        {
            lastSavedAt = null;
            SaveStateIndicator.Visibility = SaveStateText.Visibility = Visibility.Collapsed;
            return;
        }
        // File.GetLastWriteTime returns a local DateTime, which converts implicitly to a
        // DateTimeOffset with the local offset.
        lastSavedAt = File.GetLastWriteTime(vaultPath);
        ShowSavedTimestamp();
    }

    /// <summary>
    /// The timer is one-shot: it stops itself and replaces "Saved just now" with the timestamp
    /// form.
    /// </summary>
    private void SaveStateTimer_Tick(object? sender, object e)
    {
        saveStateTimer?.Stop();
        ShowSavedTimestamp();
    }

    /// <summary>
    /// Shows "Saved" with the hour and minute of lastSavedAt in muted colours, or hides the
    /// indicator when no save time is known.
    /// </summary>
    private void ShowSavedTimestamp()
    {
        if (TryShowUnsavedState())
            return;
        if (lastSavedAt is not { } savedAt)
        {
            SaveStateIndicator.Visibility = SaveStateText.Visibility = Visibility.Collapsed;
            return;
        }
        SaveStateIndicator.Visibility = SaveStateText.Visibility = Visibility.Visible;
        SaveStateIndicator.Fill = new SolidColorBrush(Color.FromArgb(255, 71, 85, 105));
        SaveStateText.Foreground = (Brush)RootShell.Resources["TextMuted"];
        // HH:mm is 24-hour with leading zeros, so a save at 9:05 pm reads "Saved 21:05".
        SaveStateText.Text = "Saved " + savedAt.LocalDateTime.ToString("HH:mm", CultureInfo.CurrentCulture);
    }

    /// <summary>
    /// Returns false, leaving the caller to show a saved state, when no session exists or when the
    /// session is clean. Clean means the core summary is Ok, Dirty is false, there is no item draft
    /// and the note workspace is clean. Otherwise it shows the amber label and returns true. For
    /// example, Ok with Dirty false but an open item draft still counts as unsaved.
    /// </summary>
    private bool TryShowUnsavedState()
    {
        if (sessionId is not { } session)
            return false;
        var current = PassaryCoreBridge.GetSessionSummary(session);
        // A null Summary makes Dirty == false evaluate to false, so a missing summary is treated
        // as unsaved rather than clean.
        if (current.Ok && current.Summary?.Dirty == false && !HasItemDraft && !noteWorkspaceDirty)
            return false;
        saveStateTimer?.Stop();
        SaveStateIndicator.Visibility = SaveStateText.Visibility = Visibility.Visible;
        SaveStateIndicator.Fill = new SolidColorBrush(Color.FromArgb(255, 245, 158, 11));
        SaveStateText.Foreground = new SolidColorBrush(Color.FromArgb(255, 252, 211, 77));
        // A failed summary call still takes the amber path, with wording that admits the status is
        // unknown.
        SaveStateText.Text = current.Ok ? "Unsaved changes" : "Save status unavailable";
        return true;
    }

    /// <summary>
    /// Switches the window between its locked and unlocked layouts. Locking also leaves
    /// create-vault mode. The top bar row collapses from 64 to 0 and the sidebar column from 256 to
    /// 0.
    /// </summary>
    private void SetShellLocked(bool locked)
    {
        if (locked && createVaultMode) SetCreateVaultMode(false);
        TopBarRow.Height = new GridLength(locked ? 0 : 64);
        TopCommandBar.Visibility = locked ? Visibility.Collapsed : Visibility.Visible;
        // New Entry stays disabled while the trash filter is active, even when the shell is
        // unlocked.
        NewEntryMenuItem.IsEnabled = !locked && activeFilter != "trash";
        SaveVaultMenuItem.IsEnabled = !locked;
        ExportVaultMenuItem.IsEnabled = !locked;
        ImportVaultMenu.IsEnabled = !locked;
        LockVaultMenuItem.IsEnabled = !locked;
        VaultEditMenu.IsEnabled = !locked;
        VaultViewMenu.IsEnabled = !locked;
        VaultToolsMenu.IsEnabled = !locked;
        ShortcutsMenuItem.IsEnabled = !locked;
        // The drag region for the custom title bar is swapped, because the top bar row that holds
        // the normal one is collapsed while locked.
        SetTitleBar(locked ? LockedTitleBarDragRegion : TitleBarDragRegion);
        LockedView.Visibility = locked ? Visibility.Visible : Visibility.Collapsed;
        WorkspaceView.Visibility = locked ? Visibility.Collapsed : Visibility.Visible;
        SidebarPanel.Visibility = locked ? Visibility.Collapsed : Visibility.Visible;
        SidebarColumn.Width = locked ? new GridLength(0) : new GridLength(256);
        if (locked)
        {
            // Without a vault path the locked view offers the vault manager. With one, it asks for
            // that vault's credentials.
            if (vaultPath is null) ShowVaultManagerPanel(); else ShowVaultCredentialPanel();
            BulkMoveOverlay.Visibility = Visibility.Collapsed;
            BulkTagOverlay.Visibility = Visibility.Collapsed;
            ShortcutsScroll.Visibility = Visibility.Collapsed;
            ShortcutsSection.Visibility = Visibility.Collapsed;
            ImportsScroll.Visibility = Visibility.Collapsed;
            OrganizeScroll.Visibility = Visibility.Collapsed;
            // The save indicator is hidden directly here, without the unsaved check, since a
            // locked shell has no session to report on.
            VaultInfoText.Text = "Locked"; saveStateTimer?.Stop(); SaveStateIndicator.Visibility = SaveStateText.Visibility = Visibility.Collapsed;
            SelectedVaultText.Text = vaultPath is null ? "No vault file selected" : System.IO.Path.GetFileName(vaultPath);
            FavoriteCountText.Text = RecentCountText.Text = "0";
        }
        // The edit-entry menu state is recomputed in both directions, after the menus above
        // change.
        UpdateEditCurrentEntryMenuState();
    }
}
