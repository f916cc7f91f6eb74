/*
 * Runs the TOTP setup overlay and the related-items editor of the main window. A pending TOTP item
 * is normalized through PassaryCoreBridge, mirrored into the dialog's fields and preview, and its
 * code is regenerated once a second by a shared timer. Verify compares that code with what the
 * user typed, and Save appends the item to totpEditorItems. ResetTotpSetup stops the timer and
 * clears the pending state. The related-items part builds selectable options from
 * activeVaultItems, filters them through RelatedItemPicker, and keeps selected IDs that the picker
 * cannot show so they are still returned.
 */
using System.Text.Json;
using System.ComponentModel;
using Microsoft.Windows.AppLifecycle;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Composition.SystemBackdrops;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml.Input;
using Windows.ApplicationModel.Core;
using Windows.ApplicationModel.DataTransfer;
using Windows.Graphics;
using Windows.Storage;
using Windows.Data.Pdf;

namespace WelleZo;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Null until SetPendingTotp runs and again after ResetTotpSetup; while it is null, Save builds
    /// the item from the manual fields instead.
    /// </summary>
    private VaultTotpEditorItem? pendingTotpEditorItem;
    /// <summary>
    /// Created lazily on first use and reused afterwards; ResetTotpSetup stops it but keeps the
    /// instance.
    /// </summary>
    private DispatcherTimer? totpSetupTimer;

    /// <summary>
    /// Callers wrap this in try/catch and show the exception message, so a failure during
    /// normalization reaches the user as a setup error rather than a crash.
    /// </summary>
    private VaultTotpEditorItem BuildManualTotpSetupItem()
    {
        // If the combo's value is not a parsable string, a default is used: a null selection gives
        // 6 digits, and the period falls back to 30 the same way.
        var digits = int.TryParse(TotpDigitsSetupCombo.SelectedValue as string, out var parsedDigits) ? parsedDigits : 6;
        var period = int.TryParse(TotpPeriodSetupCombo.SelectedValue as string, out var parsedPeriod) ? parsedPeriod : 30;
        return PassaryCoreBridge.NormalizeTotpEditorItem(new VaultTotpEditorItem(
            null,
            TotpSecretSetupBox.Password,
            TotpIssuerSetupBox.Text,
            TotpAccountSetupBox.Text,
            TotpLabelSetupBox.Text,
            TotpAlgorithmSetupCombo.SelectedValue as string ?? "SHA1",
            digits,
            period,
            0));
    }

    /// <summary>
    /// The secret box is always refreshed, but issuer, account, algorithm, digits and period are
    /// overwritten only when populateManualFields is true; the label box is never touched here.
    /// </summary>
    private void SetPendingTotp(VaultTotpEditorItem value, bool populateManualFields = false)
    {
        pendingTotpEditorItem = PassaryCoreBridge.NormalizeTotpEditorItem(value);
        TotpSecretSetupBox.Password = pendingTotpEditorItem.Secret;
        if (populateManualFields)
        {
            TotpIssuerSetupBox.Text = pendingTotpEditorItem.Issuer;
            TotpAccountSetupBox.Text = pendingTotpEditorItem.AccountName;
            TotpAlgorithmSetupCombo.SelectedValue = pendingTotpEditorItem.Algorithm;
            // Invariant culture keeps the strings in the same form as the combo values "6" and
            // "30" set in ResetTotpSetup.
            TotpDigitsSetupCombo.SelectedValue = pendingTotpEditorItem.Digits.ToString(System.Globalization.CultureInfo.InvariantCulture);
            TotpPeriodSetupCombo.SelectedValue = pendingTotpEditorItem.Period.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
        TotpPreviewTitleText.Text = pendingTotpEditorItem.DisplayLabel;
        TotpPreviewDetailsText.Text = pendingTotpEditorItem.ConfigurationDisplay;
        TotpPreviewIssuerText.Text = string.IsNullOrWhiteSpace(pendingTotpEditorItem.Issuer) ? "-" : pendingTotpEditorItem.Issuer;
        TotpPreviewAccountText.Text = string.IsNullOrWhiteSpace(pendingTotpEditorItem.AccountName) ? "-" : pendingTotpEditorItem.AccountName;
        TotpPreviewAlgorithmText.Text = $"{pendingTotpEditorItem.Algorithm}/{pendingTotpEditorItem.Digits}/{pendingTotpEditorItem.Period}s";
        totpSetupTimer ??= new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        // Removing the handler before adding it keeps exactly one subscription, so repeated calls
        // do not generate the preview several times per tick.
        totpSetupTimer.Tick -= TotpSetupTimer_Tick;
        totpSetupTimer.Tick += TotpSetupTimer_Tick;
        totpSetupTimer.Start();
        // Fills in the code right away instead of waiting up to a second for the first tick.
        UpdateTotpSetupPreview();
        TotpVerifyCodeBox.Text = "";
        TotpVerifyResultText.Text = "";
        TotpPreviewPanel.Visibility = Visibility.Visible;
        TotpVerificationPanel.Visibility = Visibility.Visible;
        ClearTotpSetupError();
        SaveTotpSetupButton.IsEnabled = true;
    }

    /// <summary>
    /// In manual mode the item is rebuilt from the current fields, so edits made after parsing are
    /// the ones checked; in other modes a pending item is required.
    /// </summary>
    private void VerifyTotpSetupButton_Click(object sender, RoutedEventArgs e)
    {
        VaultTotpEditorItem item;
        try { item = totpSetupMode == "manual" ? BuildManualTotpSetupItem() : pendingTotpEditorItem ?? throw new InvalidOperationException("Parse or scan a TOTP configuration first."); }
        catch (Exception error) { ShowTotpSetupError(error.Message); return; }
        var expected = PassaryCoreBridge.GenerateTotpPreview(item);
        // Leading and trailing whitespace is trimmed and inner spaces removed, so "123 456"
        // becomes "123456" before the exact ordinal comparison.
        var entered = TotpVerifyCodeBox.Text.Trim().Replace(" ", "", StringComparison.Ordinal);
        var match = expected.Equals(entered, StringComparison.Ordinal);
        TotpVerifyResultText.Text = match ? "Code matches!" : "Code mismatch - check settings.";
        TotpVerifyResultText.Foreground = match
            ? (Brush)RootShell.Resources["Emerald"]
            : (Brush)RootShell.Resources["Red"];
    }

    private void TotpSetupTimer_Tick(object? sender, object e) => UpdateTotpSetupPreview();

    private void UpdateTotpSetupPreview()
    {
        if (pendingTotpEditorItem is not null)
        {
            TotpPreviewCodeText.Text = PassaryCoreBridge.GenerateTotpPreview(pendingTotpEditorItem);
        }
    }

    /// <summary>
    /// Errors from building the manual item are shown both in the dialog and in the window's status
    /// text.
    /// </summary>
    private void SaveTotpSetupButton_Click(object sender, RoutedEventArgs e)
    {
        if (pendingTotpEditorItem is null)
        {
            try { pendingTotpEditorItem = BuildManualTotpSetupItem(); }
            catch (Exception error) { ShowTotpSetupError(error.Message); StatusText.Text = error.Message; return; }
        }
        if (pendingTotpEditorItem is null) return;
        // The new item takes the next index, so with two existing items it gets Position 2 and is
        // placed last.
        pendingTotpEditorItem.Position = totpEditorItems.Length;
        // Replaces the array instead of changing it, then redraws the list from it.
        totpEditorItems = [.. totpEditorItems, pendingTotpEditorItem];
        RefreshTotpEditor();
        TotpSetupOverlay.Visibility = Visibility.Collapsed;
        ResetTotpSetup();
        StatusText.Text = "TOTP added to this entry. Save the entry to encrypt it.";
    }

    private void RemoveTotpButton_Click(object sender, RoutedEventArgs e)
    {
        // The item's ID comes from the button's Tag; every item with that ID is removed.
        if (sender is not FrameworkElement { Tag: string id }) return;
        totpEditorItems = totpEditorItems.Where(value => !value.Id.Equals(id, StringComparison.Ordinal)).ToArray();
        RefreshTotpEditor();
    }

    /// <summary>
    /// Moves the chosen item to the front and keeps the others in order, e.g. [A, B, C] with C
    /// chosen becomes [C, A, B].
    /// </summary>
    private void MakePrimaryTotpButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: string id }) return;
        var selected = totpEditorItems.FirstOrDefault(value => value.Id.Equals(id, StringComparison.Ordinal));
        if (selected is null) return;
        List<VaultTotpEditorItem> reordered = [selected];
        // Uses reference identity, so only the one object found is moved even if another item has
        // the same ID.
        reordered.AddRange(totpEditorItems.Where(value => !ReferenceEquals(value, selected)));
        totpEditorItems = reordered.ToArray();
        RefreshTotpEditor();
    }

    private void CancelTotpSetupButton_Click(object sender, RoutedEventArgs e)
    {
        TotpSetupOverlay.Visibility = Visibility.Collapsed;
        ResetTotpSetup();
    }

    /// <summary>
    /// Resets the fields to SHA1/6/30, the same defaults BuildManualTotpSetupItem falls back to.
    /// Save stays disabled until SetPendingTotp enables it again.
    /// </summary>
    private void ResetTotpSetup()
    {
        totpSetupVersion++;
        totpSetupTimer?.Stop();
        pendingTotpEditorItem = null;
        TotpUriSetupBox.Text = "";
        TotpSecretSetupBox.Password = "";
        TotpAccountSetupBox.Text = "";
        TotpIssuerSetupBox.Text = "";
        TotpLabelSetupBox.Text = "";
        TotpAlgorithmSetupCombo.SelectedValue = "SHA1";
        TotpDigitsSetupCombo.SelectedValue = "6";
        TotpPeriodSetupCombo.SelectedValue = "30";
        TotpVerifyCodeBox.Text = "";
        TotpVerifyResultText.Text = "";
        TotpVerifyResultText.Foreground = (Brush)RootShell.Resources["TextMuted"];
        ClearTotpSetupError();
        SetTotpQrProcessing(false);
        TotpAdvancedPanel.Visibility = Visibility.Collapsed;
        TotpAdvancedChevron.Glyph = "\uE76C";
        TotpPreviewPanel.Visibility = Visibility.Collapsed;
        TotpVerificationPanel.Visibility = Visibility.Collapsed;
        SaveTotpSetupButton.IsEnabled = false;
    }

    /// <summary>
    /// Blank IDs are dropped from the selection. Selected IDs that are not other active items
    /// become hidden IDs, sorted ordinally, and are kept out of the picker.
    /// </summary>
    private void PopulateRelatedItemEditor(string currentItemId, IEnumerable<string> selectedIds)
    {
        var selected = selectedIds.Where(value => !string.IsNullOrWhiteSpace(value)).ToHashSet(StringComparer.Ordinal);
        var availableIds = activeVaultItems
            .Where(item => !item.Id.Equals(currentItemId, StringComparison.Ordinal))
            .Select(item => item.Id)
            .ToHashSet(StringComparer.Ordinal);
        hiddenRelatedItemEditorIds = selected
            .Where(itemId => !availableIds.Contains(itemId))
            .OrderBy(itemId => itemId, StringComparer.Ordinal)
            .ToArray();
        // Excludes the item being edited and sorts by name ignoring case, using the ID to break
        // ties so items with the same name keep a fixed order.
        var options = activeVaultItems
            .Where(item => !item.Id.Equals(currentItemId, StringComparison.Ordinal))
            .OrderBy(item => item.Name, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(item => item.Id, StringComparer.Ordinal)
            .Select(item => CreateRelatedItemOption(item, selected.Contains(item.Id)))
            .ToArray();
        // Detaches the handler from the old options before they are replaced, so discarded options
        // no longer update the count.
        foreach (var option in relatedItemEditorOptions)
        {
            option.PropertyChanged -= RelatedItemOption_PropertyChanged;
        }
        relatedItemEditorOptions = options;
        foreach (var option in options)
        {
            option.PropertyChanged += RelatedItemOption_PropertyChanged;
        }
        // Clears the search and the Selected-only box so a new editor session starts with the full
        // list.
        RelatedItemsSearchBox.Text = "";
        RelatedItemsSelectedOnlyBox.IsChecked = false;
        FilterRelatedItemEditor();
    }

    private void RelatedItemsSearchBox_TextChanged(object sender, TextChangedEventArgs e) => FilterRelatedItemEditor();
    private void RelatedItemsSelectedOnlyBox_Changed(object sender, RoutedEventArgs e) => FilterRelatedItemEditor();

    /// <summary>
    /// Only selection changes affect the count text; other property changes are ignored.
    /// </summary>
    private void RelatedItemOption_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(RelatedItemOption.IsSelected))
        {
            UpdateRelatedItemResultCount();
        }
    }

    private RelatedItemOption[] MatchingRelatedItems() => RelatedItemPicker.Match(
        relatedItemEditorOptions,
        RelatedItemsSearchBox.Text,
        RelatedItemsSelectedOnlyBox.IsChecked == true);

    private void FilterRelatedItemEditor()
    {
        // Does nothing while any of these five controls is still null.
        if (RelatedItemsEditorList is null
            || RelatedItemsSearchBox is null
            || RelatedItemsSelectedOnlyBox is null
            || RelatedItemsResultsText is null
            || RelatedItemsEmptyText is null) return;
        var matches = MatchingRelatedItems();
        // The list shows at most ResultLimit options, while the count and empty text use the full
        // match set.
        RelatedItemsEditorList.ItemsSource = matches.Take(RelatedItemPicker.ResultLimit).ToArray();
        // Tells "nothing to pick from" apart from "the filter hides everything".
        RelatedItemsEmptyText.Text = relatedItemEditorOptions.Length == 0
            ? "No other active items are available."
            : "No matching items. Try another search or turn off Selected only.";
        RelatedItemsEmptyText.Visibility = matches.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        UpdateRelatedItemResultCount();
    }

    private void UpdateRelatedItemResultCount()
    {
        var matches = MatchingRelatedItems();
        var selectedCount = relatedItemEditorOptions.Count(option => option.IsSelected);
        // When more than ResultLimit items match, the text says that only the first ResultLimit
        // are shown.
        RelatedItemsResultsText.Text = $"{selectedCount} selected · {matches.Length} matching items"
            + (matches.Length > RelatedItemPicker.ResultLimit
                ? $". Showing the first {RelatedItemPicker.ResultLimit}; search to narrow the list."
                : "");
    }

    /// <summary>
    /// Adds the hidden IDs to the checked options and removes duplicates, so links to items outside
    /// the picker survive an edit.
    /// </summary>
    private string[] SelectedRelatedItemIds() => relatedItemEditorOptions
        .Where(option => option.IsSelected)
        .Select(option => option.Id)
        .Concat(hiddenRelatedItemEditorIds)
        .Distinct(StringComparer.Ordinal)
        .ToArray();

    private void PopulateDetailsRelatedItems(IEnumerable<string> relatedItemIds)
    {
        // Assumes active item IDs are unique, because ToDictionary throws on a duplicate key.
        var activeById = activeVaultItems.ToDictionary(item => item.Id, StringComparer.Ordinal);
        // Keeps the given order, drops blanks and duplicates, and leaves out IDs that do not match
        // an active item.
        var options = relatedItemIds
            .Where(itemId => !string.IsNullOrWhiteSpace(itemId))
            .Distinct(StringComparer.Ordinal)
            .Where(activeById.ContainsKey)
            .Select(itemId => CreateRelatedItemOption(activeById[itemId], true))
            .ToArray();
        DetailsRelatedItemsList.ItemsSource = options;
        DetailsRelatedItemsPanel.Visibility = options.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    private static RelatedItemOption CreateRelatedItemOption(ItemSummary item, bool selected)
    {
        // The detail line uses the username, then the URL, then the first tag, then a fixed text.
        // For example, an item with no username but a URL shows the URL.
        var detail = string.IsNullOrWhiteSpace(item.Username)
            ? string.IsNullOrWhiteSpace(item.Url)
                ? item.Tags.FirstOrDefault() ?? "Encrypted vault item"
                : item.Url
            : item.Username;
        return new RelatedItemOption(
            item.Id,
            item.Name,
            ItemTypeProfile.NativeGlyphFor(item.Type),
            ItemTypeProfile.SingularLabelFor(item.Type),
            detail,
            true,
            selected);
    }

    private static string[] Lines(string value)
    {
        // Splits on CRLF or LF, trims each piece and drops empty ones, so "a\r\n  b \n\n" gives
        // ["a", "b"]; a lone CR does not split.
        return value.Split(["\r\n", "\n"], StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
    }

    private void ItemTypeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e) => UpdateEditorProfile();
}
