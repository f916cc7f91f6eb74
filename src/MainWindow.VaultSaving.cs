/*
 * Saves the unlocked vault through the native core's prepare, write and confirm sequence, then
 * adds recovery snapshots, folder backups and recovery kits on top of the saved file.
 * SaveCurrentVaultAsync holds vaultSaveGate, asks for a file when no path is set, applies Trash
 * retention and exports, then passes the export to WritePreparedVaultAsync. That method writes the
 * file, confirms it with the core, runs MaybeWriteRecoverySnapshotAsync and may write the vault a
 * second time to store passkey backup evidence. After most awaits the code compares sessionId with
 * the captured id, so a save that outlives its session stops without touching status or file
 * state. A separately chosen historical keyfile is held in memory and its bytes are zeroed
 * whenever it is replaced or cleared.
 */
using System.Text.Json;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Windowing;
using Windows.Graphics;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using Windows.UI;
using WinRT.Interop;
using ZXing;
using ZXing.Common;

namespace WelleZo;

public sealed partial class MainWindow : Window {
    /// <summary>
    /// Raw bytes of a keyfile chosen for older snapshots. ClearRecoverySnapshotKeyfile zeroes them
    /// before the reference is dropped or replaced.
    /// </summary>
    private byte[]? recoverySnapshotKeyfileBytes;
    /// <summary>
    /// Display name of the historical keyfile. It is set and cleared together with the bytes and is
    /// used only for UI text.
    /// </summary>
    private string? recoverySnapshotKeyfileName;
    /// <summary>
    /// Core-computed fingerprint of the historical keyfile. Its first eight characters are shown in
    /// status and UI text.
    /// </summary>
    private string? recoverySnapshotKeyfileFingerprint;
    /// <summary>
    /// Snapshot interval, retention and count limits read by MaybeWriteRecoverySnapshotAsync. While
    /// this is null, no snapshot or folder backup is written.
    /// </summary>
    private RecoveryPolicy? recoveryPolicy;

