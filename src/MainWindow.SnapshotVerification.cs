/*
 * Keeps the save dialogs, tag alias entry and encrypted snapshot verification of the main window.
 * The async handlers note the vault session (version, id or vault id) before each await and check
 * it again afterwards, so a result that arrives after the vault was closed or switched is dropped
 * without touching the UI. Byte buffers holding keyfile or snapshot data are wiped in finally
 * blocks once they have been used.
 */
using System.Buffers;
using System.IO.Pipes;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.Windows.AppLifecycle;
using Microsoft.Windows.ApplicationModel.DynamicDependency;
using Windows.ApplicationModel.DataTransfer;
using Windows.Devices.Enumeration;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using Windows.Graphics.Imaging;
using Windows.Media.Capture;
using Windows.Media.MediaProperties;
using WinRT.Interop;
using ZXing;

namespace WelleZo;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Writes the wizard's generated keyfile to a user-chosen file. Only after that write succeeds
    /// does it set cryptoWizardKeyfileBackupSaved and enable the continue button.
    /// </summary>
    private async Task ChooseCryptoWizardKeyfileSaveLocationAsync()
    {
        var keyfile = cryptoWizardKeyfileBytes;
        if (keyfile is null)
        {
            return;
        }
        var sessionVersion = vaultSessionVersion;
        // ToArray gives a separate array, so wiping it in finally leaves cryptoWizardKeyfileBytes
        // intact for the rest of the wizard.
        var bytes = keyfile.ToArray();
        try
        {
            var savePicker = new FileSavePicker();
            InitializeWithWindow.Initialize(savePicker, WindowNative.GetWindowHandle(this));
            savePicker.FileTypeChoices.Add("Passary keyfile", [".bin"]);
            savePicker.SuggestedFileName =
                Path.GetFileNameWithoutExtension(cryptoWizardKeyfileName ?? "passary-keyfile");
            var file = await savePicker.PickSaveFileAsync();
            // The picker awaits user input, so the session may have ended or a new keyfile may
            // have been generated meanwhile; either case abandons the save.
            if (sessionVersion != vaultSessionVersion || !ReferenceEquals(cryptoWizardKeyfileBytes, keyfile))
            {
                return;
            }
            // A cancelled picker leaves the continue button as it was, because the wizard needs a
            // saved backup first.
            if (file is null)
            {
                CryptoWizardStatusText.Text = "Save the generated keyfile backup before continuing.";
                return;
            }
            // Refuses a destination that is the open vault or a pending restore target, so the
            // backup cannot overwrite vault data.
            AtomicFileExport.RejectProtectedDestination(file.Path, [vaultPath, pendingRestoreTargetVaultPath]);
            await AtomicFileExport.WriteAsync(file.Path, bytes);
            // Checked again because the write is also awaited; a stale result must not mark the
            // current keyfile as backed up.
            if (sessionVersion != vaultSessionVersion || !ReferenceEquals(cryptoWizardKeyfileBytes, keyfile))
            {
                return;
            }
            cryptoWizardKeyfileName = file.Name;
            cryptoWizardKeyfileBackupSaved = true;
            CryptoWizardSelectedNameText.Text = file.Name;
            CryptoWizardStatusText.Text = "Keyfile backup saved.";
            ContinueCryptoWizardChooseButton.IsEnabled = true;
        }
        catch (Exception ex)
        {
            // An error from an ended session is not shown to the current one.
            if (sessionVersion == vaultSessionVersion)
            {
                CryptoWizardStatusText.Text = $"Could not save the keyfile backup: {ex.Message}";
            }
        }
        finally
        {
            // Runs on success, cancel and failure alike.
            CryptographicOperations.ZeroMemory(bytes);
        }
    }

    private async Task<StorageFile?> PickVaultRecoveryKitSaveFileAsync(string vaultId, DateTimeOffset createdAt)
    {
        var savePicker = new FileSavePicker();
        InitializeWithWindow.Initialize(savePicker, WindowNative.GetWindowHandle(this));

        savePicker.FileTypeChoices.Add("Passary recovery kit", [".passarykit"]);
        // Only the first eight characters of the vault id are used; an id of five characters is
        // kept whole. The creation time follows as year, month, day, hour, minute and second.
        savePicker.SuggestedFileName = $"Passary-{vaultId[..Math.Min(vaultId.Length, 8)]}-{createdAt:yyyyMMdd-HHmmss}";
        return await savePicker.PickSaveFileAsync();
    }

    private async Task<StorageFile?> PickNewVaultSaveFileAsync()
    {
        var savePicker = new FileSavePicker();
        InitializeWithWindow.Initialize(savePicker, WindowNative.GetWindowHandle(this));

        savePicker.FileTypeChoices.Add("Passary vault", [".passaryvault"]);
        savePicker.SuggestedFileName = SafeSuggestedFileName(newVaultSuggestedName, "passary-vault");

        return await savePicker.PickSaveFileAsync();
    }

    /// <summary>
    /// Only Enter counts, and only while a session is open and a single TagSummary is selected.
    /// </summary>
    private async void TagAliasesBox_OnKeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (e.Key != Windows.System.VirtualKey.Enter
            || sessionId is not { } id
            || ManageTagList.SelectedItems.OfType<TagSummary>().SingleOrDefault() is not { } tag)
        {
            return;
        }

        // The key is marked handled before the empty check, so Enter is consumed even when nothing
        // is added.
        e.Handled = true;
        var alias = TagAliasesBox.Text.Trim();
        if (alias.Length == 0)
        {
            return;
        }

        // The comparison is ordinal, so "Work" and "work" count as different aliases; an exact
        // duplicate just clears the box.
        if (tag.Aliases.Contains(alias, StringComparer.Ordinal))
        {
            TagAliasesBox.Text = "";
            return;
        }

        // The full alias list is sent with the new alias appended, and the tag's deprecated flag
        // and icon are passed back unchanged.
        var envelope = PassaryCoreBridge.UpdateTagMetadata(
            id,
            tag.Name,
            new TagMetadataInput(tag.Deprecated, tag.Icon, tag.Aliases.Append(alias).ToArray()));
        if (!envelope.Ok)
        {
            StatusText.Text = envelope.Error ?? "Could not add the alias.";
            return;
        }

        TagAliasesBox.Text = "";
        await RefreshAndReselectTagAsync(tag.Name, "Tag alias added.");
    }

    /// <summary>
    /// Reads a snapshot file, has the core check it with a prompted password, and records the
    /// outcome in the internal or the external fields of recoveryState.
    /// </summary>
    private async Task VerifyRecoverySnapshotAsync(FileInfo snapshot, bool internalSnapshot)
    {
        if (sessionId is not { } id || currentVaultId is not { } expectedVaultId)
        {
            return;
        }
        var password = await RequestRecoverySnapshotPasswordAsync(
            "Verify encrypted restore?",
            "Verify backup");
        // A null password means the prompt was cancelled.
        if (password is null || sessionId != id || currentVaultId != expectedVaultId)
        {
            return;
        }

        byte[] data;
        try
        {
            data = await BoundedFileReader.ReadAsync(snapshot.FullName, BoundedFileReader.DefaultMaximumBytes);
        }
        catch (Exception ex)
        {
            StatusText.Text = $"Could not read the encrypted snapshot: {ex.Message}";
            return;
        }

        CoreEnvelope<RecoveryVerification> verification;
        try
        {
            // Checked again after the awaited read, before the password and keyfile go to the
            // core.
            if (sessionId != id
                || currentVaultId != expectedVaultId)
            {
                return;
            }
            // A keyfile chosen for the snapshot takes precedence; without one, the session keyfile
            // is used.
            verification = PassaryCoreBridge.VerifyEncryptedVault(
                data,
                password,
                recoverySnapshotKeyfileBytes ?? keyfileBytes,
                expectedVaultId);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(data);
        }

        if (!verification.Ok)
        {
            var error = $"Restore verification failed: {verification.Error}";
            // Internal and external snapshots keep separate error fields, so a failure of one does
            // not overwrite the other's health.
            recoveryState = internalSnapshot
                ? recoveryState with { LastInternalError = error }
                : recoveryState with { LastError = error };
            // A failure to persist does not hide the verification error; it is appended to the
            // status message.
            var healthFailure = await PersistRecoveryStateAsync();
            if (sessionId != id)
            {
                return;
            }
            UpdateRecoveryUi();
            StatusText.Text = healthFailure is null
                ? verification.Error ?? "The encrypted snapshot could not be verified."
                : $"{verification.Error ?? "The encrypted snapshot could not be verified."} Backup health could not be recorded: {healthFailure}";
            return;
        }

        // The "O" format gives a round-trippable ISO 8601 timestamp in UTC.
        var verifiedAt = DateTimeOffset.UtcNow.ToString("O");
        // Success clears only the error field for the same kind of snapshot.
        recoveryState = internalSnapshot
            ? recoveryState with
            {
                LastInternalVerifiedAt = verifiedAt,
                LastVerifiedInternalSnapshotName = snapshot.Name,
                LastInternalError = null
            }
            : recoveryState with
            {
                LastVerifiedAt = verifiedAt,
                LastVerifiedSnapshotName = snapshot.Name,
                LastError = null
            };
        var persistenceFailure = await PersistRecoveryStateAsync();
        // Persisting is awaited, so the UI is refreshed only if the session is still the same.
        if (sessionId != id)
        {
            return;
        }
        UpdateRecoveryUi();
        StatusText.Text = persistenceFailure is null
            ? $"Encrypted restore verified: {snapshot.Name}"
            : $"Encrypted restore verified, but backup health could not be recorded: {persistenceFailure}";
    }
}
