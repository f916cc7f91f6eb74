/*
 * Changes a vault's credentials (master password, keyfile, or a refreshed credential wrap) while
 * keeping the previous encrypted envelope on disk so that the old credentials can be restored
 * later. Each change first passes TryBeginCredentialChange. StageCredentialRecoveryAsync then
 * copies the on-disk envelope to a uniquely named pending file, and a PassaryCoreBridge call
 * changes the session in memory. On failure the pending file is discarded. On success
 * CommitCredentialRecoveryAsync moves it into the recovery slot and records metadata before
 * SaveCurrentVaultAsync writes the new envelope. The restore handler swaps the recovery envelope
 * and the live file, and switches sessionId to a newly unlocked session. Shared fields such as
 * sessionId, vaultPath and currentVaultId are re-checked after awaits, because a lock or session
 * switch can happen in between.
 */
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Graphics;
using Windows.Security.Cryptography;

namespace WelleZo;
public sealed partial class MainWindow
{
    /// <summary>
    /// Returns the path of a pending copy of the current on-disk envelope, or null when staging is
    /// not possible. Most failures also set StatusText, but a session change only returns null. The
    /// copy has to be taken before the in-memory credential change, because it is the only copy of
    /// the envelope under the old credentials.
    /// </summary>
    private async Task<string?> StageCredentialRecoveryAsync(ulong id)
    {
        var summary = PassaryCoreBridge.GetSessionSummary(id);
        if (!summary.Ok || summary.Summary is null)
        {
            StatusText.Text = summary.Error ?? "Could not inspect the vault before changing credentials.";
            return null;
        }

        // A dirty or never-saved vault is saved first, so the copied file holds the session's
        // current contents rather than an older disk state.
        if (summary.Summary.Dirty || vaultPath is null)
        {
            if (!await SaveCurrentVaultAsync(id, "Vault saved before changing credentials.")) return null;
        }

        // The save awaited above may fail, or another session may become active while it runs, so
        // the identity is checked again before anything is staged.
        if (vaultPath is null || currentVaultId is null || sessionId != id) return null;
        // These fields are copied into locals so later awaits cannot change which vault, path or
        // expected fingerprint this staging works with.
        var stagedVaultId = currentVaultId;
        var path = vaultPath;
        var expectedFingerprint = vaultDiskFingerprint;
        try
        {
            var bytes = await BoundedFileReader.ReadAsync(path);
            if (sessionId != id) return null;
            // The fingerprint the window holds for the disk file must match the bytes just read. A
            // mismatch means another writer changed the file, and preserving that file would keep
            // an envelope this session never produced.
            if (VaultFilePersistence.Fingerprint(bytes) != expectedFingerprint)
                throw new IOException("The vault file changed outside this session. " +
                    "Reopen it before changing credentials.");
            // The pending file is written beside the recovery state file. The Guid in "N" format
            // adds 32 hex digits, so repeated stagings never reuse a name.
            var directory = Path.GetDirectoryName(RecoveryStatePath(stagedVaultId))!;
            Directory.CreateDirectory(directory);
            var key = RecoveryStateKey(stagedVaultId);
            var pendingPath = Path.Combine(directory,
                $"{key}.credential-recovery.{Guid.NewGuid():N}.pending");
            // A strict UTF-8 decoder is used, so an envelope with invalid UTF-8 bytes throws here
            // and is reported by the catch below instead of being staged in altered form.
            await WriteTextFileAtomicallyAsync(
                pendingPath,
                new UTF8Encoding(false, throwOnInvalidBytes: true).GetString(bytes));
            // If the session changed during the write, the fresh pending file belongs to nobody.
            // It is deleted, and any cleanup error is dropped because there is no caller to report
            // it to.
            if (sessionId != id)
            {
                _ = DiscardStagedCredentialRecovery(pendingPath);
                return null;
            }
            return pendingPath;
        }
        catch (Exception ex)
        {
            // Every failure in this block ends up here, including the fingerprint mismatch thrown
            // above, and the message is shown as the status text.
            StatusText.Text = "Could not stage the previous encrypted credential envelope: " + ex.Message;
            return null;
        }
    }

