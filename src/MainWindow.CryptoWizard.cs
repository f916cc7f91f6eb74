/*
 * Runs a modal wizard over the window that changes how the open vault's credentials are wrapped.
 * It can add, rotate or remove a keyfile, check a keyfile against the session, or refresh the wrap
 * ("reencrypt"). The mode string stored in cryptoWizardMode by OpenCryptoWizard decides which of
 * four panels (explain, choose, confirm, progress) appear and where the Continue and Confirm
 * handlers go next. The chosen keyfile's bytes, name, fingerprint and backup flag are shared
 * fields. SetCryptoWizardKeyfile fills them and ClearCryptoWizardKeyfile zeroes them, and the file
 * picker handlers compare vaultSessionVersion across awaits so results from an older session are
 * dropped. The rest of the file handles new items, type picker styling, move-to-trash confirmation
 * and the password generator.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Microsoft.Win32.SafeHandles;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml.Input;
using Windows.ApplicationModel.DataTransfer;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Storage;
using Windows.Storage.Streams;
using Windows.System;
using Windows.UI.Core;
using ZXing;
using ZXing.Common;

namespace WelleZo;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Resets every wizard control and opens it for the given mode, but does nothing while no
    /// session is open or credential recovery is running. Any mode other than add, rotate, verify
    /// and remove falls to the default branch, which shows the refresh-credential-wrap text.
    /// </summary>
    private void OpenCryptoWizard(string mode)
    {
        if (sessionId is null || credentialRecoveryInProgress)
        {
            return;
        }

        // Zeroes and drops any keyfile left from an earlier run before the new mode is stored, so
        // its bytes and backup flag cannot carry over.
        ClearCryptoWizardKeyfile();
        cryptoWizardMode = mode;
        CryptoWizardPasswordBox.Password = "";
        CryptoWizardStatusText.Text = "";
        CryptoWizardVerifyResultCard.Visibility = Visibility.Collapsed;
        CryptoWizardSelectedKeyfileCard.Visibility = Visibility.Collapsed;
        CryptoWizardKeyfileSummaryRow.Visibility = Visibility.Collapsed;
        CryptoWizardWarningCard.Visibility = Visibility.Visible;
        CryptoWizardInfoCard.Visibility = Visibility.Visible;
        CryptoWizardPlainText.Visibility = Visibility.Collapsed;
        CryptoWizardPlainText.Text = "";
        // Puts the warning card back to its red palette on every open, because the remove branch
        // repaints it amber and a later add would otherwise keep those colours.
        CryptoWizardWarningCard.Background = new SolidColorBrush(
            Windows.UI.Color.FromArgb(26, 239, 68, 68));
        CryptoWizardWarningCard.BorderBrush = new SolidColorBrush(
            Windows.UI.Color.FromArgb(51, 239, 68, 68));
        CryptoWizardWarningTitleText.Foreground = new SolidColorBrush(
            Windows.UI.Color.FromArgb(255, 248, 113, 113));
        CryptoWizardWarningBodyText.Foreground = new SolidColorBrush(
            Windows.UI.Color.FromArgb(255, 252, 165, 165));
        ContinueCryptoWizardButton.Style = (Style)RootShell.Resources[
            mode == "remove" ? "DangerButton" : "PrimaryButton"];
        // Label example: "remove" gives the danger text, "rotate" and "reencrypt" give "Continue",
        // and "add" gives "I Understand, Continue". Verify never shows the explain step, so its
        // label here is not seen.
        ContinueCryptoWizardButton.Content = mode == "remove"
            ? "I Understand, Remove Keyfile"
            : mode == "rotate" || mode == "reencrypt" ? "Continue" : "I Understand, Continue";
        CryptoWizardTitleText.Text = mode switch
        {
            "add" => "Add Keyfile Protection",
            "rotate" => "Rotate Keyfile",
            "verify" => "Verify Keyfile",
            "remove" => "Remove Keyfile Protection",
            _ => "Refresh Credential Wrap"
        };

        // Every mode except verify starts on the explain step. Verify goes straight to choosing a
        // file because it changes nothing.
        switch (mode)
        {
            case "add":
                CryptoWizardInfoTitleText.Text = "Why Keyfiles?";
                CryptoWizardInfoBodyText.Text = "Keyfiles act as a \"Something You Have\" factor. Even if an attacker guesses your password, they cannot decrypt your vault without this specific file.";
                CryptoWizardWarningTitleText.Text = "Danger: Irreversible";
                CryptoWizardWarningBodyText.Text = "If you lose this keyfile, you lose access to your vault forever. There isn't a \"forgot password\" feature or backdoor.";
                ShowCryptoWizardStep("explain");
                break;
            case "rotate":
                CryptoWizardInfoCard.Visibility = Visibility.Collapsed;
                CryptoWizardWarningCard.Visibility = Visibility.Collapsed;
                CryptoWizardPlainText.Text = "Rotating your keyfile replaces the current keyfile with a new one. The old keyfile will no longer work.";
                CryptoWizardPlainText.Visibility = Visibility.Visible;
                ShowCryptoWizardStep("explain");
                break;
            case "remove":
                CryptoWizardInfoCard.Visibility = Visibility.Collapsed;
                CryptoWizardWarningTitleText.Text = "Warning: Lowering Security";
                CryptoWizardWarningBodyText.Text = "You are about to remove keyfile protection. Your vault will be protected ONLY by your master password. This makes it more vulnerable to brute-force attacks if your password is weak.";
                CryptoWizardWarningCard.Background = new SolidColorBrush(
                    Windows.UI.Color.FromArgb(26, 234, 179, 8));
                CryptoWizardWarningCard.BorderBrush = new SolidColorBrush(
                    Windows.UI.Color.FromArgb(51, 234, 179, 8));
                CryptoWizardWarningTitleText.Foreground = new SolidColorBrush(
                    Windows.UI.Color.FromArgb(255, 250, 204, 21));
                CryptoWizardWarningBodyText.Foreground = new SolidColorBrush(
                    Windows.UI.Color.FromArgb(255, 253, 224, 71));
                ShowCryptoWizardStep("explain");
                break;
            case "verify":
                PrepareCryptoWizardChooseStep();
                break;
            default:
                CryptoWizardInfoCard.Visibility = Visibility.Collapsed;
                CryptoWizardWarningCard.Visibility = Visibility.Collapsed;
                CryptoWizardPlainText.Text = "This will create fresh password/keyfile wrapping salts and a nonce. Your password, keyfile, root key, and encrypted records remain the same.";
                CryptoWizardPlainText.Visibility = Visibility.Visible;
                ShowCryptoWizardStep("explain");
                break;
        }

        // The overlay is shown only after all panels and texts are set, so it never appears with
        // the previous run's content.
        CryptoWizardOverlay.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Shows exactly the panel whose name matches and hides the other three. A name outside the
    /// four hides all of them.
    /// </summary>
    private void ShowCryptoWizardStep(string step)
    {
        CryptoWizardExplainPanel.Visibility = step == "explain" ? Visibility.Visible : Visibility.Collapsed;
        CryptoWizardChoosePanel.Visibility = step == "choose" ? Visibility.Visible : Visibility.Collapsed;
        CryptoWizardConfirmPanel.Visibility = step == "confirm" ? Visibility.Visible : Visibility.Collapsed;
        CryptoWizardProgressPanel.Visibility = step == "progress" ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Add and rotate need a keyfile before confirming, so they go to the choose step. Remove and
    /// reencrypt skip it and go directly to the password confirmation.
    /// </summary>
    private void ContinueCryptoWizardButton_Click(object sender, RoutedEventArgs e)
    {
        if (cryptoWizardMode is "add" or "rotate")
        {
            PrepareCryptoWizardChooseStep();
            return;
        }

        PrepareCryptoWizardConfirmStep();
    }

    /// <summary>
    /// In verify mode the generate panel is hidden and the button reads "Done" and is enabled at
    /// once, since clicking it only closes the wizard. For add and rotate, Continue stays disabled
    /// until SetCryptoWizardKeyfile or a saved backup enables it.
    /// </summary>
    private void PrepareCryptoWizardChooseStep()
    {
        var isVerify = cryptoWizardMode == "verify";
        CryptoWizardGeneratePanel.Visibility = isVerify ? Visibility.Collapsed : Visibility.Visible;
        CryptoWizardSelectLabelText.Text = isVerify ? "Select Keyfile to Verify" : "2. Or Import Existing";
        ContinueCryptoWizardChooseButton.Content = isVerify ? "Done" : "Continue";
        ContinueCryptoWizardChooseButton.IsEnabled = isVerify;
        ShowCryptoWizardStep("choose");
    }

    /// <summary>
    /// Creates a new keyfile through the core bridge and keeps it with backupSaved false, which
    /// keeps Continue disabled. It then awaits the save-location step.
    /// </summary>
    private async void GenerateCryptoWizardKeyfileButton_Click(object sender, RoutedEventArgs e)
    {
        var outcome = PassaryCoreBridge.GenerateKeyfile();
        // A failed result or a missing keyfile payload shows the bridge's error, or a generic one,
        // and leaves the current selection as it was.
        if (!outcome.Ok || outcome.Keyfile is null)
        {
            CryptoWizardStatusText.Text = outcome.Error ?? "Could not generate keyfile.";
            return;
        }

        SetCryptoWizardKeyfile(
            Convert.FromBase64String(outcome.Keyfile.BytesBase64),
            outcome.Keyfile.Filename,
            outcome.Keyfile.Fingerprint,
            backupSaved: false);
        await ChooseCryptoWizardKeyfileSaveLocationAsync();
    }

    /// <summary>
    /// Imports an existing file as the keyfile. It counts as already backed up because it exists on
    /// disk.
    /// </summary>
    private async void SelectCryptoWizardKeyfileButton_Click(object sender, RoutedEventArgs e)
    {
        // The session version is captured before the picker opens. If the vault session changes
        // while the picker or the read is pending, the result is thrown away.
        var capturedVersion = vaultSessionVersion;
        var file = await PickFileAsync(new[] { "*" });
        if (file is null || capturedVersion != vaultSessionVersion)
        {
            return;
        }

        byte[] keyfileBytes;
        try
        {
            // Reads the file through BoundedFileReader with a cap of 10 * 1024 * 1024 = 10,485,760
            // bytes.
            keyfileBytes = await BoundedFileReader.ReadAsync(
                file.Path,
                10 * 1024 * 1024);
        }
        catch (Exception ex)
        {
            // The read error is shown only if the wizard still belongs to the same session.
            if (capturedVersion == vaultSessionVersion)
            {
                CryptoWizardStatusText.Text = "Could not read the keyfile: " + ex.Message;
            }

            return;
        }

        // The session is checked again after the read's await. Bytes read for an outdated session
        // are zeroed before being dropped.
        if (capturedVersion != vaultSessionVersion)
        {
            CryptographicOperations.ZeroMemory(keyfileBytes);
            return;
        }

        // The bytes must pass validation and yield a fingerprint. The message prefers the
        // validation error, then the fingerprint error, then a generic text, and the bytes are
        // zeroed on any failure.
        var validation = PassaryCoreBridge.ValidateKeyfile(keyfileBytes);
        var fingerprint = PassaryCoreBridge.KeyfileFingerprint(keyfileBytes);
        if (!validation.Ok || !fingerprint.Ok || fingerprint.Fingerprint is null)
        {
            CryptographicOperations.ZeroMemory(keyfileBytes);
            CryptoWizardStatusText.Text = validation.Error ?? fingerprint.Error ?? "Invalid keyfile.";
            return;
        }

        SetCryptoWizardKeyfile(
            keyfileBytes,
            file.Name,
            fingerprint.Fingerprint,
            backupSaved: true);
    }

    /// <summary>
    /// Takes ownership of the array: the previous keyfile is zeroed first, and this array is zeroed
    /// later by ClearCryptoWizardKeyfile, so callers must not keep using it. It also updates the
    /// selected-keyfile card and, in verify mode, the match result.
    /// </summary>
    private void SetCryptoWizardKeyfile(
        byte[] bytes,
        string name,
        string fingerprint,
        bool backupSaved)
    {
        ClearCryptoWizardKeyfile();
        cryptoWizardKeyfileBytes = bytes;
        cryptoWizardKeyfileName = name;
        cryptoWizardKeyfileFingerprint = fingerprint;
        cryptoWizardKeyfileBackupSaved = backupSaved;
        CryptoWizardSelectedNameText.Text = name;
        CryptoWizardFingerprintText.Text = fingerprint;
        CryptoWizardSelectedKeyfileCard.Visibility = Visibility.Visible;
        // An empty status means the backup is done; otherwise the user is reminded to save the
        // generated file.
        CryptoWizardStatusText.Text = backupSaved
            ? ""
            : "Save the generated keyfile backup before continuing.";
        // In verify mode the chosen fingerprint is compared, ignoring case, with the one the
        // session reports. Without a session a default CoreEnvelope is used instead, and only an
        // Ok result with a non-null fingerprint can count as a match.
        if (cryptoWizardMode == "verify")
        {
            var outcome = sessionId is { } id
                ? PassaryCoreBridge.SessionKeyfileFingerprint(id)
                : new CoreEnvelope<string>();
            var matches = outcome.Ok && outcome.Fingerprint is not null &&
                outcome.Fingerprint.Equals(fingerprint, StringComparison.OrdinalIgnoreCase);
            CryptoWizardVerifyResultText.Text = matches
                ? "Keyfile matches this vault."
                : "This keyfile does not belong to this vault.";
            CryptoWizardVerifyResultText.Foreground = new SolidColorBrush(
                matches
                    ? Windows.UI.Color.FromArgb(255, 74, 222, 128)
                    : Windows.UI.Color.FromArgb(255, 248, 113, 113));
            CryptoWizardVerifyResultCard.Background = new SolidColorBrush(
                matches
                    ? Windows.UI.Color.FromArgb(26, 34, 197, 94)
                    : Windows.UI.Color.FromArgb(26, 239, 68, 68));
            CryptoWizardVerifyResultCard.BorderThickness = new Thickness(0);
            CryptoWizardVerifyResultCard.Visibility = Visibility.Visible;
        }

        // Continue is always enabled in verify mode; in the other modes only once the backup flag
        // is true.
        ContinueCryptoWizardChooseButton.IsEnabled =
            cryptoWizardMode == "verify" || cryptoWizardKeyfileBackupSaved;
    }

    /// <summary>
    /// Writes the current keyfile bytes to a .keyfile location the user picks. Cancelling leaves
    /// the backup flag false. Only a completed write sets the flag, enables Continue and clears the
    /// reminder, and a write error is shown in the wizard.
    /// </summary>
    private async Task SaveCryptoWizardKeyfileBackupAsync()
    {
        if (cryptoWizardKeyfileBytes is null || cryptoWizardKeyfileName is null)
        {
            return;
        }

        var picker = new Windows.Storage.Pickers.FileSavePicker();
        InitializePickerWindow(picker);
        picker.SuggestedFileName = cryptoWizardKeyfileName;
        picker.FileTypeChoices.Add("Passary Keyfile", new List<string> { ".keyfile" });
        var file = await picker.PickSaveFileAsync();
        if (file is null)
        {
            return;
        }

        try
        {
            await FileIO.WriteBytesAsync(file, cryptoWizardKeyfileBytes);
            cryptoWizardKeyfileBackupSaved = true;
            ContinueCryptoWizardChooseButton.IsEnabled = true;
            CryptoWizardStatusText.Text = "";
        }
        catch (Exception ex)
        {
            CryptoWizardStatusText.Text = "Could not save keyfile backup: " + ex.Message;
        }
    }

    /// <summary>
    /// In verify mode this is the Done button and just closes. Otherwise it repeats the keyfile and
    /// backup check before moving on to confirmation.
    /// </summary>
    private void ContinueCryptoWizardChooseButton_Click(object sender, RoutedEventArgs e)
    {
        if (cryptoWizardMode == "verify")
        {
            CloseCryptoWizard();
            return;
        }

        if (cryptoWizardKeyfileBytes is null || !cryptoWizardKeyfileBackupSaved)
        {
            CryptoWizardStatusText.Text = "Select a keyfile and save any generated backup before continuing.";
            return;
        }

        PrepareCryptoWizardConfirmStep();
    }

    /// <summary>
    /// Fills the confirmation summary. "reencrypt" and any unknown mode read "Refresh credential
    /// wrap", and the keyfile row is shown only for add and rotate. Focus moves to the password box
    /// so the user can type and press Enter.
    /// </summary>
    private void PrepareCryptoWizardConfirmStep()
    {
        CryptoWizardActionSummaryText.Text = cryptoWizardMode switch
        {
            "add" => "Add keyfile",
            "rotate" => "Rotate keyfile",
            "remove" => "Remove keyfile",
            _ => "Refresh credential wrap"
        };
        CryptoWizardKeyfileSummaryRow.Visibility = cryptoWizardMode is "add" or "rotate"
            ? Visibility.Visible
            : Visibility.Collapsed;
        CryptoWizardKeyfileSummaryText.Text = cryptoWizardKeyfileName ?? "";
        ConfirmCryptoWizardButton.Style = (Style)RootShell.Resources[
            cryptoWizardMode == "remove" ? "DangerButton" : "PrimaryButton"];
        CryptoWizardStatusText.Text = "";
        ShowCryptoWizardStep("confirm");
        CryptoWizardPasswordBox.Focus(FocusState.Programmatic);
    }

    /// <summary>
    /// Enter submits the confirmation as if the button were clicked. Handled is set so the key is
    /// not processed further.
    /// </summary>
    private void CryptoWizardPasswordBox_KeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (e.Key != VirtualKey.Enter)
        {
            return;
        }

        e.Handled = true;
        ConfirmCryptoWizardButton_Click(sender, new RoutedEventArgs());
    }

    /// <summary>
    /// Checks the master password and, for add and rotate, a backed-up keyfile, then runs the
    /// matching mutation. The wizard closes only on success; otherwise it returns to confirmation.
    /// </summary>
    private async void ConfirmCryptoWizardButton_Click(object sender, RoutedEventArgs e)
    {
        if (credentialRecoveryInProgress)
        {
            return;
        }

        if (sessionId is not { } id || string.IsNullOrEmpty(CryptoWizardPasswordBox.Password))
        {
            CryptoWizardStatusText.Text = "Master password is required.";
            return;
        }

        // Repeats the keyfile guard here because Enter in the password box reaches this handler
        // without passing through the choose step.
        if (cryptoWizardMode is "add" or "rotate" &&
            (cryptoWizardKeyfileBytes is null || !cryptoWizardKeyfileBackupSaved))
        {
            CryptoWizardStatusText.Text = "Select and back up the new keyfile first.";
            return;
        }

        // The password is copied out and the box cleared before the await, so it is not left in
        // the control while the operation runs or after a failure.
        var password = CryptoWizardPasswordBox.Password;
        CryptoWizardPasswordBox.Password = "";
        ShowCryptoWizardStep("progress");
        // The null-forgiving keyfile argument relies on the guard above, which rejects add and
        // rotate without bytes. An unknown mode counts as failure.
        var success = cryptoWizardMode switch
        {
            "add" or "rotate" => await ApplyKeyfileMutationAsync(
                id,
                password,
                cryptoWizardKeyfileBytes!,
                cryptoWizardKeyfileName,
                cryptoWizardKeyfileFingerprint),
            "remove" => await RemoveKeyfileMutationAsync(id, password),
            "reencrypt" => await ReencryptMutationAsync(id, password),
            _ => false
        };
        if (success)
        {
            CloseCryptoWizard();
            return;
        }

        // After a failure the wizard shows the confirm step again and copies the main window's
        // status text into its own status line, so the user sees why.
        ShowCryptoWizardStep("confirm");
        CryptoWizardStatusText.Text = StatusText.Text;
        CryptoWizardPasswordBox.Focus(FocusState.Programmatic);
    }

    private void CancelCryptoWizardButton_Click(object sender, RoutedEventArgs e)
    {
        CloseCryptoWizard();
    }

    /// <summary>
    /// Refuses to close during credential recovery, so the overlay stays up. The null check covers
    /// calls made before the overlay element exists.
    /// </summary>
    private void CloseCryptoWizard()
    {
        if (credentialRecoveryInProgress || CryptoWizardOverlay is null)
        {
            return;
        }

        // Hides the overlay, clears the password, status and mode, and zeroes the keyfile.
        CryptoWizardOverlay.Visibility = Visibility.Collapsed;
        CryptoWizardPasswordBox.Password = "";
        CryptoWizardStatusText.Text = "";
        cryptoWizardMode = null;
        ClearCryptoWizardKeyfile();
    }

    /// <summary>
    /// Overwrites the keyfile array with zeros before dropping the reference, then resets name,
    /// fingerprint and backup flag. It can be called repeatedly.
    /// </summary>
    private void ClearCryptoWizardKeyfile()
    {
        if (cryptoWizardKeyfileBytes is not null)
        {
            CryptographicOperations.ZeroMemory(cryptoWizardKeyfileBytes);
        }

        cryptoWizardKeyfileBytes = null;
        cryptoWizardKeyfileName = null;
        cryptoWizardKeyfileFingerprint = null;
        cryptoWizardKeyfileBackupSaved = false;
    }

    /// <summary>
    /// The vault is refreshed only when SaveItemDraft reports success.
    /// </summary>
    private async void SaveItemButton_Click(object sender, RoutedEventArgs e)
    {
        if (!SaveItemDraft())
        {
            return;
        }
        await RefreshVaultAsync("Item saved.");
    }

    /// <summary>
    /// Asks about unsaved editor changes first. With no active item type it opens the type picker;
    /// otherwise it starts a new item of that type directly.
    /// </summary>
    private async void NewItemButton_Click(object sender, RoutedEventArgs e)
    {
        if (!await ConfirmLeaveItemEditorAsync())
        {
            return;
        }

        if (activeItemType is null)
        {
            CloseDrawers();
            ItemTypePickerOverlay.Visibility = Visibility.Visible;
            return;
        }

        OpenNewItemEditor(activeItemType);
    }

    /// <summary>
    /// Compares the keyfile fingerprint selected in the main window with the session's, ignoring
    /// case. An error or missing session fingerprint means the vault has no keyfile, or the
    /// bridge's error is shown.
    /// </summary>
    private void VerifySelectedKeyfileButton_Click(object sender, RoutedEventArgs e)
    {
        if (sessionId is not { } id || keyfileFingerprint is null)
        {
            StatusText.Text = "Select a keyfile before verification.";
            return;
        }
        var outcome = PassaryCoreBridge.SessionKeyfileFingerprint(id);
        if (!outcome.Ok || outcome.Fingerprint is null)
        {
            StatusText.Text = outcome.Error ?? "This vault does not currently use keyfile protection.";
            return;
        }
        StatusText.Text = string.Equals(outcome.Fingerprint, keyfileFingerprint, StringComparison.OrdinalIgnoreCase)
            ? "Selected keyfile verified for this vault."
            : "Selected keyfile does not match the keyfile protecting this vault.";
    }

    /// <summary>
    /// The item type comes from the clicked element's string Tag; other senders are ignored.
    /// Unsaved-change confirmation runs before the picker closes.
    /// </summary>
    private async void NewItemTypeButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: string type })
        {
            return;
        }
        if (!await ConfirmLeaveItemEditorAsync())
        {
            return;
        }
        ItemTypePickerOverlay.Visibility = Visibility.Collapsed;
        OpenNewItemEditor(type);
    }

    /// <summary>
    /// Gives the accent colour for an item type at the given alpha. Unknown types get the last,
    /// neutral colour.
    /// </summary>
    private static Windows.UI.Color TypePickerAccent(string type, byte alpha) => type switch
    {
        "login" => Windows.UI.Color.FromArgb(alpha, 139, 92, 246),
        "secure-note" => Windows.UI.Color.FromArgb(alpha, 192, 132, 252),
        "payment-card" => Windows.UI.Color.FromArgb(alpha, 96, 165, 250),
        "identity" => Windows.UI.Color.FromArgb(alpha, 56, 189, 248),
        "software-license" => Windows.UI.Color.FromArgb(alpha, 52, 211, 153),
        "api-credential" => Windows.UI.Color.FromArgb(alpha, 74, 222, 128),
        "ssh-key" => Windows.UI.Color.FromArgb(alpha, 34, 211, 238),
        "wifi" => Windows.UI.Color.FromArgb(alpha, 165, 180, 252),
        "generic" => Windows.UI.Color.FromArgb(alpha, 232, 121, 249),
        _ => Windows.UI.Color.FromArgb(alpha, 148, 163, 184)
    };

    /// <summary>
    /// Hovered buttons use alpha 20 for the background and 89 for the border, against 11 and 38 at
    /// rest. The text takes the full accent colour only on hover. Buttons without a string Tag are
    /// left untouched.
    /// </summary>
    private static void ApplyTypePickerInteraction(Button button, bool hovered)
    {
        if (button.Tag is not string type)
        {
            return;
        }

        button.Background = new SolidColorBrush(TypePickerAccent(type, hovered ? (byte)20 : (byte)11));
        button.BorderBrush = new SolidColorBrush(TypePickerAccent(type, hovered ? (byte)89 : (byte)38));
        button.Foreground = new SolidColorBrush(hovered
            ? TypePickerAccent(type, 255)
            : Windows.UI.Color.FromArgb(255, 51, 65, 85));
    }

    private void TypePickerButton_PointerEntered(object sender, PointerRoutedEventArgs e)
    {
        if (sender is Button button)
        {
            ApplyTypePickerInteraction(button, hovered: true);
        }
    }

    private void TypePickerButton_PointerExited(object sender, PointerRoutedEventArgs e)
    {
        if (sender is Button button)
        {
            ApplyTypePickerInteraction(button, hovered: false);
        }
    }

    private void ChooseAnotherItemTypeButton_Click(object sender, RoutedEventArgs e)
    {
        ItemTypePickerOverlay.Visibility = Visibility.Visible;
    }

    private void CloseItemTypePickerButton_Click(object sender, RoutedEventArgs e)
    {
        ItemTypePickerOverlay.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Resets the editor for the type, titles it with the type's singular label and opens the
    /// inspector drawer.
    /// </summary>
    private void OpenNewItemEditor(string type)
    {
        ClearEditor(type);
        EditorTitleText.Text = $"New {ItemTypeProfile.SingularLabelFor(type)}";
        OpenDrawer(InspectorSection);
    }

    /// <summary>
    /// The session id and item id are captured now, so the deferred action deletes this item even
    /// if the selection changes before confirmation. The action only runs when
    /// ConfirmDeleteButton_Click is pressed.
    /// </summary>
    private void DeleteItemButton_Click(object sender, RoutedEventArgs e)
    {
        if (sessionId is not { } id || selectedItem is null)
        {
            return;
        }
        var itemId = selectedItem.Id;
        ConfigureMoveToTrashConfirmation(selectedItem.Name, 1);
        pendingDeleteAction = async () =>
        {
            var outcome = PassaryCoreBridge.DeleteItem(id, itemId);
            if (!outcome.Ok)
            {
                StatusText.Text = outcome.Error ?? "Could not move the item to trash.";
                return;
            }
            // On success the editor is reset to an empty login item before the vault refresh and
            // the drawers are closed.
            ClearEditor("login");
            await RefreshVaultAsync("Item moved to trash.");
            CloseDrawers();
        };
        DeleteConfirmOverlay.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Cancelling drops the pending action and puts the dialog back to the small width and 24-pixel
    /// footer padding. The item type picker is hidden as well.
    /// </summary>
    private void CancelDeleteButton_Click(object sender, RoutedEventArgs e)
    {
        pendingDeleteAction = null;
        DeleteConfirmOverlay.Visibility = Visibility.Collapsed;
        deleteConfirmPreferredWidth = ResponsiveWorkspaceLayout.SmallModalMaximumWidth;
        DeleteConfirmCard.Width = ConstrainFullWindowModalWidth(deleteConfirmPreferredWidth);
        DeleteConfirmFooter.Padding = new Thickness(24);
        ItemTypePickerOverlay.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Only a tap on the backdrop itself cancels; taps inside the dialog card have a different
    /// original source.
    /// </summary>
    private void DeleteConfirmOverlay_Tapped(object sender, TappedRoutedEventArgs e)
    {
        if ((e.OriginalSource as DependencyObject) == DeleteConfirmOverlay)
        {
            CancelDeleteButton_Click(sender, new RoutedEventArgs());
        }
    }

    /// <summary>
    /// The action is taken and the field cleared before awaiting, so a second click cannot run it
    /// again. The dialog layout is reset the same way as on cancel.
    /// </summary>
    private async void ConfirmDeleteButton_Click(object sender, RoutedEventArgs e)
    {
        var action = pendingDeleteAction;
        pendingDeleteAction = null;
        DeleteConfirmOverlay.Visibility = Visibility.Collapsed;
        deleteConfirmPreferredWidth = ResponsiveWorkspaceLayout.SmallModalMaximumWidth;
        DeleteConfirmCard.Width = ConstrainFullWindowModalWidth(deleteConfirmPreferredWidth);
        DeleteConfirmFooter.Padding = new Thickness(24);
        if (action is not null)
        {
            await action();
        }
    }

    private void GeneratePasswordButton_Click(object sender, RoutedEventArgs e)
    {
        RegeneratePassword();
    }

    private void CopyGeneratedPasswordButton_Click(object sender, RoutedEventArgs e)
    {
        if (generatedPassword is null)
        {
            return;
        }

        CopyToClipboard(generatedPassword.Password, "Generated password");
    }

    /// <summary>
    /// When the generator was opened from the item editor, the password goes into the editor's
    /// password box. It is not saved until the item is saved, so the inspector is reopened.
    /// Otherwise the generator simply closes.
    /// </summary>
    private void UseGeneratedPasswordButton_Click(object sender, RoutedEventArgs e)
    {
        if (generatedPassword is null)
        {
            StatusText.Text = "Generate a password first.";
            return;
        }

        if (generatorOpenedForEditor)
        {
            ItemPasswordBox.Password = generatedPassword.Password;
            CopyPasswordButton.IsEnabled = true;
            StatusText.Text = "Generated password inserted. Save the item to persist it.";
            UpdateEditorBreadcrumb(ItemTypeCombo.SelectedValue?.ToString() ?? "login");
            OpenDrawer(InspectorSection);
        }
        else
        {
            StatusText.Text = "Password generated.";
            CloseDrawers();
        }
    }
}
