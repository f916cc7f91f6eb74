/*
 * Runs the named-pipe bridge for a native browser extension, keeps unsaved vault and editor drafts
 * across a lock, and drives the settings search and keyboard shortcut editor. CaptureLockedChanges
 * stores the exported vault JSON and a protected draft in lockedChanges under a path key, then
 * points vaultPath at that key. ReadUnlockSourceAsync hands back the stored encrypted vault for
 * that key and sets unlockRecoveryPath, and RestoreLockedDraftAfterAuthentication uses that marker
 * to refill the editors once the vault is unlocked. StageImportedLockedDraft and the export button
 * move the same record in and out of a recovery kit JSON file.
 */
using System.IO.Pipes;
using System.Text.Json;
using System.Text.Json.Nodes;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using WinRT.Interop;
using ZXing;
using ZXing.Common;

namespace WelleZo;

public sealed partial class MainWindow : Window
{
    private void StartNativeExtensionBridge()
    {
        // The protocol gets a factory, not values, so the session id, vault id and vault file name
        // (never the full path) are read each time the protocol calls it.
        nativeExtensionBridgeProtocol = new(() => new(sessionId, currentVaultId,
            vaultPath is null ? null : Path.GetFileName(vaultPath)));
        // The loop runs on nativeExtensionBridgeCancellation's token, which
        // StopNativeExtensionBridge cancels.
        nativeExtensionBridgeTask = RunNativeExtensionBridgeAsync(nativeExtensionBridgeCancellation.Token);
    }

    private void StopNativeExtensionBridge()
    {
        // Authorization is cleared before the token is cancelled; if the bridge was never started
        // the protocol is null and only the cancel runs.
        nativeExtensionBridgeProtocol?.ClearUnlockedAuthorization();
        nativeExtensionBridgeCancellation.Cancel();
    }

    private Task RunNativeExtensionBridgeAsync(CancellationToken cancellationToken)
    {
        // Each pipe request goes through RouteNativeExtensionRequestAsync, and only its Response
        // member is returned to the transport.
        return NativeExtensionBridgeTransport.RunAsync(
            NativeExtensionBridgeProtocol.PipeName,
            async (request, token) => (await RouteNativeExtensionRequestAsync(request, token)).Response,
            cancellationToken);
    }

    /// <summary>
    /// True only with an open session and at least one stored record whose VaultId is the current
    /// vault.
    /// </summary>
    private bool HasPendingLockedRecovery =>
        sessionId is not null && currentVaultId is not null &&
        lockedChanges.Values.Any(value => value.VaultId == currentVaultId);