    /// <summary>
    /// Returns true only if the file write, the core confirmation, any required snapshot and any
    /// passkey backup rewrite all succeed. Every failure sets StatusText, unless the session has
    /// changed, and returns false.
    /// </summary>
    private async Task<bool> WritePreparedVaultAsync(
        string path,
        string vaultJson,
        string status,
        ulong id,
        string saveToken,
        string? recoverySnapshotReason,
        bool queueEncryptedSync
    ) {
        // saveToken identifies the export this call prepared. If the core no longer treats it as
        // current because a newer export exists, this stale content is dropped and never reaches
        // disk.
        if (sessionId != id || !PassaryCoreBridge.IsPreparedSaveCurrent(id, saveToken)) {
            return false;
        }
        try {
            // The exception text is shown only while the same session is still active, so a
            // replaced session's error does not overwrite the new session's status.
            await WriteAcceptedVaultAsync(path, vaultJson, id);
        } catch (Exception ex) {
            if (sessionId == id) {
                StatusText.Text = "The encrypted vault could not be written: " + ex.Message;
            }
            return false;
        }
        if (sessionId != id) {
            return false;
        }
        // Tells the core that the generation tied to saveToken is now on disk. If this fails, the
        // file is already written but the method still reports failure.
        var persisted = PassaryCoreBridge.ConfirmPersisted(id, saveToken);
        if (!persisted.Ok) {
            StatusText.Text = persisted.Error ?? "The vault file was written, but save confirmation failed.";
            return false;
        }
        // Snapshots run only after a confirmed write, so each snapshot and backup holds exactly
        // the ciphertext that was persisted.
        var snapshotResult = await MaybeWriteRecoverySnapshotAsync(vaultJson, recoverySnapshotReason);
        if (sessionId != id) {
            return false;
        }
        // A requested reason such as "manual" or "pre-restore" makes the private snapshot
        // mandatory, and missing it fails the whole save. An automatic snapshot failure only shows
        // up in the status text.
        if (recoverySnapshotReason != null && !snapshotResult.InternalSnapshotCreated) {
            StatusText.Text = snapshotResult.Status ?? "The required recovery snapshot could not be created.";
            return false;
        }
        // This hash is non-null only when the folder backup was written. The core records it as
        // evidence that the passkeys in that generation are backed up.
        var exportedGenerationSha256 = snapshotResult.GenerationSha256;
        if (exportedGenerationSha256 != null) {
            var backup = PassaryCoreBridge.ConfirmPasskeyBackup(id, exportedGenerationSha256);
            if (!backup.Ok) {
                StatusText.Text = backup.Error ?? "The encrypted backup was created, but passkey backup evidence was not recorded.";
                return false;
            }
            // Recording that evidence can leave the core's session dirty, meaning the change
            // exists only in memory. It is exported with a new save token and written to the same
            // path so the file on disk carries it. This second write does not trigger another
            // snapshot.
            if (backup.Summary?.Dirty == true) {
                var promoted = PassaryCoreBridge.ExportVault(id);
                if (!promoted.Ok || promoted.VaultJson == null || promoted.SaveToken == null) {
                    StatusText.Text = promoted.Error ?? "The encrypted backup was created, but passkey backup state could not be prepared.";
                    return false;
                }
                try {
                    await WriteAcceptedVaultAsync(path, promoted.VaultJson, id);
                } catch (Exception ex) {
                    if (sessionId == id) {
                        StatusText.Text = "Passkey backup state could not be saved: " + ex.Message;
                    }
                    return false;
                }
                if (sessionId != id) {
                    return false;
                }
                var confirmedBackupState = PassaryCoreBridge.ConfirmPersisted(id, promoted.SaveToken);
                if (!confirmedBackupState.Ok) {
                    StatusText.Text = confirmedBackupState.Error ?? "The passkey backup state was written but could not be confirmed.";
                    return false;
                }
            }
        }
        // A snapshot status replaces the caller's text. For example, "Vault saved." becomes "Vault
        // saved and automatic encrypted snapshot created." when an automatic snapshot was written.
        await RefreshVaultAsync(snapshotResult.Status ?? status);
        if (sessionId != id) {
            return false;
        }
        // The path goes into the recent list only if it is still the active vault. Full paths are
        // compared case-insensitively.
        if (vaultPath != null
            && Path.GetFullPath(path).Equals(Path.GetFullPath(vaultPath), StringComparison.OrdinalIgnoreCase)) {
            await RememberRecentVaultAsync(vaultPath);
        }
        // Sync is queued last, only after every earlier step has succeeded.
        if (queueEncryptedSync && sessionId == id) {
            await QueueAutomaticSyncAfterSaveAsync();
        }
        return true;
    }

    private async Task WriteAcceptedVaultAsync(string path, string contents, ulong id) {
        // The native core accepts a save generation before Windows touches disk. Persistence remains
        // bound to that exact active file and serial, so an older or cross-session worker cannot
        // race a newer save or modify another selected vault.
        if (sessionId != id || vaultPath != path) {
            // Throwing rather than returning lets the caller's catch report the message and return
            // false.
            throw new IOException("The active vault changed before the save could start.");
        }
        // The fingerprint last recorded for this file is passed along with the new contents. The
        // returned value becomes the expected on-disk state for the next write and for recovery
        // kits.
        var fingerprint = await VaultFilePersistence.WriteAsync(
            path,
            contents,
            vaultDiskFingerprint,
            CancellationToken.None);
        // The new fingerprint is stored only if the session and active path did not change during
        // the write. This keeps a finished write for a replaced vault from overwriting the
        // fingerprint of the vault that is now open.
        if (sessionId == id && vaultPath == path) {
            vaultDiskFingerprint = fingerprint;
        }
    }