    /// <summary>
    /// Runs only after the in-memory credential change has succeeded. It moves the pending file
    /// into the vault's recovery slot and stamps the recovery metadata. True tells the caller it
    /// may save. False leaves the new credentials in memory with the vault unsaved, and callers
    /// then return without saving.
    /// </summary>
    private async Task<bool> CommitCredentialRecoveryAsync(
        ulong id,
        string pendingPath,
        string reason)
    {
        if (currentVaultId is null || sessionId != id) return false;
        try
        {
            var recoverySlotPath = CredentialRecoveryPath(currentVaultId);
            // Overwriting means each vault keeps exactly one previous envelope. After two
            // rotations in a row, the slot holds the envelope from just before the second one.
            File.Move(pendingPath, recoverySlotPath, overwrite: true);
            // The "O" format stores a round-trip ISO 8601 timestamp with a +00:00 offset, because
            // the value comes from UtcNow.
            recoveryState = recoveryState with
            {
                CredentialRecoveryAt = DateTimeOffset.UtcNow.ToString("O"),
                CredentialRecoveryReason = reason
            };
            // PersistRecoveryStateAsync returns null on success or an error detail, which is then
            // shown to the user.
            var detail = await PersistRecoveryStateAsync();
            if (sessionId != id) return false;
            // The envelope file is already in the slot, but without metadata the recovery is not
            // recorded. Returning false stops the caller's save, so locking without saving still
            // leaves the old credentials on disk.
            if (detail is not null)
            {
                recoveryState = recoveryState with { LastError = detail };
                UpdateRecoveryUi();
                StatusText.Text =
                    "Credentials changed in memory and the previous envelope was preserved, " +
                    "but recovery metadata could not be saved: " + detail + ". " +
                    "The live vault has not been saved. Resolve the storage problem before " +
                    "saving, or lock without saving to retain the old credentials.";
                return false;
            }
            UpdateRecoveryUi();
            return true;
        }
        catch (Exception ex)
        {
            // Reached when the move or the metadata step throws. The new credentials exist only in
            // memory, so the message steers the user toward locking without saving.
            StatusText.Text =
                "Credentials changed in memory, but the previous encrypted envelope could not " +
                "be preserved: " + ex.Message + ". Lock without saving to keep the old vault file.";
            return false;
        }
    }

