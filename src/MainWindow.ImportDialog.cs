/*
 * Runs the import screen for Google CSV, Bitwarden JSON and KeePass databases, and handles
 * clipboard copying and folder creation for the main window. OpenImportDialog resets shared state
 * through ClearPendingImportState, which bumps importVersion. The file and key-file pickers fill
 * pendingImportFile and pendingKeePassKeyfileBytes, and RunImportButton_Click reads the file and
 * passes it to PassaryCoreBridge, then saves, refreshes and shows the summary. Each async handler
 * captures importVersion before awaiting and drops its result if the dialog was reopened or reset
 * meanwhile. Secret byte buffers are zeroed once they are no longer needed.
 */
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.Win32;
using System;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using Windows.ApplicationModel.DataTransfer;
using Windows.ApplicationModel.Resources;
using Windows.Foundation;
using Windows.Networking.Connectivity;
using Windows.Security.Cryptography;
using Windows.Storage;
using Windows.Storage.Pickers;
using ZXing;
using ZXing.Common;

namespace WelleZo;

public sealed partial class MainWindow
{
    private async void SaveInlineFolderButton_Click(object sender, RoutedEventArgs e)
    {
        // Needs an open session and a non-blank name. Whitespace-only input is ignored without a
        // status message.
        if (sessionId is not { } id || string.IsNullOrWhiteSpace(InlineFolderNameBox.Text)) return;
        string name = InlineFolderNameBox.Text.Trim();
        // The name is trimmed before it is sent, so "  Work " creates "Work". Only the name is
        // set; the other fields are left null.
        var result = PassaryCoreBridge.AddFolder(id, new FolderEditInput(null, name, null, null));
        if (!result.Ok) { StatusText.Text = result.Error ?? "Could not create folder."; return; }
        InlineFolderNameBox.Text = "";
        InlineFolderPanel.Visibility = Visibility.Collapsed;
        FolderSelectionPanel.Visibility = Visibility.Visible;
        await RefreshVaultAsync("Folder created.");
        // Selects the new folder by exact, case-sensitive name once the refreshed list is loaded.
        // If two folders share the name, the first match wins; if none matches, the selection
        // becomes null.
        FolderCombo.SelectedItem = folders.FirstOrDefault(folder => folder.Name.Equals(name, StringComparison.Ordinal));
    }

    private void CopyPasswordButton_Click(object sender, RoutedEventArgs e)
    {
        // An empty password box copies nothing and shows no message.
        if (string.IsNullOrEmpty(ItemPasswordBox.Password)) return;
        CopyToClipboard(ItemPasswordBox.Password, "Password");
    }

