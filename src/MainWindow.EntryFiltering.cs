/*
 * Filters, sorts and shows the main window's vault entries, and keeps the surrounding UI in step:
 * the API environment buttons, the empty-state look, the bulk action bar and the Windows Hello
 * status on the lock screen and in settings. ApplyEntryFilter reads the shared fields
 * activeFilter, activeFolderId, activeTag, activeItemType, activeApiEnvironment and
 * searchMatchItemIds, narrows and sorts the current items, and stores the result in
 * visibleEntryItems. The selection and bulk-action helpers then read visibleEntryItems, so they
 * should run after a filter pass. Smaller helpers read a recovery kit JSON, open save pickers and
 * clean a suggested file name.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.Graphics;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using Windows.System;
using WinRT.Interop;

namespace WelleZo;

public sealed partial class MainWindow
{
    /// <summary>
    /// Returns true only when the card's expiry month and year both parse, and the end of that
    /// month falls between now and 90 days from now, in UTC. Already expired cards give false
    /// because remaining is negative. A card whose month ends in 20 days gives true, and one ending
    /// in four months gives false.
    /// </summary>
    private static bool CardExpiresSoon(ItemSummary item)
    {
        if (!int.TryParse(item.Preview.CardExpiryYear, out var year)
            || !int.TryParse(item.Preview.CardExpiryMonth, out var month)
            || month is < 1 or > 12)
        {
            return false;
        }

        // Two-digit years get 2000 added, so values under 100 are read as years of this century.
        if (year < 100) year += 2000;
        // int.TryParse accepts negative text, and a value below -1999 is still under 1 after the
        // shift. The DateTimeOffset constructor throws outside 1 to 9999, so such input returns
        // false instead.
        if (year is < 1 or > 9999) return false;

        // Expiry is the last second of the month's last day in UTC. DaysInMonth gives February 29
        // days in leap years, so a card is valid through the whole printed month.
        var expiry = new DateTimeOffset(
            year,
            month,
            DateTime.DaysInMonth(year, month),
            23,
            59,
            59,
            TimeSpan.Zero);
        var remaining = expiry - DateTimeOffset.UtcNow;
        return remaining >= TimeSpan.Zero && remaining <= TimeSpan.FromDays(90);
    }

    /// <summary>
    /// Rebuilds the environment filter buttons from the distinct ApiEnvironmentDisplay values of
    /// api-credential items in the current items list, compared and sorted case-insensitively, with
    /// an "All" button first. Distinct keeps the casing of the first item seen for each name.
    /// </summary>
    private void UpdateApiEnvironmentButtons()
    {
        var environments = items
            .Where(static item => item.Type == "api-credential")
            .Select(static item => item.ApiEnvironmentDisplay)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(static value => value, StringComparer.OrdinalIgnoreCase)
            .ToArray();

        // If the chosen environment no longer appears in any item, it resets to "All", so the
        // filter cannot hide every credential behind a chip that is no longer drawn.
        if (activeApiEnvironment != "All" &&
            !environments.Contains(activeApiEnvironment, StringComparer.OrdinalIgnoreCase))
        {
            activeApiEnvironment = "All";
        }

        // Old buttons are cleared before new ones are added, so each rebuild attaches exactly one
        // Click handler per visible button.
        ApiEnvironmentButtonsPanel.Children.Clear();
        foreach (var environment in new[] { "All" }.Concat(environments))
        {
            // Matching is case-insensitive, the same rule Distinct used, so "Prod" and "prod"
            // highlight the same single button.
            var isSelected = environment.Equals(activeApiEnvironment, StringComparison.OrdinalIgnoreCase);
            // The Tag holds the environment name that the click handler reads back. A selected
            // button gets an Emerald border and text on a faint tint (alpha 25), and an unselected
            // one gets transparent border and background with muted text.
            var button = new Button
            {
                Tag = environment,
                Content = environment,
                MinHeight = 28,
                Padding = new Thickness(10, 4, 10, 4),
                CornerRadius = new CornerRadius(6),
                BorderThickness = isSelected ? new Thickness(1) : new Thickness(0),
                BorderBrush = isSelected
                    ? (Brush)RootShell.Resources["Emerald"]
                    : new SolidColorBrush(Windows.UI.Color.FromArgb(0, 0, 0, 0)),
                Background = isSelected
                    ? new SolidColorBrush(Windows.UI.Color.FromArgb(25, 52, 211, 153))
                    : new SolidColorBrush(Windows.UI.Color.FromArgb(0, 0, 0, 0)),
                Foreground = isSelected
                    ? (Brush)RootShell.Resources["Emerald"]
                    : (Brush)RootShell.Resources["TextMuted"],
                FontSize = 11
            };
            button.Click += ApiEnvironmentButton_Click;
            ApiEnvironmentButtonsPanel.Children.Add(button);
        }
    }

    private void ApiEnvironmentButton_Click(object sender, RoutedEventArgs e)
    {
        // Any sender without a string Tag is ignored, so the active environment only ever changes
        // to a name taken from a button.
        if (sender is not FrameworkElement { Tag: string environment }) return;

        activeApiEnvironment = environment;
        // Re-runs the whole filter pipeline, so the environment choice combines with every other
        // active filter.
        ApplyEntryFilter();
    }

    private void ApplyEntryFilter()
    {
        // Does nothing while any of the three controls is null. No state changes, including items.
        if (SearchBox is null || SortCombo is null || ItemsList is null)
        {
            return;
        }

        // items is reassigned first, so UpdateCollectionUi and every step below work on the trash
        // list or the active vault list, to match activeFilter.
        items = activeFilter == "trash" ? trashedItems : activeVaultItems;
        UpdateCollectionUi();
        ItemsHeaderUrlText.Text = activeItemType is null ? "TYPE" : "URL";
        ItemsHeaderSecurityText.Text = activeItemType is null ? "UPDATED" : "SECURITY / UPDATED";

        foreach (var item in items)
        {
            // Each item is flagged for the mixed layout when no single type is active. The column
            // headers above switch between the TYPE and URL labels for the same reason.
            item.MixedCollectionDisplay = activeItemType is null;
        }

        // Filters are composed as a lazy LINQ chain and run once at ToArray below. Each step
        // narrows the result of the one before it.
        IEnumerable<ItemSummary> filteredItems = items;
        if (activeFilter == "favorites")
        {
            filteredItems = filteredItems.Where(static item => item.Favorite);
        }
        else if (activeFilter == "recent")
        {
            // The final sort below fully re-sorts the sequence. LINQ ordering is stable, so this
            // LastUsedAt order only survives among items that tie on the chosen sort key.
            filteredItems = filteredItems
                .Where(static item => item.LastUsedAt is not null)
                .OrderByDescending(static item => item.LastUsedAt);
        }

        if (activeFolderId is not null)
        {
            // A null activeFolderId means no folder filter. Otherwise an item's folder id must be
            // equal to it.
            filteredItems = filteredItems.Where(item => item.FolderId == activeFolderId);
        }

        if (activeTag is not null)
        {
            // Tag matching is ordinal, so "Work" and "work" are different tags here.
            filteredItems = filteredItems.Where(item => item.Tags.Contains(activeTag, StringComparer.Ordinal));
        }

        if (activeItemType is not null)
        {
            filteredItems = filteredItems.Where(item => item.Type.Equals(activeItemType, StringComparison.Ordinal));
        }

        // The environment filter applies only inside the api-credential collection. In any other
        // view activeApiEnvironment is ignored.
        if (activeItemType == "api-credential"
            && activeApiEnvironment != "All")
        {
            filteredItems = filteredItems.Where(item =>
                item.ApiEnvironmentDisplay.Equals(activeApiEnvironment, StringComparison.OrdinalIgnoreCase));
        }

        // Search narrows only when the box has text and a match set exists. With text but a null
        // set, every item passes this step.
        if (SearchBox.Text.Length > 0 && searchMatchItemIds is not null)
        {
            filteredItems = filteredItems.Where(item => searchMatchItemIds.Contains(item.Id));
        }

        // Sort index map: 1 is name Z–A; 2 and 3 are created newest and oldest; 4 and 5 are
        // updated newest and oldest; 6 and 7 are longest and shortest password; 0 and any other
        // index are name A–Z. Names compare by the current culture, and timestamps that fail to
        // parse become 0, so they sort as the oldest.
        filteredItems = SortCombo.SelectedIndex switch
        {
            1 => filteredItems.OrderByDescending(static item => item.Name, StringComparer.CurrentCulture),
            2 => filteredItems.OrderByDescending(static item => EntryTimestamp(item.CreatedAt)),
            3 => filteredItems.OrderBy(static item => EntryTimestamp(item.CreatedAt)),
            4 => filteredItems.OrderByDescending(static item => EntryTimestamp(item.UpdatedAt)),
            5 => filteredItems.OrderBy(static item => EntryTimestamp(item.UpdatedAt)),
            6 => filteredItems.OrderByDescending(static item => item.PasswordLength),
            7 => filteredItems.OrderBy(static item => item.PasswordLength),
            _ => filteredItems.OrderBy(static item => item.Name, StringComparer.CurrentCulture),
        };

        // The chain is materialised once. The same array feeds the count, the list source and
        // visibleEntryItems, which the selection helpers read later.
        var visibleItems = filteredItems.ToArray();
        visibleEntryItems = visibleItems;
        EntriesCountText.Text = visibleItems.Length.ToString(CultureInfo.InvariantCulture);
        var showEmptyState = visibleItems.Length == 0;
        var typedCollectionView = UsesTypedCollectionLayout();
        // Only the list that matches the current layout gets the new source. The other lists keep
        // whatever they showed before.
        if (!typedCollectionView)
        {
            ItemsList.ItemsSource = visibleItems;
        }
        else if (activeItemType == "secure-note")
        {
            // The flag is raised around the assignment, so code that reads it can tell that a
            // resulting selection change came from here and not from the user.
            updatingNoteWorkspace = true;
            NoteWorkspaceItemsList.ItemsSource = visibleItems;
            updatingNoteWorkspace = false;
        }
        else
        {
            TypedItemsList.ItemsSource = visibleItems;
        }

        if (typedCollectionView && activeItemType is not null)
        {
            ConfigureTypedCollectionPresentation(activeItemType, visibleItems.Length);
            UpdateTypedCollectionSummary(activeItemType, visibleItems);
            if (activeItemType == "secure-note" && visibleItems.Length > 0)
            {
                // Keeps the previously selected note if it is still visible. Otherwise it picks
                // the first visible note, but only when there are no unsaved edits. With unsaved
                // edits and the old note filtered out, nothing is selected or loaded, so the
                // edited text is not replaced.
                var selectedNote = visibleItems.FirstOrDefault(item => item.Id == noteWorkspaceSelectedId)
                    ?? (noteWorkspaceDirty ? null : visibleItems[0]);
                updatingNoteWorkspace = true;
                NoteWorkspaceItemsList.SelectedItem = selectedNote;
                updatingNoteWorkspace = false;
                if (!noteWorkspaceDirty && selectedNote is not null)
                {
                    LoadWorkspaceNote(selectedNote.Id);
                }
            }
        }

        // At most one of three areas shows. The table shows when there are items and no typed
        // layout, the typed host shows when there are items and a typed layout, and the empty
        // state shows when nothing matched.
        ItemsTableHeader.Visibility = showEmptyState || typedCollectionView ? Visibility.Collapsed : Visibility.Visible;
        ItemsList.Visibility = showEmptyState || typedCollectionView ? Visibility.Collapsed : Visibility.Visible;
        TypedCollectionHost.Visibility = !showEmptyState && typedCollectionView
            ? Visibility.Visible
            : Visibility.Collapsed;
        EntriesEmptyState.Visibility = showEmptyState ? Visibility.Visible : Visibility.Collapsed;

        UpdateSelectionSummary();
        ApplyEntriesEmptyStateAppearance(activeItemType is not null);

        // In a typed collection the empty state takes its text, icon and action label from
        // ItemTypeProfile. The return skips the generic wording below.
        if (showEmptyState && activeItemType is not null)
        {
            var collectionLabel = ItemTypeProfile.LabelFor(activeItemType).ToLowerInvariant();
            EntriesEmptyTitleText.Text = $"Your {collectionLabel} start here";
            EntriesEmptyMessageText.Text = ItemTypeProfile.CollectionDescriptionFor(activeItemType);
            EntriesEmptyIconText.Glyph = ItemTypeProfile.NativeGlyphFor(activeItemType);
            EntriesEmptyActionText.Text = ItemTypeProfile.NewItemLabelFor(activeItemType);
            return;
        }

        EntriesEmptyTitleText.Text = "No entries found";
        EntriesEmptyMessageText.Text = "Create your first vault item to get started";
        EntriesEmptyIconText.Glyph = "\uECA5";
        EntriesEmptyActionText.Text = "New entry";
    }

    /// <summary>
    /// Switches the empty state between two looks. A typed collection gets a 64-pixel framed card
    /// with a border, a sparkle and a visible action button. The plain look uses a 48-pixel
    /// transparent frame and hides the action button.
    /// </summary>
    private void ApplyEntriesEmptyStateAppearance(bool typedCollection)
    {
        EntriesEmptyIconFrame.Width = typedCollection ? 64 : 48;
        EntriesEmptyIconFrame.Height = typedCollection ? 64 : 48;
        EntriesEmptyIconFrame.Margin = typedCollection
            ? new Thickness(0, 0, 0, 20)
            : new Thickness(0, 0, 0, 12);
        EntriesEmptyIconCard.Background = typedCollection
            ? (Brush)RootShell.Resources["TypedEmptyIconBrush"]
            : new SolidColorBrush(Windows.UI.Color.FromArgb(0, 255, 255, 255));
        EntriesEmptyIconCard.BorderBrush = typedCollection
            ? new SolidColorBrush(Windows.UI.Color.FromArgb(38, 124, 58, 237))
            : new SolidColorBrush(Windows.UI.Color.FromArgb(0, 255, 255, 255));
        EntriesEmptyIconCard.BorderThickness = typedCollection ? new Thickness(1) : new Thickness(0);
        EntriesEmptyIconCard.CornerRadius = typedCollection ? new CornerRadius(16) : new CornerRadius(0);
        EntriesEmptyIconText.FontSize = typedCollection ? 28 : 48;
        EntriesEmptyIconText.Foreground = typedCollection
            ? new SolidColorBrush(Windows.UI.Color.FromArgb(255, 221, 214, 254))
            : (Brush)RootShell.Resources["TextMuted"];
        EntriesEmptySparkle.Visibility = typedCollection ? Visibility.Visible : Visibility.Collapsed;
        EntriesEmptyTitleText.Foreground = typedCollection
            ? new SolidColorBrush(Windows.UI.Color.FromArgb(255, 255, 255, 255))
            : (Brush)RootShell.Resources["TextMuted"];
        EntriesEmptyTitleText.FontSize = typedCollection ? 18 : 16;
        EntriesEmptyTitleText.FontWeight = typedCollection ? FontWeights.SemiBold : FontWeights.Medium;
        EntriesEmptyMessageText.Margin = typedCollection
            ? new Thickness(0, 8, 0, 0)
            : new Thickness(0, 4, 0, 0);
        EntriesEmptyMessageText.LineHeight = typedCollection ? 24 : 20;
        EntriesEmptyActionButton.Visibility = typedCollection ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Maps a collection type to its accent colour. Unknown types, including any type not listed,
    /// fall back to the last colour.
    /// </summary>
    private static Brush CollectionAccentBrush(string type)
    {
        Windows.UI.Color color = type switch
        {
            "payment-card" => Windows.UI.Color.FromArgb(255, 96, 165, 250),
            "identity" => Windows.UI.Color.FromArgb(255, 56, 189, 248),
            "software-license" => Windows.UI.Color.FromArgb(255, 52, 211, 153),
            "api-credential" => Windows.UI.Color.FromArgb(255, 74, 222, 128),
            "ssh-key" => Windows.UI.Color.FromArgb(255, 34, 211, 238),
            "wifi" => Windows.UI.Color.FromArgb(255, 129, 140, 248),
            "generic" => Windows.UI.Color.FromArgb(255, 232, 121, 249),
            _ => Windows.UI.Color.FromArgb(255, 167, 139, 250),
        };

        return new SolidColorBrush(color);
    }

    /// <summary>
    /// Same type keys as CollectionAccentBrush. In each pair, every RGB channel here is lower than
    /// in the matching accent, so action colours are darker shades of the accents.
    /// </summary>
    private static Windows.UI.Color CollectionActionColor(string type) => type switch
    {
        "payment-card" => Windows.UI.Color.FromArgb(255, 59, 130, 246),
        "identity" => Windows.UI.Color.FromArgb(255, 14, 165, 233),
        "software-license" => Windows.UI.Color.FromArgb(255, 16, 185, 129),
        "api-credential" => Windows.UI.Color.FromArgb(255, 22, 163, 74),
        "ssh-key" => Windows.UI.Color.FromArgb(255, 8, 145, 178),
        "wifi" => Windows.UI.Color.FromArgb(255, 99, 102, 241),
        "generic" => Windows.UI.Color.FromArgb(255, 192, 38, 211),
        _ => Windows.UI.Color.FromArgb(255, 139, 92, 246),
    };

    /// <summary>
    /// The label is lower-cased first, so the match ignores case. Any unknown label ranks 0, below
    /// "weak" at 1.
    /// </summary>
    private static int PasswordStrengthRank(string label) => label.ToLowerInvariant() switch
    {
        "very strong" => 5,
        "strong" => 4,
        "good" => 3,
        "fair" => 2,
        "weak" => 1,
        _ => 0,
    };

    /// <summary>
    /// Parses an invariant-culture timestamp and returns its UTC ticks, so values written with
    /// different offsets compare correctly. Null or unparseable text gives 0.
    /// </summary>
    private static long EntryTimestamp(string value)
    {
        return DateTimeOffset.TryParse(
            value,
            CultureInfo.InvariantCulture,
            DateTimeStyles.RoundtripKind,
            out var timestamp)
            ? timestamp.UtcDateTime.Ticks
            : 0L;
    }

    /// <summary>
    /// Refreshes lock screen and Windows Hello settings controls from deviceUnlock, and does
    /// nothing while it is null. The device-unlock button is always hidden, disabled and made
    /// unclickable here.
    /// </summary>
    private async Task UpdateDeviceUnlockUiAsync()
    {
        if (deviceUnlock is null) return;

        var enabled = deviceUnlock.IsEnrolled();
        LockScreenNormalActions.Visibility = enabled
            ? Visibility.Visible
            : Visibility.Collapsed;
        LockedUnlockWithDeviceButton.Visibility = Visibility.Collapsed;
        LockedUnlockWithDeviceButton.IsEnabled = false;
        LockedUnlockWithDeviceButton.IsHitTestVisible = false;
        LockedUnlockWithDeviceButton.Opacity = 0;
        // Without enrolment the lock screen is put back to its plain locked state: the vault card
        // fully opaque and the greeting hidden.
        if (!enabled)
        {
            LockScreenVaultCard.Opacity = 1;
            SetLockScreenGreetingVisibility(false);
            SetLockScreenTransitionState(LockScreenTransitionState.Locked);
        }
        // The settings controls are touched only when the settings view is set.
        if (settingsPanel is not null)
        {
            WindowsHelloStatusCard.Visibility = Visibility.Visible;
            WindowsHelloSetupButton.Visibility = enabled ? Visibility.Collapsed : Visibility.Visible;
            WindowsHelloReStepUpButton.Visibility = enabled ? Visibility.Visible : Visibility.Collapsed;
            WindowsHelloRemoveButton.Visibility = enabled ? Visibility.Visible : Visibility.Collapsed;
        }

        // The badge is set even when the settings view is absent. The title and message are
        // written only when it exists.
        if (!enabled)
        {
            SetWindowsHelloStatusBadge("Not set up", Windows.UI.Color.FromArgb(255, 161, 161, 170));
            if (settingsPanel is not null)
            {
                WindowsHelloStatusTitleText.Text = "Sign-in ready";
                WindowsHelloStatusText.Text = "Set up Windows Hello to unlock this vault with this device when a new session starts.";
            }
            return;
        }

        // The step-up check boxes mirror the four preferences stored by deviceUnlock. They are
        // read only when enrolment exists.
        WindowsHelloWindowStepUpCheckBox.IsChecked = deviceUnlock.GetRequireWindowsHelloAfterInactivity();
        WindowsHelloClipboardStepUpCheckBox.IsChecked = deviceUnlock.GetRequireWindowsHelloForClipboard();
        WindowsHelloRevealStepUpCheckBox.IsChecked = deviceUnlock.GetRequireWindowsHelloForSensitiveReveal();
        WindowsHelloTransferStepUpCheckBox.IsChecked = deviceUnlock.GetRequireWindowsHelloForRecoveryOperations();

        var availability = deviceUnlock.GetAvailability();
        // Any availability other than Available shows the "Checking" state and hides the normal
        // lock-screen actions that were shown above.
        if (availability != DeviceUnlockAvailability.Available)
        {
            WindowsHelloStatusTitleText.Text = "Checking Windows Hello";
            SetWindowsHelloStatusBadge("Checking", Windows.UI.Color.FromArgb(255, 212, 212, 216));
            WindowsHelloStatusText.Text = "Windows Hello is not ready on this device right now.";
            LockScreenNormalActions.Visibility = Visibility.Collapsed;
            return;
        }

        WindowsHelloStatusTitleText.Text = "Windows Hello is on";
        WindowsHelloStatusText.Text = "This Passary vault is protected by a wrapper key on this device. Windows may ask again before reveal, clipboard, backup, or restore actions.";
        SetWindowsHelloStatusBadge("On", Windows.UI.Color.FromArgb(255, 110, 231, 183));

        // ConfigureAwait(true) resumes on the captured UI context, which the XAML updates below
        // need.
        var displayImage = await deviceUnlock.ResolveLockDisplayImageAsync().ConfigureAwait(true);
        if (displayImage is not null)
        {
            LockScreenAvatarImage.Source = displayImage.Bitmap;
            LockScreenAvatarImage.Visibility = Visibility.Visible;
        }
        else
        {
            LockScreenAvatarImage.Visibility = Visibility.Collapsed;
        }

        // A missing or blank display name clears the greeting and vault title, and also hides the
        // avatar, even when an image was found.
        if (!string.IsNullOrWhiteSpace(displayImage?.DisplayName))
        {
            var name = displayImage!.DisplayName!.Trim();
            LockScreenGreetingText.Text = $"Welcome, {name}";
            LockScreenVaultCard.Title = $"{name}'s vault";
        }
        else
        {
            LockScreenGreetingText.Text = "";
            LockScreenVaultCard.Title = "";
            LockScreenAvatarImage.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Derives the whole badge from one accent. The background uses alpha 26, the border uses alpha
    /// 77, and the text and dot use the full colour.
    /// </summary>
    private void SetWindowsHelloStatusBadge(string label, Windows.UI.Color accent)
    {
        WindowsHelloStatusBadgeText.Text = label;
        WindowsHelloStatusBadge.Background = new SolidColorBrush(
            Windows.UI.Color.FromArgb(26, accent.R, accent.G, accent.B));
        WindowsHelloStatusBadge.BorderBrush = new SolidColorBrush(
            Windows.UI.Color.FromArgb(77, accent.R, accent.G, accent.B));
        WindowsHelloStatusBadgeText.Foreground = new SolidColorBrush(accent);
        WindowsHelloStatusDot.Fill = new SolidColorBrush(accent);
    }

    /// <summary>
    /// Reads a recovery kit and returns the raw JSON of its "vaultFile" object as UTF-8 bytes. It
    /// returns null when the root is not an object, the "format" string does not match exactly,
    /// "vaultFile" is not an object, or parsing throws JsonException. vaultName is cleared first,
    /// so it is null on every failure path.
    /// </summary>
    private static byte[]? ExtractRecoveryKitVault(byte[] recoveryKit, out string? vaultName)
    {
        vaultName = null;
        try
        {
            using var document = JsonDocument.Parse(recoveryKit);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object ||
                !root.TryGetProperty("format", out var format) ||
                format.ValueKind != JsonValueKind.String ||
                format.GetString() != "PASSARY-RECOVERY-KIT-1" ||
                !root.TryGetProperty("vaultFile", out var vaultFile) ||
                vaultFile.ValueKind != JsonValueKind.Object)
            {
                return null;
            }

            // A missing or non-string "vaultName" gives null, which does not fail the extraction.
            vaultName = root.TryGetProperty("vaultName", out var name) && name.ValueKind == JsonValueKind.String
                ? name.GetString()
                : null;
            // GetRawText returns the nested object's JSON text as written in the kit, so it can be
            // handed on as a vault file.
            return Encoding.UTF8.GetBytes(vaultFile.GetRawText());
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private async Task<StorageFile?> SaveVaultFileAsync()
    {
        var picker = new FileSavePicker
        {
            SuggestedStartLocation = PickerLocationId.DocumentsLibrary,
            SuggestedFileName = "Passary Vault",
        };
        picker.FileTypeChoices.Add("Passary vault", [".passaryvault"]);
        // A desktop WinUI picker needs the window handle before it can show. PickSaveFileAsync
        // returns null when the user cancels.
        InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(this));
        return await picker.PickSaveFileAsync();
    }

    private async Task<StorageFile?> SaveRecoveryKitFileAsync(string vaultId, DateTimeOffset createdAt)
    {
        var picker = new FileSavePicker
        {
            SuggestedStartLocation = PickerLocationId.DocumentsLibrary,
            SuggestedFileName = $"passary-recovery-kit-{createdAt.ToUniversalTime():yyyyMMdd-HHmmss}",
        };
        picker.FileTypeChoices.Add("Passary recovery kit", [".json"]);
        InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(this));
        return await picker.PickSaveFileAsync();
    }

    /// <summary>
    /// Turns text into a usable file name. It falls back when blank, replaces invalid and control
    /// characters with '-', trims spaces and dots, drops a trailing vault extension, and caps the
    /// result at 120 characters. For example, "  Home/Work.  " becomes "Home-Work." and then
    /// "Home-Work".
    /// </summary>
    private static string SafeSuggestedFileName(string? value, string fallback)
    {
        var trimmed = string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();
        var invalid = Path.GetInvalidFileNameChars().ToHashSet();
        var safe = new string(trimmed.Select(character =>
            invalid.Contains(character) || char.IsControl(character) ? '-' : character).ToArray()).Trim(' ', '.');
        if (safe.EndsWith(".passaryvault", StringComparison.OrdinalIgnoreCase))
        {
            // After the extension is removed, the rest is trimmed again, so "a .ext" does not
            // leave a trailing space.
            safe = safe[..^".passaryvault".Length].Trim(' ', '.');
        }
        if (string.IsNullOrWhiteSpace(safe))
        {
            safe = fallback;
        }
        return safe[..Math.Min(safe.Length, 120)];
    }

    private ItemSummary[] SelectedVisibleItems()
    {
        // Resolve from the retained visible collection rather than ItemsSource.
        return visibleEntryItems.Where(static item => item.IsSelected).ToArray();
    }

    private string[] SelectedItemIds() => SelectedVisibleItems().Select(static item => item.Id).ToArray();

    private void UpdateBulkActionState()
    {
        var selectedCount = SelectedVisibleItems().Length;
        // Bulk mode needs an open session as well as a selection. Without a session every bulk
        // button is disabled and the normal toolbar stays.
        var hasSelection = sessionId is not null && selectedCount > 0;
        BulkActionsBar.Visibility = hasSelection ? Visibility.Visible : Visibility.Collapsed;
        EntriesToolbar.Visibility = hasSelection ? Visibility.Collapsed : Visibility.Visible;
        // The label reads "All records selected" only when every visible entry is selected. For
        // example, 3 of 3 shows that text, and 2 of 3 shows "2 selected".
        SelectionCountText.Text = hasSelection && visibleEntryItems.Length > 0 && selectedCount == visibleEntryItems.Length
            ? "All records selected"
            : $"{selectedCount} selected";
        UpdateBulkHeaderGeometry();
        BulkFavoriteButton.IsEnabled = hasSelection;
        BulkUnfavoriteButton.IsEnabled = hasSelection;
        BulkMoveButton.IsEnabled = hasSelection;
        // Adding a tag also needs at least one entry in bulkTags to choose from.
        BulkAddTagButton.IsEnabled = hasSelection && bulkTags.Count > 0;
        BulkRemoveTagButton.IsEnabled = hasSelection;
        BulkDeleteButton.IsEnabled = hasSelection;
        BulkRestoreButton.IsEnabled = hasSelection;
        BulkPurgeButton.IsEnabled = hasSelection;
        // The trash view swaps in its own actions, restore and purge, in place of the normal set.
        NormalBulkActionsPanel.Visibility = activeFilter == "trash" ? Visibility.Collapsed : Visibility.Visible;
        TrashBulkActionsPanel.Visibility = activeFilter == "trash" ? Visibility.Visible : Visibility.Collapsed;
    }

    private void UpdateBulkHeaderGeometry()
    {
        var bulkMode = BulkActionsBar.Visibility == Visibility.Visible;
        // In bulk mode the row is fixed at the toolbar's MinHeight in pixels, so swapping the
        // toolbar for the bulk bar does not change the header's height. Otherwise it is Auto,
        // where the 1 has no effect.
        EntriesViewHeaderRow.Height = new GridLength(
            bulkMode ? EntriesToolbar.MinHeight : 1,
            bulkMode ? GridUnitType.Pixel : GridUnitType.Auto);
        // Vertical padding is 6 in compact density and 10 otherwise. Horizontal padding comes from
        // bulkHeaderHorizontalPadding.
        BulkActionsBar.Padding = compactRowDensity
            ? new Thickness(bulkHeaderHorizontalPadding, 6, bulkHeaderHorizontalPadding, 6)
            : new Thickness(bulkHeaderHorizontalPadding, 10, bulkHeaderHorizontalPadding, 10);
    }
}