    /// <summary>
    /// Restores the previous envelope. It checks that the older credentials open the same vault,
    /// writes the current live envelope into the recovery slot and the recovered one into the live
    /// file, then locks the old session and adopts the new one. After the swap, the newer envelope
    /// remains recoverable the same way.
    /// </summary>
    private async void RestoreCredentialRecoveryButton_Click(object sender, RoutedEventArgs e)
    {
        // Async void handler. Re-entry during any credential change, or a click with no unlocked
        // vault, is ignored before any state is captured.
        if (credentialRecoveryInProgress || sessionId is not { } currentSessionId
            || currentVaultId is null || vaultPath is null) return;
        var livePath = vaultPath;
        var liveVaultId = currentVaultId;
        if (!TryBeginCredentialChange(currentSessionId)) return;
        try
        {
            var recoveryPath = CredentialRecoveryPath(liveVaultId);
            // Without a recovery file there is nothing to restore. The recovery UI is refreshed so
            // it stops offering the action.
            if (!File.Exists(recoveryPath))
            {
                StatusText.Text = "The previous encrypted credential envelope is unavailable.";
                UpdateRecoveryUi();
                return;
            }
            var summaryResult = PassaryCoreBridge.GetSessionSummary(currentSessionId);
            if (!summaryResult.Ok || summaryResult.Summary is null)
            {
                StatusText.Text = summaryResult.Error ?? "Could not inspect the current vault.";
                return;
            }
            // Unsaved changes are saved first, because the live file is about to become the
            // recovery copy and must hold everything the session contains.
            if (summaryResult.Summary.Dirty && !await SaveCurrentVaultAsync(
                currentSessionId, "Current vault saved before credential recovery.")) return;
            // After the awaited save, the restore continues only if the same session, path and
            // vault are still active.
            if (sessionId != currentSessionId || vaultPath != livePath || currentVaultId != liveVaultId) return;
            if (string.IsNullOrEmpty(RecoveryCredentialPasswordBox.Password))
            {
                StatusText.Text = "Enter the older master password before restoring the recovery copy.";
                RecoveryCredentialPasswordBox.Focus(FocusState.Programmatic);
                return;
            }
            // The password is taken and the box cleared at once, so the box is empty on every exit
            // path that follows.
            var password = RecoveryCredentialPasswordBox.Password;
            RecoveryCredentialPasswordBox.Password = "";
            // The keyfile is copied so the zeroing in the finally block below affects only this
            // copy and not the field holding the user's selection.
            var recoveryKeyfile = recoveryCredentialKeyfileBytes?.ToArray();
            var recoveryKeyfileName = recoveryCredentialKeyfileName;
            var recoveryKeyfileFingerprint = recoveryCredentialKeyfileFingerprint;
            // The gate is held across reading, unlocking and swapping files, so other holders of
            // vaultSaveGate cannot write the live file in between. The matching Release is in the
            // finally block below.
            await vaultSaveGate.WaitAsync();
            try
            {
                if (sessionId != currentSessionId || vaultPath != livePath || currentVaultId != liveVaultId) return;
                var saveSummary = PassaryCoreBridge.GetSessionSummary(currentSessionId);
                // A missing summary counts as dirty. Any change made after the earlier save aborts
                // the restore instead of being lost when the session is replaced.
                if (!saveSummary.Ok || (saveSummary.Summary?.Dirty ?? true))
                {
                    StatusText.Text = "The vault changed before credential recovery. Save the current changes and try again.";
                    return;
                }
                // recoveryBytes starts null so the catch zeroes it only if the first read
                // succeeded before the second one failed.
                byte[]? recoveryBytes = null;
                string currentEncrypted;
                try
                {
                    recoveryBytes = await BoundedFileReader.ReadAsync(recoveryPath);
                    currentEncrypted = await BoundedFileReader.ReadUtf8Async(livePath);
                }
                catch (Exception readEx)
                {
                    if (recoveryBytes is not null) CryptographicOperations.ZeroMemory(recoveryBytes);
                    StatusText.Text = "Could not read the encrypted recovery files: " + readEx.Message;
                    return;
                }
                // The reads were awaited while holding the gate. The identity is still checked
                // again, and the read envelope is wiped before returning.
                if (sessionId != currentSessionId || vaultPath != livePath || currentVaultId != liveVaultId)
                {
                    CryptographicOperations.ZeroMemory(recoveryBytes);
                    return;
                }
                CoreEnvelope<SessionSummary> result;
                try
                {
                    // The older envelope is opened as a separate session without taking over the
                    // current one.
                    result = PassaryCoreBridge.UnlockSession(
                        recoveryBytes,
                        password,
                        recoveryKeyfile);
                }
                finally
                {
                    password = "";
                }
                // An envelope that unlocks with these credentials but belongs to a different vault
                // is rejected. Any session it opened is locked with its changes discarded, so no
                // stray session stays open.
                if (!result.Ok || result.Summary is null
                    || !result.Summary.VaultId.Equals(liveVaultId, StringComparison.Ordinal))
                {
                    if (result.Summary is not null) PassaryCoreBridge.TryLockSession(result.Summary.SessionId, discardChanges: true);
                    CryptographicOperations.ZeroMemory(recoveryBytes);
                    StatusText.Text = result.Error ?? "The previous credentials did not unlock the same vault.";
                    return;
                }
                // These are the same bytes that were just unlocked, kept as text for writing back
                // to the live file.
                var recoveredEncrypted = Encoding.UTF8.GetString(recoveryBytes);
                // These flags record how far the swap got. Rollback restores only the files that
                // were actually overwritten, and after the session switch no rollback is
                // attempted.
                var recoveryEnvelopeReplaced = false;
                var canonicalEnvelopeReplaced = false;
                var switchedSession = false;
                try
                {
                    try
                    {
                        // The recovery slot is overwritten first with the current envelope. The
                        // recovered envelope is then only in memory, so a failure on the next
                        // write rolls the slot back from recoveredEncrypted.
                        await WriteTextFileAtomicallyAsync(recoveryPath, currentEncrypted);
                        recoveryEnvelopeReplaced = true;
                        await WriteAcceptedVaultAsync(livePath, recoveredEncrypted, currentSessionId);
                        canonicalEnvelopeReplaced = true;
                        // The old session is locked without discarding changes. It was confirmed
                        // clean under the gate, so nothing is lost.
                        var lockResult = PassaryCoreBridge.TryLockSession(currentSessionId, discardChanges: false);
                        if (!lockResult.Ok)
                        {
                            // If the old session will not lock, the files are put back and the
                            // newly opened session is closed, so the original session keeps
                            // running against its original files.
                            var rollbackError = await RollbackCredentialRecoveryFilesAsync(
                                livePath, recoveryPath, currentEncrypted, recoveredEncrypted,
                                canonicalEnvelopeReplaced, recoveryEnvelopeReplaced,
                                currentSessionId);
                            PassaryCoreBridge.TryLockSession(result.Summary.SessionId, discardChanges: true);
                            StatusText.Text = lockResult.Error ?? "Could not replace the active session with the recovered envelope.";
                            if (rollbackError is not null) StatusText.Text += " File rollback also needs attention: " + rollbackError;
                            return;
                        }
                        // Raising the version invalidates async work that captured the old value,
                        // as the keyfile picker does. Breach checks, sync and the extension's
                        // unlocked authorization are tied to the old session and are stopped.
                        vaultSessionVersion++;
                        breachCheckCancellation?.Cancel();
                        activeSyncCancellation?.Cancel();
                        nativeExtensionBridgeProtocol?.ClearUnlockedAuthorization();
                        sessionId = result.Summary.SessionId;
                        ResetAutoLockTimer();
                        // From here on the old session is gone, so later failures are reported but
                        // never rolled back.
                        switchedSession = true;
                        // The session's keyfile becomes the one that unlocked the recovered
                        // envelope. A fresh copy is taken because recoveryKeyfile is zeroed in the
                        // finally block.
                        ClearSensitiveBuffer(ref keyfileBytes);    keyfileBytes = recoveryKeyfile?.ToArray();
                        // The name and fingerprint are kept only when a keyfile was actually used,
                        // so a password-only envelope leaves all three keyfile fields null.
                        keyfileName = recoveryKeyfile is null ? null : recoveryKeyfileName;
                        keyfileFingerprint = recoveryKeyfile is null ? null : recoveryKeyfileFingerprint;
                        generatedKeyfileNeedsBackup = false;
                        ClearRecoveryCredentialKeyfile(updateUi: true);
                        recoveryState = recoveryState with
                        {
                            CredentialRecoveryAt = DateTimeOffset.UtcNow.ToString("O"),
                            CredentialRecoveryReason = "credential-restore", LastError = null
                        };
                        // A metadata failure does not undo the restore. It only changes the
                        // message passed to RefreshVaultAsync.
                        var metadataError = await PersistRecoveryStateAsync();
                        UpdateKeyfileButtons();
                        await RefreshVaultAsync(metadataError is null
                            ? "Previous credential envelope restored. The newer encrypted envelope remains available for recovery."
                            : "Previous credential envelope restored and the newer envelope remains available, but recovery metadata could not be saved: " + metadataError);
                    }
                    catch (Exception ex)
                    {
                        // Before the switch, the old session is still valid, so the files are
                        // rolled back and the unlocked recovery session is discarded.
                        if (!switchedSession)
                        {
                            var rollbackError = await RollbackCredentialRecoveryFilesAsync(
                                livePath, recoveryPath, currentEncrypted, recoveredEncrypted,
                                canonicalEnvelopeReplaced, recoveryEnvelopeReplaced, currentSessionId);
                            PassaryCoreBridge.TryLockSession(result.Summary.SessionId, discardChanges: true);
                            StatusText.Text = rollbackError is null
                                ? "Credential recovery failed: " + ex.Message
                                : "Credential recovery failed: " + ex.Message +
                                  ". File rollback also needs attention: " + rollbackError;
                            return;
                        }
                        StatusText.Text = "The previous credential envelope was restored, but the interface could not finish refreshing: " + ex.Message;
                    }
                }
                finally
                {
                    // The decrypted-capable envelope bytes are wiped on every exit after the
                    // unlock attempt, whether it succeeded or failed.
                    CryptographicOperations.ZeroMemory(recoveryBytes);
                }
            }
            finally
            {
                password = "";
                if (recoveryKeyfile is not null)
                    CryptographicOperations.ZeroMemory(recoveryKeyfile);
                vaultSaveGate.Release();
            }
        }
        finally
        {
            // Cleared on every exit from the handler after TryBeginCredentialChange, including the
            // early returns taken before the gate was entered.
            credentialRecoveryInProgress = false;
        }
    }

