/*
 * Moves vault item data between the item editor's controls and the values the rest of the window
 * works with. Type-specific fields for payment card, identity, software license, API credential,
 * SSH key and Wi-Fi items are written out by BuildTypeFieldLines through FieldLines. They are read
 * back through ParseTypeFields and FieldValue, so the label strings on both sides must match
 * exactly. The URL, custom field and TOTP lists live in the urlEditorItems, customFieldEditorItems
 * and totpEditorItems arrays. Add and remove handlers replace these arrays and then call the
 * matching Refresh method, which rebinds the list and updates its empty state. BuildItemInput
 * gathers all of this into one ItemEditInput, and the remaining handlers drive the TOTP setup
 * overlay's QR, paste and manual modes.
 */
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Composition;
using Microsoft.UI.Composition.SystemBackdrops;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using System;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.InteropServices;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.Graphics;
using Windows.Storage;
using Windows.Storage.FileProperties;
using Windows.UI;
using Windows.UI.Notifications;
using WinRT;

namespace WelleZo;

[global::WinRT.WinRTRuntimeClassName("Microsoft.UI.Xaml.Markup.IComponentConnector")]
public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Only the fields of the chosen type are emitted, and any other type string, such as "login"
    /// or "generic", yields an empty array. The expiry month and year come from the combos'
    /// selected strings. The purchase date is formatted as yyyy-MM-dd, or null when no date is
    /// picked. Wi-Fi security falls back to "WPA2" when nothing is selected, and Hidden becomes the
    /// lowercase text "true" or "false".
    /// </summary>
    private string[] BuildTypeFieldLines(string type) => type switch
    {
        "payment-card" => FieldLines(("Cardholder name", CardholderNameBox.Text), ("Brand", CardBrandBox.Text), ("Number", CardNumberBox.Password), ("Expiry month", CardExpiryMonthCombo.SelectedItem?.ToString()), ("Expiry year", CardExpiryYearCombo.SelectedItem?.ToString()), ("Security code", CardSecurityCodeBox.Password), ("PIN", CardPinBox.Password)),
        "identity" => FieldLines(("Title", IdentityTitleBox.Text), ("First name", IdentityFirstNameBox.Text), ("Middle name", IdentityMiddleNameBox.Text), ("Last name", IdentityLastNameBox.Text), ("Company", IdentityCompanyBox.Text), ("Email", IdentityEmailBox.Text), ("Phone", IdentityPhoneBox.Text), ("Address 1", IdentityAddress1Box.Text), ("Address 2", IdentityAddress2Box.Text), ("Address 3", IdentityAddress3Box.Text), ("City", IdentityCityBox.Text), ("State", IdentityStateBox.Text), ("Postal code", IdentityPostalCodeBox.Text), ("Country", IdentityCountryBox.Text), ("Social security number", IdentityGovernmentIdBox.Password), ("Passport number", IdentityPassportBox.Password), ("License number", IdentityLicenseNumberBox.Password)),
        "software-license" => FieldLines(("Product", SoftwareProductBox.Text), ("Version", SoftwareVersionBox.Text), ("License key", SoftwareLicenseKeyBox.Password), ("Licensed to", SoftwareLicensedToBox.Text), ("Purchase date", SoftwarePurchaseDatePicker.Date?.ToString("yyyy-MM-dd")), ("Order number", SoftwareOrderNumberBox.Text), ("Download URL", SoftwareDownloadUrlBox.Text)),
        "api-credential" => FieldLines(("Service", ApiServiceBox.Text), ("API key", ApiKeyBox.Password), ("Secret", ApiSecretBox.Password), ("Endpoint", ApiEndpointBox.Text), ("Environment", ApiEnvironmentBox.Text)),
        "ssh-key" => FieldLines(("Username", SshUsernameBox.Text), ("Hostname", SshHostnameBox.Text), ("Port", SshPortBox.Text), ("Private key", SshPrivateKeyBox.Text), ("Public key", SshPublicKeyBox.Text), ("Passphrase", SshPassphraseBox.Password), ("Fingerprint", SshFingerprintBox.Text)),
        "wifi" => FieldLines(("SSID", WifiSsidBox.Text), ("Password", WifiPasswordBox.Password), ("Security", WifiSecurityCombo.SelectedValue as string ?? "WPA2"), ("Hidden", WifiHiddenBox.IsChecked.GetValueOrDefault().ToString().ToLowerInvariant())),
        _ => Array.Empty<string>()
    };

    /// <summary>
    /// The type argument is not read: every type's controls are written from the same parsed
    /// fields. This lets ClearTypedEditorFields reset all of them at once by passing no lines.
    /// </summary>
    private void PopulateTypedEditorFields(string type, IEnumerable<string> lines)
    {
        var fields = ParseTypeFields(lines);
        CardholderNameBox.Text = FieldValue(fields, "Cardholder name");
        CardBrandBox.Text = FieldValue(fields, "Brand");
        CardNumberBox.Password = FieldValue(fields, "Number");
        var expiryMonth = CardExpiryEditorOptions.NormalizeMonth(FieldValue(fields, "Expiry month"));
        var expiryYear = FieldValue(fields, "Expiry year");
        // Each combo's ItemsSource is rebuilt with IncludeStoredValue before SelectedItem is
        // assigned below. That way the value being selected is already in the list the combo
        // holds.
        CardExpiryMonthCombo.ItemsSource = CardExpiryEditorOptions.IncludeStoredValue(CardExpiryMonthCombo.Items.OfType<string>(), expiryMonth);
        CardExpiryYearCombo.ItemsSource = CardExpiryEditorOptions.IncludeStoredValue(CardExpiryYearCombo.Items.OfType<string>(), expiryYear);
        CardExpiryMonthCombo.SelectedItem = expiryMonth;
        CardExpiryYearCombo.SelectedItem = expiryYear;
        CardSecurityCodeBox.Password = FieldValue(fields, "Security code");
        CardPinBox.Password = FieldValue(fields, "PIN");
        IdentityTitleBox.Text = FieldValue(fields, "Title");
        IdentityFirstNameBox.Text = FieldValue(fields, "First name");
        IdentityMiddleNameBox.Text = FieldValue(fields, "Middle name");
        IdentityLastNameBox.Text = FieldValue(fields, "Last name");
        IdentityCompanyBox.Text = FieldValue(fields, "Company");
        IdentityEmailBox.Text = FieldValue(fields, "Email");
        IdentityPhoneBox.Text = FieldValue(fields, "Phone");
        IdentityAddress1Box.Text = FieldValue(fields, "Address 1");
        IdentityAddress2Box.Text = FieldValue(fields, "Address 2");
        IdentityAddress3Box.Text = FieldValue(fields, "Address 3");
        IdentityCityBox.Text = FieldValue(fields, "City");
        IdentityStateBox.Text = FieldValue(fields, "State");
        IdentityPostalCodeBox.Text = FieldValue(fields, "Postal code");
        IdentityCountryBox.Text = FieldValue(fields, "Country");
        IdentityGovernmentIdBox.Password = FieldValue(fields, "Social security number");
        IdentityPassportBox.Password = FieldValue(fields, "Passport number");
        IdentityLicenseNumberBox.Password = FieldValue(fields, "License number");
        SoftwareProductBox.Text = FieldValue(fields, "Product");
        SoftwareVersionBox.Text = FieldValue(fields, "Version");
        SoftwareLicenseKeyBox.Password = FieldValue(fields, "License key");
        SoftwareLicensedToBox.Text = FieldValue(fields, "Licensed to");
        SoftwareDownloadUrlBox.Text = FieldValue(fields, "Download URL");
        SoftwareOrderNumberBox.Text = FieldValue(fields, "Order number");
        // An empty or unparseable stored date clears the picker instead of failing.
        SoftwarePurchaseDatePicker.Date = DateTimeOffset.TryParse(FieldValue(fields, "Purchase date"), out var purchaseDate) ? purchaseDate : null;
        ApiServiceBox.Text = FieldValue(fields, "Service");
        ApiKeyBox.Password = FieldValue(fields, "API key");
        ApiSecretBox.Password = FieldValue(fields, "Secret");
        ApiEndpointBox.Text = FieldValue(fields, "Endpoint");
        ApiEnvironmentBox.Text = FieldValue(fields, "Environment");
        SshUsernameBox.Text = FieldValue(fields, "Username");
        SshHostnameBox.Text = FieldValue(fields, "Hostname");
        // An empty or missing port shows "22" instead of a blank box.
        SshPortBox.Text = FieldValue(fields, "Port") is { Length: > 0 } port ? port : "22";
        SshPrivateKeyBox.Text = FieldValue(fields, "Private key");
        SshPublicKeyBox.Text = FieldValue(fields, "Public key");
        SshPassphraseBox.Password = FieldValue(fields, "Passphrase");
        SshFingerprintBox.Text = FieldValue(fields, "Fingerprint");
        WifiSsidBox.Text = FieldValue(fields, "SSID");
        WifiPasswordBox.Password = FieldValue(fields, "Password");
        // This default matches the "WPA2" fallback in BuildTypeFieldLines, so a missing value
        // round-trips to the same setting.
        WifiSecurityCombo.SelectedValue = FieldValue(fields, "Security") is { Length: > 0 } security ? security : "WPA2";
        // The box is checked only when the stored text parses as the boolean true (for example
        // "true" or "True"). Any other text, or none, leaves it unchecked.
        WifiHiddenBox.IsChecked = bool.TryParse(FieldValue(fields, "Hidden"), out var hidden) && hidden;
    }

    /// <summary>
    /// With no lines, every FieldValue lookup misses, so text boxes get whatever FieldValue returns
    /// for an absent label. The SSH port and Wi-Fi security still fall back to "22" and "WPA2".
    /// </summary>
    private void ClearTypedEditorFields() => PopulateTypedEditorFields("login", Array.Empty<string>());

    /// <summary>
    /// EditorRootFolder is always listed first, followed by the loaded folders in their existing
    /// order.
    /// </summary>
    private FolderSummary[] EditorFolderOptions() => [EditorRootFolder, .. folders];

    /// <summary>
    /// No selection, or a folder whose Id is null or empty, yields null, which is how the root
    /// choice reaches ItemEditInput.
    /// </summary>
    private string? SelectedEditorFolderId() => FolderCombo.SelectedItem is FolderSummary { Id.Length: > 0 } folder ? folder.Id : null;

    /// <summary>
    /// selectedItem is null for a new item, so the Id passed on is null.
    /// </summary>
    private ItemEditInput BuildItemInput()
    {
        // An unselected type falls back to "login", for which BuildTypeFieldLines adds no typed
        // lines.
        var type = ItemTypeCombo.SelectedValue as string ?? "login";
        // A whitespace-only username becomes null, but the password becomes null only when it is
        // empty, so whitespace passwords are kept. Uncommitted text in TagsBox is trimmed and
        // added as a tag, blanks are dropped, and duplicates are removed case-sensitively. For
        // example, ["work"] plus " Work " gives ["work", "Work"], while ["work"] plus " work "
        // gives ["work"].
        return new ItemEditInput(selectedItem?.Id, NameBox.Text, type, string.IsNullOrWhiteSpace(UsernameBox.Text) ? null : UsernameBox.Text, string.IsNullOrEmpty(ItemPasswordBox.Password) ? null : ItemPasswordBox.Password, null, "exact-host", [], [], BuildTypeFieldLines(type), string.IsNullOrWhiteSpace(NotesBox.Text) ? null : NotesBox.Text, editorTags.Append(TagsBox.Text.Trim()).Where(tag => tag.Length > 0).Distinct(StringComparer.Ordinal).ToArray(), SelectedEditorFolderId(), FavoriteBox.IsChecked.GetValueOrDefault(), null, [], false, EditorDateTimeValue(ExpiresPicker.Date, ExpiresTimePicker.Time), EditorDateTimeValue(ReminderPicker.Date, ReminderTimePicker.Time), SelectedRelatedItemIds(), urlEditorItems, totpEditorItems, customFieldEditorItems);
    }

    /// <summary>
    /// Stored values are shown in local time with seconds dropped.
    /// </summary>
    private static void PopulateEditorDateTime(CalendarDatePicker datePicker, TimePicker timePicker, string? value)
    {
        if (DateTimeOffset.TryParse(value, out var parsed))
        {
            var local = parsed.ToLocalTime();
            datePicker.Date = local;
            timePicker.Time = new TimeSpan(local.Hour, local.Minute, 0);
            return;
        }
        // With no parseable value, the date is cleared but the time picker is preset to the
        // current local hour and minute. Picking a date later then starts from the present time.
        datePicker.Date = null;
        var now = DateTimeOffset.Now;
        timePicker.Time = new TimeSpan(now.Hour, now.Minute, 0);
    }

    /// <summary>
    /// Without a date the result is null, whatever the time picker shows.
    /// </summary>
    private static string? EditorDateTimeValue(DateTimeOffset? date, TimeSpan time)
    {
        if (!date.HasValue)
        {
            return null;
        }

        // The Unspecified kind makes GetUtcOffset treat the combined value as local wall-clock
        // time. The offset is then looked up for that particular date, so daylight-saving shifts
        // are honoured.
        var wallClock = DateTime.SpecifyKind(
            date.Value.Date.Add(new TimeSpan(time.Hours, time.Minutes, 0)),
            DateTimeKind.Unspecified);
        var zoneOffset = TimeZoneInfo.Local.GetUtcOffset(wallClock);
        // For example, 09:30 on a date where the local offset is +02:00 becomes 07:30 UTC, written
        // in round-trip "O" format with a +00:00 offset.
        return new DateTimeOffset(wallClock, zoneOffset).ToUniversalTime().ToString("O");
    }

    private void PopulateUrlEditor(IEnumerable<VaultUrlEditorItem> values)
    {
        // New VaultUrlEditorItem instances are built, with Position taken from enumeration order,
        // so editing them does not touch the passed-in objects.
        urlEditorItems = values.Select((value, index) => new VaultUrlEditorItem(
            value.Id,
            value.Url,
            value.MatchMode,
            value.AdvancedMatchType,
            value.AdvancedPattern,
            index)).ToArray();
        RefreshUrlEditor();
    }

    /// <summary>
    /// Called after every population, add and remove. It keeps Position equal to each entry's array
    /// index, so removing the middle of three entries renumbers the last one from 2 to 1.
    /// </summary>
    private void RefreshUrlEditor()
    {
        for (var index = 0; index < urlEditorItems.Length; index++)
        {
            urlEditorItems[index].Position = index;
            urlEditorItems[index].SetCompactEditorLayout(stackEditorRichFieldPairs);
            // Unsubscribing before subscribing keeps exactly one preview handler per item, however
            // many times the editor is refreshed.
            urlEditorItems[index].PropertyChanged -= EditorPreviewModel_PropertyChanged;
            urlEditorItems[index].PropertyChanged += EditorPreviewModel_PropertyChanged;
        }

        // Clearing ItemsSource first makes the list rebuild its containers even when the same
        // array instance is assigned again.
        UrlRulesList.ItemsSource = null;
        UrlRulesList.ItemsSource = urlEditorItems;
        AddFirstUrlButton.Visibility = urlEditorItems.Length == 0
            ? Visibility.Visible
            : Visibility.Collapsed;
        UpdateEditorPreview();
    }

    private void AddUrlRuleButton_Click(object sender, RoutedEventArgs e)
    {
        // The new entry's position equals the current length, which is the index it will occupy.
        // With two rules, it gets position 2.
        urlEditorItems = [.. urlEditorItems, new VaultUrlEditorItem(null, null, null, null, null, urlEditorItems.Length)];
        RefreshUrlEditor();
    }

    private void RemoveUrlRuleButton_Click(object sender, RoutedEventArgs e)
    {
        // The button's Tag carries the entry's Id. A sender without a string Tag is ignored.
        if (sender is not FrameworkElement { Tag: string id }) return;
        urlEditorItems = urlEditorItems.Where(value => !value.Id.Equals(id, StringComparison.Ordinal)).ToArray();
        RefreshUrlEditor();
    }

    private void PopulateCustomFieldEditor(IEnumerable<VaultCustomFieldEditorItem> values, string itemType, IEnumerable<string> legacyTypeFieldLines)
    {
        // New VaultCustomFieldEditorItem instances are built, so edits in the editor do not change
        // the source values.
        var fieldItems = values.Select(value => new VaultCustomFieldEditorItem(
            value.Id,
            value.Label,
            value.Value,
            value.Type,
            value.AutofillName)).ToList();

        // Only "generic" items fold their legacy type field lines into the custom field list.
        if (itemType.Equals("generic", StringComparison.Ordinal))
        {
            // Labels are compared ignoring case in the current culture. Because Add also records
            // each legacy label, repeated legacy labels are added only once.
            var existing = fieldItems.Select(value => value.Label).ToHashSet(StringComparer.CurrentCultureIgnoreCase);
            foreach (var line in legacyTypeFieldLines)
            {
                // "PIN = 1234" gives label "PIN" and value "1234". A line with no '=', or one that
                // starts with '=', becomes a label with an empty value. Only leading spaces are
                // trimmed from the value, so trailing spaces are kept.
                var separator = line.IndexOf('=');
                var label = separator > 0 ? line[..separator].Trim() : line.Trim();
                var fieldValue = separator > 0 ? line[(separator + 1)..].TrimStart() : "";
                if (label.Length == 0 || !existing.Add(label)) continue;
                fieldItems.Add(new VaultCustomFieldEditorItem(null, label, fieldValue, null, null));
            }
        }

        customFieldEditorItems = fieldItems.ToArray();
        RefreshCustomFieldEditor();
    }

    /// <summary>
    /// Works like RefreshUrlEditor, including the single-subscription handler swap and the
    /// ItemsSource reset, except that custom fields carry no Position.
    /// </summary>
    private void RefreshCustomFieldEditor()
    {
        foreach (var item in customFieldEditorItems)
        {
            item.SetCompactEditorLayout(stackEditorRichFieldPairs);
            item.PropertyChanged -= EditorPreviewModel_PropertyChanged;
            item.PropertyChanged += EditorPreviewModel_PropertyChanged;
        }

        CustomFieldsEditorList.ItemsSource = null;
        CustomFieldsEditorList.ItemsSource = customFieldEditorItems;
        CustomFieldsEmptyText.Visibility = customFieldEditorItems.Length == 0
            ? Visibility.Visible
            : Visibility.Collapsed;
        // The empty-state border always mirrors the empty text, so both appear and disappear
        // together.
        CustomFieldsEmptyStateBorder.Visibility = CustomFieldsEmptyText.Visibility;
        UpdateEditorPreview();
    }

