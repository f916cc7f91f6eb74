/*
 * Drives the vault window's create-vault form feedback, encrypted export, device enrollment and
 * revocation, browser-extension pairing, and saving. Session handlers capture the current
 * sessionId up front. Export, QR reading and WriteVaultAsync check it again after their awaits, so
 * a session that closes or changes mid-operation drops the result. Device and extension changes go
 * through PassaryCoreBridge calls on that session and then RefreshVaultAsync, and the encrypted
 * file must still be saved afterwards. Extension pairings live in the vault settings JSON as an
 * "extensionPairings" array, and every rewrite drops the single "extensionPairingKey" value. File
 * writes in export and WriteVaultAsync are serialized by vaultSaveGate.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Runtime.CompilerServices;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Graphics;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.System;
using Windows.UI;

namespace WelleZo;

public sealed partial class MainWindow : Window
{
    private void UpdateCreateVaultFormState()
    {
        // Can run before the XAML controls exist, so it returns quietly when the button is not yet
        // created.
        if (NewVaultButton == null)
        {
            return;
        }

        NewVaultButton.Content = creatingVault ? "Creating Vault..." : "Create Vault";
        // Outside create mode the button is enabled whenever no creation is running. In create
        // mode it also needs a name, both password fields and, when the keyfile toggle is on,
        // loaded keyfile bytes. Whether the two passwords match is not checked here.
        NewVaultButton.IsEnabled = !creatingVault && (
            !createVaultMode || (
                !string.IsNullOrWhiteSpace(VaultNameBox?.Text) &&
                !string.IsNullOrEmpty(PasswordBox?.Password) &&
                !string.IsNullOrEmpty(ConfirmCreatePasswordBox?.Password) &&
                (UseKeyfileToggle?.IsChecked != true || keyfileBytes != null)));
    }

    private void UpdateCreatePasswordStrength()
    {
        var password = PasswordBox?.Password ?? "";
        // Hides the meter and resets the fill to zero width when not creating a vault or when the
        // password is empty, so a stale bar is not left behind.
        if (!createVaultMode || password.Length == 0)
        {
            if (CreatePasswordStrengthPanel != null)
            {
                CreatePasswordStrengthPanel.Visibility = Visibility.Collapsed;
                CreatePasswordStrengthFill.Width = 0;
            }
            return;
        }
        // Five independent checks can add up to 5 points, and the score is then clamped to 4. For
        // example, "abcdefgH1!" gains one point each for 8 or more characters, mixed case, a digit
        // and a symbol, scoring 4 ("Strong"). It misses the 12-character point.
        var score = 0;
        if (password.Length >= 8) score++;
        if (password.Length >= 12) score++;
        if (password.Any(char.IsLower) && password.Any(char.IsUpper)) score++;
        if (password.Any(char.IsDigit)) score++;
        if (password.Any(character => !char.IsLetterOrDigit(character))) score++;
        score = Math.Min(score, 4);
        var (label, color) = score switch
        {
            <= 1 => ("Weak", Color.FromArgb(255, 239, 68, 68)),
            2 => ("Fair", Color.FromArgb(255, 234, 179, 8)),
            3 => ("Good", Color.FromArgb(255, 59, 130, 246)),
            _ => ("Strong", Color.FromArgb(255, 34, 197, 94))
        };
        var brush = new SolidColorBrush(color);
        CreatePasswordStrengthFill.Background = brush;
        // The fill is a fraction of the track's rendered width. A score of 2 on a 200-pixel track
        // gives a 100-pixel bar.
        CreatePasswordStrengthFill.Width = CreatePasswordStrengthTrack.ActualWidth * score / 4d;
        CreatePasswordStrengthText.Text = label;
        CreatePasswordStrengthText.Foreground = brush;
        CreatePasswordStrengthPanel.Visibility = Visibility.Visible;
    }
    private async void ExportButton_Click(object sender, RoutedEventArgs e)
    {
        // Pending drafts are saved and a target file is picked before exporting. The session is
        // compared to the captured id after each await, so a lock or vault switch during the
        // picker abandons the export.
        if (sessionId is not { } id || !await SavePendingDraftsAsync() || sessionId != id ||
            await SaveVaultFileAsync() is not { } file || sessionId != id) return;
        // Full paths are compared case-insensitively, so the export cannot overwrite the open
        // vault file even through a different spelling of its path.
        if (vaultPath != null && Path.GetFullPath(file.Path).Equals(
            Path.GetFullPath(vaultPath), StringComparison.OrdinalIgnoreCase))
        {
            StatusText.Text = "Choose a different path for the encrypted export copy.";
            return;
        }
        // Takes the same gate that WriteVaultAsync uses, so an export never interleaves with a
        // normal save.
        await vaultSaveGate.WaitAsync();
        try
        {
            if (sessionId != id) return;
            // The fingerprint of whatever is currently at the target path is read first and handed
            // to the write.
            var targetFingerprint = await VaultFilePersistence.ReadFingerprintAsync(file.Path);
            if (sessionId != id) return;
            // The export comes from the session's in-memory state and does not change the open
            // vault's save state, as the status message says.
            var exported = PassaryCoreBridge.ExportVault(id);
            if (!exported.Ok || exported.VaultJson == null) { StatusText.Text = exported.Error ?? "Could not prepare the encrypted copy."; return; }
            await VaultFilePersistence.WriteAsync(file.Path, exported.VaultJson, targetFingerprint);
            if (sessionId == id) StatusText.Text = "Encrypted copy exported. The original vault's save state is unchanged.";
        }
        catch (Exception exception) { if (sessionId == id) StatusText.Text = "Export failed: " + exception.Message; }
        finally { vaultSaveGate.Release(); }
    }

    private void DeviceEnrollmentCodeBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Any edit to the code clears the reviewed request and unchecks the confirmation. Approval
        // therefore always applies to text that was reviewed in its current form.
        pendingDeviceEnrollmentReview = null;
        DeviceEnrollmentReviewPanel.Visibility = Visibility.Collapsed;
        ConfirmDeviceEnrollmentBox.IsChecked = false;
        ApproveDeviceEnrollmentButton.IsEnabled = false;
        ReviewDeviceEnrollmentButton.IsEnabled = sessionId != null && !string.IsNullOrWhiteSpace(DeviceEnrollmentCodeBox.Text);
    }

    private async void ReadDeviceEnrollmentQrButton_Click(object sender, RoutedEventArgs e)
    {
        // Only image files are offered. The decoded payload is placed in the code box, which
        // triggers the TextChanged reset above, so the user must still review it.
        if (sessionId is not { } id || await PickFileAsync(".png", ".jpg", ".jpeg", ".webp") is not { } file || sessionId != id) return;
        try
        {
            var payload = await QrCodeImageDecoder.DecodeAsync(file);
            if (sessionId != id) return;
            DeviceEnrollmentCodeBox.Text = payload;
            StatusText.Text = "Device enrollment request read from QR image. Review it before approval.";
        }
        catch (Exception exception) { if (sessionId == id) StatusText.Text = "The enrollment QR image could not be decoded: " + exception.Message; }
    }

    /// <summary>
    /// Approval needs both a successful review and the explicit fingerprint-comparison checkbox.
    /// </summary>
    private void ConfirmDeviceEnrollmentBox_Changed(object sender, RoutedEventArgs e) =>
        ApproveDeviceEnrollmentButton.IsEnabled = pendingDeviceEnrollmentReview != null &&
            ConfirmDeviceEnrollmentBox.IsChecked == true;

    private void ReviewDeviceEnrollmentButton_Click(object sender, RoutedEventArgs e)
    {
        if (sessionId is not { } id || string.IsNullOrWhiteSpace(DeviceEnrollmentCodeBox.Text)) return;
        // Verification happens in the core bridge on the trimmed text. Only a result with a review
        // object makes the fingerprint and expiry panel visible.
        var reviewed = PassaryCoreBridge.ReviewDeviceEnrollment(id, DeviceEnrollmentCodeBox.Text.Trim());
        if (!reviewed.Ok || reviewed.EnrollmentReview == null)
        {
            StatusText.Text = reviewed.Error ?? "The device enrollment request is invalid.";
            return;
        }
        pendingDeviceEnrollmentReview = reviewed.EnrollmentReview;
        DeviceEnrollmentFingerprintText.Text = reviewed.EnrollmentReview.Fingerprint;
        DeviceEnrollmentExpiresText.Text = reviewed.EnrollmentReview.ExpiresDisplay;
        ConfirmDeviceEnrollmentBox.IsChecked = false;
        DeviceEnrollmentReviewPanel.Visibility = Visibility.Visible;
        StatusText.Text = "Signed device request verified. Compare the fingerprint on both devices.";
    }

    private async void ApproveDeviceEnrollmentButton_Click(object sender, RoutedEventArgs e)
    {
        if (sessionId is not { } id || pendingDeviceEnrollmentReview == null ||
            ConfirmDeviceEnrollmentBox.IsChecked != true) return;
        // The approve call sends the code box text again rather than the stored review. This
        // matches the reviewed request because any text change clears the review first.
        var approved = PassaryCoreBridge.ApproveDeviceEnrollment(id, DeviceEnrollmentCodeBox.Text.Trim());
        if (!approved.Ok) { StatusText.Text = approved.Error ?? "Could not approve the device grant."; return; }
        // Clearing the box also fires TextChanged, which hides the review panel and disables
        // approval.
        DeviceEnrollmentCodeBox.Text = "";
        pendingDeviceEnrollmentReview = null;
        await RefreshVaultAsync("Device grant added. Save or sync the updated encrypted vault.");
    }

    private async void RevokeDeviceButton_Click(object sender, RoutedEventArgs e)
    {
        if (sessionId is not { } id || sender is not FrameworkElement { Tag: DeviceGrantSummary device }) return;
        // The current device gets a reset warning and other devices get a revoke warning. Both
        // warn that secrets already decrypted or copied by that device cannot be erased.
        var consequence = device.IsCurrent
            ? "This resets the current device grant. The open session stays available until it locks, but future device-grant unlocks require a new enrollment."
            : "This removes the device root-key grant from future encrypted vault copies.";
        // The default button is Cancel, so pressing Enter does not revoke.
        var confirmed = await ShowCanonicalDialogAsync(
            device.IsCurrent ? "Reset this device key?" : "Revoke device grant?",
            consequence + " This cannot erase secrets already decrypted or copied by that device.",
            device.IsCurrent ? "Reset key" : "Revoke", "Cancel",
            defaultButton: ContentDialogButton.Close) == ContentDialogResult.Primary;
        if (!confirmed) return;
        var revoked = PassaryCoreBridge.RevokeDeviceGrant(id, device.DeviceId);
        if (!revoked.Ok) { StatusText.Text = revoked.Error ?? "Could not revoke the device grant."; return; }
        await RefreshVaultAsync("Device grant revoked. Save or sync the updated encrypted vault.");
    }
    private void ExtensionPairingCodeBox_PasswordChanged(object sender, RoutedEventArgs e) =>
        PairExtensionButton.IsEnabled = sessionId != null &&
            !string.IsNullOrWhiteSpace(ExtensionPairingCodeBox.Password);

    /// <summary>
    /// The pairing code is parsed before any settings are loaded. A malformed code only shows the
    /// parser's generic message and leaves the vault untouched.
    /// </summary>
    private async void PairExtensionButton_Click(object sender, RoutedEventArgs e)
    {
        if (sessionId is not { } id) return;
        BrowserExtensionPairing pairing;
        try { pairing = ParseExtensionPairingCode(ExtensionPairingCodeBox.Password); }
        catch (Exception exception) { StatusText.Text = exception.Message; return; }
        var settingsResult = PassaryCoreBridge.VaultSettings(id);
        if (!settingsResult.Ok || settingsResult.Settings == null)
        {
            StatusText.Text = settingsResult.Error ?? "Could not load vault settings.";
            return;
        }
        var settings = settingsResult.Settings;
        var existing = ReadExtensionPairings(settings);
        // A new pairing is refused if either its id or its key matches an existing one, keeping
        // both unique, as ReadExtensionPairings expects.
        if (existing.Any(candidate => candidate.Id == pairing.Id || candidate.Key == pairing.Key))
        {
            StatusText.Text = "This browser installation is already paired.";
            return;
        }
        // The cap of 10 matches the limit ReadExtensionPairings applies. Reading would drop an
        // eleventh entry anyway.
        if (existing.Length >= 10)
        {
            StatusText.Text = "A vault can pair with up to 10 browser installations.";
            return;
        }
        // The single "extensionPairingKey" field is removed, and any key it held is already part
        // of existing, so it is carried into the array.
        settings.Remove("extensionPairingKey");
        settings["extensionPairings"] = ExtensionPairingArray(existing.Append(pairing));
        var saved = PassaryCoreBridge.UpdateVaultSettings(id, settings);
        if (!saved.Ok) { StatusText.Text = saved.Error ?? "Could not save the extension pairing."; return; }
        ExtensionPairingCodeBox.Password = "";
        await RefreshVaultAsync("Browser extension paired. Save the updated encrypted vault.");
    }

    private async void RemoveExtensionPairingButton_Click(object sender, RoutedEventArgs e)
    {
        if (sessionId is not { } id || sender is not FrameworkElement { Tag: BrowserExtensionPairing pairing }) return;
        var settingsResult = PassaryCoreBridge.VaultSettings(id);
        if (!settingsResult.Ok || settingsResult.Settings == null)
        {
            StatusText.Text = settingsResult.Error ?? "Could not load vault settings.";
            return;
        }
        var settings = settingsResult.Settings;
        // Filtering is by Id only. A pairing shown from the single "extensionPairingKey" field has
        // a derived "legacy-" id, and removing that field below drops it too.
        var remaining = ReadExtensionPairings(settings).Where(candidate => candidate.Id != pairing.Id).ToArray();
        settings.Remove("extensionPairingKey");
        settings["extensionPairings"] = ExtensionPairingArray(remaining);
        var saved = PassaryCoreBridge.UpdateVaultSettings(id, settings);
        if (!saved.Ok) { StatusText.Text = saved.Error ?? "Could not unpair the browser installation."; return; }
        await RefreshVaultAsync($"{pairing.Label} unpaired. Save the updated encrypted vault.");
    }

    private async void RemoveAllExtensionPairingsButton_Click(object sender, RoutedEventArgs e)
    {
        if (sessionId is not { } id) return;
        var confirmed = await ShowCanonicalDialogAsync(
            "Unpair every browser installation?",
            "Unpair every browser installation from this vault? Each installation will require a new secure pairing code.",
            "Unpair All", "Cancel", defaultButton: ContentDialogButton.Close) == ContentDialogResult.Primary;
        if (!confirmed) return;
        var settingsResult = PassaryCoreBridge.VaultSettings(id);
        if (!settingsResult.Ok || settingsResult.Settings == null)
        {
            StatusText.Text = settingsResult.Error ?? "Could not load vault settings.";
            return;
        }
        var settings = settingsResult.Settings;
        // Both storage forms are removed, so no pairing of either kind survives.
        settings.Remove("extensionPairingKey");
        settings.Remove("extensionPairings");
        var saved = PassaryCoreBridge.UpdateVaultSettings(id, settings);
        if (!saved.Ok) { StatusText.Text = saved.Error ?? "Could not unpair the browser installations."; return; }
        await RefreshVaultAsync("All browser extensions unpaired. Save the updated encrypted vault.");
    }

    private static BrowserExtensionPairing ParseExtensionPairingCode(string value)
    {
        var trimmed = value.Trim();
        // Empty input or input over 2048 characters is rejected before any decoding.
        if (trimmed.Length > 2048 || trimmed.Length == 0) throw new InvalidOperationException("Pairing code is invalid.");
        // A bare 32-byte base64url key is accepted as a version-1 Chrome pairing with a fresh
        // GUID-based id and the current UTC time in the same millisecond format the validator
        // requires.
        if (IsValidExtensionPairingKey(trimmed))
        {
            return new BrowserExtensionPairing(
                $"legacy-{Guid.NewGuid()}", trimmed, "chrome", "Chrome profile (legacy)",
                DateTimeOffset.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"), 1);
        }
        if (!trimmed.StartsWith("passary-pair-v2.", StringComparison.Ordinal))
            throw new InvalidOperationException("Pairing code is invalid.");
        try
        {
            // The text after the "passary-pair-v2." prefix is base64url-decoded to UTF-8 JSON. A
            // missing property makes GetProperty throw, which the catch below turns into the
            // generic message.
            using var document = JsonDocument.Parse(DecodeBase64Url(trimmed["passary-pair-v2.".Length..]));
            var root = document.RootElement;
            var id = root.GetProperty("id").GetString() ?? "";
            var key = root.GetProperty("key").GetString() ?? "";
            var browser = root.GetProperty("browser").GetString() ?? "";
            // Runs of whitespace collapse to single spaces before the 1–80 character length check.
            var label = System.Text.RegularExpressions.Regex.Replace(
                root.GetProperty("label").GetString()?.Trim() ?? "", @"\s+", " ");
            var createdAt = root.GetProperty("createdAt").GetString() ?? "";
            if (root.GetProperty("version").GetInt32() != 2 ||
                !ExtensionPairingIdPattern.IsMatch(id) || !IsValidExtensionPairingKey(key) ||
                browser is not ("chrome" or "firefox" or "other") || label.Length is 0 or > 80 ||
                !IsCanonicalJavascriptIsoDate(createdAt))
            {
                throw new InvalidOperationException();
            }
            return new BrowserExtensionPairing(id, key, browser, label, createdAt, 2);
        }
        catch { throw new InvalidOperationException("Pairing code is invalid."); }
    }

    /// <summary>
    /// The text must round-trip exactly through the millisecond UTC format. A value without
    /// milliseconds fails because re-formatting adds ".000".
    /// </summary>
    private static bool IsCanonicalJavascriptIsoDate(string value) => DateTimeOffset.TryParse(value, out var parsed)
        && parsed.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ss.fffZ") == value;

    private static bool IsValidExtensionPairingKey(string value)
    {
        // Only base64url characters are allowed, so standard "+", "/" and "=" characters are
        // rejected.
        if (value.Length == 0 || value.Any(character =>
            !char.IsLetterOrDigit(character) && character != '-' && character != '_')) return false;
        byte[]? key = null;
        try
        {
            // Restores standard base64 and pads to a multiple of 4. A 43-character key pads to 44
            // with one "=" and decodes to exactly 32 bytes.
            var padded = value.Replace('-', '+').Replace('_', '/').PadRight((value.Length + 3) / 4 * 4, '=');
            key = Convert.FromBase64String(padded);
            return key.Length == 32;
        }
        catch { return false; }
        finally { if (key != null) CryptographicOperations.ZeroMemory(key); }
    }

    private static string DecodeBase64Url(string value)
    {
        if (value.Length == 0 || value.Any(character =>
            !char.IsLetterOrDigit(character) && character != '-' && character != '_')) throw new FormatException();
        // Uses the same base64url-to-base64 conversion as IsValidExtensionPairingKey. Invalid
        // input throws FormatException, which the caller turns into its generic message.
        var padded = value.Replace('-', '+').Replace('_', '/').PadRight((value.Length + 3) / 4 * 4, '=');
        var data = Convert.FromBase64String(padded);
        try { return Encoding.UTF8.GetString(data); }
        finally { CryptographicOperations.ZeroMemory(data); }
    }
    /// <summary>
    /// Entries that are malformed, fail validation, or repeat an earlier id or key are silently
    /// skipped. The first occurrence wins, and at most 10 are kept.
    /// </summary>
    internal static BrowserExtensionPairing[] ReadExtensionPairings(JsonObject settings)
    {
        var pairings = new List<BrowserExtensionPairing>();
        var ids = new HashSet<string>(StringComparer.Ordinal);
        var keys = new HashSet<string>(StringComparer.Ordinal);
        if (settings["extensionPairings"] is JsonArray array)
        {
            foreach (var value in array.OfType<JsonObject>())
            {
                try
                {
                    var pairing = new BrowserExtensionPairing(
                        value["id"]!.GetValue<string>(), value["key"]!.GetValue<string>(),
                        value["browser"]!.GetValue<string>(), value["label"]!.GetValue<string>(),
                        value["createdAt"]!.GetValue<string>(), value["protocolVersion"]!.GetValue<int>());
                    if (pairings.Count < 10 && IsValidBrowserExtensionPairing(pairing) &&
                        ids.Add(pairing.Id) && keys.Add(pairing.Key)) pairings.Add(pairing);
                }
                catch { }
            }
        }
        // The single-key field is added last, and only while fewer than 10 entries are kept and
        // its key is not already among them. Its id comes from the first 16 key characters, so it
        // stays the same across reads.
        if (settings["extensionPairingKey"] is JsonValue legacy)
        {
            try
            {
                var key = legacy.GetValue<string>();
                if (pairings.Count < 10 && IsValidExtensionPairingKey(key) && keys.Add(key))
                    pairings.Add(new BrowserExtensionPairing(
                        "legacy-" + key[..16], key, "chrome",
                        "Chrome profile (legacy)", "1970-01-01T00:00:00.000Z", 1));
            }
            catch { }
        }
        return pairings.ToArray();
    }

    private static bool IsValidBrowserExtensionPairing(BrowserExtensionPairing pairing) =>
        pairing.Id.Length > 0 && pairing.Id.Length <= 96 &&
        (pairing.ProtocolVersion == 1 || ExtensionPairingIdPattern.IsMatch(pairing.Id)) &&
        IsValidExtensionPairingKey(pairing.Key) &&
        pairing.Browser is "chrome" or "firefox" or "other" &&
        pairing.Label.Trim().Length is > 0 and <= 80 && IsCanonicalJavascriptIsoDate(pairing.CreatedAt) &&
        pairing.ProtocolVersion is 1 or 2;

    /// <summary>
    /// Writes every field that ReadExtensionPairings reads back, so a written array reads back with
    /// the same values.
    /// </summary>
    private static JsonArray ExtensionPairingArray(IEnumerable<BrowserExtensionPairing> pairings)
    {
        var array = new JsonArray();
        foreach (var pairing in pairings)
            array.Add(new JsonObject
            {
                ["id"] = pairing.Id,
                ["key"] = pairing.Key,
                ["browser"] = pairing.Browser,
                ["label"] = pairing.Label,
                ["createdAt"] = pairing.CreatedAt,
                ["protocolVersion"] = pairing.ProtocolVersion
            });
        return array;
    }

    private async void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        if (sessionId is not { } id) return;
        // The finally block clears the saving state even when draft saving fails and the method
        // returns early.
        SetShellSaving(true);
        try
        {
            if (!await SavePendingDraftsAsync()) return;
            await SaveCurrentVaultAsync(id, "Vault saved.");
        }
        finally { SetShellSaving(false); }
    }
    private async Task<bool> WriteVaultAsync(
        string path, string vaultJson, string status,
        ulong expectedSessionId, string saveToken, string? recoverySnapshotReason = null,
        bool queueEncryptedSync = true)
    {
        await vaultSaveGate.WaitAsync();
        try
        {
            // After waiting for the gate, the write happens only if the same session and vault
            // path are still current. Otherwise the method returns false without writing.
            if (sessionId == expectedSessionId && vaultPath == path) return await WritePreparedVaultAsync(
                path, vaultJson, status, expectedSessionId, saveToken, recoverySnapshotReason,
                queueEncryptedSync);
        }
        finally { vaultSaveGate.Release(); }
        return false;
    }
}