    /// <summary>
    /// Returns false only when writing to the clipboard throws. When copying succeeds but ownership
    /// cannot be recorded, it returns true but starts no clear timer and tells the user to clear
    /// the clipboard manually.
    /// </summary>
    private bool CopyToClipboard(string value, string label, int clearAfterSeconds = 30, bool showCursorToast = false)
    {
        bool ownershipTracked;
        try
        {
            var package = new DataPackage();
            package.SetText(value);
            // The text is kept out of clipboard history and roaming. A false return from the API
            // is turned into an exception so the single catch below handles both failure paths.
            if (!Clipboard.SetContentWithOptions(package, new ClipboardContentOptions
            {
                IsAllowedInHistory = false,
                IsRoamable = false
            })) throw new InvalidOperationException("The Windows clipboard is busy.");
            // Records that this app now owns the clipboard contents. TryClearSystemClipboard later
            // uses that record, so a false result here means automatic clearing is not possible.
            ownershipTracked = clipboardOwnership.RecordSystemClipboard();
        }
        catch
        {
            // Every exception gets this "busy" message, whatever its cause. Example: label
            // "Password" gives "Could not copy password because...".
            StatusText.Text = "Could not copy " + label.ToLowerInvariant() + " because the Windows clipboard is busy.";
            return false;
        }
        if (!ownershipTracked)
            StatusText.Text = label + " copied. Automatic clipboard clearing is unavailable; clear it manually after use.";
        else if (showCursorToast)
            ShowCopyToast(label + " copied");
        else StatusText.Text = $"{label} copied. Clipboard will clear in {clearAfterSeconds} seconds.";
        // Stops the timer from any earlier copy, so only the latest copy's countdown can clear the
        // clipboard. An untracked copy still cancels a pending clear.
        clipboardTimer?.Stop();
        if (!ownershipTracked) return true;
        // With the default value the clipboard is cleared 30 seconds after the most recent copy.
        // The status text above quotes the same number.
        clipboardTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(clearAfterSeconds) };
        clipboardTimer.Tick += (_, _) =>
        {
            // The timer is one-shot: it stops on its first tick. The status text changes only if
            // the clear succeeds.
            clipboardTimer?.Stop();
            if (TryClearClipboard()) StatusText.Text = "Clipboard cleared.";
        };
        clipboardTimer.Start();
        return true;
    }

    /// <summary>
    /// Shows "Copied!" on the clicked button for two seconds. Senders that are not buttons are
    /// ignored.
    /// </summary>
    private static void ShowCopiedButtonFeedback(object sender)
    {
        if (sender is not Button button) return;
        object? originalContent = button.Content;
        button.Content = "Copied!";
        DispatcherTimer timer = new() { Interval = TimeSpan.FromSeconds(2) };
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            // The original content is restored only if the button still shows "Copied!". Content
            // set by other code in the meantime is left alone.
            if (Equals(button.Content, "Copied!")) button.Content = originalContent;
        };
        timer.Start();
    }

    /// <summary>
    /// Any exception from the ownership helper counts as "not cleared". This lets the timer
    /// callback run without its own error handling.
    /// </summary>
    private bool TryClearClipboard()
    {
        try
        {
            return clipboardOwnership.TryClearSystemClipboard();
        }
        catch
        {
            return false;
        }
    }

    private async void ImportGoogleButton_Click(object sender, RoutedEventArgs e)
    {
        // Leaving an item editor with unsaved edits must be confirmed first; declining leaves the
        // current view as it is.
        if (!await ConfirmLeaveItemEditorAsync()) return;
        OpenImportDialog("google");
    }

    private async void ImportBitwardenButton_Click(object sender, RoutedEventArgs e)
    {
        if (!await ConfirmLeaveItemEditorAsync()) return;
        OpenImportDialog("bitwarden");
    }

    /// <summary>
    /// Any mode other than "google" or "bitwarden" gets the KeePass title and labels, but
    /// KeePass-only panels and texts check for the exact string "keepass".
    /// </summary>
    private void OpenImportDialog(string mode)
    {
        if (sessionId is null) return;
        CloseDrawers();
        // Clears any earlier selection, password and key file, and bumps importVersion so
        // in-flight handlers from a previous dialog discard their results.
        ClearPendingImportState();
        importMode = mode;
        ImportFormPanel.Visibility = Visibility.Visible;
        ImportResultPanel.Visibility = Visibility.Collapsed;
        ImportErrorCard.Visibility = Visibility.Collapsed;
        ImportStatusCard.Visibility = Visibility.Collapsed;
        ImportWarningCard.Visibility = mode == "keepass" ? Visibility.Collapsed : Visibility.Visible;
        KeePassImportOptionsPanel.Visibility = mode == "keepass" ? Visibility.Visible : Visibility.Collapsed;
        // The connectivity check runs only for CSV and JSON imports. A missing connection profile
        // counts as offline, and so does any level below full internet access.
        bool offline =
            mode != "keepass" && (NetworkInformation.GetInternetConnectionProfile() is not { } internetProfile ||
            internetProfile.GetNetworkConnectivityLevel() != NetworkConnectivityLevel.InternetAccess);
        // The notice card always shows for KeePass. For the plain-text formats it shows only when
        // the machine is offline, to confirm the offline state.
        ImportNoticeCard.Visibility = mode == "keepass" || offline
            ? Visibility.Visible
            : Visibility.Collapsed;
        bool keePass = mode == "keepass";
        ImportNoticeCard.Background = new SolidColorBrush(keePass
            ? Windows.UI.Color.FromArgb(26, 59, 130, 246)
            : Windows.UI.Color.FromArgb(26, 16, 185, 129));
        ImportNoticeCard.BorderBrush = new SolidColorBrush(keePass
            ? Windows.UI.Color.FromArgb(51, 59, 130, 246)
            : Windows.UI.Color.FromArgb(51, 16, 185, 129));
        ImportNoticeInfoIcon.Visibility = keePass ? Visibility.Visible : Visibility.Collapsed;
        ImportNoticeOfflineDot.Visibility = keePass ? Visibility.Collapsed : Visibility.Visible;
        ImportTitleText.Text = mode switch
        {
            "google" => "Import from Google Password Manager",
            "bitwarden" => "Import from Bitwarden",
            _ => "Import from KeePass"
        };
        ImportNoticeTitleText.Text = mode == "keepass"
            ? ""
            : mode == "google"
                ? "Offline mode confirmed. Import is safe."
                : "Offline mode confirmed. Import processing stays on this device.";
        ImportNoticeTitleText.Visibility = mode == "keepass" ? Visibility.Collapsed : Visibility.Visible;
        // This colour is applied in every mode, although the title is collapsed for KeePass.
        ImportNoticeTitleText.Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 110, 231, 183));
        ImportNoticeBodyText.Text = mode == "keepass"
            ? "Your data is decrypted locally. Your .kdbx file and master password never leave this device."
            : "";
        ImportNoticeBodyText.Visibility = mode == "keepass" ? Visibility.Visible : Visibility.Collapsed;
        ImportWarningBodyText.Text = mode == "google"
            ? "• The CSV file contains your passwords in plain text.\n• Keep it outside cloud-synced folders (Dropbox, iCloud, etc).\n• After saving and checking your imported vault, delete the CSV and empty Trash/Recycle Bin."
            : "• Export as JSON (Unencrypted) from Bitwarden.\n• The file contains your passwords in plain text.\n• After saving and checking your imported vault, delete the JSON and empty Trash/Recycle Bin.";
        ImportFileLabelText.Text = mode switch
        {
            "google" => "Select CSV File",
            "bitwarden" => "Select JSON File",
            _ => "Database File (.kdbx)"
        };
        ImportFileHelpText.Text = mode switch
        {
            "google" => "Supports unmodified Google Password Manager exports only.",
            "bitwarden" => "Logins, secure notes, cards, identities, SSH keys, folders, custom fields, multiple URLs, and TOTP seeds are preserved when present.",
            _ => ""
        };
        ImportFileHelpText.Visibility = mode == "keepass" ? Visibility.Collapsed : Visibility.Visible;
        RunImportButton.Content = mode == "keepass" ? "Import Database" : "Import";
        ShowMainView(ImportsScroll, ImportsSection);
        // Scrolls back to the top without animation, so a reopened dialog does not keep an old
        // scroll position.
        ImportsScroll.ChangeView(null, 0, null, true);
        StatusText.Text = ImportTitleText.Text + ".";
        UpdateImportActionState();
        // Only KeePass needs a password, so only that mode moves focus to the password box.
        if (mode == "keepass") KeePassPasswordBox.Focus(FocusState.Programmatic);
    }

    private async void SelectImportFileButton_Click(object sender, RoutedEventArgs e)
    {
        if (importInProgress || sessionId is null) return;
        // Captures the current generation before the picker awaits. If ClearPendingImportState
        // runs meanwhile, the chosen file is dropped.
        long version = importVersion;
        StorageFile? file = await PickFileAsync(importMode switch
        {
            "google" => [".csv"],
            "bitwarden" => [".json"],
            _ => [".kdbx"]
        });
        // Also drops the result if the imports view is no longer shown, so a file picked after
        // navigating away is never kept.
        if (file is null || version != importVersion || ImportsScroll.Visibility != Visibility.Visible) return;
        pendingImportFile = file;
        ImportFileNameText.Text = file.Name;
        ImportErrorCard.Visibility = Visibility.Collapsed;
        UpdateImportActionState();
    }

    private async void SelectKeePassKeyfileButton_Click(object sender, RoutedEventArgs e)
    {
        if (importInProgress || sessionId is null) return;
        long version = importVersion;
        // The key file can have any extension.
        StorageFile? file = await PickFileAsync(["*"]);
        if (file is null || version != importVersion) return;
        byte[] keyfile;
        try
        {
            // Reads at most 10 MiB; larger files make the reader throw, and the error appears on
            // the import card.
            keyfile = await BoundedFileReader.ReadAsync(file.Path, 10 * 1024 * 1024);
        }
        catch (Exception ex)
        {
            // The error is shown only if the dialog has not been reset during the read.
            if (version == importVersion) ShowImportError("Could not read the KeePass key file: " + ex.Message);
            return;
        }
        if (version != importVersion || ImportsScroll.Visibility != Visibility.Visible)
        {
            // Stale key-file bytes are zeroed before they are discarded, because they are not
            // stored anywhere else.
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(keyfile);
            return;
        }
        // Zeroes and replaces any key file chosen earlier, so only one key buffer is kept at a
        // time.
        ClearPendingKeePassKeyfile();
        pendingKeePassKeyfileBytes = keyfile;
        KeePassKeyfileNameText.Text = file.Name;
        ImportErrorCard.Visibility = Visibility.Collapsed;
    }

    private void KeePassKeyfileToggleButton_Click(object sender, RoutedEventArgs e)
    {
        // Flips the picker panel between shown and collapsed; the chevron glyph follows that
        // state.
        bool visible = KeePassKeyfilePickerPanel.Visibility != Visibility.Visible;
        KeePassKeyfilePickerPanel.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        KeePassKeyfileChevron.Glyph = visible ? "\uE70D" : "\uE76C";
    }

    private void KeePassImportInput_Changed(object sender, RoutedEventArgs e)
    {
        UpdateImportActionState();
    }

    private void UpdateImportActionState()
    {
        // Guards against the button being null, since the handlers above can fire while it has not
        // been assigned.
        if (RunImportButton is null) return;
        // Needs only a session, no running import and a chosen file. An empty KeePass password
        // does not disable the button.
        RunImportButton.IsEnabled = sessionId is not null && !importInProgress && pendingImportFile is not null;
    }

    private async void RunImportButton_Click(object sender, RoutedEventArgs e)
    {
        // Exits at once if an import is running or any required state is missing, which also
        // blocks double clicks.
        if (importInProgress || sessionId is not { } id || pendingImportFile is not { } file || importMode is not { } mode) return;
        long version = importVersion;
        string password = KeePassPasswordBox.Password;
        // Copies the pending key file, so the finally block below can zero the copy while the
        // pending bytes stay for a retry after a failed attempt.
        byte[]? keyfile = pendingKeePassKeyfileBytes?.ToArray();
        bool keepFolders = KeePassKeepFoldersCheckBox.IsOn;

        // Begin processing
        importInProgress = true;
        RunImportButton.IsEnabled = false;
        RunImportButton.Content = "Processing...";
        SelectImportFileButton.IsEnabled = false;
        ImportErrorCard.Visibility = Visibility.Collapsed;
        ImportStatusCard.Visibility = Visibility.Visible;
        ImportProgressText.Text = mode == "keepass"
            ? "Decrypting and importing locally..."
            : "Processing and importing locally...";
        try
        {
            byte[]? contents = null;
            CoreEnvelope<ImportSummary> envelope;
            try
            {
                // Reads at most 10 MiB for Google CSV and 50 MiB for the others; an oversized file
                // throws and ends in the catch below.
                contents = await BoundedFileReader.ReadAsync(file.Path, (mode == "google" ? 10 : 50) * 1024 * 1024);
                // Returning here still runs both finally blocks; the outer one leaves the UI alone
                // when the version has changed.
                if (sessionId != id || version != importVersion) return;
                envelope = mode switch
                {
                    "google" => PassaryCoreBridge.ImportGoogleCsv(id, Encoding.UTF8.GetString(contents)),
                    "bitwarden" => PassaryCoreBridge.ImportBitwardenJson(id, Encoding.UTF8.GetString(contents)),
                    _ => PassaryCoreBridge.ImportKeePassKdbx(id, contents, password, keyfile, keepFolders)
                };
            }
            catch (Exception ex)
            {
                // Errors from a stale import are not shown, because the dialog now belongs to a
                // newer session or reset.
                if (sessionId == id && version == importVersion)
                    ShowImportError("Could not import " + file.Name + ": " + ex.Message);
                return;
            }
            finally
            {
                // Zeroes the raw file bytes and the key-file copy whether the core call succeeded,
                // failed or threw.
                if (contents is not null)
                    System.Security.Cryptography.CryptographicOperations.ZeroMemory(contents);
                if (keyfile is not null)
                    System.Security.Cryptography.CryptographicOperations.ZeroMemory(keyfile);
            }

            // A failed envelope keeps the password and pending key file, so the user can correct
            // the password and try again.
            if (!envelope.Ok || envelope.Import is not { } summary)
            {
                ShowImportError(envelope.Error ?? "Import failed.");
                return;
            }
            // Credentials are cleared only after a successful import.
            KeePassPasswordBox.Password = "";
            ClearPendingKeePassKeyfile();
            // The import is written to the encrypted vault before refreshing. Saved or not decides
            // the status suffix and the result panel's wording.
            bool saved = await SaveCurrentVaultAsync(id, "Imported entries saved to the encrypted vault.");
            if (sessionId != id || version != importVersion) return;
            string sourceLabel = mode switch
            {
                "google" => "Google CSV",
                "bitwarden" => "Bitwarden JSON",
                _ => "KeePass"
            };
            await RefreshVaultAsync(ImportStatus(sourceLabel, summary) +
                (saved ? " Encrypted vault saved." : " Not saved yet — save the vault before deleting the source."));
            // Only the generation that started the import may show its result.
            if (sessionId == id && version == importVersion) ShowImportResult(summary, mode, saved);
        }
        catch (Exception ex)
        {
            // Catches failures after the core import, such as while saving or refreshing, and
            // advises keeping the source file.
            if (sessionId == id && version == importVersion)
                ShowImportError("The import could not finish: " + ex.Message + ". Keep the source until you have saved and checked your vault.");
        }
        finally
        {
            // If the dialog was reset during the import, ClearPendingImportState has already reset
            // these controls, so a stale run does not touch them.
            if (version == importVersion)
            {
                importInProgress = false;
                ImportStatusCard.Visibility = Visibility.Collapsed;
                SelectImportFileButton.IsEnabled = true;
                RunImportButton.Content = mode == "keepass" ? "Import Database" : "Import";
                UpdateImportActionState();
            }
        }
    }

    /// <summary>
    /// Hides the progress card and mirrors the message into the window status bar.
    /// </summary>
    private void ShowImportError(string message)
    {
        ImportStatusCard.Visibility = Visibility.Collapsed;
        ImportErrorText.Text = message;
        ImportErrorCard.Visibility = Visibility.Visible;
        StatusText.Text = message;
    }

    private void ShowImportResult(ImportSummary summary, string mode, bool saved)
    {
        ImportFormPanel.Visibility = Visibility.Collapsed;
        ImportResultPanel.Visibility = Visibility.Visible;
        bool keePass = mode == "keepass";
        ImportResultTitleText.Text = keePass ? "Import Successful" : "Import Complete";
        // An unsaved import always shows this warning text. A saved CSV or JSON import hides it
        // and relies on the stats grid.
        ImportResultSummaryText.Text = saved
            ? $"{summary.ImportedItems} entries have been saved to your encrypted vault."
            : $"{summary.ImportedItems} entries were imported but are not saved yet. Save your vault before closing Passary or deleting the source file.";
        ImportResultSummaryText.Visibility = keePass || !saved ? Visibility.Visible : Visibility.Collapsed;
        ImportResultDetailText.Text = "Custom fields, history, tags, expiry dates, and supported attachments were preserved locally.";
        ImportResultDetailText.Visibility = keePass ? Visibility.Visible : Visibility.Collapsed;
        ImportResultStatsGrid.Visibility = keePass ? Visibility.Collapsed : Visibility.Visible;
        ImportResultItemsLabelText.Text = mode == "google" ? "IMPORTED" : "IMPORTED ITEMS";
        // The second stat cell shows summary.Conflicts; only its label differs between Google and
        // the other modes.
        ImportResultFoldersLabelText.Text = mode == "google" ? "UPDATED/CONFLICT" : "CONFLICTS (RESOLVED)";
        ImportResultDuplicatesLabelText.Text = "DUPLICATES (SKIPPED)";
        ImportResultSkippedLabelText.Text = mode == "google" ? "INVALID (SKIPPED)" : "SKIPPED (OTHER TYPES)";
        ImportResultItemsText.Text = summary.ImportedItems.ToString();
        ImportResultFoldersText.Text = summary.Conflicts.ToString();
        ImportResultDuplicatesText.Text = summary.Duplicates.ToString();
        ImportResultSkippedText.Text = summary.Skipped.ToString();
        ApplyImportResultPalette(mode);
        // The delete-source warning appears only for CSV and JSON imports that were saved, so the
        // plain-text source is not deleted before the vault holds it.
        ImportDeleteSourceWarning.Visibility = keePass || !saved ? Visibility.Collapsed : Visibility.Visible;
        ImportDeleteSourceTitleText.Text = mode == "google" ? "Action Required: Delete CSV" : "Action Required: Delete JSON";
        ImportDeleteSourceText.Text = mode == "google"
            ? "Please delete the unencrypted CSV file now to secure your passwords."
            : "Please delete the unencrypted Bitwarden JSON file now.";
        ImportAnotherButton.Visibility = keePass ? Visibility.Visible : Visibility.Collapsed;
        // When the "import another" button is hidden, the close button spans both columns.
        Grid.SetColumnSpan(ImportResultCloseButton, keePass ? 1 : 2);
        KeePassPasswordBox.Password = "";
        ClearPendingKeePassKeyfile();
    }

    /// <summary>
    /// Bitwarden gets one palette; Google and KeePass share the other. Only the skipped count
    /// colour separates Google from KeePass.
    /// </summary>
    private void ApplyImportResultPalette(string mode)
    {
        bool bitwarden = mode == "bitwarden";
        var primary = bitwarden
            ? Windows.UI.Color.FromArgb(255, 59, 130, 246)
            : Windows.UI.Color.FromArgb(255, 34, 197, 94);
        var secondary = bitwarden
            ? Windows.UI.Color.FromArgb(255, 99, 102, 241)
            : Windows.UI.Color.FromArgb(255, 16, 185, 129);
        var accent = bitwarden
            ? Windows.UI.Color.FromArgb(255, 96, 165, 250)
            : Windows.UI.Color.FromArgb(255, 74, 222, 128);

        // Background tints reuse the RGB of the base colours at lower alpha, so each palette needs
        // only three base colours.
        ImportResultHeroCard.Background = CreateDiagonalGradient(
            Windows.UI.Color.FromArgb(26, primary.R, primary.G, primary.B),
            Windows.UI.Color.FromArgb(13, secondary.R, secondary.G, secondary.B));
        ImportResultHeroCard.BorderBrush = new SolidColorBrush(
            Windows.UI.Color.FromArgb(51, primary.R, primary.G, primary.B));
        ImportResultIconCard.Background = CreateDiagonalGradient(
            Windows.UI.Color.FromArgb(51, primary.R, primary.G, primary.B),
            Windows.UI.Color.FromArgb(26, secondary.R, secondary.G, secondary.B));
        ImportResultIconCard.BorderBrush = new SolidColorBrush(
            Windows.UI.Color.FromArgb(77, primary.R, primary.G, primary.B));
        ImportResultIcon.Foreground = new SolidColorBrush(accent);
        ImportResultTitleText.Foreground = CreateDiagonalGradient(
            bitwarden
                ? Windows.UI.Color.FromArgb(255, 191, 219, 254)
                : Windows.UI.Color.FromArgb(255, 187, 247, 208),
            bitwarden
                ? Windows.UI.Color.FromArgb(255, 129, 140, 248)
                : Windows.UI.Color.FromArgb(255, 52, 211, 153));
        ImportResultItemsText.Foreground = new SolidColorBrush(accent);
        ImportResultSkippedText.Foreground = new SolidColorBrush(mode == "google"
            ? Windows.UI.Color.FromArgb(255, 248, 113, 113)
            : Windows.UI.Color.FromArgb(255, 100, 116, 139));
    }

    /// <summary>
    /// Start and end points are relative to the element's bounds, so the gradient runs from
    /// top-left to bottom-right at any size.
    /// </summary>
    private static LinearGradientBrush CreateDiagonalGradient(Windows.UI.Color start, Windows.UI.Color end)
    {
        return new LinearGradientBrush
        {
            StartPoint = new Point(0, 0),
            EndPoint = new Point(1, 1),
            GradientStops =
            {
                new GradientStop { Color = start, Offset = 0 },
                new GradientStop { Color = end, Offset = 1 }
            }
        };
    }

    private void ImportAnotherButton_Click(object sender, RoutedEventArgs e)
    {
        // Reopens in the same mode, which fully resets the form; without a stored mode it falls
        // back to KeePass.
        OpenImportDialog(importMode ?? "keepass");
    }

    /// <summary>
    /// Resets every pending input. It does not stop a running import: it bumps importVersion so
    /// that import discards its result and skips its own UI reset.
    /// </summary>
    private void ClearPendingImportState()
    {
        importVersion++;
        // Cleared here because a stale import's finally block will not reset it.
        importInProgress = false;
        SelectImportFileButton.IsEnabled = true;
        pendingImportFile = null;
        ImportFileNameText.Text = "No file selected";
        KeePassPasswordBox.Password = "";
        KeePassKeepFoldersCheckBox.IsOn = true;
        KeePassKeyfilePickerPanel.Visibility = Visibility.Collapsed;
        KeePassKeyfileChevron.Glyph = "\uE76C";
        ImportErrorCard.Visibility = Visibility.Collapsed;
        ImportStatusCard.Visibility = Visibility.Collapsed;
        ClearPendingKeePassKeyfile();
    }

    private void ClearPendingKeePassKeyfile()
    {
        // Zeroes the key bytes in place before dropping the reference; with no key file it only
        // resets the label.
        if (pendingKeePassKeyfileBytes is not null)
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(pendingKeePassKeyfileBytes);
        pendingKeePassKeyfileBytes = null;
        KeePassKeyfileNameText.Text = "Choose a KeePass key file...";
    }

    private async void AddFolderButton_Click(object sender, RoutedEventArgs e)
    {
        // A blank name is ignored without a message. Unlike the inline box, the name is passed
        // untrimmed.
        if (sessionId is not { } id || string.IsNullOrWhiteSpace(FolderNameBox.Text)) return;
        string? parentId = (ParentFolderCombo.SelectedItem as FolderSummary)?.Id;
        // A blank icon is sent as null; otherwise it is trimmed.
        string? icon = string.IsNullOrWhiteSpace(FolderIconBox.Text) ? null : FolderIconBox.Text.Trim();
        var result = PassaryCoreBridge.AddFolder(id, new FolderEditInput(null, FolderNameBox.Text, parentId, icon));
        if (!result.Ok) { StatusText.Text = result.Error ?? "Could not add folder."; return; }
        FolderNameBox.Text = "";
        FolderIconBox.Text = "";
        // Clearing the parent selection makes the next folder top-level unless a parent is chosen
        // again.
        ParentFolderCombo.SelectedItem = null;
        await RefreshVaultAsync("Folder added.");
    }

    private void FolderSearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Every keystroke rebuilds the folder management list from the current search text.
        RefreshFolderManagementView();
    }
}