    /// <summary>
    /// Undoes the restore's file writes. restoreCanonicalVault writes currentEncrypted back to the
    /// live path, and restoreRecoveryEnvelope writes recoveredEncrypted back to the slot. Each step
    /// is tried even if the other fails. The result is null or the joined errors, for example
    /// "current vault: X; previous envelope: Y".
    /// </summary>
    private async Task<string?> RollbackCredentialRecoveryFilesAsync(
        string vaultPath,
        string recoveryPath,
        string currentEncrypted,
        string recoveredEncrypted,
        bool restoreCanonicalVault,
        bool restoreRecoveryEnvelope,
        ulong expectedSessionId)
    {
        var errors = new List<string>();
        if (restoreCanonicalVault)
        {
            try { await WriteAcceptedVaultAsync(vaultPath, currentEncrypted, expectedSessionId); }
            catch (Exception ex) { errors.Add("current vault: " + ex.Message); }
        }
        if (restoreRecoveryEnvelope)
        {
            try { await WriteTextFileAtomicallyAsync(recoveryPath, recoveredEncrypted); }
            catch (Exception ex) { errors.Add("previous envelope: " + ex.Message); }
        }
        return errors.Count == 0 ? null : string.Join("; ", errors);
    }
    /// <summary>
    /// Deletes a pending staging file and returns the error message instead of throwing, so callers
    /// can add it to their failure text. A null path or an already missing file returns null.
    /// </summary>
    private static string? DiscardStagedCredentialRecovery(string? pendingPath)
    {
        try
        {
            if (pendingPath is not null && File.Exists(pendingPath)) File.Delete(pendingPath);
            return null;
        }
        catch (Exception ex)
        {
            return ex.Message;
        }
    }
    /// <summary>
    /// Appends the cleanup error, when there is one, to the credential-change failure message, so
    /// the user learns that a temporary envelope copy was left behind.
    /// </summary>
    private static string CredentialChangeFailure(string failure, string? cleanupError)
    {
        return cleanupError is null ? failure
            : failure + " The temporary encrypted recovery file could not be removed: " + cleanupError;
    }
    /// <summary>
    /// Lets the user prove the current keyfile before a password change. The file is read with a
    /// limit of 10 * 1024 * 1024 = 10,485,760 bytes and must be a valid keyfile whose fingerprint
    /// matches the session's keyfile. Version and session checks after each await drop the result
    /// if the vault was locked or switched while the picker was open.
    /// </summary>
    private async void SelectChangePasswordKeyfileButton_Click(object sender, RoutedEventArgs e)
    {
        if (sessionId is not { } id) return;
        var requestedVersion = vaultSessionVersion;
        var file = await PickFileAsync("*");
        if (file is null || requestedVersion != vaultSessionVersion || sessionId != id) return;

        HideChangePasswordFeedback();
        // Any previously confirmed keyfile is cleared first, so a failed selection never leaves an
        // older confirmation in place.
        ClearChangePasswordKeyfile();
        byte[] bytes;
        try
        {
            bytes = await BoundedFileReader.ReadAsync(file.Path, 10 * 1024 * 1024);
        }
        catch (Exception ex)
        {
            // A read error that arrives after the session version changed belongs to the old
            // session and is not shown.
            if (requestedVersion != vaultSessionVersion) return;
            StatusText.Text = "Could not read the keyfile: " + ex.Message;
            ShowChangePasswordFeedback(StatusText.Text);
            return;
        }

        if (requestedVersion != vaultSessionVersion || sessionId != id)
        {
            CryptographicOperations.ZeroMemory(bytes);
            return;
        }

        var validate = PassaryCoreBridge.ValidateKeyfile(bytes);
        var candidateFingerprint = PassaryCoreBridge.KeyfileFingerprint(bytes);
        var sessionFingerprint = PassaryCoreBridge.SessionKeyfileFingerprint(id);
        // A blank fingerprint on either side is treated as a failure. The message is the first
        // available error, in the order validation, candidate, session.
        if (!validate.Ok || !candidateFingerprint.Ok
            || string.IsNullOrWhiteSpace(candidateFingerprint.Fingerprint)
            || !sessionFingerprint.Ok
            || string.IsNullOrWhiteSpace(sessionFingerprint.Fingerprint))
        {
            CryptographicOperations.ZeroMemory(bytes);
            StatusText.Text = validate.Error ?? candidateFingerprint.Error
                ?? sessionFingerprint.Error ?? "Could not verify the selected keyfile.";
            ShowChangePasswordFeedback(StatusText.Text);
            return;
        }
        // The comparison ignores letter case, so fingerprints that differ only in case count as
        // the same keyfile.
        if (!candidateFingerprint.Fingerprint.Equals(
                sessionFingerprint.Fingerprint, StringComparison.OrdinalIgnoreCase))
        {
            CryptographicOperations.ZeroMemory(bytes);
            StatusText.Text = "Provided keyfile does not match this vault";
            ShowChangePasswordFeedback(StatusText.Text);
            return;
        }

        // The field now owns the buffer. ClearChangePasswordKeyfile zeroes it, and
        // RekeyButton_Click calls that in its finally block.
        changePasswordKeyfileBytes = bytes;
        changePasswordKeyfileName = file.Name;
        ChangePasswordKeyfileNameText.Text = file.Name;
        ChangePasswordKeyfileNameText.Foreground = (Brush)RootShell.Resources["Emerald"];
        ChangePasswordKeyfileVerifiedIcon.Visibility = Visibility.Visible;
        StatusText.Text = "Current keyfile confirmed for the password change.";
    }

