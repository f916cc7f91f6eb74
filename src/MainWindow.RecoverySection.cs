/*
 * Manages the recovery tools for the open vault. These tools cover an older credential keyfile
 * held in memory for credential recovery, the encrypted snapshot files stored under local
 * application data, and encrypted Trash items. They also cover the recovery policy and a per-vault
 * JSON recovery state. Vault operations go through PassaryCoreBridge, and on-disk paths are built
 * from a SHA-256 hex key of the vault id. Most async handlers capture vaultSessionVersion,
 * sessionId or currentVaultId before awaiting and compare them afterwards, so a lock or vault
 * switch during a dialog or file read drops the work. Keyfile byte arrays are wiped with
 * CryptographicOperations.ZeroMemory whenever they are discarded.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Linq;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.ApplicationModel.DataTransfer;
using Windows.Graphics;
using Windows.Foundation;
using Windows.Graphics.Display;
using Windows.Graphics.Imaging;
using Windows.Media.Capture;
using Windows.Media.MediaProperties;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Windows.Storage;
using Windows.Storage.Streams;
using Windows.UI;
using WinRT.Interop;
using WinRT;
using ZXing;
using ZXing.Common;

namespace WelleZo;

public sealed partial class MainWindow : Window
{
    // ── Recovery: credential keyfile ────────────────────────────────

    private async void ChooseRecoveryCredentialKeyfileButton_Click(object sender, RoutedEventArgs e)
    {
        // The version is captured before the picker and checked after every await, so a keyfile
        // chosen for one vault session is never stored into a later one.
        var version = vaultSessionVersion;
        var file = await PickFileAsync(new[] { "*" });
        if (file is null || version != vaultSessionVersion) return;

        byte[] bytes;
        try
        {
            // Passes a cap of 10 * 1024 * 1024 = 10,485,760 bytes. Any failure is shown in the
            // status line only while the same session is still open.
            bytes = await BoundedFileReader.ReadAsync(file.Path, 10 * 1024 * 1024, CancellationToken.None, false);
        }
        catch (Exception ex)
        {
            if (version == vaultSessionVersion)
            {
                StatusText.Text = "Could not read the older credential keyfile: " + ex.Message;
            }
            return;
        }

        // The session changed during the read, so the bytes are wiped and dropped instead of being
        // attached to the new session.
        if (version != vaultSessionVersion)
        {
            CryptographicOperations.ZeroMemory(bytes);
            return;
        }

        // Both checks must succeed and yield a fingerprint. On failure the bytes are wiped, and
        // the shown error prefers the validation error, then the fingerprint error, then a generic
        // message.
        var validation = PassaryCoreBridge.ValidateKeyfile(bytes);
        var fingerprint = PassaryCoreBridge.KeyfileFingerprint(bytes);
        if (!validation.Ok || !fingerprint.Ok || fingerprint.Fingerprint is null)
        {
            CryptographicOperations.ZeroMemory(bytes);
            StatusText.Text = validation.Error ?? fingerprint.Error ?? "The older credential keyfile is invalid.";
            return;
        }

        // Wipes any previously held keyfile but skips the UI refresh, because
        // UpdateRecoveryCredentialUi runs once the new values are assigned. From here the field
        // owns the array, and the next clear wipes it.
        ClearRecoveryCredentialKeyfile(false);
        recoveryCredentialKeyfileBytes = bytes;
        recoveryCredentialKeyfileName = file.Name;
        recoveryCredentialKeyfileFingerprint = fingerprint.Fingerprint;
        UpdateRecoveryCredentialUi();
        // Shows only the first eight characters of the fingerprint.
        StatusText.Text = $"Older credential keyfile selected: {file.Name} (SHA256: {fingerprint.Fingerprint.Substring(0, 8)}...).";
    }

    private void ClearRecoveryCredentialKeyfileButton_Click(object sender, RoutedEventArgs e)
    {
        ClearRecoveryCredentialKeyfile(true);
        StatusText.Text = "Older credential keyfile cleared.";
    }

    /// <summary>
    /// The array is zeroed in place before the reference is dropped, so the key material does not
    /// linger in memory. Passing false lets a caller defer the refresh.
    /// </summary>
    private void ClearRecoveryCredentialKeyfile(bool updateUi = true)
    {
        if (recoveryCredentialKeyfileBytes is not null)
        {
            CryptographicOperations.ZeroMemory(recoveryCredentialKeyfileBytes);
        }
        recoveryCredentialKeyfileBytes = null;
        recoveryCredentialKeyfileName = null;
        recoveryCredentialKeyfileFingerprint = null;
        if (updateUi)
        {
            UpdateRecoveryCredentialUi();
        }
    }

    private void RecoveryCredentialPasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
    {
        UpdateRecoveryCredentialUi();
    }

    private void UpdateRecoveryCredentialUi()
    {
        // Recovery controls are enabled only when a session is open, a vault id is known and that
        // vault's credential-recovery file exists on disk. This check hits the file system on
        // every password keystroke.
        var available = sessionId.HasValue
            && currentVaultId is not null
            && File.Exists(CredentialRecoveryPath(currentVaultId));
        ChooseRecoveryCredentialKeyfileButton.IsEnabled = available;
        ClearRecoveryCredentialKeyfileButton.IsEnabled = available && recoveryCredentialKeyfileBytes is not null;
        // Restore needs a non-empty password; the older keyfile is optional.
        RestoreCredentialRecoveryButton.IsEnabled = available && !string.IsNullOrEmpty(RecoveryCredentialPasswordBox.Password);
        // Shows the keyfile name with a short fingerprint, or the prompt when no keyfile is held.
        RecoveryCredentialKeyfileText.Text = recoveryCredentialKeyfileBytes is not null
            ? recoveryCredentialKeyfileName + " · SHA256 " + recoveryCredentialKeyfileFingerprint?.Substring(0, 8) + "…"
            : "Choose keyfile";
    }

    // ── Recovery: encrypted snapshots ───────────────────────────────

    private async Task<string?> RequestRecoverySnapshotPasswordAsync(string title, string primaryButtonText)
    {
        // A password already typed into the inline box takes priority. The box is cleared as it is
        // read, so the password does not stay in the control.
        if (!string.IsNullOrEmpty(RecoverySnapshotPasswordBox.Password))
        {
            var entered = RecoverySnapshotPasswordBox.Password;
            RecoverySnapshotPasswordBox.Password = "";
            return entered;
        }

        var passwordInput = new PasswordBox
        {
            Style = (Style)RootShell.Resources["PasswordFieldStyle"],
            PlaceholderText = "Current or historical master password",
            PasswordRevealMode = PasswordRevealMode.Peek
        };
        // The dialog is used only when the inline box was empty. Any result other than the primary
        // button counts as cancel.
        if (await ShowCanonicalDialogAsync(
            title,
            passwordInput,
            primaryButtonText,
            "Cancel",
            null,
            ContentDialogButton.Primary,
            false,
            ResponsiveWorkspaceLayout.SmallModalMaximumWidth,
            true,
            null) != ContentDialogResult.Primary)
        {
            // The dialog control is cleared on both cancel and success. An empty entry returns
            // null, just like a cancel.
            passwordInput.Password = "";
            return null;
        }

        var password = passwordInput.Password;
        passwordInput.Password = "";
        return string.IsNullOrEmpty(password) ? null : password;
    }

    private async void VerifyRecoverySnapshotRowButton_Click(object sender, RoutedEventArgs e)
    {
        // Row buttons carry the snapshot path in Tag. RecoverySnapshotFile re-validates it before
        // anything is read.
        if (sender is FrameworkElement { Tag: string path })
        {
            var snapshot = RecoverySnapshotFile(path);
            if (snapshot is not null)
            {
                await VerifyRecoverySnapshotAsync(snapshot, true);
            }
        }
    }

    private async void RestoreRecoverySnapshotRowButton_Click(object sender, RoutedEventArgs e)
    {
        // Restore requires an open session, a known vault and a Tag path that still resolves to a
        // valid snapshot of this vault.
        if (sessionId is not ulong id
            || currentVaultId is null
            || sender is not FrameworkElement { Tag: string path }
            || RecoverySnapshotFile(path) is null)
        {
            StatusText.Text = "That encrypted snapshot cannot be restored.";
            return;
        }

        // Kept so the handler can detect a vault switch across the awaits below.
        var expectedVaultId = currentVaultId;
        if (await ShowCanonicalDialogAsync(
            "Restore this encrypted snapshot?",
            "Passary will first preserve the current live vault as an encrypted snapshot. You must then unlock the selected copy before it can replace the live vault.",
            "Continue",
            "Cancel",
            null,
            ContentDialogButton.Close,
            false,
            ResponsiveWorkspaceLayout.SmallModalMaximumWidth,
            true,
            null) != ContentDialogResult.Primary)
        {
            return;
        }
        // The session or vault may have changed while the confirmation dialog was open.
        if (sessionId != id || currentVaultId != expectedVaultId) return;

        // The inline password is taken and cleared. A snapshot-specific keyfile wins over the
        // session keyfile. ToArray makes a private copy, which is wiped on every early exit below
        // or else handed to SelectVaultPath.
        var restorePassword = RecoverySnapshotPasswordBox.Password;
        RecoverySnapshotPasswordBox.Password = "";
        var restoreKeyfile = (recoverySnapshotKeyfileBytes ?? keyfileBytes)?.ToArray();
        var restoreKeyfileName = recoverySnapshotKeyfileBytes is not null ? recoverySnapshotKeyfileName : keyfileName;
        var restoreKeyfileFingerprint = recoverySnapshotKeyfileBytes is not null ? recoverySnapshotKeyfileFingerprint : keyfileFingerprint;

        // The live vault is saved first with the reason "pre-restore", the same suffix
        // RecoverySnapshotReason recognises. If the save fails, the restore stops.
        if (!await SaveCurrentVaultAsync(id, "Vault saved before snapshot restore.", "pre-restore", true))
        {
            if (restoreKeyfile is not null) CryptographicOperations.ZeroMemory(restoreKeyfile);
            return;
        }
        // Rechecks after the save await. A missing vaultPath means there is no live file to fall
        // back to.
        if (sessionId != id || currentVaultId != expectedVaultId || vaultPath is null)
        {
            if (restoreKeyfile is not null) CryptographicOperations.ZeroMemory(restoreKeyfile);
            StatusText.Text = "Save the live vault before restoring a snapshot.";
            return;
        }

        var livePath = vaultPath;
        // The path is resolved again because the save may have pruned this snapshot under
        // retention.
        var snapshot = RecoverySnapshotFile(path);
        if (snapshot is null)
        {
            if (restoreKeyfile is not null) CryptographicOperations.ZeroMemory(restoreKeyfile);
            StatusText.Text = "The selected snapshot is no longer available after applying retention.";
            return;
        }

        // The snapshot is only selected, not restored. The user must still unlock it with its own
        // password. The live path, vault id and current disk fingerprint are passed along so the
        // unlocked copy can later replace the live vault.
        SelectVaultPath(
            snapshot.FullName,
            "Snapshot selected for restore. Enter its master password to continue.",
            livePath,
            expectedVaultId,
            restoreKeyfile,
            restoreKeyfileName,
            restoreKeyfileFingerprint,
            restorePassword,
            false,
            vaultDiskFingerprint);
    }

    private async void DeleteRecoverySnapshotRowButton_Click(object sender, RoutedEventArgs e)
    {
        // The pattern binds the validated FileInfo as snapshot, whose name is used in the dialog
        // text and the verified-name check.
        if (sessionId is not ulong id
            || sender is not FrameworkElement { Tag: string path }
            || RecoverySnapshotFile(path) is not FileInfo snapshot)
        {
            StatusText.Text = "That encrypted snapshot is no longer available.";
            return;
        }

        if (await ShowCanonicalDialogAsync(
            "Delete encrypted snapshot?",
            "Permanently delete “" + snapshot.Name + "” from local recovery history?",
            "Delete",
            "Cancel",
            null,
            ContentDialogButton.Close,
            true,
            ResponsiveWorkspaceLayout.SmallModalMaximumWidth,
            true,
            null) != ContentDialogResult.Primary)
        {
            return;
        }
        // The session may have changed during the dialog, and the file may have been removed, so
        // it is resolved again before deleting.
        if (sessionId != id) return;
        var current = RecoverySnapshotFile(path);
        if (current is null) return;

        try
        {
            string? persistError = null;
            File.Delete(current.FullName);
            // Deleting the snapshot recorded as last verified clears both verification fields and
            // persists them. A persist failure is reported, but the file stays deleted.
            if (snapshot.Name.Equals(recoveryState.LastVerifiedInternalSnapshotName, StringComparison.Ordinal))
            {
                recoveryState = recoveryState with { LastInternalVerifiedAt = null, LastVerifiedInternalSnapshotName = null };
                persistError = await PersistRecoveryStateAsync();
                // The persist await can outlast the session; in that case the UI is left
                // untouched.
                if (sessionId != id) return;
            }
            UpdateRecoveryUi();
            StatusText.Text = persistError is null
                ? "Encrypted snapshot deleted."
                : "Encrypted snapshot deleted, but backup health could not be updated: " + persistError;
        }
        catch (Exception ex)
        {
            StatusText.Text = "Could not delete the encrypted snapshot: " + ex.Message;
        }
    }

    // ── Recovery: encrypted Trash ───────────────────────────────────

    private async void RestoreRecoveryTrashButton_Click(object sender, RoutedEventArgs e)
    {
        // The Trash row's Tag holds the ItemSummary. One item id is restored, then the vault view
        // is refreshed.
        if (sessionId is not ulong id || sender is not FrameworkElement { Tag: ItemSummary item }) return;

        var result = PassaryCoreBridge.RestoreItems(id, new[] { item.Id });
        if (!result.Ok)
        {
            StatusText.Text = result.Error ?? "Could not restore the item.";
            return;
        }
        await RefreshVaultAsync("Item restored from encrypted Trash.");
    }

    private void PurgeRecoveryTrashButton_Click(object sender, RoutedEventArgs e)
    {
        if (sessionId is not ulong id || sender is not FrameworkElement { Tag: ItemSummary item }) return;

        DeleteConfirmTitleText.Text = "Delete entry permanently?";
        DeleteConfirmActionButton.Content = "Delete Permanently";
        DeleteConfirmMessageText.Text = "Permanently delete “" + item.Name + "” from encrypted Trash? This cannot be undone.";
        // Purging is deferred to the shared delete-confirm overlay. The closure captures the
        // session id and item from the time of the click and runs only if the overlay action is
        // confirmed.
        pendingDeleteAction = async () =>
        {
            var result = PassaryCoreBridge.PurgeItems(id, new[] { item.Id });
            if (!result.Ok)
            {
                StatusText.Text = result.Error ?? "Could not permanently delete the item.";
                return;
            }
            await RefreshVaultAsync("Trash item permanently deleted.");
        };
        DeleteConfirmOverlay.Visibility = Visibility.Visible;
    }

    private async void OpenRecoveryItemHistoryButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { Tag: string itemId })
        {
            await OpenItemDetailsAsync(itemId);
        }
    }

    // ── Recovery: snapshot files ────────────────────────────────────

    private FileInfo? LatestRecoverySnapshot()
    {
        // Reads from recoveryState.BackupDirectory, not the internal snapshot directory. A
        // reparse-point directory returns null, as does any exception.
        if (currentVaultId is null || string.IsNullOrWhiteSpace(recoveryState.BackupDirectory)) return null;
        try
        {
            var directory = Path.GetFullPath(recoveryState.BackupDirectory);
            if (!Directory.Exists(directory)
                || new DirectoryInfo(directory).Attributes.HasFlag(System.IO.FileAttributes.ReparsePoint))
            {
                return null;
            }

            var prefix = RecoverySnapshotPrefix(currentVaultId);
            // Reparse-point files are skipped. The name that sorts last in ordinal order is taken
            // as the latest.
            return new DirectoryInfo(directory)
                .EnumerateFiles(prefix + "*.passaryvault", SearchOption.TopDirectoryOnly)
                .Where(file => !file.Attributes.HasFlag(System.IO.FileAttributes.ReparsePoint))
                .OrderByDescending(file => file.Name, StringComparer.Ordinal)
                .FirstOrDefault();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Accepts an arbitrary path only if it resolves directly inside this vault's internal snapshot
    /// directory. For example, "...\snapshots\&lt;key&gt;\..\x.passaryvault" normalises to the
    /// parent folder and fails the comparison. The file must also exist, not be a reparse point,
    /// start with the vault prefix and end in .passaryvault.
    /// </summary>
    private FileInfo? RecoverySnapshotFile(string path)
    {
        if (currentVaultId is null) return null;
        try
        {
            var directory = Path.TrimEndingDirectorySeparator(Path.GetFullPath(RecoverySnapshotDirectory(currentVaultId)));
            if (!Directory.Exists(directory)
                || new DirectoryInfo(directory).Attributes.HasFlag(System.IO.FileAttributes.ReparsePoint))
            {
                return null;
            }

            var fullPath = Path.GetFullPath(path);
            // The directory comparison ignores case, while the prefix check below is ordinal.
            if (!Path.GetDirectoryName(fullPath)!.Equals(directory, StringComparison.OrdinalIgnoreCase)) return null;

            var file = new FileInfo(fullPath);
            if (!file.Exists
                || file.Attributes.HasFlag(System.IO.FileAttributes.ReparsePoint)
                || !file.Name.StartsWith(RecoverySnapshotPrefix(currentVaultId), StringComparison.Ordinal)
                || !file.Extension.Equals(".passaryvault", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
            return file;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Lists snapshots for the recovery page, newest name first. The list is capped at 500, the
    /// same upper bound the policy allows for maximum snapshots.
    /// </summary>
    private RecoverySnapshotSummary[] InternalRecoverySnapshots()
    {
        if (currentVaultId is null) return Array.Empty<RecoverySnapshotSummary>();
        try
        {
            var directory = RecoverySnapshotDirectory(currentVaultId);
            var prefix = RecoverySnapshotPrefix(currentVaultId);
            if (!Directory.Exists(directory)
                || new DirectoryInfo(directory).Attributes.HasFlag(System.IO.FileAttributes.ReparsePoint))
            {
                return Array.Empty<RecoverySnapshotSummary>();
            }

            return new DirectoryInfo(directory)
                .EnumerateFiles(prefix + "*.passaryvault", SearchOption.TopDirectoryOnly)
                .Where(file => !file.Attributes.HasFlag(System.IO.FileAttributes.ReparsePoint))
                .OrderByDescending(file => file.Name, StringComparer.Ordinal)
                .Take(500)
                .Select(file => new RecoverySnapshotSummary(
                    file.FullName,
                    file.Name,
                    new DateTimeOffset(file.LastWriteTimeUtc),
                    file.Length,
                    file.Name.Equals(recoveryState.LastVerifiedInternalSnapshotName, StringComparison.Ordinal),
                    RecoverySnapshotReason(file.Name)))
                .ToArray();
        }
        catch
        {
            return Array.Empty<RecoverySnapshotSummary>();
        }
    }

    private void RefreshRecoverySnapshotsUi()
    {
        var snapshots = InternalRecoverySnapshots();
        RecoverySnapshotsList.ItemsSource = snapshots;
        // The empty-state text appears only when the array is empty. Because
        // InternalRecoverySnapshots also returns empty on errors, a read error looks the same as
        // having no snapshots.
        RecoverySnapshotsEmptyText.Visibility = snapshots.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// The reason comes from the filename suffix. "...-manual.passaryvault" gives manual,
    /// "...-pre-restore.passaryvault" gives pre-restore, and anything else counts as automatic.
    /// </summary>
    internal static string RecoverySnapshotReason(string filename)
    {
        if (filename.EndsWith("-manual.passaryvault", StringComparison.Ordinal)) return "manual";
        if (filename.EndsWith("-pre-restore.passaryvault", StringComparison.Ordinal)) return "pre-restore";
        return "automatic";
    }

    // ── Recovery: policy ────────────────────────────────────────────

    private async void SaveRecoveryPolicyButton_Click(object sender, RoutedEventArgs e)
    {
        if (sessionId is not ulong id) return;

        // Ranges: Trash retention 0 to 3650 days (0 allowed), snapshot interval 1 to 720 hours,
        // snapshot retention 1 to 3650 days, maximum snapshots 1 to 500, and restore verification
        // 1 to 365 days. The first invalid box stops the save.
        if (!TryRecoveryNumber(TrashRetentionDaysBox, 0, 3650, out var trashRetentionDays)
            || !TryRecoveryNumber(SnapshotIntervalHoursBox, 1, 720, out var snapshotIntervalHours)
            || !TryRecoveryNumber(SnapshotRetentionDaysBox, 1, 3650, out var snapshotRetentionDays)
            || !TryRecoveryNumber(MaximumSnapshotsBox, 1, 500, out var maximumSnapshots)
            || !TryRecoveryNumber(RestoreVerificationDaysBox, 1, 365, out var restoreVerificationDays))
        {
            StatusText.Text = "Enter whole numbers within the recovery-policy limits.";
            return;
        }

        var policy = new RecoveryPolicy(trashRetentionDays, snapshotIntervalHours, snapshotRetentionDays, maximumSnapshots, restoreVerificationDays);
        var result = PassaryCoreBridge.UpdateRecoveryPolicy(id, policy);
        if (!result.Ok)
        {
            StatusText.Text = result.Error ?? "Could not update the recovery policy.";
            return;
        }
        // The local copy changes only after the core accepts the policy.
        recoveryPolicy = policy;
        await RefreshVaultAsync("Recovery policy updated.");
    }

    private static bool TryRecoveryNumber(TextBox box, int minimum, int maximum, out int value)
    {
        // Only whole numbers inside the inclusive range pass. For example, "12" passes, while
        // "1.5" or "0" for the snapshot interval fail. The out value is forced to 0 on failure.
        if (!int.TryParse(box.Text, out value) || value < minimum || value > maximum)
        {
            value = 0;
            return false;
        }
        return true;
    }

    private async void ApplyTrashRetentionButton_Click(object sender, RoutedEventArgs e)
    {
        if (sessionId is not ulong id) return;

        if (await ShowCanonicalDialogAsync(
            "Purge expired Trash items?",
            "Items whose encrypted Trash retention date has passed will be permanently removed. This cannot be undone from the live vault.",
            "Purge expired items",
            "Cancel",
            null,
            ContentDialogButton.Close,
            true,
            ResponsiveWorkspaceLayout.SmallModalMaximumWidth,
            true,
            null) != ContentDialogResult.Primary)
        {
            return;
        }

        // Runs only after the destructive confirmation. The core decides which items have expired.
        var result = PassaryCoreBridge.ApplyTrashRetention(id);
        if (!result.Ok)
        {
            StatusText.Text = result.Error ?? "Could not apply Trash retention.";
            return;
        }
        await RefreshVaultAsync("Expired Trash retention applied.");
    }

    // ── Recovery: local state ───────────────────────────────────────

    private static WindowsRecoveryState LoadRecoveryState(string vaultId)
    {
        try
        {
            var path = RecoveryStatePath(vaultId);
            if (!File.Exists(path))
            {
                // A missing file yields an all-null state, and so does JSON that deserialises to
                // null.
                return new WindowsRecoveryState(null, null, null, null, null, null, null, null, null, null, null);
            }
            // The state file read is capped at 1024 * 1024 = 1,048,576 bytes.
            return JsonSerializer.Deserialize<WindowsRecoveryState>(BoundedFileReader.ReadUtf8(path, 1024 * 1024))
                ?? new WindowsRecoveryState(null, null, null, null, null, null, null, null, null, null, null);
        }
        catch (Exception ex)
        {
            // On any read or parse error, the exception message is kept in the fourth constructor
            // argument and all other fields stay null.
            return new WindowsRecoveryState(null, null, null, ex.Message, null, null, null, null, null, null, null);
        }
    }

    private async Task<string?> PersistRecoveryStateAsync()
    {
        if (currentVaultId is null) return null;
        try
        {
            var path = RecoveryStatePath(currentVaultId);
            // Creates the recovery folder if needed and writes the whole state object. Errors come
            // back as a message rather than an exception, so callers can show them.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            await WriteLocalMetadataAsync(path, JsonSerializer.Serialize(recoveryState));
            return null;
        }
        catch (Exception ex)
        {
            return ex.Message;
        }
    }

    private static string RecoveryStatePath(string vaultId)
    {
        // The file name is the 64-character lowercase hex key plus ".json", placed under
        // LocalApplicationData\Passary\recovery.
        var fileName = RecoveryStateKey(vaultId) + ".json";
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Passary",
            "recovery",
            fileName);
    }

    internal static string RecoverySnapshotDirectory(string vaultId)
    {
        // Snapshots live in recovery\snapshots\<key>, so each vault has its own folder.
        return Path.Combine(Path.GetDirectoryName(RecoveryStatePath(vaultId))!, "snapshots", RecoveryStateKey(vaultId));
    }

    private static string CredentialRecoveryPath(string vaultId)
    {
        // The credential-recovery file sits beside the state file as
        // <key>.credential-recovery.passaryvault. Its presence enables the credential recovery
        // controls.
        return Path.Combine(
            Path.GetDirectoryName(RecoveryStatePath(vaultId))!,
            RecoveryStateKey(vaultId) + ".credential-recovery.passaryvault");
    }

    private static string RecoveryStateKey(string vaultId)
    {
        // Hashing the UTF-8 vault id gives a fixed-length, filename-safe key whatever characters
        // the id contains.
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(vaultId)));
    }

    private static string RecoverySnapshotPrefix(string vaultId)
    {
        // Keeps only letters, digits and hyphens, at most 64 of them. For example, "my vault_1"
        // becomes "passary-myvault1-", and an id with no kept characters becomes "passary-vault-".
        var safe = new string(vaultId.Where(character => char.IsLetterOrDigit(character) || character == '-').Take(64).ToArray());
        if (safe.Length == 0) safe = "vault";
        return "passary-" + safe + "-";
    }

    private void SetRecoveryHealthAppearance(string health)
    {
        // Maps the health string to background, border and text colours. Alpha 26 is about 10% and
        // 77 about 30% opacity. An unrecognised value falls back to the neutral slate colours.
        var (background, border, foreground) = health switch
        {
            "healthy" => (
                Color.FromArgb(26, 16, 185, 129),
                Color.FromArgb(77, 16, 185, 129),
                Color.FromArgb(255, 167, 243, 208)),
            "attention" => (
                Color.FromArgb(26, 245, 158, 11),
                Color.FromArgb(77, 245, 158, 11),
                Color.FromArgb(255, 253, 230, 138)),
            "error" => (
                Color.FromArgb(26, 239, 68, 68),
                Color.FromArgb(77, 239, 68, 68),
                Color.FromArgb(255, 254, 202, 202)),
            _ => (
                Color.FromArgb(128, 30, 41, 59),
                Color.FromArgb(255, 51, 65, 85),
                Color.FromArgb(255, 203, 213, 225))
        };

        // One brush is shared by the three health text elements.
        var foregroundBrush = new Microsoft.UI.Xaml.Media.SolidColorBrush(foreground);
        RecoveryHealthCard.Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(background);
        RecoveryHealthCard.BorderBrush = new Microsoft.UI.Xaml.Media.SolidColorBrush(border);
        RecoveryHealthLabelText.Foreground = foregroundBrush;
        BackupHealthText.Foreground = foregroundBrush;
        RecoveryHealthMessageText.Foreground = foregroundBrush;
    }

    private bool TryBeginCredentialChange(ulong id)
    {
        // A session change returns false without a message.
        if (sessionId != id) return false;
        if (credentialRecoveryInProgress || syncBusyId is not null)
        {
            StatusText.Text = "Wait for the current credential change or encrypted sync to finish before changing vault credentials.";
            return false;
        }
        // Acts as a single-flight guard. A true return means the flag is now set, and nothing here
        // clears it, so the caller must reset credentialRecoveryInProgress when its change
        // finishes.
        credentialRecoveryInProgress = true;
        return true;
    }
}