    /// <summary>
    /// Returns false when the core reports a clean vault and there is no item draft or dirty note;
    /// a failed summary call is treated as dirty. Throws if the export fails or no vault id is set,
    /// and otherwise stores a record and returns true.
    /// </summary>
    private bool CaptureLockedChanges(ulong id)
    {
        var summary = PassaryCoreBridge.GetSessionSummary(id);
        if (summary.Ok && summary.Summary is { Dirty: false } && !HasItemDraft && !noteWorkspaceDirty)
        {
            return false;
        }
        var export = PassaryCoreBridge.ExportVault(id);
        if (!export.Ok || export.VaultJson is null || currentVaultId is null)
        {
            throw new InvalidOperationException(export.Error ?? "Could not encrypt the unsaved vault.");
        }
        // Item input is included only when an item draft exists, and the three note fields only
        // when the note workspace is dirty; the rest serialize as null.
        var draftBytes = JsonSerializer.SerializeToUtf8Bytes(new LockedDraft(
            HasItemDraft ? BuildItemInput() : null,
            noteWorkspaceDirty ? noteWorkspaceSelectedId : null,
            noteWorkspaceDirty ? NoteWorkspaceTitleBox.Text : null,
            noteWorkspaceDirty ? NoteWorkspaceBodyBox.Text : null));
        try
        {
            // The plaintext limit is 16 × 1024 × 1024 = 16,777,216 bytes; the finally block zeroes
            // the plaintext even when this throws.
            if (draftBytes.Length > 16 * 1024 * 1024) throw new InvalidDataException("The draft exceeds the recovery size limit.");
            var protectedDraft = WindowsHelloDeviceUnlockStore.ProtectLockedRecovery(currentVaultId, draftBytes);
            // A vault that has never been saved gets a key in the temp folder built from its id,
            // for example "passary-unsaved-abc.passaryvault" for id "abc"; nothing is written to
            // that path here.
            var stableKey = vaultPath ?? Path.Combine(Path.GetTempPath(), "passary-unsaved-" + currentVaultId + ".passaryvault");
            // Only one record per key is kept; the replaced record's protected draft bytes are
            // zeroed before it is dropped.
            if (lockedChanges.Remove(stableKey, out var obsolete)) System.Security.Cryptography.CryptographicOperations.ZeroMemory(obsolete.ProtectedDraft);
            lockedChanges[stableKey] = new(currentVaultId, vaultPath, vaultDiskFingerprint,
                export.VaultJson, protectedDraft);
            // vaultPath now holds the key, so reading this path during unlock finds the record;
            // the restore step puts it back to null for a vault with no original path.
            vaultPath = stableKey;
            return true;
        }
        finally
        {
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(draftBytes);
        }
    }

    /// <summary>
    /// unlockRecoveryPath is reset on every read, so a recovery is only applied to the read that
    /// selected it. Recovery kits are read directly and skip the stored records.
    /// </summary>
    private async Task<byte[]> ReadUnlockSourceAsync(string path)
    {
        unlockRecoveryPath = null;
        if (Path.GetExtension(path).Equals(".passarykit", StringComparison.OrdinalIgnoreCase))
        {
            return await BoundedFileReader.ReadAsync(path, BoundedFileReader.DefaultMaximumBytes);
        }
        if (lockedChanges.TryGetValue(path, out var recovery))
        {
            var current = recovery.OriginalPath is null ? null : await BoundedFileReader.ReadAsync(path);
            // With no original file, or a disk file whose fingerprint still equals the one taken
            // at lock time, the stored encrypted vault is used. If the file changed on disk, its
            // current bytes are returned and no recovery is marked, so the draft is not restored
            // over newer data.
            if (current is null || VaultFilePersistence.Fingerprint(current) == recovery.DiskFingerprint)
            {
                unlockRecoveryPath = path;
                return System.Text.Encoding.UTF8.GetBytes(recovery.EncryptedVault);
            }
            return current;
        }
        return await BoundedFileReader.ReadAsync(path);
    }