    /// <summary>
    /// Zeroes the confirmed keyfile and resets the picker label. The null check on the label lets
    /// this run when ChangePasswordKeyfileNameText is not yet available.
    /// </summary>
    private void ClearChangePasswordKeyfile()
    {
        if (changePasswordKeyfileBytes is not null)
            CryptographicOperations.ZeroMemory(changePasswordKeyfileBytes);
        changePasswordKeyfileBytes = null;
        changePasswordKeyfileName = null;
        if (ChangePasswordKeyfileNameText is not null)
        {
            ChangePasswordKeyfileNameText.Text = "Select current keyfile...";
            ChangePasswordKeyfileNameText.Foreground = (Brush)RootShell.Resources["TextSecondary"];
            ChangePasswordKeyfileVerifiedIcon.Visibility = Visibility.Collapsed;
        }
    }

    private void CancelChangePasswordButton_Click(object sender, RoutedEventArgs e)
    {
        // Cancelling is ignored while a credential change runs, so the fields it reads are not
        // cleared mid-operation.
        if (credentialRecoveryInProgress) return;
        CurrentPasswordBox.Password = "";
        NewPasswordBox.Password = "";
        ConfirmNewPasswordBox.Password = "";
        HideChangePasswordFeedback();
        UpdateChangePasswordStrength();
        ClearChangePasswordKeyfile();
        AllItemsNavButton_Click(sender, e);
    }

