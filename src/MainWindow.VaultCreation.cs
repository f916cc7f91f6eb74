/*
 * Runs the main window's vault-creation and device-access actions. These are requesting enrollment
 * of this device into a saved vault, turning Windows Hello device unlock on or off, creating a new
 * empty vault session, and switching the shared credential panel between its unlock and create
 * layouts. The async handlers record the session id, vault id or session version before each await
 * and return quietly if it changed, so a late result never lands on a different vault. Buffers
 * holding QR pixels or enrollment bytes are zeroed after use. The new-vault button first enters
 * create mode and only a second click submits.
 */
using System;
using System.Buffers.Binary;
using System.Buffers.Text;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Pipes;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.Windows.System;
using WinRT.Interop;
using Windows.ApplicationModel.DataTransfer;
using Windows.Graphics;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.FileProperties;
using Windows.Storage.Provider;
using Windows.System;
using Windows.UI;
using Windows.UI.Popups;
using Windows.UI.ViewManagement;

namespace WelleZo
{
    public sealed partial class MainWindow : Window
    {
        /// <summary>
        /// Reads the saved vault file and has the core bridge build an enrollment request from it.
        /// The request code is drawn as a QR bitmap and shown in a dialog together with the
        /// fingerprint and a collapsible plain-text copy of the code.
        /// </summary>
        private async void RequestDeviceAccessButton_Click(object _, RoutedEventArgs __)
        {
            if (vaultPath is null) { StatusText.Text = "Choose a canonical V3 vault first."; return; }
            // A .passarykit path is refused even when a path is set, so a request is only ever
            // built from a saved canonical vault file.
            if (Path.GetExtension(vaultPath).Equals(".passarykit", StringComparison.OrdinalIgnoreCase)) { StatusText.Text = "Save a canonical V3 vault before requesting device access."; return; }
            // Path and session version are captured here because the read below awaits, and the
            // user may pick another vault meanwhile.
            var selectedPath = vaultPath;
            var version = vaultSessionVersion;
            byte[] bytes;
            // The read is capped at the reader's default maximum size, and a failure message is
            // shown only if the session did not change during the read.
            try { bytes = await BoundedFileReader.ReadAsync(selectedPath, BoundedFileReader.DefaultMaximumBytes, default, false); }
            catch (Exception ex) { if (version == vaultSessionVersion) { StatusText.Text = $"Could not read the selected vault: {ex.Message}"; } return; }
            // If the vault or session switched during the read, the bytes belong to the old file,
            // so the handler drops them without any message.
            if (version != vaultSessionVersion || selectedPath != vaultPath) { return; }
            var requestResult = PassaryCoreBridge.RequestDeviceEnrollment(bytes);
            if (!requestResult.Ok || requestResult.EnrollmentRequest is null) { StatusText.Text = requestResult.Error ?? "Could not create a device enrollment request."; return; }
            var request = requestResult.EnrollmentRequest;
            // The encoder returns BGRA pixels, the byte layout a WriteableBitmap pixel buffer
            // expects, so they can be written into it as they are.
            var qrPixels = QrCodeImageEncoder.EncodeBgraPixels(request.Code, QrCodeImageEncoder.DefaultSize);
            var qrBitmap = new WriteableBitmap(qrPixels.Width, qrPixels.Height);
            // Invalidate makes the bitmap redraw from the written buffer. The finally zeroes the
            // managed pixel array even if the write throws; the stream write has already copied
            // the bytes into the bitmap.
            try { using var buffer = qrBitmap.PixelBuffer.AsStream(); buffer.Write(qrPixels.Pixels); qrBitmap.Invalidate(); }
            finally { CryptographicOperations.ZeroMemory(qrPixels.Pixels); }
            // Starts collapsed; the toggle button below is the only thing that shows it.
            var requestBox = new TextBox { Text = request.Code, IsReadOnly = true, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Height = 112, Padding = new Thickness(12), Background = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 0, 0, 0)), BorderBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 51, 65, 85)), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), FontFamily = new FontFamily("Cascadia Mono"), FontSize = 12, Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 203, 213, 225)), Visibility = Visibility.Collapsed };
            AutomationProperties.SetName(requestBox, "Device enrollment request code");
            var requestToggle = new Button { Content = "Show manual request code", HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Left, Padding = new Thickness(0), Background = new SolidColorBrush(Windows.UI.Color.FromArgb(0, 0, 0, 0)), BorderThickness = new Thickness(0), Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 203, 213, 225)), FontSize = 14, FontWeight = Microsoft.UI.Text.FontWeights.Medium };
            // Each click flips the box between Visible and Collapsed.
            requestToggle.Click += (_, _) => requestBox.Visibility = requestBox.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
            var scanInstruction = new Border { Background = new SolidColorBrush(Windows.UI.Color.FromArgb(26, 59, 130, 246)), BorderBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(51, 59, 130, 246)), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(12), Padding = new Thickness(16), Child = new TextBlock { Text = $"Scan this on an already unlocked copy of the same vault. The request contains public keys only and expires at {request.ExpiresDisplay}.", Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 219, 234, 254)), TextWrapping = TextWrapping.Wrap, FontSize = 14, LineHeight = 21 } };
            var qrImage = new Image { Source = qrBitmap, Width = 320, Height = 320, Stretch = Microsoft.UI.Xaml.Media.Stretch.Uniform, HorizontalAlignment = HorizontalAlignment.Center };
            AutomationProperties.SetName(qrImage, "Passary device enrollment QR code");
            // QR modules must stay dark on a light background regardless of application theme.
            var qrFrame = new Border { Background = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 255, 255, 255)), CornerRadius = new CornerRadius(16), Padding = new Thickness(16), HorizontalAlignment = HorizontalAlignment.Stretch, Child = qrImage };
            // Shows the request fingerprint so the user can compare it on both devices before
            // approving.
            var fingerprintFrame = new Border { Background = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 2, 6, 23)), BorderBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 51, 65, 85)), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(12), Padding = new Thickness(16, 12, 16, 12), Child = new TextBlock { Text = request.Fingerprint, FontFamily = new FontFamily("Cascadia Mono"), Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 103, 232, 249)), TextWrapping = TextWrapping.Wrap } };
            var technicalDetails = new StackPanel { Spacing = 12 };
            technicalDetails.Children.Add(requestToggle);
            technicalDetails.Children.Add(requestBox);
            var technicalFrame = new Border { Background = new SolidColorBrush(Windows.UI.Color.FromArgb(153, 2, 6, 23)), BorderBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 30, 41, 59)), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(12), Padding = new Thickness(16), Child = technicalDetails };
            var verifySection = new StackPanel { Spacing = 4 };
            verifySection.Children.Add(new TextBlock { Text = "VERIFY ON BOTH DEVICES", Foreground = (Brush)RootShell.Resources["TextMuted"], FontSize = 12, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, CharacterSpacing = 75 });
            verifySection.Children.Add(fingerprintFrame);
            var content = new StackPanel { Spacing = 20, HorizontalAlignment = HorizontalAlignment.Stretch };
            content.Children.Add(scanInstruction);
            content.Children.Add(qrFrame);
            content.Children.Add(verifySection);
            content.Children.Add(technicalFrame);
            content.Children.Add(new TextBlock { Text = "Passary does not send this request anywhere. After approval, bring back the updated encrypted vault through an export or one of your configured encrypted sync adapters.", TextWrapping = TextWrapping.Wrap, Foreground = (Brush)RootShell.Resources["TextMuted"], FontSize = 12, LineHeight = 18 });
            // The trailing callback copies the request code and shows a confirmation inside the
            // dialog instead of in the main status text.
            await ShowCanonicalDialogAsync("Request device access", content, "Done", "", "Copy request", ContentDialogButton.Primary, false, ResponsiveWorkspaceLayout.MediumModalMaximumWidth, true, () =>
            {
                // The request code is cleared from the clipboard after 30 seconds.
                CopyToClipboard(request.Code, "Enrollment request", 30, false);
                CanonicalDialogActionStatusText.Text = "Request copied";
                CanonicalDialogActionStatusText.Visibility = Visibility.Visible;
            });
        }

        /// <summary>
        /// Unlocking through an enrolled device reuses the Windows Hello unlock handler with the
        /// same sender and arguments.
        /// </summary>
        private void EnrolledDeviceUnlockButton_Click(object sender, RoutedEventArgs e) => WindowsHelloUnlockButton_Click(sender, e);

        /// <summary>
        /// Enables Windows Hello unlock for the open vault. It requires a clean summary, verifies
        /// the user with Windows Hello, checks the summary again, saves the vault, asks the bridge
        /// for enrollment bytes, and stores them under the vault id.
        /// </summary>
        private async void EnableWindowsHelloButton_Click(object _, RoutedEventArgs __)
        {
            const string DeviceUnlockFailure = "Device-unlock enrollment failed.";
            // Binds the current session to activeSession so later checks can tell whether the user
            // locked or switched vaults across an await.
            if (sessionId is not { } activeSession || currentVaultId is null) { StatusText.Text = "Unlock a canonical V3 vault first."; return; }
            var summaryResult = PassaryCoreBridge.GetSessionSummary(activeSession);
            // A Dirty summary means unsaved changes, and enrollment is refused until the vault on
            // disk matches the session.
            if (!summaryResult.Ok || summaryResult.Summary is null || summaryResult.Summary.Dirty) { StatusText.Text = "Save and verify the canonical V3 vault before enabling device unlock."; return; }
            var proof = await WindowsHelloDeviceUnlockStore.VerifyAsync(WindowNative.GetWindowHandle(this), "Enable Windows Hello device unlock for this Passary vault");
            // The session may have been locked or replaced while the Windows Hello prompt was
            // open; in that case the handler stops with no message.
            if (sessionId != activeSession) return;
            if (!proof) { StatusText.Text = "Windows Hello verification was canceled or unavailable."; return; }
            // The summary is read again because the vault could have been edited while the prompt
            // was showing.
            summaryResult = PassaryCoreBridge.GetSessionSummary(activeSession);
            if (!summaryResult.Ok || summaryResult.Summary is null || summaryResult.Summary.Dirty) { StatusText.Text = "The vault changed during verification. Save it before enabling device unlock."; return; }
            // The vault is saved before enrollment, and the session is checked again after that
            // await.
            if (!await SaveCurrentVaultAsync(activeSession, "Vault saved for Windows Hello enrollment.", null, true) || sessionId != activeSession) return;
            var enrollment = PassaryCoreBridge.EnrollDeviceUnlock(activeSession);
            if (!enrollment.Ok || enrollment.Enrollment is null) { StatusText.Text = enrollment.Error ?? DeviceUnlockFailure; return; }
            // An ordinal comparison of the enrollment's vault id against the open vault id. A
            // mismatch throws into the catch, so nothing is stored and the error message is shown.
            try { if (!enrollment.Enrollment.VaultId.Equals(currentVaultId, StringComparison.Ordinal)) throw new InvalidOperationException("The device-unlock enrollment does not match the active vault."); WindowsHelloDeviceUnlockStore.Save(enrollment.Enrollment.VaultId, enrollment.Enrollment.Bytes); StatusText.Text = "Windows Hello device unlock is enabled for this vault. The master password remains the fallback."; }
            catch (Exception ex) { StatusText.Text = ex.Message; }
            finally { CryptographicOperations.ZeroMemory(enrollment.Enrollment.Bytes); await UpdateDeviceUnlockUiAsync(); }
        }

        /// <summary>
        /// Removes this vault's stored Windows Hello enrollment after confirmation. Close is the
        /// default button, so only an explicit Disable goes on.
        /// </summary>
        private async void DisableWindowsHelloButton_Click(object _, RoutedEventArgs __)
        {
            // The vault id is captured before the dialog so that a vault switch during
            // confirmation is caught below and nothing is deleted.
            var expectedVaultId = currentVaultId;
            if (expectedVaultId is null || sessionId is not { } activeSession) return;
            if (await ShowCanonicalDialogAsync("Disable Windows Hello device unlock?", "The local OS-protected capability will be removed. Your encrypted vault and master-password unlock remain unchanged.", "Disable", "Cancel", null, ContentDialogButton.Close, true, ResponsiveWorkspaceLayout.SmallModalMaximumWidth, true, null) != ContentDialogResult.Primary) return;
            if (sessionId != activeSession || currentVaultId != expectedVaultId) return;
            try { WindowsHelloDeviceUnlockStore.Delete(expectedVaultId); StatusText.Text = "Windows Hello device unlock was disabled for this vault."; }
            catch (Exception ex) { StatusText.Text = ex.Message; }
            // The UI is refreshed after both success and failure so it matches whatever the store
            // now holds.
            await UpdateDeviceUnlockUiAsync();
        }

        /// <summary>
        /// Serves as both the enter-create-mode button and the submit button. The guards run in
        /// order: an unlock in progress, not yet in create mode, a creation already running, then
        /// field validation.
        /// </summary>
        private async void NewVaultButton_Click(object sender, RoutedEventArgs e)
        {
            if (unlockInProgress)
            {
                return;
            }
            // The first click only switches the panel into create mode; nothing is created until
            // the next click.
            if (!createVaultMode)
            {
                SetCreateVaultMode(true);
                return;
            }
            // Guards against re-entry while a creation is already running, for example from a
            // double click.
            if (creatingVault)
            {
                return;
            }
            if (string.IsNullOrWhiteSpace(VaultNameBox.Text)) { StatusText.Text = "Vault Name is required"; return; }
            if (string.IsNullOrEmpty(PasswordBox.Password)) { StatusText.Text = "Password is required"; return; }
            // The length counts UTF-16 characters, so "abc1234" (7) is rejected and "abc12345" (8)
            // passes.
            if (PasswordBox.Password.Length < 8) { StatusText.Text = "Password must be at least 8 characters"; return; }
            if (PasswordBox.Password != ConfirmCreatePasswordBox.Password) { StatusText.Text = "Passwords do not match"; return; }
            var masterPassword = PasswordBox.Password;
            // The trimmed name is kept for later use, because the form is reset once the session
            // exists.
            newVaultSuggestedName = VaultNameBox.Text.Trim();
            byte[]? keyfile = keyfileBytes;
            // Blocks creation while a generated keyfile has not been backed up, so the vault
            // cannot depend on a keyfile that exists only in memory. Imported keyfiles do not set
            // this flag.
            if (keyfile is not null && generatedKeyfileNeedsBackup)
            {
                StatusText.Text = "Download the generated keyfile backup before creating this vault.";
                return;
            }
            // The busy flag and form state are set before the bridge call, and the finally clears
            // both on every exit path, including the early return on failure.
            creatingVault = true;
            UpdateCreateVaultFormState();
            try
            {
                var result = PassaryCoreBridge.CreateEmptySession(masterPassword, keyfile);
                if (!result.Ok || result.Summary is null)
                {
                    StatusText.Text = result.Error ?? "Failed to create vault";
                    return;
                }
                // The password boxes are cleared only after success; on failure they keep their
                // contents so the user can retry.
                PasswordBox.Password = "";
                ConfirmCreatePasswordBox.Password = "";
                sessionId = result.Summary.SessionId;
                currentVaultId = result.Summary.VaultId;
                ResetAutoLockTimer();
                // The new session has no file yet. Path, disk fingerprint and pending restore
                // targets are cleared so nothing from the previously selected file carries over.
                vaultPath = null;
                vaultDiskFingerprint = null;
                pendingRestoreTargetVaultPath = null;
                pendingRestoreExpectedVaultId = null;
                // Recovery state is loaded for the new vault id rather than kept from an earlier
                // vault.
                recoveryState = LoadRecoveryState(currentVaultId);
                await RefreshVaultAsync("New vault created. Save it to create a .passaryvault file.");
                await StartAutomaticEncryptedSyncAfterUnlockAsync();
                // Strength is assessed from the local copy, because the password boxes were
                // already cleared above.
                AssessMasterPassword(masterPassword);
            }
            finally
            {
                creatingVault = false;
                UpdateCreateVaultFormState();
            }
        }

        private void CancelCreateButton_Click(object sender, RoutedEventArgs e)
        {
            SetCreateVaultMode(false);
        }

        /// <summary>
        /// Switches the credential panel between create and unlock layouts. It sets the mode flags,
        /// chooses which panel to show, restyles the shared controls, clears the password fields,
        /// and finally recomputes keyfile, strength and form state from the new flags.
        /// </summary>
        private void SetCreateVaultMode(bool enabled)
        {
            createVaultMode = enabled;
            // Entering create mode turns off credential import mode; leaving it clears the
            // creating flag so the form is not left busy.
            if (enabled)
            {
                credentialImportMode = false;
            }
            if (!enabled)
            {
                creatingVault = false;
            }
            // Create mode always shows the credential panel. Leaving it returns to the vault
            // manager when no file is selected, or to the credential panel for the selected file.
            if (enabled)
            {
                ShowVaultCredentialPanel();
            }
            else if (vaultPath is null)
            {
                ShowVaultManagerPanel();
            }
            else
            {
                ShowVaultCredentialPanel();
            }
            VaultNameBox.Visibility = enabled ? Visibility.Visible : Visibility.Collapsed;
            ConfirmCreatePasswordBox.Visibility = enabled ? Visibility.Visible : Visibility.Collapsed;
            PasswordBox.PlaceholderText = enabled ? "Enter a strong password" : "Enter password...";
            LockedCard.MinHeight = 0;
            VaultCredentialHeadingPanel.Margin = new Thickness(0, 8, 0, 4);
            // A NaN height means the box sizes automatically, while the minimum height keeps it at
            // least 46.
            VaultNameBox.Height = double.NaN;
            VaultNameBox.MinHeight = 46;
            VaultNameBox.Margin = enabled
                ? new Thickness(0, 2, 0, 0)
                : new Thickness(0);
            PasswordBox.Height = double.NaN;
            PasswordBox.MinHeight = 46;
            PasswordBox.Margin = new Thickness(0);
            ConfirmCreatePasswordBox.Height = double.NaN;
            ConfirmCreatePasswordBox.MinHeight = 46;
            ConfirmCreatePasswordBox.Margin = new Thickness(0);
            UseKeyfileToggle.Margin = new Thickness(0);
            CredentialActionsGrid.Margin = new Thickness(0, 2, 0, 0);
            PositionCredentialKeyfilePanel(enabled);
            CredentialKeyfilePanel.Background = new SolidColorBrush(Windows.UI.Color.FromArgb(0, 0, 0, 0));
            CredentialKeyfilePanel.BorderBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(0, 0, 0, 0));
            CredentialKeyfilePanel.BorderThickness = new Thickness(0);
            CredentialKeyfilePanel.Padding = new Thickness(0);
            CredentialKeyfileHeadingText.Visibility = enabled ? Visibility.Collapsed : Visibility.Visible;
            UnlockBrandPanel.Visibility = enabled ? Visibility.Collapsed : Visibility.Visible;
            CreateBrandPanel.Visibility = enabled ? Visibility.Visible : Visibility.Collapsed;
            BrandBottomGradientStop.Color = enabled
                ? Windows.UI.Color.FromArgb(255, 30, 5, 41)
                : Windows.UI.Color.FromArgb(255, 2, 23, 23);
            BackToVaultsText.Text = enabled ? "Unlock your vault" : "Back to Vaults";
            UseKeyfileToggle.Visibility = enabled ? Visibility.Visible : Visibility.Collapsed;
            CreateKeyfileWarningText.Visibility = enabled ? Visibility.Visible : Visibility.Collapsed;
            UnlockButton.Visibility = enabled ? Visibility.Collapsed : Visibility.Visible;
            Microsoft.UI.Xaml.Controls.Grid.SetColumnSpan(UnlockButton, 2);
            CancelCreateButton.Visibility = Visibility.Collapsed;
            NewVaultButton.Visibility = enabled ? Visibility.Visible : Visibility.Collapsed;
            Microsoft.UI.Xaml.Controls.Grid.SetColumn(NewVaultButton, 0);
            Microsoft.UI.Xaml.Controls.Grid.SetColumnSpan(NewVaultButton, 2);
            ChooseKeyfileButton.Content = enabled ? "Import File" : "Select Keyfile (Optional)";
            GenerateKeyfileButton.Content = "Generate New";
            DownloadKeyfileButton.Content = "Download Keyfile (Backup Required)";
            // The compact layout is used only when the card has a finite width below 500. An
            // automatic (NaN) width counts as wide.
            ApplyResponsiveCredentialLayout(double.IsFinite(LockedCard.Width) && LockedCard.Width < 500);
            DeviceAccessUnlockPanel.Visibility = enabled ? Visibility.Collapsed : Visibility.Visible;
            SelectedVaultText.Text = enabled ? "Start fresh with a local encrypted vault" : vaultPath is null ? "No vault file selected" : Path.GetFileName(vaultPath);
            // Passwords are wiped on every switch, so nothing typed in one mode carries into the
            // other.
            PasswordBox.Password = "";
            ConfirmCreatePasswordBox.Password = "";
            if (enabled)
            {
                // Every new create session starts with the keyfile option off.
                UseKeyfileToggle.IsChecked = false;
                // An already unchecked toggle raises no event, so its handler is run here to wipe a
                // keyfile held from unlock mode.
                UseKeyfileToggle_Changed(UseKeyfileToggle, new RoutedEventArgs());
            }
            if (!enabled)
            {
                // The vault name is cleared only when leaving create mode, so re-entering starts
                // with an empty name.
                VaultNameBox.Text = "";
            }
            // These refreshes read createVaultMode and the toggle state set above, so they must
            // run last.
            UpdateCredentialKeyfileUi();
            UpdateKeyfileButtons();
            UpdateCreatePasswordStrength();
            UpdateCreateVaultFormState();
        }

        /// <summary>
        /// Moves the keyfile panel: in create mode it goes right after the keyfile toggle, in
        /// unlock mode right before the password box. It is removed first so the indexes are
        /// computed without it. For example, with the toggle at index 3, the panel is inserted at
        /// 4. Math.Max turns a missing target (-1) into index 0.
        /// </summary>
        private void PositionCredentialKeyfilePanel(bool createMode)
        {
            var children = VaultCredentialPanel.Children;
            children.Remove(CredentialKeyfilePanel);
            var index = createMode ? children.IndexOf(UseKeyfileToggle) + 1 : children.IndexOf(PasswordBox);
            children.Insert(Math.Max(0, index), CredentialKeyfilePanel);
        }

        /// <summary>
        /// The keyfile panel is always visible in unlock mode. In create mode it is visible only
        /// when the toggle is checked, and a null IsChecked counts as unchecked.
        /// </summary>
        private void UpdateCredentialKeyfileUi()
        {
            CredentialKeyfilePanel.Visibility = !createVaultMode || UseKeyfileToggle.IsChecked == true
                ? Visibility.Visible
                : Visibility.Collapsed;
        }
    }
}