    private void RestoreLockedDraftAfterAuthentication()
    {
        // Runs only when a session is open and the recovery marked by ReadUnlockSourceAsync still
        // exists and belongs to the vault that was unlocked.
        if (sessionId is not { } id || currentVaultId is null || unlockRecoveryPath is null ||
            !lockedChanges.TryGetValue(unlockRecoveryPath, out var recovery) ||
            currentVaultId != recovery.VaultId) return;
        byte[]? bytes = null;
        try
        {
            // The draft is unprotected with the vault id, and the plaintext is zeroed in the
            // finally block whatever happens.
            bytes = WindowsHelloDeviceUnlockStore.UnprotectLockedRecovery(currentVaultId, recovery.ProtectedDraft);
            var draft = JsonSerializer.Deserialize<LockedDraft>(bytes) ??
                throw new InvalidDataException("Invalid encrypted draft.");
            // Takes back the disk fingerprint recorded at lock time, and for a never-saved vault
            // clears the temp key that CaptureLockedChanges put in vaultPath.
            vaultDiskFingerprint = recovery.DiskFingerprint;
            if (recovery.OriginalPath is null) vaultPath = null;
            if (draft.NoteId is { } noteId)
            {
                LoadWorkspaceNote(noteId);
                NoteWorkspaceTitleBox.Text = draft.NoteTitle ?? "";
                NoteWorkspaceBodyBox.Text = draft.NoteBody ?? "";
                noteWorkspaceDirty = true;
                UpdateNoteWorkspaceState();
            }
            if (draft.Item is { } item)
            {
                // A null item id means the draft was a new item, so there is no selected item;
                // otherwise the current item is reloaded from the core.
                selectedItem = item.Id is null ? null : PassaryCoreBridge.ItemDetail(id, item.Id).Item;
                ItemTypeCombo.SelectedValue = item.Type;
                NameBox.Text = item.Name;
                UsernameBox.Text = item.Username ?? "";
                ItemPasswordBox.Password = item.Password ?? "";
                NotesBox.Text = item.Notes ?? "";
                PopulateUrlEditor(item.Urls ?? []);
                PopulateCustomFieldEditor(item.CustomFields ?? [], item.Type, item.TypeFieldLines);
                PopulateTypedEditorFields(item.Type, item.TypeFieldLines);
                PopulateTotpEditor(item.TotpConfigs ?? []);
                SetEditorTags(item.Tags);
                // If the draft's folder no longer exists, the editor falls back to the root
                // folder.
                FolderCombo.SelectedItem = Array.Find(folders, value => value.Id == item.FolderId) ?? EditorRootFolder;
                FavoriteBox.IsChecked = item.Favorite;
                PopulateEditorDateTime(ExpiresPicker, ExpiresTimePicker, item.ExpiresAt);
                PopulateEditorDateTime(ReminderPicker, ReminderTimePicker, item.ReminderAt);
                PopulateRelatedItemEditor(item.Id, item.RelatedItemIds);
                UpdateEditorProfile();
                OpenDrawer(InspectorSection);
                // The baseline is a fixed marker, not a hash of the restored fields, so the editor
                // does not treat the recovered draft as its saved state.
                editorBaselineHash = "recovered-unsaved-draft";
                UpdateEditorSaveButton();
            }
            // The record is removed and zeroed only after every step succeeded; on failure the
            // catch block leaves it in place, so the export button can still write it out.
            lockedChanges.Remove(unlockRecoveryPath);
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(recovery.ProtectedDraft);
            unlockRecoveryPath = null;
            StatusText.Text = "Unsaved changes recovered after authentication. Save the vault before closing the app.";
            UpdateRecoveryUi();
        }
        catch (Exception ex)
        {
            StatusText.Text = "Vault authenticated; encrypted editor draft could not be restored: " + ex.Message +
                ". Export the retained encrypted recovery before closing.";
            UpdateRecoveryUi();
        }
        finally
        {
            if (bytes is not null) System.Security.Cryptography.CryptographicOperations.ZeroMemory(bytes);
        }
    }

    /// <summary>
    /// Returns without change when there is no vault id or the kit has no string
    /// windowsLockedDraftBase64 property.
    /// </summary>
    private void StageImportedLockedDraft(byte[] kitBytes, string path, byte[] vaultBytes, string? vaultId)
    {
        if (vaultId is null) return;
        using var document = JsonDocument.Parse(kitBytes);
        if (!document.RootElement.TryGetProperty("windowsLockedDraftBase64", out var element) ||
            element.ValueKind != JsonValueKind.String) return;
        var source = element.GetString()!;
        // 24 MiB of Base64 text (25,165,824 chars) decodes to at most 18,874,368 bytes, so the 17
        // MiB check on the decoded bytes is the tighter one.
        if (source.Length > 24 * 1024 * 1024) throw new InvalidDataException("The encrypted recovery draft exceeds its limit.");
        var draft = Convert.FromBase64String(source);
        if (draft.Length > 17 * 1024 * 1024) throw new InvalidDataException("The encrypted recovery draft exceeds its limit.");
        if (lockedChanges.Remove(path, out var obsolete))
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(obsolete.ProtectedDraft);
        // The record has no original path and no fingerprint, so a later unlock of this path uses
        // the stored vault without reading disk, and the restore step clears vaultPath.
        lockedChanges[path] = new(vaultId, null, null, System.Text.Encoding.UTF8.GetString(vaultBytes), draft);
        unlockRecoveryPath = path;
    }