    private void ChangePasswordInput_Changed(object sender, RoutedEventArgs e) { UpdateChangePasswordStrength(); }

    private void ChangePasswordStrengthTrack_SizeChanged(object sender, SizeChangedEventArgs e) { UpdateChangePasswordStrength(); }

    /// <summary>
    /// Scores the new password one point each for length of at least 8, length of at least 12,
    /// mixed case, a digit, and a non-alphanumeric character, capped at 4. For example, "Passw0rd!"
    /// scores 4 (Strong), while "abc" scores 0 (Weak, empty bar).
    /// </summary>
    private void UpdateChangePasswordStrength()
    {
        if (ChangePasswordStrengthPanel is null) return;
        var password = NewPasswordBox?.Password ?? "";
        if (password.Length == 0)
        {
            ChangePasswordStrengthPanel.Visibility = Visibility.Collapsed;
            ChangePasswordStrengthFill.Width = 0;
            return;
        }
        var score = 0;
        if (password.Length >= 8) score++;
        if (password.Length >= 12) score++;
        if (password.Any(char.IsLower) && password.Any(char.IsUpper)) score++;
        if (password.Any(char.IsDigit)) score++;
        if (password.Any(character => !char.IsLetterOrDigit(character))) score++;
        score = Math.Min(score, 4);
        var (label, color) = score <= 1
            ? ("Weak", Windows.UI.Color.FromArgb(255, 239, 68, 68))
            : score == 2 ? ("Fair", Windows.UI.Color.FromArgb(255, 234, 179, 8))
            : score == 3 ? ("Good", Windows.UI.Color.FromArgb(255, 59, 130, 246))
            : ("Strong", Windows.UI.Color.FromArgb(255, 34, 197, 94));
        var brush = new SolidColorBrush(color);
        ChangePasswordStrengthFill.Background = brush;
        // The bar fills a quarter of the track per point. A 200-pixel track at score 2 gives a
        // width of 100.
        ChangePasswordStrengthFill.Width = ChangePasswordStrengthTrack.ActualWidth * score / 4;
        ChangePasswordStrengthText.Text = label;
        ChangePasswordStrengthText.Foreground = brush;
        ChangePasswordStrengthPanel.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// The card uses the status color at alpha 26 (about 10%) for its fill and alpha 77 (about 30%)
    /// for its border, with lighter text shades for red or green.
    /// </summary>
    private void ShowChangePasswordFeedback(string message, bool success = false)
    {
        var color = success ? Windows.UI.Color.FromArgb(255, 34, 197, 94)
            : Windows.UI.Color.FromArgb(255, 239, 68, 68);
        ChangePasswordFeedbackCard.Background = new SolidColorBrush(
            Windows.UI.Color.FromArgb(26, color.R, color.G, color.B));
        ChangePasswordFeedbackCard.BorderBrush = new SolidColorBrush(
            Windows.UI.Color.FromArgb(77, color.R, color.G, color.B));
        ChangePasswordFeedbackText.Foreground = new SolidColorBrush(success
            ? Windows.UI.Color.FromArgb(255, 74, 222, 128)
            : Windows.UI.Color.FromArgb(255, 248, 113, 113));
        ChangePasswordFeedbackText.Text = message;
        ChangePasswordFeedbackCard.Visibility = Visibility.Visible;
    }

    private void HideChangePasswordFeedback()
    {
        if (ChangePasswordFeedbackCard is null) return;
        ChangePasswordFeedbackText.Text = "";
        ChangePasswordFeedbackCard.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Changes the master password. It checks a keyfile backup, an unlocked session, filled fields,
    /// a matching confirmation and a length of 8 to 4096 characters before the staged rekey.
    /// </summary>
    private async void RekeyButton_Click(object sender, RoutedEventArgs e)
    {
        if (generatedKeyfileNeedsBackup)
        {
            StatusText.Text = "Save the generated keyfile before changing the master password.";
            return;
        }
        if (sessionId is not { } id)
        {
            StatusText.Text = "Unlock the vault before changing the master password.";
            return;
        }
        if (string.IsNullOrEmpty(CurrentPasswordBox.Password) ||
            string.IsNullOrEmpty(NewPasswordBox.Password))
        {
            StatusText.Text = "Enter the current and new master passwords.";
            return;
        }
        if (!string.Equals(NewPasswordBox.Password, ConfirmNewPasswordBox.Password,
                StringComparison.Ordinal))
        {
            StatusText.Text = "New password and confirmation do not match.";
            return;
        }
        if (NewPasswordBox.Password.Length is < 8 or > 4096)
        {
            StatusText.Text = "The new password must be 8 through 4096 characters.";
            return;
        }
        if (!TryBeginCredentialChange(id)) return;
        // The keyfile confirmed through the picker is copied and used as proof. Without one, the
        // session's own keyfileBytes are passed.
        byte[]? currentProof = changePasswordKeyfileBytes?.ToArray();
        try
        {
            var stagedRecoveryPath = await StageCredentialRecoveryAsync(id);
            if (stagedRecoveryPath is null) return;
            var result = PassaryCoreBridge.RekeySession(
                id, CurrentPasswordBox.Password, NewPasswordBox.Password, currentProof ?? keyfileBytes);
            if (!result.Ok || result.Summary is null)
            {
                // A failed rekey leaves the old credentials active, so the staged copy is just
                // removed.
                var cleanupError = DiscardStagedCredentialRecovery(stagedRecoveryPath);
                StatusText.Text = CredentialChangeFailure(
                    result.Error ?? "Could not change the master password.", cleanupError);
                return;
            }
            // If commit fails, it has already set the status text, and the rekeyed session is left
            // unsaved.
            if (!await CommitCredentialRecoveryAsync(id, stagedRecoveryPath, "credential-rotation")) return;
            CurrentPasswordBox.Password = "";
            NewPasswordBox.Password = "";
            ConfirmNewPasswordBox.Password = "";
            UpdateChangePasswordStrength();
            UpdateKeyfileButtons();
            // A failed save is explained by whether the current keyfile was proven here while the
            // window holds no keyfile bytes of its own.
            var shouldSwapKeyfile = currentProof is not null && keyfileBytes is null;
            // On a save failure, the new credentials stay in memory and the old envelope stays on
            // disk.
            var saved = await SaveCurrentVaultAsync(
                id, "Master password changed and previous credentials preserved.");
            if (!saved)
            {
                StatusText.Text += shouldSwapKeyfile
                    ? " The new keyfile was kept here until the envelope is saved — your old keyfile stays valid in the meantime. If the save fails, choose that keyfile and retry."
                    : " Choose the same keyfile the old credentials used, then save again.";
                return;
            }
            AllItemsNavButton_Click(sender, e);
        }
        finally
        {
            // The flag, the confirmed keyfile and its copy are cleared on every exit, including
            // the early return when staging fails.
            credentialRecoveryInProgress = false;
            ClearChangePasswordKeyfile();
            if (currentProof is not null) CryptographicOperations.ZeroMemory(currentProof);
        }
    }

    /// <summary>
    /// Applies the window's current keyfile to the vault. A generated keyfile must be backed up
    /// first, otherwise it could become required before the user has a copy.
    /// </summary>
    private async void ApplyKeyfileButton_Click(object sender, RoutedEventArgs e)
    {
        if (sessionId is not { } id || keyfileBytes is null) return;
        if (generatedKeyfileNeedsBackup)
        {
            StatusText.Text = "Download the generated keyfile backup before applying it.";
            return;
        }
        if (string.IsNullOrEmpty(CurrentPasswordBox.Password))
        {
            StatusText.Text = "Enter the current master password.";
            return;
        }
        await ApplyKeyfileMutationAsync(
            id, CurrentPasswordBox.Password, keyfileBytes, keyfileName, keyfileFingerprint);
        // The password box is cleared after the attempt whether it succeeded or not. The same
        // applies to remove and re-encrypt below.
        CurrentPasswordBox.Password = "";
    }
    private async void RemoveKeyfileButton_Click(object sender, RoutedEventArgs e)
    {
        if (sessionId is not { } id) return;
        if (string.IsNullOrEmpty(CurrentPasswordBox.Password))
        {
            StatusText.Text = "Enter the current master password.";
            return;
        }
        await RemoveKeyfileMutationAsync(id, CurrentPasswordBox.Password);
        CurrentPasswordBox.Password = "";
    }
    private async void ReencryptButton_Click(object sender, RoutedEventArgs e)
    {
        if (sessionId is not { } id) return;
        if (string.IsNullOrEmpty(CurrentPasswordBox.Password))
        {
            StatusText.Text = "Enter the current master password.";
            return;
        }
        await ReencryptMutationAsync(id, CurrentPasswordBox.Password);
        CurrentPasswordBox.Password = "";
    }

    /// <summary>
    /// Replaces the vault's keyfile through the same stage, change, commit and save sequence.
    /// newKeyfile is copied at entry so the zeroing in finally destroys only this method's copy,
    /// not the caller's buffer.
    /// </summary>
    private async Task<bool> ApplyKeyfileMutationAsync(
        ulong id, string password, byte[] newKeyfile, string? newKeyfileName, string? newKeyfileFingerprint)
    {
        if (!TryBeginCredentialChange(id)) return false;
        newKeyfile = newKeyfile.ToArray();
        try
        {
            var stagedRecoveryPath = await StageCredentialRecoveryAsync(id);
            if (stagedRecoveryPath is null) return false;
            var result = PassaryCoreBridge.ReplaceSessionKeyfile(id, password, newKeyfile);
            if (!result.Ok || result.Summary is null)
            {
                var cleanupError = DiscardStagedCredentialRecovery(stagedRecoveryPath);
                StatusText.Text = CredentialChangeFailure(
                    result.Error ?? "Could not apply keyfile.", cleanupError);
                return false;
            }
            if (!await CommitCredentialRecoveryAsync(
                    id, stagedRecoveryPath, "credential-rotation")) return false;
            // After the commit succeeds, the old keyfile buffer is wiped and replaced with another
            // copy, since newKeyfile itself is zeroed on exit. A missing name gets
            // "tornerio-keyfile.bin", and a missing fingerprint is computed from the bytes.
            if (keyfileBytes is not null && !ReferenceEquals(keyfileBytes, newKeyfile))
                CryptographicOperations.ZeroMemory(keyfileBytes);
            keyfileBytes = newKeyfile.ToArray();
            keyfileName = newKeyfileName ?? "tornerio-keyfile.bin";
            keyfileFingerprint = newKeyfileFingerprint ?? PassaryCoreBridge.KeyfileFingerprint(newKeyfile).Fingerprint;
            generatedKeyfileNeedsBackup = false;
            UpdateKeyfileButtons();
            return await SaveCurrentVaultAsync(
                id, "Vault keyfile updated and previous credentials preserved.");
        }
        finally
        {
            CryptographicOperations.ZeroMemory(newKeyfile);
            credentialRecoveryInProgress = false;
        }
    }
    /// <summary>
    /// Removes the keyfile by passing null to ReplaceSessionKeyfile. Only after the recovery copy
    /// is committed are the window's keyfile buffer wiped and its name and fingerprint cleared.
    /// </summary>
    private async Task<bool> RemoveKeyfileMutationAsync(ulong id, string password)
    {
        if (!TryBeginCredentialChange(id)) return false;
        try
        {
            var stagedRecoveryPath = await StageCredentialRecoveryAsync(id);
            if (stagedRecoveryPath is null) return false;
            var result = PassaryCoreBridge.ReplaceSessionKeyfile(id, password, null);
            if (!result.Ok || result.Summary is null)
            {
                var cleanupError = DiscardStagedCredentialRecovery(stagedRecoveryPath);
                StatusText.Text = CredentialChangeFailure(
                    result.Error ?? "Could not remove keyfile.", cleanupError);
                return false;
            }
            if (!await CommitCredentialRecoveryAsync(
                    id, stagedRecoveryPath, "credential-rotation")) return false;
            if (keyfileBytes is not null) CryptographicOperations.ZeroMemory(keyfileBytes);
            keyfileBytes = null; keyfileName = null; keyfileFingerprint = null;
            generatedKeyfileNeedsBackup = false;
            UpdateKeyfileButtons();
            return await SaveCurrentVaultAsync(
                id, "Vault keyfile removed and previous credentials preserved.");
        }
        finally
        {
            credentialRecoveryInProgress = false;
        }
    }
    /// <summary>
    /// Re-wraps the credentials under the same password. It follows the same staging and commit
    /// flow with the reason "credential-wrap-refresh" and leaves the keyfile fields unchanged.
    /// </summary>
    private async Task<bool> ReencryptMutationAsync(ulong id, string password)
    {
        if (!TryBeginCredentialChange(id)) return false;
        try
        {
            var stagedRecoveryPath = await StageCredentialRecoveryAsync(id);
            if (stagedRecoveryPath is null) return false;
            var result = PassaryCoreBridge.ReencryptSession(id, password);
            if (!result.Ok || result.Summary is null)
            {
                var cleanupError = DiscardStagedCredentialRecovery(stagedRecoveryPath);
                StatusText.Text = CredentialChangeFailure(
                    result.Error ?? "Could not refresh the credential wrap.", cleanupError);
                return false;
            }
            if (!await CommitCredentialRecoveryAsync(
                    id, stagedRecoveryPath, "credential-wrap-refresh")) return false;
            return await SaveCurrentVaultAsync(
                id, "Credential wrap refreshed and previous envelope preserved.");
        }
        finally
        {
            credentialRecoveryInProgress = false;
        }
    }
    /// <summary>
    /// Each button opens OpenCryptoWizard with its own mode string: "add", "rotate", "verify",
    /// "remove" or "reencrypt".
    /// </summary>
    private void OpenAddKeyfileWizardButton_Click(object sender, RoutedEventArgs e) => OpenCryptoWizard("add");
    private void OpenRotateKeyfileWizardButton_Click(object sender, RoutedEventArgs e) => OpenCryptoWizard("rotate");
    private void OpenVerifyKeyfileWizardButton_Click(object sender, RoutedEventArgs e) => OpenCryptoWizard("verify");
    private void OpenRemoveKeyfileWizardButton_Click(object sender, RoutedEventArgs e) => OpenCryptoWizard("remove");
    private void OpenReencryptWizardButton_Click(object sender, RoutedEventArgs e) => OpenCryptoWizard("reencrypt");
}