    /// <summary>
    /// Used for snapshots, folder backups and recovery kits. Writes through AtomicFileExport, reads
    /// the file back and throws unless the text matches exactly.
    /// </summary>
    private static async Task WriteTextFileAtomicallyAsync(string path, string contents) {
        var fullPath = Path.GetFullPath(path);
        var directory = Path.GetDirectoryName(fullPath)
            ?? throw new IOException("The selected vault path has no directory.");
        // The target directory must already exist and is not created here.
        // MaybeWriteRecoverySnapshotAsync creates only the private snapshot directory itself.
        if (!Directory.Exists(directory)) {
            throw new DirectoryNotFoundException("The selected vault directory no longer exists.");
        }
        // UTF-8 without a byte order mark is used for both writing and reading back, so a correct
        // write compares equal with an ordinal match.
        await AtomicFileExport.WriteAsync(fullPath, new System.Text.UTF8Encoding(false).GetBytes(contents));
        var persisted = await File.ReadAllTextAsync(fullPath, new System.Text.UTF8Encoding(false));
        if (!persisted.Equals(contents, StringComparison.Ordinal)) {
            throw new IOException("The destination did not persist the exact encrypted vault.");
        }
    }

    /// <summary>
    /// Entry point for every full save. The optional reason makes a snapshot mandatory, and
    /// queueEncryptedSync controls whether automatic sync is queued after success.
    /// </summary>
    private async Task<bool> SaveCurrentVaultAsync(
        ulong id,
        string status,
        string? recoverySnapshotReason = null,
        bool queueEncryptedSync = true
    ) {
        // Only one save runs at a time. The outer finally releases the gate on every return path
        // and on every exception.
        await vaultSaveGate.WaitAsync();
        try {
            try {
                if (sessionId != id) {
                    return false;
                }
                // A vault without a path needs a destination first. Canceling the picker leaves
                // vaultPath null and the session unlocked with its changes unsaved.
                if (vaultPath == null) {
                    var file = await PickNewVaultSaveFileAsync();
                    if (sessionId != id) {
                        return false;
                    }
                    if (file == null) {
                        StatusText.Text = "Save canceled. The vault remains unlocked with unsaved changes.";
                        return false;
                    }
                    // The fingerprint of whatever already exists at the chosen path is read before
                    // adopting it, so the first write is checked against that state.
                    var selectedFingerprint = await VaultFilePersistence.ReadFingerprintAsync(
                        file.Path,
                        CancellationToken.None);
                    if (sessionId != id) {
                        return false;
                    }
                    // Path and fingerprint are adopted together, and only after the session check.
                    vaultPath = file.Path;
                    vaultDiskFingerprint = selectedFingerprint;
                }
                // Apply configured Recycle Bin retention before snapshotting the encrypted vault so
                // physically purged entries are represented in the same ordinary recovery file.
                var export = ExportVaultWithRetention(id);
                // The export, the JSON and the save token are all required. A retention failure
                // arrives here as an error-only envelope.
                if (!export.Ok || export.VaultJson == null || export.SaveToken == null) {
                    StatusText.Text = export.Error ?? "Save failed.";
                    return false;
                }
                return await WritePreparedVaultAsync(
                    vaultPath,
                    export.VaultJson,
                    status,
                    id,
                    export.SaveToken,
                    recoverySnapshotReason,
                    queueEncryptedSync);
            } catch (Exception ex) {
                // Catches picker, fingerprint and unexpected write errors so the gate is released
                // and the caller receives false.
                if (sessionId == id) {
                    StatusText.Text = "Could not save the vault: " + ex.Message;
                }
                return false;
            }
        } finally {
            vaultSaveGate.Release();
        }
    }
    private static CoreEnvelope<string> ExportVaultWithRetention(ulong id) {
        // Configured Recycle Bin retention is part of vault mutation. Apply it immediately before
        // every encrypted save so same-session timers cannot leave expired entries merely hidden.
        var retention = PassaryCoreBridge.ApplyTrashRetention(id);
        // When retention fails, nothing is exported. The caller shows this error and no file is
        // written.
        if (!retention.Ok) {
            return new CoreEnvelope<string> { Error = retention.Error ?? "Expired Trash retention could not be applied before saving." };
        }
        return PassaryCoreBridge.ExportVault(id);
    }

