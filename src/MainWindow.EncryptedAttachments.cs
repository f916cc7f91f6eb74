/*
 * Adds, decrypts and exports vault attachments, picks the recovery backup folder, and passes
 * native-extension requests to the UI thread. The async handlers capture the session id at the
 * start and compare it with sessionId again after awaits, so work stops if the session changed in
 * the meantime. Plaintext byte arrays go to the core bridge for encryption or come back from it
 * decrypted, and are zeroed in finally blocks. A boolean flag sends busy state and errors to
 * either the details view or the editor. Extension requests are queued on the DispatcherQueue and
 * bridged back to the caller through a TaskCompletionSource.
 */
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using System.Buffers;
using System.Buffers.Text;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.Graphics;
using Windows.Storage.Pickers;
using Windows.System;
using WinRT.Interop;
using ZXing;
using ZXing.Common;

namespace WelleZo;

public sealed partial class MainWindow
{
    /// <summary>
    /// reopenDetails chooses which view shows busy state and errors, and how the views are
    /// refreshed once the attachment is added.
    /// </summary>
    private async Task AttachEncryptedFileAsync(ulong id, string itemId, bool reopenDetails)
    {
        var file = await PickFileAsync(new[] { "*" });
        // A null file means the picker was cancelled. A different sessionId means the session
        // changed while the picker was open.
        if (file is null || sessionId != id) return;
        ClearAttachmentError(reopenDetails);
        Windows.Storage.FileProperties.BasicProperties properties;
        try
        {
            properties = await file.GetBasicPropertiesAsync();
        }
        catch (Exception inspectError)
        {
            ShowAttachmentError(reopenDetails, $"Could not inspect the attachment: {inspectError.Message}");
            return;
        }
        // 26214400 is 25 × 1024 × 1024, which matches the 25 MiB message. This check uses the
        // reported size, so an oversized file is rejected before any of it is read.
        if (properties.Size > 26214400)
        {
            ShowAttachmentError(reopenDetails, "Attachments are limited to 25 MiB each.");
            return;
        }
        byte[]? plaintext = null;
        try
        {
            // The same limit is passed to the reader, so the read stays bounded even if the file
            // grew after it was inspected.
            plaintext = await BoundedFileReader.ReadAsync(file.Path, 26214400);
        }
        catch (Exception readError)
        {
            ShowAttachmentError(reopenDetails, $"Could not read the attachment: {readError.Message}");
            return;
        }
        SetAttachmentEncryptionBusy(reopenDetails, true);
        // Yielding lets the dispatcher render the busy state before the synchronous bridge call
        // runs.
        await Task.Yield();
        try
        {
            // Returning here still runs the finally block, so the plaintext is wiped and the busy
            // state is cleared.
            if (sessionId != id) return;
            var result = PassaryCoreBridge.AddAttachment(
                id,
                itemId,
                file.Name,
                string.IsNullOrWhiteSpace(file.ContentType) ? "application/octet-stream" : file.ContentType,
                plaintext);
            if (!result.Ok)
            {
                ShowAttachmentError(reopenDetails, result.Error ?? "Could not add the attachment.");
                return;
            }
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plaintext);
            SetAttachmentEncryptionBusy(reopenDetails, false);
        }
        // The details path refreshes the vault and then reopens that item's details. The editor
        // path refreshes the editor's attachment list first.
        if (reopenDetails)
        {
            await RefreshVaultAsync("Attachment encrypted and added.");
            await OpenItemDetailsAsync(itemId);
        }
        else
        {
            RefreshEditorAttachments(id, itemId);
            await RefreshVaultAsync("Attachment encrypted and added.");
        }
        StatusText.Text = "Attachment encrypted and added.";
    }

    private async void ChooseRecoveryBackupFolderAsync()
    {
        // This needs both an active session and a current vault. Exceptions are caught below
        // because an async void method cannot report them to a caller.
        if (sessionId is not ulong id || currentVaultId is null) return;
        try
        {
            var picker = new FolderPicker();
            InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(this));
            picker.FileTypeFilter.Add("*");
            var folder = await picker.PickSingleFolderAsync();
            if (folder is null || sessionId != id) return;
            // The with-expression replaces recoveryState with a copy that holds the new folder and
            // a cleared error.
            recoveryState = recoveryState with { BackupDirectory = folder.Path, LastError = null };
            var error = await PersistRecoveryStateAsync();
            if (sessionId != id) return;
            UpdateRecoveryUi();
            // If persisting fails, the folder stays in the in-memory state and is used for the
            // rest of this session.
            if (error is not null)
                StatusText.Text = $"Backup folder selected for this session, but the setting could not be saved: {error}";
            else
            {
                // Saving right away writes the first backup into the new folder.
                await SaveCurrentVaultAsync(id, "Local encrypted backup folder selected and initialized.");
            }
        }
        catch (Exception error)
        {
            if (sessionId == id) StatusText.Text = $"Could not select the backup folder: {error.Message}";
        }
    }

    /// <summary>
    /// The returned task finishes when the UI-thread handler finishes or fails, or when the
    /// caller's token is cancelled.
    /// </summary>
    private async Task<NativeExtensionBridgeResult> RouteNativeExtensionRequestAsync(
        JsonNode request,
        CancellationToken cancellationToken)
    {
        // RunContinuationsAsynchronously keeps the awaiting code from running inline on whichever
        // thread calls a TrySet method.
        var completion = new TaskCompletionSource<NativeExtensionBridgeResult>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        // Cancelling only ends the wait. The handler already queued on the UI thread keeps
        // running. The registration is disposed when this method returns.
        using var registration = cancellationToken.Register(() =>
            completion.TrySetCanceled(cancellationToken));
        if (!DispatcherQueue.TryEnqueue(Microsoft.UI.Dispatching.DispatcherQueuePriority.Normal, () =>
        {
            _ = HandleNativeExtensionRequestOnUiThreadAsync(request)
                .ContinueWith(
                    task =>
                    {
                        // TrySet methods are used because the cancellation callback may already
                        // have completed the source. A fault is checked before cancellation.
                        if (task.Exception is { } error)
                            completion.TrySetException(error);
                        else if (task.IsCanceled)
                            completion.TrySetCanceled();
                        else
                            completion.TrySetResult(task.Result);
                    },
                    TaskScheduler.Default);
        }))
        {
            // When TryEnqueue returns false the handler never runs, so the caller gets this
            // exception instead of waiting forever.
            completion.TrySetException(new InvalidOperationException(
                "The native extension request could not reach the Passary window."));
        }
        return await completion.Task;
    }

    private async void SaveAttachmentButton_Click(object sender, RoutedEventArgs e)
    {
        // The attachment to save comes from the clicked element's Tag.
        if (sessionId is not ulong id || sender is not FrameworkElement { Tag: AttachmentSummary attachment }) return;
        var button = sender as Button;
        // The list that contains the button decides which item id is used and where errors are
        // shown.
        var fromDetails = button is not null && IsVisualDescendantOf(button, DetailsAttachmentsList);
        var itemId = fromDetails ? detailsItem?.Id : selectedItem?.Id;
        if (itemId is null) return;
        var originalContent = button?.Content;
        ClearAttachmentError(fromDetails);
        SetAttachmentOperationBusy(fromDetails, true);
        if (button is not null)
        {
            button.Content = "Decrypting…";
            button.IsEnabled = false;
        }
        // The yield lets "Decrypting…" render before the synchronous decryption runs.
        await Task.Yield();
        byte[]? plaintext = null;
        try
        {
            var result = PassaryCoreBridge.ReadAttachment(id, itemId, attachment.Id);
            if (!result.Ok || result.Attachment is null)
            {
                ShowAttachmentError(fromDetails, result.Error ?? "Could not decrypt the attachment.");
                return;
            }
            plaintext = result.Attachment;
            var picker = new FileSavePicker();
            InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(this));
            var extension = Path.GetExtension(attachment.Name);
            // For example, "report.pdf" offers ".pdf" and suggests "report". A name with no
            // extension falls back to ".bin".
            picker.FileTypeChoices.Add("Attachment", new List<string> { string.IsNullOrWhiteSpace(extension) ? ".bin" : extension });
            picker.SuggestedFileName = Path.GetFileNameWithoutExtension(attachment.Name);
            var destination = await picker.PickSaveFileAsync();
            if (destination is null || sessionId != id) return;
            // Before writing, the destination is checked against the open vault path and the
            // pending restore target.
            AtomicFileExport.RejectProtectedDestination(destination.Path, new[] { vaultPath, pendingRestoreTargetVaultPath });
            await AtomicFileExport.WriteAsync(destination.Path, plaintext);
            if (sessionId == id) StatusText.Text = $"Attachment saved: {destination.Name}";
        }
        catch (Exception error)
        {
            ShowAttachmentError(fromDetails, $"Could not save the attachment: {error.Message}");
        }
        finally
        {
            // plaintext refers to the same array as result.Attachment, so this wipes the decrypted
            // buffer on every path, including a cancelled picker.
            if (plaintext is not null) CryptographicOperations.ZeroMemory(plaintext);
            if (button is not null)
            {
                // The button's original content is restored whether saving succeeded, failed or
                // was cancelled.
                button.Content = originalContent;
                button.IsEnabled = true;
            }
            SetAttachmentOperationBusy(fromDetails, false);
        }
    }
}
