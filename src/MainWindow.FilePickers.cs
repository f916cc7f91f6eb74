/*
 * These handlers export a keyfile backup or an encrypted recovery snapshot through a save picker,
 * open entry links in the default browser, and wrap the open-file and folder pickers. Each export
 * records vaultSessionVersion before awaiting the picker and checks it again afterwards. If the
 * vault session changed while the dialog was open, nothing is written and no status is shown.
 * Before AtomicFileExport writes any bytes, the destination is passed to
 * RejectProtectedDestination. The link handlers turn a bare host into an https URL, accept only
 * http or https, launch it and then record the use with MarkItemUsedAsync.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.ApplicationModel.DataTransfer;
using Windows.Graphics;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.System;
using Windows.UI.Core;
using WinRT.Interop;
using ZXing;
using ZXing.Common;

namespace WelleZo;

public sealed partial class MainWindow : Window
{
    private async void SaveKeyfileBackup_Click(object sender, RoutedEventArgs e)
    {
        // Holding this reference lets the later checks notice that keyfileBytes was replaced or
        // cleared while the picker was open.
        var keyfile = keyfileBytes;
        if (keyfile is null)
        {
            return;
        }

        var sessionVersion = vaultSessionVersion;
        // This array is the one written out, and the finally block zeroes it on every path,
        // including the early returns.
        var bytes = keyfile.ToArray();
        try
        {
            var picker = new FileSavePicker();
            InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(this));
            picker.FileTypeChoices.Add("Tornerio keyfile", new List<string> { ".bin" });
            // With no stored name the default base name is offered. Otherwise the extension is
            // dropped, so "work.bin" suggests "work" and the picker's .bin type supplies the
            // extension.
            picker.SuggestedFileName = string.IsNullOrWhiteSpace(keyfileName) ? "tornerio-keyfile" : Path.GetFileNameWithoutExtension(keyfileName);
            var target = await picker.PickSaveFileAsync();
            // A null target means the dialog was cancelled.
            if (target is null || sessionVersion != vaultSessionVersion || keyfileBytes != keyfile)
            {
                return;
            }
            // Called with the current vault path and any pending restore target before any bytes
            // are written.
            AtomicFileExport.RejectProtectedDestination(target.Path, vaultPath, pendingRestoreTargetVaultPath);
            await AtomicFileExport.WriteAsync(target.Path, bytes);
            // This check runs after the write, so a changed session or keyfile leaves the file on
            // disk but skips updating the window state.
            if (sessionVersion != vaultSessionVersion || keyfileBytes != keyfile)
            {
                return;
            }

            keyfileName = target.Name;
            // A successful backup clears the reminder flag, and UpdateKeyfileButtons then
            // refreshes the buttons from it.
            generatedKeyfileNeedsBackup = false;
            UpdateKeyfileButtons();
            StatusText.Text = $"Keyfile backup saved: {target.Name}";
        }
        catch (Exception exception)
        {
            // Errors from an earlier session are dropped so they do not overwrite the current
            // session's status.
            if (sessionVersion == vaultSessionVersion)
            {
                StatusText.Text = "Could not save the keyfile backup: " + exception.Message;
            }
        }
        finally
        {
            CryptographicOperations.ZeroMemory(bytes);
        }
    }

    private async void SaveRecoverySnapshot_Click(object sender, RoutedEventArgs e)
    {
        // The button's Tag carries the snapshot file name, and a missing Tag gets the same message
        // as a missing file.
        if (sender is not FrameworkElement { Tag: string fileName })
        {
            StatusText.Text = "That encrypted snapshot is no longer available.";
            return;
        }

        var source = RecoverySnapshotFile(fileName);
        if (source is null)
        {
            StatusText.Text = "That encrypted snapshot is no longer available.";
            return;
        }

        var sessionVersion = vaultSessionVersion;
        try
        {
            var picker = new FileSavePicker();
            InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(this));
            picker.FileTypeChoices.Add("Passary vault", new List<string> { ".passaryvault" });
            picker.SuggestedFileName = Path.GetFileNameWithoutExtension(source.Name);
            var target = await picker.PickSaveFileAsync();
            if (target is null || sessionVersion != vaultSessionVersion)
            {
                return;
            }
            // The snapshot's own path is passed here as well, alongside the vault paths.
            AtomicFileExport.RejectProtectedDestination(target.Path, vaultPath, pendingRestoreTargetVaultPath, source.FullName);
            // The snapshot is read only after the picker closes, and the session is checked again
            // before writing.
            var bytes = await BoundedFileReader.ReadAsync(source.FullName);
            if (sessionVersion != vaultSessionVersion)
            {
                return;
            }
            await AtomicFileExport.WriteAsync(target.Path, bytes);
            // Only the status message is guarded here, because the write has already happened.
            if (sessionVersion == vaultSessionVersion)
            {
                StatusText.Text = $"Encrypted snapshot exported: {target.Name}";
            }
        }
        catch (Exception exception)
        {
            if (sessionVersion == vaultSessionVersion)
            {
                StatusText.Text = "Could not export the encrypted snapshot: " + exception.Message;
            }
        }
    }

    private async void OpenEntryLink_Click(object sender, RoutedEventArgs e)
    {
        // The session id and details item are captured before any await, so the use is recorded
        // against what was open at click time.
        if (sessionId is not { } linkedLaunchSessionId ||
            detailsItem is not { } linkedItem ||
            sender is not FrameworkElement { Tag: string url })
        {
            return;
        }

        if (!Uri.TryCreate(url.Contains("://", StringComparison.Ordinal) ? url : $"https://{url}", UriKind.Absolute, out var uri) ||
            (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            StatusText.Text = "This entry does not contain a valid HTTP or HTTPS URL.";
            return;
        }

        await Launcher.LaunchUriAsync(uri);
        // The use is recorded after the launch call completes, using the ids captured at the
        // click.
        await MarkItemUsedAsync(linkedLaunchSessionId, linkedItem.Id);
    }

    private async void GetKeyfileHelp_Click(object sender, RoutedEventArgs e)
    {
        await Launcher.LaunchUriAsync(new Uri("https://product.example/blog/guide-to-keyfiles"));
    }

    private async void OpenSecurityArticles_Click(object sender, RoutedEventArgs e)
    {
        await Launcher.LaunchUriAsync(new Uri("https://product.example/security"));
    }

    private async void OpenItemLink_Click(object sender, RoutedEventArgs e)
    {
        // Here the Tag carries the ItemSummary itself, unlike OpenEntryLink_Click, which relies on
        // the open details item.
        if (sessionId is not { } linkedLaunchSessionId ||
            sender is not FrameworkElement { Tag: ItemSummary item } ||
            string.IsNullOrEmpty(item.Url))
        {
            return;
        }

        var url = item.Url;
        if (!Uri.TryCreate(url.Contains("://", StringComparison.Ordinal) ? url : $"https://{url}", UriKind.Absolute, out var uri) ||
            (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            StatusText.Text = "This entry does not contain a valid HTTP or HTTPS URL.";
            return;
        }

        await Launcher.LaunchUriAsync(uri);
        await MarkItemUsedAsync(linkedLaunchSessionId, item.Id);
    }

    // --- Async pickers and open ---------------------------------------------
    private async Task<StorageFile?> PickFileAsync(params string[] extensions)
    {
        var sessionVersion = vaultSessionVersion;
        try
        {
            var picker = new FileOpenPicker();
            InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(this));
            foreach (var extension in extensions)
            {
                picker.FileTypeFilter.Add(extension);
            }

            var file = await picker.PickSingleFileAsync();
            // A pick that returns after the session changed yields null, so callers handle it as a
            // cancellation.
            return sessionVersion == vaultSessionVersion ? file : null;
        }
        catch (Exception exception)
        {
            if (sessionVersion == vaultSessionVersion)
            {
                StatusText.Text = "Could not open the file picker: " + exception.Message;
            }
            return null;
        }
    }

    /// <summary>
    /// This method has no session check or try block, so the result and any exception go straight
    /// to the caller.
    /// </summary>
    private async Task<StorageFolder?> PickFolderAsync()
    {
        var picker = new FolderPicker();
        InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(this));
        // FolderPicker needs at least one filter entry before it is shown, so "*" is added.
        picker.FileTypeFilter.Add("*");
        return await picker.PickSingleFolderAsync();
    }
}