    private async void ExportPendingLockedRecoveryButton_Click(object sender, RoutedEventArgs e)
    {
        if (sessionId is not { } id || currentVaultId is null) return;
        // Exports the first stored record for the current vault; the draft stays in its protected
        // form and is only Base64-encoded.
        var recovery = lockedChanges.Values.FirstOrDefault(value => value.VaultId == currentVaultId);
        if (recovery is null) return;
        try
        {
            var createdAt = DateTimeOffset.UtcNow;
            var kit = new JsonObject
            {
                ["format"] = "PASSARY-RECOVERY-KIT-1", ["createdAt"] = createdAt.ToString("O"),
                ["vaultId"] = recovery.VaultId, ["vaultName"] = "Unsaved encrypted recovery",
                ["vaultFile"] = JsonNode.Parse(recovery.EncryptedVault),
                ["windowsLockedDraftBase64"] = Convert.ToBase64String(recovery.ProtectedDraft)
            };
            var file = await PickVaultRecoveryKitSaveFileAsync(recovery.VaultId, createdAt);
            // The session is checked again after the picker returns, so nothing is written if the
            // vault was locked or switched while it was open.
            if (file is null || sessionId != id) return;
            // The destination is rejected if it matches the open vault file or a pending restore
            // target.
            AtomicFileExport.RejectProtectedDestination(file.Path, [vaultPath, pendingRestoreTargetVaultPath]);
            await WriteTextFileAtomicallyAsync(file.Path, kit.ToJsonString());
            if (sessionId == id)
            {
                StatusText.Text = "Encrypted recovery exported. Editor drafts require this Windows account and fresh vault authentication.";
            }
        }
        catch (Exception ex)
        {
            if (sessionId == id)
            {
                StatusText.Text = "Could not export encrypted recovery: " + ex.Message;
            }
        }
    }

