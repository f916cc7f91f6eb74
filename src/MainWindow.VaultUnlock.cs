/*
 * Runs the unlock screen and the security issue hub of the main window. It filters the security
 * issue list, shows two explanatory dialogs, and manages a keyfile held in memory (choose,
 * generate, save, clear). It also unlocks a vault either with the master password plus optional
 * keyfile or through a Windows Hello device grant. The handlers share state: the keyfile fields,
 * sessionId, vaultPath and the pending-restore fields. Each async handler captures
 * vaultSessionVersion (and the path) before awaiting and checks it again afterwards, so a result
 * that arrives after the user moved on is dropped. Password unlock runs in this order: read,
 * unwrap a recovery kit, inspect, confirm migration, unlock in PassaryCoreBridge, then branch for
 * restore, migration, kit or plain file.
 */
using System.Text.Json;
using Microsoft.UI.Composition;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Hosting;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Security.Cryptography;
using WinRT.Interop;
using ZXing;
using Windows.ApplicationModel.DataTransfer;
using Windows.Graphics;
using Windows.Networking.Connectivity;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using Windows.System;
using Windows.UI;
using Windows.UI.ViewManagement;

namespace WelleZo;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// When a selected path equals this one, unlock is requested as unpersisted and the path is not
    /// added to the recent-vault list.
    /// </summary>
    private string? unlockRecoveryPath;
    /// <summary>
    /// Set only after an unlock succeeds. IsCurrentUnlockAttempt requires it to be empty, and the
    /// unlock handlers compare it after awaits to detect that another session replaced theirs.
    /// </summary>
    private ulong? sessionId;
    private string? vaultPath;
    /// <summary>
    /// Fingerprint of the vault bytes as read at unlock. During a snapshot restore it is taken from
    /// pendingRestoreExpectedDiskFingerprint instead.
    /// </summary>
    private string? vaultDiskFingerprint;
    private string? pendingRestoreExpectedDiskFingerprint;
    /// <summary>
    /// Raw keyfile bytes for the next create or unlock. Most paths that replace or clear this
    /// buffer zero it first with CryptographicOperations.ZeroMemory.
    /// </summary>
    private byte[]? keyfileBytes;
    private string? keyfileName;
    private string? keyfileFingerprint;
    /// <summary>
    /// True from GenerateKeyfileButton_Click until the keyfile is saved through
    /// DownloadKeyfileButton_Click, or until it is replaced or cleared.
    /// </summary>
    private bool generatedKeyfileNeedsBackup;
    /// <summary>
    /// Snapshot token: async handlers copy it before awaiting and abandon their work if it differs
    /// afterwards.
    /// </summary>
    private long vaultSessionVersion;
    /// <summary>
    /// Reentrancy guard shared by both unlock handlers; it is reset in their finally blocks.
    /// </summary>
    private bool unlockInProgress;
    private bool createVaultMode;
    private bool creatingVault;
    private bool credentialImportMode;
    private string? newVaultSuggestedName;
    private string? currentVaultId;
    /// <summary>
    /// When set, the next successful password unlock is treated as a snapshot restore into this
    /// live vault path.
    /// </summary>
    private string? pendingRestoreTargetVaultPath;
    /// <summary>
    /// Vault ID the restored snapshot must carry; a mismatch aborts the restore after unlock.
    /// </summary>
    private string? pendingRestoreExpectedVaultId;
    /// <summary>
    /// Once true, IsCurrentUnlockAttempt fails, so in-flight unlock attempts stop at their next
    /// check.
    /// </summary>
    private bool shutdownPrepared;

    /// <summary>
    /// Opens the editor for the chosen issue's item. Setting SelectedItem to null re-enters this
    /// handler with no selection, which returns at the first check. It also lets the same row raise
    /// a new change when clicked again.
    /// </summary>
    private void SecurityIssuesList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (SecurityIssuesList.SelectedItem is not SecurityIssue issue)
            return;
        var item = activeVaultItems.FirstOrDefault(candidate => candidate.Id == issue.ItemId);
        SecurityIssuesList.SelectedItem = null;
        if (item is null) return;
        _ = OpenItemEditorAsync(item.Id);
    }
    /// <summary>
    /// Maps a card's group tag to concrete issue types and filters by the first type that any
    /// current issue carries. For example, "password-risks" with only "reused" issues present skips
    /// "weak" and filters by "reused". If no candidate matches, the first candidate is used, which
    /// shows an empty list. A tag not in the table is used as a filter type as is.
    /// </summary>
    private void SecurityMetricCard_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: string metric }) return;
        var candidates = metric switch
        {
            "compromise" => new[] { "compromised-password", "compromised-domain" },
            "password-risks" => new[] { "weak", "reused", "password-history-reuse" },
            "hardening" => new[] { "missing-totp", "passkey-available" },
            "cleanup" => new[] { "insecure-url", "expired", "expiring-soon", "exact-duplicate", "fragmented-account", "stale" },
            _ => new[] { metric }
        };
        var filter = candidates.FirstOrDefault(candidate => securityIssues.Any(issue => issue.Types.Contains(candidate, StringComparer.Ordinal))) ?? candidates[0];
        ApplySecurityIssueFilter(filter, bringIntoView: true);
    }
    private void SecurityIssueFilterButton_Click(object sender, RoutedEventArgs e)
    {
        // Filter chips pass their own Tag as the type and never scroll the card into view.
        if (sender is not FrameworkElement { Tag: string filter }) return;
        ApplySecurityIssueFilter(filter, false);
    }
    private void OpenSecurityIssueButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { Tag: string itemId })
            _ = OpenItemEditorAsync(itemId);
    }
    /// <summary>
    /// Scrolls the actions card into view only when the sender is SecurityViewIssuesButton; other
    /// senders just reset the filter.
    /// </summary>
    private void ClearSecurityFilterButton_Click(object sender, RoutedEventArgs e) => ApplySecurityIssueFilter("all", sender == SecurityViewIssuesButton);
    /// <summary>
    /// Rebuilds the issue list, chip states, header button and status line for one filter. "all"
    /// shows every issue. Any other value keeps issues whose Types contain that exact string
    /// (ordinal comparison).
    /// </summary>
    private void ApplySecurityIssueFilter(string filter, bool bringIntoView)
    {
        var types = filter == "all" ? [] : new[] { filter };
        var visible = types.Length == 0
            ? securityIssues
            : securityIssues.Where(issue => issue.Types.Any(type => types.Contains(type, StringComparer.Ordinal))).ToArray();
        SecurityIssuesList.ItemsSource = visible;
        // The list and the empty-state text are mutually exclusive: an empty result collapses the
        // list and shows the text.
        SecurityIssuesList.Visibility = visible.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        SecurityIssuesEmptyText.Visibility = visible.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        // Chips are re-created with the record `with` expression so that exactly the option whose
        // Type equals the filter is marked selected. Nothing happens if the panel holds no
        // SecurityFilterOption sequence yet.
        if (SecurityIssueFiltersPanel.ItemsSource is IEnumerable<SecurityFilterOption> filters)
            SecurityIssueFiltersPanel.ItemsSource = filters.Select(option => option with { IsSelected = option.Type == filter }).ToArray();

        // Group tags get fixed labels; any other type uses SecurityIssue.Label.
        var label = filter == "all" ? "All issues" : filter switch
        {
            "compromise" => "Compromise signals",
            "password-risks" => "Password risks",
            "hardening" => "Account hardening",
            "cleanup" => "Cleanup and lifecycle",
            _ => SecurityIssue.Label(filter)
        };
        // While a filter is active the header button shows "<label> · Clear", which tells the user
        // that pressing it resets to all issues.
        SecurityIssuesFilterButton.Content = filter == "all" ? label : label + " · Clear";
        // Pluralizes on the count. For example, 1 match for a filter labeled "Password risks"
        // gives "Showing 1 password risks action.", while 3 matches end in "actions.".
        StatusText.Text = filter == "all"
            ? $"Showing all {visible.Length} security actions."
            : $"Showing {visible.Length} {label.ToLowerInvariant()} action{(visible.Length == 1 ? "" : "s")}.";
        if (bringIntoView) SecurityActionsCard.StartBringIntoView();
    }
    private async void OpenSecurityModelButton_Click(object sender, RoutedEventArgs e)
    {
        // Each NonNull call carries its own message, so a failure says whether the window content
        // or its XamlRoot was missing.
        var xamlRoot = NonNull(NonNull(Content, "AppWindow content is unavailable.").XamlRoot, "AppWindow XamlRoot is unavailable.");
        var dialog = new ContentDialog
        {
            Title = "Security Action Hub and health score",
            PrimaryButtonText = "Got it",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = xamlRoot
        };
        dialog.Content = new ScrollView
        {
            MaxHeight = 440,
            Content = new TextBlock
            {
                Style = GetStyle("SecondaryText"), Width = 480, TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true,
                Text = SecuritySummaryPresentation.LocalScoreExplanation
            }
        };
        // Matches the dialog to the window's current theme before showing it.
        dialog.RequestedTheme = ActualTheme;
        await ShowDialogAsync(dialog);
    }
    private async void OpenKeyfileGuideButton_Click(object sender, RoutedEventArgs e)
    {
        // Builds a read-only guidance dialog the same way as OpenSecurityModelButton_Click, with
        // selectable text inside a scroll view capped at 440 pixels.
        var xamlRoot = NonNull(NonNull(Content, "AppWindow content is unavailable.").XamlRoot, "AppWindow XamlRoot is unavailable.");
        var dialog = new ContentDialog
        {
            Title = "Good keyfile management",
            PrimaryButtonText = "Got it",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = xamlRoot
        };
        dialog.Content = new ScrollView
        {
            MaxHeight = 440,
            Content = new TextBlock
            {
                Style = GetStyle("SecondaryText"), Width = 480, TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true,
                Text = """
                Use a keyfile when you want two factors: something you know and a separate 0.5-10 MiB secret file.

                Good setup:
                • Use Generate keyfile for new CSPRNG keys, or a 32+ byte random file from another trusted source.
                • Download and store the keyfile separately from the vault. Do not store both in the same folder or cloud location.
                • During creation, use the generated keyfile button before creating the vault so the JSON backup is saved first.
                • When unlocking, choose the same keyfile bytes. A different file, even with the same name, fails.

                If a keyfile is lost or corrupted, the vault may be unrecoverable even when the password is correct. Keep an offline copy of the keyfile, not only of the vault.
                """
            }
        };
        dialog.RequestedTheme = ActualTheme;
        await ShowDialogAsync(dialog);
    }
    private void AdvancedCryptoToggleButton_Click(object sender, RoutedEventArgs e)
    {
        // The new state is derived from the panel's current visibility, so each click flips it,
        // and the chevron glyph follows the same flag.
        var expanding = AdvancedCryptoDetailsPanel.Visibility != Visibility.Visible;
        AdvancedCryptoDetailsPanel.Visibility = expanding ? Visibility.Visible : Visibility.Collapsed;
        AdvancedCryptoChevron.Glyph = expanding ? "\uE70E" : "\uE70D";
    }
    private async void ChooseKeyfileButton_Click(object sender, RoutedEventArgs e)
    {
        // The session version is captured before the picker opens. A keyfile picked while a
        // session was locked or switched is discarded instead of attached to the new state.
        var sessionVersion = vaultSessionVersion;
        var file = await PickFileAsync(["*"]);
        if (file is null || sessionVersion != vaultSessionVersion)
            return;
        byte[] bytes;
        try
        {
            // Reads at most 10 * 1024 * 1024 = 10,485,760 bytes; read failures are reported only
            // if the session is unchanged.
            bytes = await BoundedFileReader.ReadAsync(file.Path, 10 * 1024 * 1024);
        }
        catch (Exception exception)
        {
            if (sessionVersion == vaultSessionVersion)
                StatusText.Text = "Could not read the keyfile: " + exception.Message;
            return;
        }
        // The version is checked again after the read await. On every rejection path from here on,
        // the fresh buffer is zeroed before returning.
        if (sessionVersion != vaultSessionVersion)
        {
            CryptographicOperations.ZeroMemory(bytes);
            return;
        }
        var validation = PassaryCoreBridge.ValidateKeyfile(bytes);
        if (!validation.Ok)
        {
            CryptographicOperations.ZeroMemory(bytes);
            StatusText.Text = validation.Error ?? "Invalid keyfile.";
            return;
        }
        var fingerprint = PassaryCoreBridge.KeyfileFingerprint(bytes);
        if (!fingerprint.Ok || fingerprint.Fingerprint is null)
        {
            CryptographicOperations.ZeroMemory(bytes);
            StatusText.Text = fingerprint.Error ?? "Could not fingerprint keyfile.";
            return;
        }
        // The previous buffer goes through ClearSensitiveBuffer before the new one takes its
        // place. A chosen file counts as already backed up, so the backup flag is cleared.
        ClearSensitiveBuffer(ref keyfileBytes);
        keyfileBytes = bytes;
        keyfileName = file.Name;
        keyfileFingerprint = fingerprint.Fingerprint;
        generatedKeyfileNeedsBackup = false;
        UpdateKeyfileButtons();
        // Shows only the first 8 characters of the fingerprint so the user can compare keyfiles
        // without the whole hash on screen.
        StatusText.Text = $"Keyfile selected: {file.Name} (SHA256: {keyfileFingerprint[..8]}...)";
    }
    private void GenerateKeyfileButton_Click(object sender, RoutedEventArgs e)
    {
        // The core returns the keyfile as Base64 together with a suggested file name and
        // fingerprint. The decoded bytes become the current keyfile.
        var result = PassaryCoreBridge.GenerateKeyfile();
        if (!result.Ok || result.Keyfile is null)
        {
            StatusText.Text = result.Error ?? "Could not generate keyfile.";
            return;
        }
        keyfileBytes = Convert.FromBase64String(result.Keyfile.BytesBase64);
        keyfileName = result.Keyfile.Filename;
        keyfileFingerprint = result.Keyfile.Fingerprint;
        // A generated keyfile exists only in memory, so it is flagged as needing a backup until
        // saved.
        generatedKeyfileNeedsBackup = true;
        UpdateKeyfileButtons();
        StatusText.Text = "Keyfile generated. Download a backup before creating or applying it (SHA256: " + keyfileFingerprint![..8] + "...).";
    }
    private async void DownloadKeyfileButton_Click(object sender, RoutedEventArgs e)
    {
        var picker = new FileSavePicker();
        InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(this));
        // Suggests the keyfile's own name, or "passary.keyfile" when none is set, and restricts
        // saving to the .keyfile type.
        picker.SuggestedFileName = keyfileName ?? "passary.keyfile";
        picker.FileTypeChoices.Add("Passary keyfile", new List<string> { ".keyfile" });
        var file = await picker.PickSaveFileAsync();
        if (file is null)
            return;
        byte[] bytes;
        try
        {
            // Writes from a copy so the zeroing after the write leaves keyfileBytes intact for the
            // later create or unlock.
            if (keyfileBytes is not null)
                bytes = keyfileBytes.ToArray();
            else
            {
                // With no keyfile in memory, saving generates a new one and keeps a separate copy
                // as the current keyfile. The bytes on disk and in memory are therefore the same
                // key.
                var generated = PassaryCoreBridge.GenerateKeyfile();
                if (!generated.Ok || generated.Keyfile is null)
                {
                    StatusText.Text = generated.Error ?? "Could not generate keyfile.";
                    return;
                }
                bytes = Convert.FromBase64String(generated.Keyfile.BytesBase64);
                keyfileBytes = bytes.ToArray();
                keyfileName = generated.Keyfile.Filename;
                keyfileFingerprint = generated.Keyfile.Fingerprint;
            }
            await FileIO.WriteBytesAsync(file, bytes);
            CryptographicOperations.ZeroMemory(bytes);
            // Only a completed write clears the backup flag. If the write throws, the flag keeps
            // its value and the error is shown.
            generatedKeyfileNeedsBackup = false;
            UpdateKeyfileButtons();
            StatusText.Text = "Keyfile saved to " + file.Path;
        }
        catch (Exception exception)
        {
            StatusText.Text = "Could not save keyfile: " + exception.Message;
        }
    }
    private void ClearKeyfileButton_Click(object sender, RoutedEventArgs e)
    {
        // Zeroes the buffer before dropping the reference, then resets name, fingerprint and
        // backup flag together.
        if (keyfileBytes is not null)
            CryptographicOperations.ZeroMemory(keyfileBytes);
        keyfileBytes = null;
        keyfileName = null;
        keyfileFingerprint = null;
        generatedKeyfileNeedsBackup = false;
        UpdateKeyfileButtons();
        StatusText.Text = "Keyfile cleared.";
    }
    private void UseKeyfileToggle_Changed(object sender, RoutedEventArgs e)
    {
        // Acts only while creating a vault. Unchecking the toggle there discards any keyfile, so
        // the new vault is not created with one the user turned off.
        if (!createVaultMode)
            return;
        if (UseKeyfileToggle.IsChecked != true && keyfileBytes is not null)
        {
            CryptographicOperations.ZeroMemory(keyfileBytes);
            keyfileBytes = null;
            keyfileName = null;
            keyfileFingerprint = null;
            generatedKeyfileNeedsBackup = false;
        }
        UpdateCredentialKeyfileUi();
        UpdateKeyfileButtons();
    }
    private void CreatePasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
    {
        // A password edit refreshes both the strength meter and the create button's enabled state.
        UpdateCreatePasswordStrength();
        UpdateCreateVaultFormState();
    }
    /// <summary>
    /// The strength bar is redrawn on resize because its fill depends on the track's width.
    /// </summary>
    private void CreatePasswordStrengthTrack_SizeChanged(object sender, SizeChangedEventArgs e) => UpdateCreatePasswordStrength();
    private void ConfirmCreatePasswordBox_PasswordChanged(object sender, RoutedEventArgs e) => UpdateCreateVaultFormState();
    private void CreateVaultNameBox_TextChanged(object sender, TextChangedEventArgs e) => UpdateCreateVaultFormState();
    /// <summary>
    /// Enter triggers create or unlock, depending on the mode, only when that button is visible and
    /// enabled. The key is marked handled so it is not processed again.
    /// </summary>
    private void CredentialPasswordBox_KeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (e.Key != VirtualKey.Enter)
            return;
        if (createVaultMode)
        {
            if (NewVaultButton.Visibility != Visibility.Visible || !NewVaultButton.IsEnabled)
                return;
            e.Handled = true;
            NewVaultButton_Click(NewVaultButton, new RoutedEventArgs());
            return;
        }
        if (UnlockButton.Visibility != Visibility.Visible || !UnlockButton.IsEnabled)
            return;
        e.Handled = true;
        UnlockButton_Click(UnlockButton, new RoutedEventArgs());
    }
    private async void UnlockButton_Click(object sender, RoutedEventArgs e)
    {
        // Ignored while another unlock or a vault creation is running.
        if (unlockInProgress || creatingVault)
            return;
        if (vaultPath is null || string.IsNullOrEmpty(PasswordBox.Password))
        {
            StatusText.Text = "Choose a vault and enter the master password.";
            return;
        }
        var masterPassword = PasswordBox.Password;
        // Copies the keyfile so this attempt keeps its own bytes even if keyfileBytes changes
        // during the awaits; the copy is zeroed in finally.
        var selectedKeyfile = keyfileBytes?.ToArray();
        // The existing session is locked before reading. The lock empties the password box, so
        // the password was taken above; the keyfile stays selected. Both are the credentials for
        // this attempt.
        LockCurrentSession(clearVaultPath: false, clearKeyfile: false);
        // Captured after LockCurrentSession, so IsCurrentUnlockAttempt compares later changes
        // against the state the lock left behind.
        var selectedPath = vaultPath;
        var attemptVersion = vaultSessionVersion;
        unlockInProgress = true;
        try
        {
            byte[] sourceBytes;
            try
            {
                sourceBytes = await ReadUnlockSourceAsync(selectedPath);
            }
            catch (Exception exception)
            {
                PasswordBox.Password = "";
                StatusText.Text = "Could not read the selected vault: " + exception.Message;
                return;
            }
            // Drops the attempt silently if the user picked another file, a session opened, create
            // mode began, or shutdown started during the read.
            if (!IsCurrentUnlockAttempt(attemptVersion, selectedPath))
                return;
            // A recovery kit is recognized by the .passarykit extension in any letter case.
            // ExtractRecoveryKitVault returns the embedded vault bytes and the kit's name, or null
            // when the kit is unusable.
            var fromRecoveryKit = Path.GetExtension(selectedPath).Equals(".passarykit", StringComparison.OrdinalIgnoreCase);
            string? recoveryKitName = null;
            byte[]? vaultBytes = fromRecoveryKit
                ? ExtractRecoveryKitVault(sourceBytes, out recoveryKitName)
                : sourceBytes;
            if (vaultBytes is null)
            {
                PasswordBox.Password = "";
                StatusText.Text = "The recovery kit is invalid or does not contain an encrypted vault.";
                return;
            }
            // The vault is inspected before unlocking, so migration needs and format errors are
            // found without trying the password.
            var inspection = PassaryCoreBridge.InspectVault(vaultBytes);
            if (!inspection.Ok || inspection.Inspection is null)
            {
                PasswordBox.Password = "";
                StatusText.Text = inspection.Error ?? "Could not inspect the selected vault.";
                return;
            }
            var prepareLegacyMigration = false;
            // Older formats open only after explicit confirmation, with Cancel as the default
            // button. Recovery kits are refused outright because they must already hold a V3
            // vault.
            if (inspection.Inspection.RequiresMigration)
            {
                if (fromRecoveryKit)
                {
                    PasswordBox.Password = "";
                    StatusText.Text = "Recovery kits must contain a V3 encrypted vault.";
                    return;
                }
                var migrate = await ShowCanonicalDialogAsync(
                    "Migrate V" + inspection.Inspection.FileFormatVersion + " vault to V3?",
                    "Passary can open this older vault only through an explicit V3 migration. The original file is not changed. Save the migrated vault after checking its contents.",
                    "Migrate and open", "Cancel",
                    defaultButton: ContentDialogButton.Close, width: ResponsiveWorkspaceLayout.SmallModalMaximumWidth);
                if (migrate != ContentDialogResult.Primary)
                {
                    PasswordBox.Password = "";
                    StatusText.Text = "Migration canceled. The original vault was not changed.";
                    return;
                }
                prepareLegacyMigration = true;
            }
            // Checked again because the migration dialog awaited user input.
            if (!IsCurrentUnlockAttempt(attemptVersion, selectedPath))
                return;
            // The session is unpersisted when the bytes came from a kit or from the recovery path.
            // The password box is cleared right after the call, whatever the result.
            var response = PassaryCoreBridge.UnlockSession(
                vaultBytes,
                masterPassword,
                selectedKeyfile,
                prepareLegacyMigration,
                unpersisted: fromRecoveryKit || unlockRecoveryPath == selectedPath);
            PasswordBox.Password = "";
            if (!response.Ok || response.Summary is null)
            {
                StatusText.Text = response.Error ?? "Unlock failed.";
                return;
            }

            // If staging the kit draft throws, the session just opened in the core is locked
            // before rethrowing, because sessionId has not yet recorded it.
            if (fromRecoveryKit)
            {
                try
                {
                    StageImportedLockedDraft(sourceBytes, selectedPath, vaultBytes, inspection.Inspection.VaultId);
                }
                catch
                {
                    PassaryCoreBridge.LockSession(response.Summary.SessionId);
                    throw;
                }
            }
            // Read before the ID check because a mismatch clears the pending-restore fields.
            var restoreTargetPath = pendingRestoreTargetVaultPath;
            var restoringSnapshot = restoreTargetPath is not null;
            var expectedSnapshotVaultId = pendingRestoreExpectedVaultId;
            // A snapshot whose vault ID differs from the expected one is not restored. The new
            // session is locked, the path points back at the live vault, and the keyfile is zeroed
            // and dropped so the user unlocks the live vault from scratch.
            if (expectedSnapshotVaultId is not null
                && !response.Summary.VaultId.Equals(expectedSnapshotVaultId, StringComparison.Ordinal))
            {
                PassaryCoreBridge.LockSession(response.Summary.SessionId);
                pendingRestoreTargetVaultPath = null;
                pendingRestoreExpectedVaultId = null;
                vaultPath = restoreTargetPath;
                if (keyfileBytes is not null)
                    CryptographicOperations.ZeroMemory(keyfileBytes);
                keyfileBytes = null;
                keyfileName = null;
                keyfileFingerprint = null;
                UpdateKeyfileButtons();
                SelectedVaultText.Text = restoreTargetPath is null ? "No vault file selected" : Path.GetFileName(restoreTargetPath);
                StatusText.Text = "That snapshot belongs to a different vault and was not restored. Unlock the live vault to continue.";
                return;
            }
            // Commits the session: records its IDs, restarts the auto-lock timer, leaves import
            // mode and loads recovery state for this vault ID.
            sessionId = response.Summary.SessionId;
            currentVaultId = response.Summary.VaultId;
            ResetAutoLockTimer();
            credentialImportMode = false;
            recoveryState = LoadRecoveryState(currentVaultId);
            // Restore targets the live vault and adopts the fingerprint expected for that file.
            // Migration and kit sessions get no path, so the next save asks for a new file. For
            // example, "family.passaryvault" suggests "family-v3".
            if (restoringSnapshot)
            {
                vaultPath = restoreTargetPath;
                vaultDiskFingerprint = pendingRestoreExpectedDiskFingerprint;
                pendingRestoreTargetVaultPath = null;
                pendingRestoreExpectedVaultId = null;
                pendingRestoreExpectedDiskFingerprint = null;
            }
            else if (prepareLegacyMigration)
            {
                vaultPath = null;
                newVaultSuggestedName = Path.GetFileNameWithoutExtension(selectedPath) + "-v3";
            }
            else if (fromRecoveryKit)
            {
                vaultPath = null;
                newVaultSuggestedName = string.IsNullOrWhiteSpace(recoveryKitName)
                    ? "recovered-passary-vault"
                    : recoveryKitName;
            }
            else
            {
                vaultDiskFingerprint = VaultFilePersistence.Fingerprint(sourceBytes);
                if (unlockRecoveryPath != selectedPath)
                    await RememberRecentVaultAsync(selectedPath);
            }
            // RememberRecentVaultAsync awaited, so processing stops if another session replaced
            // this one.
            if (sessionId != response.Summary.SessionId)
                return;
            // A restore is saved straight to the live vault; the other cases only refresh the view
            // with a message matching how the vault was opened.
            if (restoringSnapshot)
                await SaveCurrentVaultAsync(
                    response.Summary.SessionId,
                    "Encrypted snapshot restored to the live vault.");
            else
                await RefreshVaultAsync(
                    prepareLegacyMigration
                        ? "Older vault opened as V3. Save it to persist the migrated vault."
                        : fromRecoveryKit
                            ? "Recovery kit unlocked. Save a fresh .passaryvault file before relying on this session."
                            : "Vault unlocked.");
            // Each post-unlock step runs only while this session is still current. The master
            // password is assessed last, after sync has started.
            if (sessionId == response.Summary.SessionId)
            {
                RestoreLockedDraftAfterAuthentication();
                await StartAutomaticEncryptedSyncAfterUnlockAsync();
                if (sessionId == response.Summary.SessionId)
                    AssessMasterPassword(masterPassword);
            }
        }
        catch (Exception exception)
        {
            if (vaultSessionVersion == attemptVersion)
                StatusText.Text = "Could not unlock the vault: " + exception.Message;
        }
        finally
        {
            // The keyfile copy is zeroed on every exit, including early returns and exceptions.
            if (selectedKeyfile is not null)
            {
                CryptographicOperations.ZeroMemory(selectedKeyfile);
            }
            unlockInProgress = false;
        }
    }
    /// <summary>
    /// True only while nothing has changed since the attempt began: same version, same path, no
    /// open session, not in create mode and not shutting down.
    /// </summary>
    private bool IsCurrentUnlockAttempt(long version, string path) =>
        vaultSessionVersion == version && vaultPath == path && !sessionId.HasValue && !createVaultMode && !shutdownPrepared;
    /// <summary>
    /// Unlocks through a Windows Hello verified device enrollment. This requires a canonical V3
    /// vault that is not a recovery kit; without an enrollment stored for its vault ID, this
    /// device's grant in the vault unlocks it. Unlike password unlock, the current session is
    /// locked only after Hello verification succeeds, so canceling the prompt leaves everything
    /// as it was.
    /// </summary>
    private async void WindowsHelloUnlockButton_Click(object sender, RoutedEventArgs e)
    {
        // Unlike password unlock, this handler refuses to start while a session is open.
        if (unlockInProgress || creatingVault || sessionId.HasValue)
            return;
        if (vaultPath is null)
        {
            StatusText.Text = "Choose a canonical V3 vault first.";
            return;
        }
        // Recovery kits are rejected before any read because device unlock cannot produce the
        // fresh V3 save they need.
        if (Path.GetExtension(vaultPath).Equals(".passarykit", StringComparison.OrdinalIgnoreCase))
        {
            StatusText.Text = "Recovery kits require master-password unlock and a fresh V3 save.";
            return;
        }

        var selectedPath = vaultPath;
        var attemptVersion = vaultSessionVersion;
        unlockInProgress = true;
        try
        {
            byte[] vaultBytes;
            try
            {
                vaultBytes = await ReadUnlockSourceAsync(selectedPath);
            }
            catch (Exception exception)
            {
                StatusText.Text = "Could not read the selected vault: " + exception.Message;
                return;
            }
            if (!IsCurrentUnlockAttempt(attemptVersion, selectedPath))
                return;
            // Requires a successful inspection, no pending migration and a non-blank vault ID,
            // because the ID selects the enrollment. The fallback message covers inspections that
            // succeed but fail these rules.
            var inspection = PassaryCoreBridge.InspectVault(vaultBytes);
            var vaultId = inspection.Inspection?.VaultId;
            if (!inspection.Ok || inspection.Inspection is null || inspection.Inspection.RequiresMigration || string.IsNullOrWhiteSpace(vaultId))
            {
                StatusText.Text = inspection.Error ?? "Windows Hello device unlock requires a canonical V3 vault.";
                return;
            }
            // Without a Windows Hello enrollment here, this device's grant, approved on another
            // device, opens the vault instead.
            var helloEnrolled = WindowsHelloDeviceUnlockStore.HasEnrollment(vaultId);

            var windowHandle = WindowNative.GetWindowHandle(this);
            byte[]? enrollment = null;
            try
            {
                // LoadVerifiedAsync receives the window handle and returns the enrollment bytes. A
                // null result is reported as canceled or unavailable.
                if (helloEnrolled)
                    enrollment = await WindowsHelloDeviceUnlockStore.LoadVerifiedAsync(vaultId, windowHandle);
                // Checked after the possibly long verification await, before anything is locked.
                if (!IsCurrentUnlockAttempt(attemptVersion, selectedPath))
                    return;
                if (helloEnrolled && enrollment is null)
                {
                    StatusText.Text = "Windows Hello verification was canceled or unavailable.";
                    return;
                }

                // The existing session is locked only now, so a canceled prompt or a stale attempt
                // leaves it untouched.
                LockCurrentSession(clearVaultPath: false, clearKeyfile: false);
                // Without enrollment bytes the core unlocks through this device's grant. With them
                // it uses the enrollment and marks the session unpersisted when the path is the
                // recovery path.
                var response = enrollment is null
                    ? PassaryCoreBridge.UnlockSessionWithEnrolledDevice(vaultBytes)
                    : PassaryCoreBridge.UnlockSessionWithDevice(vaultBytes, enrollment, unpersisted: unlockRecoveryPath == selectedPath);
                if (!response.Ok || response.Summary is null)
                {
                    StatusText.Text = response.Error ?? "The OS-protected device capability could not unlock this vault.";
                    return;
                }
                sessionId = response.Summary.SessionId;
                currentVaultId = response.Summary.VaultId;
                ResetAutoLockTimer();
                credentialImportMode = false;
                recoveryState = LoadRecoveryState(currentVaultId);
                // Device unlock never migrates or unwraps a kit, so it always records the disk
                // fingerprint of the bytes read.
                vaultDiskFingerprint = VaultFilePersistence.Fingerprint(vaultBytes);
                if (unlockRecoveryPath != selectedPath)
                    await RememberRecentVaultAsync(selectedPath);
                // Stops if another session replaced this one while the recent list was updated.
                if (sessionId != response.Summary.SessionId)
                    return;
                await RefreshVaultAsync(helloEnrolled
                    ? "Vault unlocked through Windows Hello and the local revocable device grant."
                    : "Vault unlocked with this device's enrolled grant.");
                // No master password was entered here, so there is no password assessment step,
                // unlike password unlock.
                RestoreLockedDraftAfterAuthentication();
                if (sessionId == response.Summary.SessionId)
                    await StartAutomaticEncryptedSyncAfterUnlockAsync();
            }
            catch (Exception exception)
            {
                // Errors from verification or unlock are shown as their bare message.
                StatusText.Text = exception.Message;
            }
            finally
            {
                // The enrollment bytes are zeroed on every exit from the inner block.
                if (enrollment is not null)
                    CryptographicOperations.ZeroMemory(enrollment);
            }
        }
        catch (Exception exception)
        {
            // Outer errors, such as a failing inspection, are shown only if the attempt is still
            // current.
            if (vaultSessionVersion == attemptVersion)
                StatusText.Text = exception.Message;
        }
        finally
        {
            // Always released so either unlock button works again.
            unlockInProgress = false;
        }
    }
}