private void AddCustomFieldButton_Click(object sender, RoutedEventArgs e)
    {
        // The blank field is appended at the end and shown after the refresh rebinds the list.
        customFieldEditorItems = [.. customFieldEditorItems, new VaultCustomFieldEditorItem(null, null, null, null, null)];
        RefreshCustomFieldEditor();
    }

    private void RemoveCustomFieldButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: string id }) return;
        // Matching uses an ordinal comparison of the Id taken from the clicked button's Tag.
        customFieldEditorItems = customFieldEditorItems.Where(value => !value.Id.Equals(id, StringComparison.Ordinal)).ToArray();
        RefreshCustomFieldEditor();
    }

    private void PopulateTotpEditor(IEnumerable<VaultTotpEditorItem> values)
    {
        // Rebuilt as new items, with Position assigned from enumeration order.
        totpEditorItems = values.Select((value, index) => new VaultTotpEditorItem(value.Id, value.Secret, value.Issuer, value.AccountName, value.Label, value.Algorithm, value.Digits, value.Period, index)).ToArray();
        RefreshTotpEditor();
    }

    /// <summary>
    /// Unlike the URL and custom field editors, this refresh neither subscribes to item changes nor
    /// updates the preview.
    /// </summary>
    private void RefreshTotpEditor()
    {
        for (var index = 0; index < totpEditorItems.Length; index++) totpEditorItems[index].Position = index;
        TotpEditorItemsList.ItemsSource = null;
        TotpEditorItemsList.ItemsSource = totpEditorItems;
        TotpEditorEmptyText.Visibility = totpEditorItems.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        // The button follows whether the saved selected item has TOTP, not the entries currently
        // in the editor.
        ShowTotpButton.IsEnabled = selectedItem?.HasTotp == true;
    }

    /// <summary>
    /// The setup state is reset first, then the overlay always opens in QR mode.
    /// </summary>
    private void OpenTotpSetupButton_Click(object sender, RoutedEventArgs e)
    {
        ResetTotpSetup();
        SetTotpSetupMode("qr");
        TotpSetupOverlay.Visibility = Visibility.Visible;
    }

    private void TotpSetupTabButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: string mode }) return;
        // The pending parsed entry is cleared before SetTotpSetupMode runs. This way the
        // verification panel and save button are computed without it, and a result parsed in one
        // tab cannot be saved from another.
        pendingTotpEditorItem = null;
        totpSetupTimer?.Stop();
        TotpPreviewPanel.Visibility = Visibility.Collapsed;
        ClearTotpSetupError();
        SetTotpSetupMode(mode);
    }

    /// <summary>
    /// Any mode other than "paste" or "manual", including an unexpected button Tag, falls back to
    /// "qr". QR processing is switched off on every mode change.
    /// </summary>
    private void SetTotpSetupMode(string mode)
    {
        totpSetupVersion++;
        SetTotpQrProcessing(false);
        totpSetupMode = mode is "paste" or "manual" ? mode : "qr";
        TotpQrSetupPanel.Visibility = totpSetupMode == "qr" ? Visibility.Visible : Visibility.Collapsed;
        TotpPasteSetupPanel.Visibility = totpSetupMode == "paste" ? Visibility.Visible : Visibility.Collapsed;
        TotpManualSetupPanel.Visibility = totpSetupMode == "manual" ? Visibility.Visible : Visibility.Collapsed;
        StyleTotpSetupTab(TotpQrTabButton, totpSetupMode == "qr");
        StyleTotpSetupTab(TotpPasteTabButton, totpSetupMode == "paste");
        StyleTotpSetupTab(TotpManualTabButton, totpSetupMode == "manual");
        // Manual entry always shows verification, while the other modes show it only once a parsed
        // entry is pending.
        TotpVerificationPanel.Visibility =
            totpSetupMode == "manual" || pendingTotpEditorItem != null
                ? Visibility.Visible
                : Visibility.Collapsed;
        // Saving needs either a pending parsed entry or a non-blank manual secret.
        // TotpManualSecretSetupBox_PasswordChanged applies the same rule as the user types.
        SaveTotpSetupButton.IsEnabled = pendingTotpEditorItem != null || !string.IsNullOrWhiteSpace(TotpSecretSetupBox.Password);
    }

    private static void StyleTotpSetupTab(Button button, bool selected)
    {
        // An alpha of 0 makes the unselected tab's background and border fully transparent.
        button.Background = new SolidColorBrush(selected ? Color.FromArgb(0x1A, 0x34, 0xD3, 0x99) : Color.FromArgb(0, 0, 0, 0));
        button.BorderBrush = new SolidColorBrush(selected ? Color.FromArgb(0x1A, 0x34, 0xD3, 0x99) : Color.FromArgb(0, 0, 0, 0));
        button.BorderThickness = selected ? new Thickness(1) : new Thickness(0);
        button.Foreground = new SolidColorBrush(selected ? Color.FromArgb(0xFF, 0xA7, 0xF3, 0xD0) : Color.FromArgb(0xFF, 0x47, 0x55, 0x69));
    }

    /// <summary>
    /// Disabling the QR panel while an image is processed blocks a second upload until processing
    /// ends or the mode changes.
    /// </summary>
    private void SetTotpQrProcessing(bool processing)
    {
        TotpQrSetupPanel.IsEnabled = !processing;
        TotpQrUploadIcon.Visibility = processing ? Visibility.Collapsed : Visibility.Visible;
        TotpQrUploadText.Text = processing ? "Processing..." : "Click to upload QR image";
    }

    private void ShowTotpSetupError(string message)
    {
        TotpSetupErrorText.Text = message;
        TotpSetupErrorCard.Visibility = Visibility.Visible;
    }

    private void ClearTotpSetupError()
    {
        TotpSetupErrorText.Text = "";
        TotpSetupErrorCard.Visibility = Visibility.Collapsed;
    }

    private void ToggleTotpAdvancedButton_Click(object sender, RoutedEventArgs e)
    {
        // Visibility is toggled from its current state, and the chevron glyph changes to match.
        var expanded = TotpAdvancedPanel.Visibility != Visibility.Visible;
        TotpAdvancedPanel.Visibility = expanded ? Visibility.Visible : Visibility.Collapsed;
        TotpAdvancedChevron.Glyph = expanded ? "\uE70D" : "\uE76C";
    }

    /// <summary>
    /// Keep this rule identical to the save-button rule at the end of SetTotpSetupMode.
    /// </summary>
    private void TotpManualSecretSetupBox_PasswordChanged(object sender, RoutedEventArgs e) => SaveTotpSetupButton.IsEnabled = pendingTotpEditorItem != null || !string.IsNullOrWhiteSpace(TotpSecretSetupBox.Password);

    private void ParseTotpSetupButton_Click(object sender, RoutedEventArgs e)
    {
        ClearTotpSetupError();
        // A parse failure is shown both in the overlay's error card and in the main status text,
        // and it leaves any earlier pending entry in place.
        try { SetPendingTotp(PassaryCoreBridge.ParseTotpEditorInput(TotpUriSetupBox.Text), false); }
        catch (Exception exception) { ShowTotpSetupError(exception.Message); StatusText.Text = exception.Message; }
    }
}