    private void SettingsSearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // The null-conditional test keeps this handler from running before the settings panel
        // exists, and filtering only happens while it is shown.
        if (SettingsScroll?.Visibility == Visibility.Visible) ApplySettingsCategory();
    }

    private void SettingsCategoryButton_Click(object sender, RoutedEventArgs e)
    {
        // Choosing a category clears the search first, so the category view applies instead of
        // search results, then scrolls to the top.
        if (sender is not Button { Tag: string category }) return;
        settingsCategory = category;
        SettingsSearchBox.Text = "";
        ApplySettingsCategory();
        SettingsScroll.ChangeView(null, 0, null, false);
    }

    private void ApplySettingsCategory()
    {
        var search = SettingsSearchBox.Text.Trim();
        var searching = search.Length > 0;
        var sections = new (FrameworkElement Element, string Category, string Keywords)[]
        {
            (SettingsVaultInfoCard, "general", "vault information active items folders counts"),
            (SettingsShortcutsCard, "general", "keyboard shortcuts keys copy username password"),
            (SettingsImportCard, "general", "import data passwords keepass bitwarden google csv json kdbx"),
            (SettingsAutoLockCard, "security", "auto-lock timeout duration inactivity lock security"),
            (SettingsPasswordSection, "security", "change master password credentials"),
            (SettingsWindowsHelloCard, "security", "windows hello device unlock pin biometric"),
            (SettingsEncryptionCard, "security", "vault encryption keyfile protection format"),
            (SettingsSyncCard, "sync", "optional encrypted sync folder webdav s3 self hosted relay automatic"),
            (SettingsDevicesCard, "devices", "enrolled devices enrollment qr revoke device"),
            (SettingsExtensionCard, "devices", "browser extension pairing chrome firefox edge profiles"),
            (SettingsDangerZone, "advanced", "advanced cryptographic operations rotate root key remove keyfile maintenance"),
        };
        var matches = 0;
        foreach (var section in sections)
        {
            // When searching, every space-separated word must appear somewhere in the section's
            // keywords, ignoring case; "hello pin" shows only the Windows Hello card. Without a
            // search, the category alone decides.
            var visible = searching
                ? search.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                    .All(word => section.Keywords.Contains(word, StringComparison.OrdinalIgnoreCase))
                : section.Category == settingsCategory;
            section.Element.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            if (visible) matches++;
        }
        // The security heading stays collapsed in every mode.
        SettingsSecurityHeading.Visibility = Visibility.Collapsed;

        foreach (var button in SettingsCategoryNavigation.Children.OfType<Button>())
        {
            // Only the current category's button is highlighted, and none while a search is
            // active.
            button.Style = (Style)RootShell.Resources[!searching && (string)button.Tag == settingsCategory
                ? "PrimaryButton" : "ChromeButton"];
        }
        // Any unrecognised category falls back to the General title and text.
        var (title, description) = settingsCategory switch
        {
            "security" => ("Security", "Choose how this device locks and unlocks your vault."),
            "sync" => ("Encrypted sync", "Connect a location for encrypted vault copies. Sync is optional."),
            "devices" => ("Devices & browsers", "Review which devices and browser profiles can connect to this vault."),
            "advanced" => ("Advanced", "High-risk operations. Review the consequences before changing how your vault is secured."),
            _ => ("General", "Your vault at a glance, and the tools you use every day."),
        };
        SettingsCategoryTitle.Text = searching ? "Search results" : title;
        SettingsCategoryDescription.Text = searching ? "Matching settings from all categories." : description;
        // The count text is set even without a search, but it is shown only while searching.
        SettingsSearchResultText.Text = matches == 0
            ? "No matching settings. Try a different word, or choose a category above."
            : $"{matches} matching section{(matches == 1 ? "" : "s")}";
        SettingsSearchResultText.Visibility = searching ? Visibility.Visible : Visibility.Collapsed;
    }

    // MARK: - Keyboard shortcuts

    private static string ShortcutPreferencesPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Passary", "keyboard-shortcuts.json");

    /// <summary>
    /// If the file is missing, shortcutBindings keeps its current value; if it cannot be read or
    /// parsed, defaults are used and a repair message is shown. shortcutUiReady is set last, so
    /// search and filter events before this point do not render rows.
    /// </summary>
    private void InitializeKeyboardShortcuts()
    {
        try
        {
            if (File.Exists(ShortcutPreferencesPath))
                shortcutBindings = KeyboardShortcuts.Parse(BoundedFileReader.ReadUtf8(ShortcutPreferencesPath));
        }
        catch (Exception)
        {
            shortcutBindings = KeyboardShortcuts.Defaults();
            ShortcutStatusText.Text = "Your saved shortcuts could not be loaded. Defaults are active. Apply a change or restore defaults to repair the saved settings.";
            ShortcutStatusText.Visibility = Visibility.Visible;
        }
        foreach (var key in KeyboardShortcuts.Keys)
        {
            var item = new ComboBoxItem { Content = KeyboardShortcuts.KeyLabel(key), Tag = key };
            ShortcutKeyCombo.Items.Add(item);
        }
        shortcutUiReady = true;
        RefreshShortcutSummary();
    }

    private string? SelectedShortcutId => selectedShortcutId;

    private void RefreshShortcutEditor()
    {
        var id = SelectedShortcutId;
        if (id is null) return;
        // A null chord means the shortcut is disabled; its editor then shows no modifiers and
        // preselects the 'A' key entry (code 65).
        var chord = shortcutBindings[id];
        ShortcutCurrentText.Text = "Current shortcut: " + (chord?.Display ?? "Disabled");
        ShortcutControlCheck.IsChecked = chord?.Control ?? false;
        ShortcutAltCheck.IsChecked = chord?.Alt ?? false;
        ShortcutShiftCheck.IsChecked = chord?.Shift ?? false;
        ShortcutKeyCombo.SelectedItem = ShortcutKeyCombo.Items
            .Cast<ComboBoxItem>()
            .FirstOrDefault(item => (int)item.Tag == (chord?.Key ?? 'A'));
        ShortcutRecordButton.Content = chord?.Display ?? "Click here, then press your shortcut";
        shortcutCandidateRejected = false;
        ShortcutEditorStatusText.Visibility = Visibility.Collapsed;
    }

    private void RefreshShortcutSummary()
    {
        RenderShortcutRows();
        // Each menu item shows its bound chord, or an empty hint when the shortcut is disabled.
        NewEntryMenuItem.KeyboardAcceleratorTextOverride = ShortcutHint("new-entry");
        EditCurrentEntryMenuItem.KeyboardAcceleratorTextOverride = ShortcutHint("edit-entry");
        CopyUsernameMenuItem.KeyboardAcceleratorTextOverride = ShortcutHint("copy-username");
        CopyPasswordMenuItem.KeyboardAcceleratorTextOverride = ShortcutHint("copy-password");
        SearchEntriesMenuItem.KeyboardAcceleratorTextOverride = ShortcutHint("search");
        SaveVaultMenuItem.KeyboardAcceleratorTextOverride = ShortcutHint("save");
        LockVaultMenuItem.KeyboardAcceleratorTextOverride = ShortcutHint("lock");
        SettingsMenuItem.KeyboardAcceleratorTextOverride = ShortcutHint("settings");
        ShortcutsMenuItem.KeyboardAcceleratorTextOverride = ShortcutHint("shortcuts");
        OrganizeMenuItem.KeyboardAcceleratorTextOverride = ShortcutHint("organize");
        AllEntriesMenuItem.KeyboardAcceleratorTextOverride = ShortcutHint("all-entries");
        FavoritesMenuItem.KeyboardAcceleratorTextOverride = ShortcutHint("favorites");
        RecentMenuItem.KeyboardAcceleratorTextOverride = ShortcutHint("recent");
        GeneratorMenuItem.KeyboardAcceleratorTextOverride = ShortcutHint("generator");
        SecurityMenuItem.KeyboardAcceleratorTextOverride = ShortcutHint("security");
        RecoveryMenuItem.KeyboardAcceleratorTextOverride = ShortcutHint("recovery");
        // The note workspace hint follows the "save" binding and falls back to plain text when it
        // is disabled.
        NoteWorkspaceShortcutText.Text = shortcutBindings["save"] is { } save
            ? save.Display + " to save" : "Use Save to save your changes";
    }

    private string ShortcutHint(string id) => shortcutBindings[id]?.Display ?? "";

    private void ShortcutSearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (shortcutUiReady) RenderShortcutRows();
    }

    private void ShortcutFilterCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (shortcutUiReady) RenderShortcutRows();
    }

    private void DetachShortcutEditor()
    {
        shortcutRecording = false;
        // The single ShortcutEditor control is moved back to its home panel when another panel
        // holds it, because a XAML element can only have one parent. Recording then stops, the
        // editor is hidden and the selection is cleared.
        if (shortcutEditorHost is not null && shortcutEditorHost != ShortcutEditorHome)
        {
            shortcutEditorHost.Children.Remove(ShortcutEditor);
            ShortcutEditorHome.Children.Add(ShortcutEditor);
        }
        shortcutEditorHost = ShortcutEditorHome;
        ShortcutEditor.Visibility = Visibility.Collapsed;
        selectedShortcutId = null;
    }
}