    /// <summary>
    /// Returns a status, or null when there is nothing to report, the folder backup hash and
    /// whether a private snapshot was written. It never throws, because each layer's failure is
    /// caught and folded into the status.
    /// </summary>
    private async Task<RecoverySnapshotResult> MaybeWriteRecoverySnapshotAsync(
        string encryptedVault,
        string? requestedReason
    ) {
        // Session, vault id, policy and recovery state are captured before any await.
        // originalState is compared with == at the end to detect concurrent changes.
        var snapshotVaultId = currentVaultId;
        var snapshotPolicy = recoveryPolicy;
        var snapshotSession = sessionId;
        var originalState = recoveryState;
        var snapshotState = originalState;
        // Without a vault id or policy, an automatic save returns quietly. A requested snapshot
        // instead returns a message and a false flag, so the caller fails the save.
        if (snapshotVaultId == null || snapshotPolicy == null) {
            return new(requestedReason == null ? null : "Vault saved, but the recovery policy is unavailable.", null, false);
        }
        var now = DateTimeOffset.UtcNow;
        // A private snapshot is due when one is requested, when the last timestamp is missing or
        // unparsable, or when the interval has passed. For example, with a 24-hour interval and a
        // last snapshot 23 hours 59 minutes ago, it is not due; one minute later it is.
        var internalSnapshotDue = requestedReason != null
            || !DateTimeOffset.TryParse(snapshotState.LastInternalSnapshotAt, out var last)
            || now - last >= TimeSpan.FromHours(snapshotPolicy.AutomaticSnapshotIntervalHours);
        var internalSnapshotCreated = false;
        var externalBackupUpdated = false;
        string? internalError = null;
        string? externalError = null;
        string? generationSha256 = null;
        if (internalSnapshotDue) {
            try {
                // The private directory is created first and then checked. A reparse point is
                // rejected so the snapshot cannot be redirected elsewhere.
                var directory = RecoverySnapshotDirectory(snapshotVaultId);
                Directory.CreateDirectory(directory);
                if (new DirectoryInfo(directory).Attributes.HasFlag(System.IO.FileAttributes.ReparsePoint)) {
                    throw new IOException("The private snapshot directory cannot be a reparse point.");
                }
                var reason = requestedReason ?? "automatic";
                var prefix = RecoverySnapshotPrefix(snapshotVaultId);
                // The UTC timestamp is formatted as yyyyMMdd-HHmmss-fff, so file names sort in
                // time order. PruneRecoverySnapshots relies on that order. The reason suffix tells
                // automatic, manual and pre-restore files apart.
                var path = Path.Combine(directory, $"{prefix}{now:yyyyMMdd-HHmmss-fff}-{reason}.passaryvault");
                await WriteTextFileAtomicallyAsync(path, encryptedVault);
                // Writing a pre-restore snapshot prunes nothing, so older snapshots survive the
                // restore. Later automatic or manual saves still prune every file that matches the
                // prefix, pre-restore files included.
                if (!reason.Equals("pre-restore", StringComparison.Ordinal)) {
                    PruneRecoverySnapshots(directory, prefix, snapshotPolicy, now);
                }
                snapshotState = snapshotState with {
                    LastInternalSnapshotAt = now.ToString("O"),
                    LastInternalError = null
                };
                internalSnapshotCreated = true;
            } catch (Exception ex) {
                // A private snapshot failure is recorded in state and in the message, but the
                // folder backup below is still attempted.
                internalError = ex.Message;
                snapshotState = snapshotState with { LastInternalError = ex.Message };
            }
        }
        // A mandatory snapshot checkpoint failure must be reported independently from the existing
        // encrypted folder backup. Therefore, do not skip either snapshot layer merely because
        // the other pre-existing schedule did not need a new write.
        if (!string.IsNullOrWhiteSpace(snapshotState.BackupDirectory)) {
            // The folder backup is written on every save while a folder is set, whatever the
            // private schedule says. The folder must already exist and may not be a reparse point.
            try {
                var directory = Path.GetFullPath(snapshotState.BackupDirectory);
                if (!Directory.Exists(directory)) {
                    throw new DirectoryNotFoundException("The selected backup folder is unavailable.");
                }
                if (new DirectoryInfo(directory).Attributes.HasFlag(System.IO.FileAttributes.ReparsePoint)) {
                    throw new IOException("The selected backup folder cannot be a reparse point.");
                }
                var prefix = RecoverySnapshotPrefix(snapshotVaultId);
                // Folder backup names have no reason suffix, but they share the prefix and
                // timestamp format, so the same pruning applies.
                var path = Path.Combine(directory, $"{prefix}{now:yyyyMMdd-HHmmss-fff}.passaryvault");
                await WriteTextFileAtomicallyAsync(path, encryptedVault);
                PruneRecoverySnapshots(directory, prefix, snapshotPolicy, now);
                snapshotState = snapshotState with {
                    LastSnapshotAt = now.ToString("O"),
                    LastError = null
                };
                externalBackupUpdated = true;
                // The hash is computed only after the backup write and read-back check succeed.
                // WritePreparedVaultAsync uses it as backup evidence.
                generationSha256 = EncryptedGenerationSha256(encryptedVault);
            } catch (Exception ex) {
                externalError = ex.Message;
                snapshotState = snapshotState with { LastError = ex.Message };
            }
        }
        // When neither layer was attempted, nothing is reported and no recovery state is
        // persisted. The caller then keeps its own status.
        if (!internalSnapshotDue && string.IsNullOrWhiteSpace(snapshotState.BackupDirectory)) {
            return new(null, null, false);
        }
        string? health = null;
        // Results are written back only if the session, the vault and the recovery state are all
        // unchanged. This keeps a backup folder chosen or forgotten during the awaits from being
        // overwritten. PersistRecoveryStateAsync returns an error text or null.
        if (sessionId == snapshotSession
            && currentVaultId == snapshotVaultId
            && recoveryState == originalState) {
            recoveryState = snapshotState;
            health = await PersistRecoveryStateAsync();
        }
        string?[] messages = [
            internalError == null ? null : "private snapshot failed: " + internalError,
            externalError == null ? null : "folder backup failed: " + externalError,
            health == null ? null : "recovery health could not be recorded: " + health
        ];
        // Failures are joined in a fixed order. For example, if both layers fail the status reads
        // "Vault saved, but private snapshot failed: …; folder backup failed: …". The hash and the
        // created flag are still returned.
        var failures = messages.Where(message => message != null).Cast<string>().ToArray();
        if (failures.Length != 0) {
            return new("Vault saved, but " + string.Join("; ", failures), generationSha256, internalSnapshotCreated);
        }
        // With no failures, the status names which layers were written. Any reason other than
        // manual or pre-restore counts as automatic.
        var status = internalSnapshotCreated
            ? externalBackupUpdated
                ? requestedReason switch {
                    "manual" => "Vault saved; manual encrypted snapshot created and folder backup updated.",
                    "pre-restore" => "Vault saved; pre-restore snapshot created and folder backup updated.",
                    _ => "Vault saved; automatic encrypted snapshot created and folder backup updated."
                }
                : requestedReason switch {
                    "manual" => "Vault saved and manual encrypted snapshot created.",
                    "pre-restore" => "Vault saved and pre-restore snapshot created.",
                    _ => "Vault saved and automatic encrypted snapshot created."
                }
            : externalBackupUpdated
                ? "Vault saved and encrypted folder backup updated."
                : null;
        return new(status, generationSha256, internalSnapshotCreated);
    }
    /// <summary>
    /// Produces "sha256:" followed by 64 lowercase hex characters of the SHA-256 of the UTF-8 text.
    /// </summary>
    private static string EncryptedGenerationSha256(string encryptedVault) =>
        "sha256:" + Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(encryptedVault))).ToLowerInvariant();

    internal static void PruneRecoverySnapshots(string directory, string prefix, RecoveryPolicy policy, DateTimeOffset now) {
        // The trailing separator keeps the containment check from accepting a sibling folder whose
        // name only starts with this directory's name.
        string directoryPath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(directory)) + Path.DirectorySeparatorChar;
        // Sorting by name in descending order puts the newest timestamped file at index 0.
        var candidates = new DirectoryInfo(directory)
            .EnumerateFiles(prefix + "*.passaryvault", SearchOption.TopDirectoryOnly)
            .OrderByDescending(file => file.Name, StringComparer.Ordinal)
            .ToArray();
        // Files are selected if they are older than the retention window by last write time or lie
        // past the count limit. For example, with 30 days and a maximum of 10, the 11th newest and
        // older files go, and so does any of the newest 10 last written more than 30 days ago. A
        // maximum of zero selects every matching file, including the one just written.
        var cutoff = now.UtcDateTime.AddDays(-policy.AutomaticSnapshotRetentionDays);
        foreach (FileInfo file in candidates
            .Where((file, index) => file.LastWriteTimeUtc < cutoff || index >= policy.MaxAutomaticSnapshots)
            .DistinctBy(file => file.FullName, StringComparer.OrdinalIgnoreCase)
            .ToArray()) {
            string path = Path.GetFullPath(file.FullName);
            // Before each delete the resolved path must lie inside the directory and the name must
            // start with the prefix using an ordinal match. Windows wildcard matching ignores
            // case, so the pattern alone would also match differently cased prefixes.
            if (path.StartsWith(directoryPath, StringComparison.OrdinalIgnoreCase)
                && file.Name.StartsWith(prefix, StringComparison.Ordinal)
                && file.Extension.Equals(".passaryvault", StringComparison.OrdinalIgnoreCase)) {
                File.Delete(path);
            }
        }
    }

    /// <summary>
    /// The last snapshot, verification and error fields describe the previous folder, so they are
    /// cleared. If persisting fails, the new folder still applies to this session's in-memory
    /// state.
    /// </summary>
    private async void ChooseBackupFolderButton_Click(object sender, RoutedEventArgs e) {
        var folder = await PickFolderAsync();
        if (folder == null || currentVaultId == null) {
            return;
        }
        var accepted = folder.Path;
        recoveryState = recoveryState with {
            BackupDirectory = accepted,
            LastSnapshotAt = null,
            LastVerifiedAt = null,
            LastVerifiedSnapshotName = null,
            LastError = null
        };
        var error = await PersistRecoveryStateAsync();
        UpdateRecoveryUi();
        StatusText.Text = error == null
            ? "Automatic encrypted backups enabled in the selected folder."
            : "Backup folder selected for this session, but the setting could not be saved: " + error;
    }

    /// <summary>
    /// Only the setting and its health fields are cleared. Backup files already in the folder stay
    /// on disk.
    /// </summary>
    private async void ForgetBackupFolderButton_Click(object sender, RoutedEventArgs e) {
        if (currentVaultId == null) {
            return;
        }
        recoveryState = recoveryState with {
            BackupDirectory = null,
            LastSnapshotAt = null,
            LastVerifiedAt = null,
            LastVerifiedSnapshotName = null,
            LastError = null
        };
        var error = await PersistRecoveryStateAsync();
        UpdateRecoveryUi();
        StatusText.Text = error == null
            ? "Backup folder forgotten. Existing encrypted backup files were not deleted."
            : "Backup folder forgotten for this session, but the setting could not be saved: " + error;
    }

    /// <summary>
    /// A manual snapshot runs as a full save with reason "manual", so a failed snapshot makes the
    /// save report failure.
    /// </summary>
    private async void CreateRecoverySnapshotButton_Click(object sender, RoutedEventArgs e) {
        if (sessionId is not { } id) {
            return;
        }
        await SaveCurrentVaultAsync(id, "Vault saved.", recoverySnapshotReason: "manual");
    }

    private async void CreateRecoveryKitButton_Click(object sender, RoutedEventArgs e) {
        if (sessionId is not { } id || currentVaultId == null) {
            return;
        }
        // Only a strictly saved vault with a fresh on-disk fingerprint can produce a
        // recovery kit. The kit never carries either lock factor.
        if (!await SavePendingDraftsAsync() || sessionId != id) {
            return;
        }
        // The core's summary shows whether unsaved changes exist. A dirty or pathless vault is
        // saved first, so the kit reflects current contents.
        var summary = PassaryCoreBridge.GetSessionSummary(id);
        if (!summary.Ok || summary.Summary == null) {
            StatusText.Text = summary.Error ?? "Could not inspect the vault before creating a recovery kit.";
            return;
        }
        if (summary.Summary.Dirty || vaultPath == null) {
            if (!await SaveCurrentVaultAsync(id, "Vault saved before creating the recovery kit.")) {
                return;
            }
        }
        if (vaultPath == null || sessionId != id) {
            return;
        }
        // Path, vault id, keyfile fingerprint and expected disk fingerprint are captured together
        // before the awaits.
        var kitVaultPath = vaultPath;
        var kitVaultId = currentVaultId;
        var kitKeyfileFingerprint = keyfileFingerprint;
        var expectedFingerprint = vaultDiskFingerprint;
        string encryptedVault;
        try {
            // The file is read with a size bound, and its fingerprint must equal the one recorded
            // at the last write or open. Any outside modification stops kit creation.
            var vaultBytes = await BoundedFileReader.ReadAsync(kitVaultPath, BoundedFileReader.DefaultMaximumBytes, CancellationToken.None, false);
            if (sessionId != id) {
                return;
            }
            if (!string.Equals(
                VaultFilePersistence.Fingerprint(vaultBytes),
                expectedFingerprint,
                StringComparison.Ordinal)) {
                throw new IOException("The saved vault changed outside this session. Reopen it before creating a recovery kit.");
            }
            encryptedVault = System.Text.Encoding.UTF8.GetString(vaultBytes);
        } catch (Exception ex) {
            if (sessionId == id) {
                StatusText.Text = "Could not read the encrypted vault: " + ex.Message;
            }
            return;
        }
        try {
            // The vault must parse as a JSON object. It is embedded in the kit as a nested object,
            // not as a quoted string.
            if (System.Text.Json.Nodes.JsonNode.Parse(encryptedVault) is not System.Text.Json.Nodes.JsonObject vaultDocument) {
                StatusText.Text = "The saved encrypted vault is not valid JSON.";
                return;
            }
            var now = DateTimeOffset.UtcNow;
            // The kit holds metadata, restore steps and the encrypted vault. Both contains flags
            // are written as false because no password or keyfile is added.
            var kit = new System.Text.Json.Nodes.JsonObject {
                ["format"] = "PASSARY-RECOVERY-KIT-1",
                ["createdAt"] = now.ToString("O"),
                ["vaultId"] = kitVaultId,
                ["vaultName"] = Path.GetFileNameWithoutExtension(kitVaultPath),
                ["vaultFileFormatVersion"] = 3,
                ["containsMasterPassword"] = false,
                ["containsKeyfile"] = false,
                ["restoreInstructions"] = new System.Text.Json.Nodes.JsonArray(
                    "Keep this recovery kit and any required keyfile in separate secure locations.",
                    "Open Passary and select this .passarykit file.",
                    "Enter the master password that protected the vault when this kit was created.",
                    "If a keyfile fingerprint is present, select the matching keyfile.",
                    "After unlock, save a fresh encrypted vault and verify it before replacing older copies."
                ),
                ["vaultFile"] = vaultDocument
            };
            // Only the keyfile's fingerprint is included, and only when the session uses a
            // keyfile. This lets the right keyfile be identified later without storing it.
            if (kitKeyfileFingerprint != null) {
                kit["keyfileFingerprintSha256"] = kitKeyfileFingerprint;
            }
            var file = await PickVaultRecoveryKitSaveFileAsync(kitVaultId, now);
            if (file == null || sessionId != id) {
                return;
            }
            // Before writing, the chosen path is checked against the active vault path and the
            // pending restore target.
            AtomicFileExport.RejectProtectedDestination(
                file.Path,
                vaultPath,
                pendingRestoreTargetVaultPath);
            await WriteTextFileAtomicallyAsync(file.Path, kit.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            if (sessionId == id) {
                StatusText.Text = "Encrypted recovery kit created. It contains no master password or keyfile.";
            }
        } catch (Exception ex) {
            if (sessionId == id) {
                StatusText.Text = "Recovery kit creation failed: " + ex.Message;
            }
        }
    }

    /// <summary>
    /// Does nothing unless a session, a vault and a backup folder are all present. It verifies only
    /// the snapshot returned by LatestRecoverySnapshot.
    /// </summary>
    private async void VerifyRecoverySnapshotButton_Click(object sender, RoutedEventArgs e) {
        if (sessionId == null || currentVaultId == null || string.IsNullOrWhiteSpace(recoveryState.BackupDirectory)) {
            return;
        }
        var snapshot = LatestRecoverySnapshot();
        if (snapshot == null) {
            StatusText.Text = "No Passary snapshot exists in the selected backup folder.";
            return;
        }
        await VerifyRecoverySnapshotAsync(snapshot, false);
    }

    private async void ChooseRecoverySnapshotKeyfileButton_Click(object sender, RoutedEventArgs e) {
        // vaultSessionVersion is captured first. If it changes while the picker or file read is
        // awaiting, the result is discarded.
        long sessionVersion = vaultSessionVersion;
        var file = await PickFileAsync("*");
        if (file == null || sessionVersion != vaultSessionVersion) {
            return;
        }
        byte[] bytes;
        try {
            // Keyfile reads are capped at 10 MiB.
            bytes = await BoundedFileReader.ReadAsync(file.Path, 10 * 1024 * 1024, CancellationToken.None, false);
        } catch (Exception ex) {
            if (sessionVersion == vaultSessionVersion) {
                StatusText.Text = "Could not read the historical keyfile: " + ex.Message;
            }
            return;
        }
        if (sessionVersion != vaultSessionVersion) {
            // The bytes are zeroed before being discarded because the session changed during the
            // read.
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(bytes);
            return;
        }
        // Validation and fingerprinting must both succeed. On any failure the bytes are zeroed and
        // never stored.
        var valid = PassaryCoreBridge.ValidateKeyfile(bytes);
        var fingerprint = PassaryCoreBridge.KeyfileFingerprint(bytes);
        if (!valid.Ok || !fingerprint.Ok || fingerprint.Fingerprint == null) {
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(bytes);
            StatusText.Text = valid.Error ?? fingerprint.Error ?? "The historical keyfile is invalid.";
            return;
        }
        // The previous keyfile's bytes are zeroed first. The UI refresh is skipped here and done
        // once after the new values are set.
        ClearRecoverySnapshotKeyfile(updateUi: false);
        recoverySnapshotKeyfileBytes = bytes;
        recoverySnapshotKeyfileName = file.Name;
        recoverySnapshotKeyfileFingerprint = fingerprint.Fingerprint;
        UpdateRecoverySnapshotCredentialUi();
        StatusText.Text = $"Historical keyfile selected: {file.Name} (SHA256: {fingerprint.Fingerprint[..8]}...).";
    }

    private void ClearRecoverySnapshotKeyfileButton_Click(object sender, RoutedEventArgs e) {
        ClearRecoverySnapshotKeyfile();
        StatusText.Text = "Historical snapshot keyfile cleared.";
    }

    /// <summary>
    /// Zeroes the held bytes before dropping the reference and clears name and fingerprint with
    /// them. Callers that set new values right afterwards pass updateUi false.
    /// </summary>
    private void ClearRecoverySnapshotKeyfile(bool updateUi = true) {
        if (recoverySnapshotKeyfileBytes != null) {
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(recoverySnapshotKeyfileBytes);
        }
        recoverySnapshotKeyfileBytes = null;
        recoverySnapshotKeyfileName = null;
        recoverySnapshotKeyfileFingerprint = null;
        if (updateUi) {
            UpdateRecoverySnapshotCredentialUi();
        }
    }

    /// <summary>
    /// The clear button is enabled only while bytes are held. The label shows the file name and the
    /// first eight fingerprint characters.
    /// </summary>
    private void UpdateRecoverySnapshotCredentialUi() {
        ClearRecoverySnapshotKeyfileButton.IsEnabled = recoverySnapshotKeyfileBytes != null;
        RecoverySnapshotKeyfileText.Text = recoverySnapshotKeyfileBytes == null
            ? "Older keyfile, if used"
            : recoverySnapshotKeyfileName + " · SHA256 " + recoverySnapshotKeyfileFingerprint?[..8] + "…";
    }
}
