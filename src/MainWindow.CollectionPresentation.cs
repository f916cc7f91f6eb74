/*
 * Switches which main panel and side drawer is visible, guards unsaved item and note drafts, and
 * configures the entries and typed-collection views for the active item type. ShowEntriesView and
 * ShowMainView collapse every scroll and section, show one, and then close the drawers. An item
 * draft is detected by comparing a fingerprint of the editor's built input with a baseline
 * captured when the inspector drawer opens. SaveItemDraft and ConfirmLeaveItemEditorAsync reset
 * that baseline after a save or a discard. ConfigureTypedCollectionPresentation sets the header,
 * panels and labels for a type, and UpdateTypedCollectionSummary then fills per-type counts,
 * groupings and custom columns from the visible items.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using WinUIBrush = Microsoft.UI.Xaml.Media.Brush;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Windows.ApplicationModel.DataTransfer;
using Windows.Media.Core;
using Windows.Media.Playback;
using Windows.Storage;
using Windows.Storage.Streams;
using Windows.System;
using WinRT.Interop;
using ZXing;
using ZXing.Common;
using ZXing.QrCode;

namespace WelleZo;

public sealed partial class MainWindow
{
    /// <summary>
    /// Shows the entries list panel and collapses every other scroll and section. Pending import
    /// state is cleared only when the imports view was the one visible, so it is dropped when the
    /// user leaves imports.
    /// </summary>
    private void ShowEntriesView()
    {
        ShortcutsScroll.Visibility = Visibility.Collapsed;
        ShortcutsSection.Visibility = Visibility.Collapsed;
        // This check must run before ImportsScroll is collapsed below, because afterwards it could
        // no longer tell that imports was the view being left.
        if (ImportsScroll.Visibility == Visibility.Visible) ClearPendingImportState();
        EntriesViewPanel.Visibility = Visibility.Visible;
        MainContentScroll.Visibility = Visibility.Collapsed;
        ImportsScroll.Visibility = Visibility.Collapsed;
        OrganizeScroll.Visibility = Visibility.Collapsed;
        SettingsScroll.Visibility = Visibility.Collapsed;
        RecoveryScroll.Visibility = Visibility.Collapsed;
        SecuritySection.Visibility = Visibility.Collapsed;
        ImportsSection.Visibility = Visibility.Collapsed;
        OrganizeSection.Visibility = Visibility.Collapsed;
        SettingsSection.Visibility = Visibility.Collapsed;
        RecoverySection.Visibility = Visibility.Collapsed;
        CloseDrawers();
    }

    /// <summary>
    /// Shows one main scroll and its content section after collapsing all the others. Passing
    /// ImportsScroll while it is already visible keeps the pending import state, and switching from
    /// imports to any other scroll clears it.
    /// </summary>
    private void ShowMainView(ScrollViewer scroll, FrameworkElement content)
    {
        ShortcutsScroll.Visibility = Visibility.Collapsed;
        ShortcutsSection.Visibility = Visibility.Collapsed;
        if (ImportsScroll.Visibility == Visibility.Visible && scroll != ImportsScroll) ClearPendingImportState();
        EntriesViewPanel.Visibility = Visibility.Collapsed;
        MainContentScroll.Visibility = Visibility.Collapsed;
        ImportsScroll.Visibility = Visibility.Collapsed;
        OrganizeScroll.Visibility = Visibility.Collapsed;
        SettingsScroll.Visibility = Visibility.Collapsed;
        RecoveryScroll.Visibility = Visibility.Collapsed;
        SecuritySection.Visibility = Visibility.Collapsed;
        ImportsSection.Visibility = Visibility.Collapsed;
        OrganizeSection.Visibility = Visibility.Collapsed;
        SettingsSection.Visibility = Visibility.Collapsed;
        RecoverySection.Visibility = Visibility.Collapsed;
        // These are set after the blanket collapse above, so the chosen pair ends up visible even
        // though both are also in that list.
        scroll.Visibility = Visibility.Visible;
        content.Visibility = Visibility.Visible;
        CloseDrawers();
    }

    /// <summary>
    /// An editor counts as open when the inspector drawer is visible, or when the generator drawer
    /// is visible and was opened for the editor. A generator opened on its own holds no item draft.
    /// </summary>
    private bool HasOpenItemEditor => InspectorSection.Visibility == Visibility.Visible || (GeneratorSection.Visibility == Visibility.Visible && generatorOpenedForEditor);

    /// <summary>
    /// The editor is dirty when the current fingerprint differs from the baseline stored when the
    /// inspector opened.
    /// </summary>
    private bool HasItemDraft => HasOpenItemEditor && editorBaselineHash != EditorFingerprint();

    /// <summary>
    /// Saves the editor as a new item when no item is selected, or as an update to the selected
    /// item's Id. It returns false and leaves the editor open when there is no session, the name is
    /// blank or whitespace, or the bridge reports failure. The status text then shows the bridge
    /// error, or a default message when the response has none.
    /// </summary>
    private bool SaveItemDraft()
    {
        if (sessionId is not { } session) return false;
        if (string.IsNullOrWhiteSpace(NameBox.Text))
        {
            StatusText.Text = "Enter an item name before saving. Your draft has been kept open.";
            return false;
        }
        var input = BuildItemInput();
        var response = selectedItem is null ? PassaryCoreBridge.AddItem(session, input) : PassaryCoreBridge.UpdateItem(session, selectedItem.Id, input);
        if (!response.Ok)
        {
            StatusText.Text = response.Error ?? "Could not save item. Your draft has been kept open.";
            return false;
        }

        // These steps run only after a successful save: the drawers close, the editor resets to a
        // login form, and the baseline is cleared so HasItemDraft no longer reports changes.
        CloseDrawers();
        ClearEditor("login");
        editorBaselineHash = null;
        return true;
    }

    /// <summary>
    /// Saves the item draft first and stops if that save fails, so the note draft is then left
    /// unsaved. With no item draft, only the note draft is saved. Everything completes
    /// synchronously, and the Task only wraps the result for async callers.
    /// </summary>
    private Task<bool> SavePendingDraftsAsync()
    {
        if (HasItemDraft && !SaveItemDraft()) return Task.FromResult(false);
        return Task.FromResult(SaveNoteWorkspaceDraft());
    }

    /// <summary>
    /// The fingerprint is computed from the same input a save would send, so every field
    /// BuildItemInput includes counts toward dirtiness.
    /// </summary>
    private string EditorFingerprint() => ItemDraftFingerprint.Compute(BuildItemInput());

    /// <summary>
    /// Asks before discarding an unsaved item draft or a dirty note, and returns true only when the
    /// caller may continue. The editor state and session are captured before the await because the
    /// UI keeps running while the dialog is open.
    /// </summary>
    private async Task<bool> ConfirmLeaveItemEditorAsync()
    {
        var hadEditor = HasOpenItemEditor;
        var dirtyNote = noteWorkspaceDirty;
        var originatingSession = sessionId;
        // Only the primary "Discard changes" result continues. Any other result, including
        // dismissing the dialog, keeps editing.
        if ((HasItemDraft || dirtyNote) && await ShowCanonicalDialogAsync("Discard unsaved changes?", "The open item or note has changes that have not been saved. Discard them and continue?", "Discard changes", "Keep editing", null, ContentDialogButton.Close, true) != ContentDialogResult.Primary)
        {
            // Selecting a list does not itself discard the open record. Keep the
            // dropdown selection aligned with the surface the user is still editing.
            SidebarCollectionList.SelectedItem = SidebarCollectionList.Items.OfType<ItemTypeCollection>().FirstOrDefault(item => item.Type == activeItemType);
            SidebarFolderList.SelectedItem = SidebarFolderList.Items.OfType<FolderSummary>().FirstOrDefault(item => item.Id == activeFolderId);
            SidebarTagList.SelectedItem = SidebarTagList.Items.OfType<TagSummary>().FirstOrDefault(item => item.Name == activeTag);
            return false;
        }

        // If the session changed while the dialog was open, the captured editor and note flags are
        // stale, so nothing is discarded and the caller does not continue.
        if (sessionId != originatingSession) return false;
        // Uses the value captured before the dialog rather than checking again, so the editor that
        // was asked about is the one that gets cleared.
        if (hadEditor)
        {
            CloseDrawers();
            ClearEditor("login");
            editorBaselineHash = null;
        }
        // Clearing the flag and reloading the selected note drops its unsaved text. When no note
        // is selected, only the flag is reset.
        if (dirtyNote)
        {
            noteWorkspaceDirty = false;
            if (noteWorkspaceSelectedId is { } noteId) LoadWorkspaceNote(noteId);
        }
        return true;
    }

    /// <summary>
    /// Opens one side drawer and collapses the other two, so at most one of the details, inspector
    /// and generator drawers is visible. Only the details drawer marks its item's row as open.
    /// Opening the inspector while the generator is visible does not take a new baseline.
    /// </summary>
    private void OpenDrawer(FrameworkElement drawer)
    {
        if (drawer == InspectorSection) UpdateEditorSaveButton();

        // A fresh editor is clean until the user changes a field. An existing
        // record is non-destructive to open and therefore does not need a
        // discard guard; only modifications to it are protected.
        if (drawer == InspectorSection && GeneratorSection.Visibility != Visibility.Visible) editorBaselineHash = EditorFingerprint();

        // Clear the shown TOTP codes whenever a drawer other than the details
        // drawer is opened.
        if (drawer != DetailsSection) ClearDetailsTotpCodes();
        // The generator gets a backdrop and leaves the list at full width. The other drawers sit
        // beside the list, which keeps a 320-unit right margin for them.
        var generator = drawer == GeneratorSection;
        // Passing null for the inspector and generator clears any row that an earlier details
        // drawer marked as open.
        SetOpenEntryRow(drawer == DetailsSection ? detailsItem?.Id : null);
        DrawerBackdrop.Visibility = generator ? Visibility.Visible : Visibility.Collapsed;
        EntriesViewPanel.Margin = generator ? new Thickness(0) : new Thickness(0, 0, 320, 0);
        // Never leave a sibling record panel resident beneath a newly-opened
        // drawer or item editor.
        DetailsSection.Visibility = Visibility.Collapsed;
        InspectorSection.Visibility = Visibility.Collapsed;
        GeneratorSection.Visibility = Visibility.Collapsed;
        drawer.Visibility = Visibility.Visible;
        UpdateEditCurrentEntryMenuState();
    }

    /// <summary>
    /// Hides all three drawers and the backdrop, clears the open-row marker, stops the TOTP timer
    /// and restores the list to full width. Both view switches call this, and so do saving and
    /// discarding.
    /// </summary>
    private void CloseDrawers()
    {
        ClearDetailsTotpCodes();
        SetOpenEntryRow(null);
        DrawerBackdrop.Visibility = Visibility.Collapsed;
        EntriesViewPanel.Margin = new Thickness(0);
        DetailsSection.Visibility = Visibility.Collapsed;
        InspectorSection.Visibility = Visibility.Collapsed;
        GeneratorSection.Visibility = Visibility.Collapsed;
        UpdateEditCurrentEntryMenuState();
    }

    /// <summary>
    /// Unmarks the previous row, then looks for the given Id by ordinal match in the active items
    /// and then in the trash, and marks that row open. A null Id, or an Id found in neither list,
    /// leaves no row open.
    /// </summary>
    private void SetOpenEntryRow(string? itemId)
    {
        if (openEntryRowItem is not null) openEntryRowItem.IsOpen = false;
        openEntryRowItem = itemId is null ? null : activeVaultItems.Concat(trashedItems).FirstOrDefault(item => item.Id.Equals(itemId, StringComparison.Ordinal));
        if (openEntryRowItem is not null) openEntryRowItem.IsOpen = true;
    }

    /// <summary>
    /// Stops the details TOTP timer and clears the codes of the record shown in
    /// the details drawer.
    /// </summary>
    private void ClearDetailsTotpCodes()
    {
        // The timer is stopped even when no record has been shown and detailsItem is null.
        detailsTotpTimer?.Stop();
        if (detailsItem is null) return;
        foreach (var totp in detailsItem.Totps) totp.ClearCode();
    }

    /// <summary>
    /// Updates the header, the new-item button, the search placeholder and the sort options for the
    /// current filter or item type. Nothing changes while any of the three checked controls is
    /// null.
    /// </summary>
    private void UpdateCollectionUi()
    {
        if (NewItemButton is null || SearchBox is null || SortCombo is null) return;
        // Creating items requires an unlocked session and is disabled in the trash view.
        NewItemButton.IsEnabled = sessionId.HasValue && activeFilter != "trash";
        NewEntryMenuItem.IsEnabled = NewItemButton.IsEnabled;
        UpdateEditorSaveButton();
        if (activeItemType is null)
        {
            // With no type selected, the title follows the filter. For other filters a tag name
            // wins, then a folder; for example, filter "all" with no tag and a folder set gives
            // "Folder entries".
            EntriesTitleText.Text = activeFilter switch { "favorites" => "Favorites", "recent" => "Recent", "trash" => "Trash", _ => activeTag ?? (activeFolderId is null ? "All entries" : "Folder entries") };
            EntriesDescriptionText.Text = ""; EntriesDescriptionText.Visibility = Visibility.Collapsed; CollectionAccentDot.Visibility = Visibility.Collapsed;
            NewItemButtonText.Text = "Quick create"; SearchBox.PlaceholderText = "Search entries...";
        }
        else
        {
            var noun = ItemTypeProfile.LabelFor(activeItemType).ToLowerInvariant();
            EntriesTitleText.Text = ItemTypeProfile.LabelFor(activeItemType);
            EntriesDescriptionText.Text = ItemTypeProfile.CollectionDescriptionFor(activeItemType);
            EntriesDescriptionText.Visibility = Visibility.Visible;
            CollectionAccentDot.Fill = CollectionAccentBrush(activeItemType);
            CollectionAccentDot.Visibility = Visibility.Visible;
            NewItemButtonText.Text = ItemTypeProfile.NewItemLabelFor(activeItemType);
            SearchBox.PlaceholderText = $"Search {noun}…";
        }

        var action = CollectionActionColor(activeItemType);
        NewItemButton.Background = new SolidColorBrush(action);
        NewItemButton.BorderBrush = new SolidColorBrush(action);
        // The password-strength sort options apply only to logins and to the mixed all-types view.
        // When the collection is not a password one, a selection at index 6 or 7 falls back to
        // index 0.
        var isPasswordCollection = activeItemType is null or "login";
        StrongestPasswordSortOption.Visibility = isPasswordCollection ? Visibility.Visible : Visibility.Collapsed;
        WeakestPasswordSortOption.Visibility = isPasswordCollection ? Visibility.Visible : Visibility.Collapsed;
        if (!isPasswordCollection && SortCombo.SelectedIndex is 6 or 7) SortCombo.SelectedIndex = 0;
    }

    /// <summary>
    /// The typed layout is used only for the plain "all" filter with no folder or tag narrowing and
    /// a type other than login. Logins and any narrowed view keep the ordinary entries list.
    /// </summary>
    private bool UsesTypedCollectionLayout() => activeFilter == "all" &&
        activeFolderId is null && activeTag is null &&
        activeItemType is not null && activeItemType != "login";

    /// <summary>
    /// Sets up the typed view for one type in this order: layout and template, then the visible
    /// header parts and panels, then accessibility names and header text. The count drives plural
    /// labels; for wifi, 1 gives "1 network" and 3 gives "3 networks".
    /// </summary>
    private void ConfigureTypedCollectionPresentation(string type, int count)
    {
        // When the list control is not available yet, nothing is configured.
        if (TypedItemsList is null) return;

        // Apply the responsive mode before the list is laid out for the
        // current workspace width.
        if (WorkspaceView.ActualWidth > 0)
            ApplyResponsiveTypedCollectionContentLayout(WorkspaceView.ActualWidth, type);

        // Keep the selected grid template canonical so a type switch does not
        // retain one database's proportions for another.
        ApplyTypedCollectionTemplate(type);
        RefreshResponsiveTypedCollectionGrid();

        // Secure notes replace the item list and the security panel with the note workspace.
        var isNoteWorkspace = type == "secure-note";
        TypedCollectionHeaderPanel.Visibility = type switch
        {
            "secure-note" or "software-license" => Visibility.Collapsed,
            _ => Visibility.Visible
        };
        TypedCollectionIconTile.Visibility = type is "payment-card" or "wifi"
            ? Visibility.Collapsed
            : Visibility.Visible;
        TypedCollectionHeaderCopyPanel.Margin = type is "payment-card" or "wifi"
            ? new Thickness(0)
            : new Thickness(12,0,0,0);
        TypedCollectionHeaderActionButton.Visibility = type == "wifi"
            ? Visibility.Visible
            : Visibility.Collapsed;
        TypedCollectionHeaderCountBadge.Visibility = type is "identity" or "ssh-key" or "generic"
            ? Visibility.Visible
            : Visibility.Collapsed;
        NoteWorkspacePanel.Visibility = isNoteWorkspace ? Visibility.Visible : Visibility.Collapsed;
        TypedItemsList.Visibility = isNoteWorkspace ? Visibility.Collapsed : Visibility.Visible;
        TypedCollectionSecurityPanel.Visibility = isNoteWorkspace ? Visibility.Collapsed : Visibility.Visible;
        CardWalletStatusPanel.Visibility = type == "payment-card" ? Visibility.Visible : Visibility.Collapsed;
        LicenseStatusSummaryPanel.Visibility = type == "software-license" ? Visibility.Visible : Visibility.Collapsed;
        ApiEnvironmentFilterPanel.Visibility = type == "api-credential" ? Visibility.Visible : Visibility.Collapsed;
        ApplyTypedCollectionTableHeaderVisibility(type);
        ApplyLicenseSummaryLayout();
        // Compact rows hide the masked-value hint to save space.
        ApiMaskedHintText.Visibility = compactTypedCollectionRows ? Visibility.Collapsed : Visibility.Visible;

        AutomationProperties.SetName(TypedItemsList, type switch { "software-license" => "Software license inventory", "generic" => "Custom records database", _ => $"{ItemTypeProfile.LabelFor(type)} collection" });
        AutomationProperties.SetName(ApiEnvironmentButtonsPanel, "Environment filter");
        // Leaving the API credential type resets its environment filter to "All", so a later
        // return starts unfiltered.
        if (type != "api-credential") activeApiEnvironment = "All";

        // Returning away from Secure Notes restores the ordinary typed browser.
        if (!isNoteWorkspace && noteWorkspaceItem is not null) ClearNoteWorkspace();

        // Item2 to Item5 supply the header title, description, count noun and security note. Only
        // payment cards also put the count into the description.
        var header = type switch
        {
            "secure-note" => ("▤", "Notebook", "A private writing space with readable previews and fast editing.", count == 1 ? "encrypted page" : "encrypted pages", "Note content is visible only while this vault is unlocked."),
            "payment-card" => ("▣", "Your wallet", $"{count} saved {(count == 1 ? "card" : "cards")} · numbers remain masked", count == 1 ? "saved card" : "saved cards", "Full card numbers, security codes, and PINs stay inside the protected record."),
            "identity" => ("ID", "Private directory", "Contact details at a glance · document numbers stay hidden", count == 1 ? "person" : "people", "Government identifiers and document numbers never render in this directory."),
            "software-license" => ("✓", "License inventory", "Products, versions, owners, and activation status.", count == 1 ? "license" : "licenses", "License keys remain masked until you open the protected record."),
            "api-credential" => ("{ }", "Secrets workspace", "Filter credentials by deployment environment", count == 1 ? "credential" : "credentials", "Open a record to access its protected key and secret values."),
            "ssh-key" => (">_", "Host inventory", "Connection metadata is visible; private keys and passphrases are not", count == 1 ? "host configured" : "hosts configured", "Private keys and passphrases stay encrypted inside the protected record."),
            "wifi" => ("≋", "Known networks", "Saved wireless configurations in this vault", count == 1 ? "network" : "networks", "Network passwords are available only inside the protected record view."),
            "generic" => ("◇", "Flexible database", "Columns adapt to the fields in your records", count == 1 ? "record" : "records", "Concealed and autofill field values never render in this database view."),
            _ => ("◇", "Private collection", "Purpose-built protected records.", count == 1 ? "record" : "records", "Open a protected record to reveal its sensitive values.")
        };

        TypedCollectionIconText.Glyph = ItemTypeProfile.NativeGlyphFor(type);
        TypedCollectionIconText.FontSize = 17;
        TypedCollectionHeaderTitle.Text = header.Item2;
        TypedCollectionHeaderDescription.Text = header.Item3;
        TypedCollectionHeaderCount.Text =
            $"{count} {header.Item4}";
        // This is set for every type, but the note workspace panel is only visible for secure
        // notes.
        NoteWorkspaceCountText.Text = $"{count} encrypted {(count == 1 ? "page" : "pages")}";
        TypedCollectionSecurityNote.Text = header.Item5;
        var accent = CollectionAccentBrush(type);
        TypedCollectionIconText.Foreground = accent;
        TypedCollectionIconTile.BorderBrush = accent;
    }

    /// <summary>
    /// Fills per-type summaries from the items currently shown; at most one type block matches. The
    /// identity and generic types replace the list's ItemsSource with regrouped or wrapped rows,
    /// and the other types leave it as the caller set it.
    /// </summary>
    private void UpdateTypedCollectionSummary(string type, IReadOnlyList<ItemSummary> visibleItems)
    {
        if (type == "payment-card")
        {
            // Card colours cycle by position: the fourth card, at index 3, gets palette 0. A
            // re-sort or filter therefore changes which colour each card gets.
            for (var index = 0; index < visibleItems.Count; index++) visibleItems[index].CardPaletteIndex = index % 3;
            var expiring = visibleItems.Count(CardExpiresSoon);
            // A card counts as current when it is not expiring soon, so the two counts always add
            // up to the visible total.
            CardWalletCurrentText.Text = $"{visibleItems.Count - expiring} current";
            CardWalletExpiringText.Text = $"{expiring} expiring soon";
            CardWalletExpiringBadge.Visibility = expiring > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        if (type == "identity")
        {
            var grouped = new List<ItemSummary>(visibleItems.Count);
            // Groups by the identity key ignoring case, with groups ordered by key in the current
            // culture and items kept in their incoming order within each group. Only the first
            // item in a group carries the header text, so the list shows one heading per group.
            foreach (var group in visibleItems.GroupBy(item => item.IdentityGroupKey, StringComparer.OrdinalIgnoreCase).OrderBy(group => group.Key, StringComparer.CurrentCultureIgnoreCase))
            {
                var first = true;
                foreach (var item in group)
                {
                    item.IdentityGroupHeader = first ? group.Key : "";
                    grouped.Add(item);
                    first = false;
                }
            }
            TypedItemsList.ItemsSource = grouped;
        }

        if (type == "software-license")
        {
            LicenseTotalCountText.Text = visibleItems.Count.ToString(CultureInfo.InvariantCulture);
            // "Perpetual" counts as active. A status that matches none of the listed strings
            // counts only toward the total.
            LicenseActiveCountText.Text = visibleItems.Count(item => item.LicenseStatusDisplay is "Active" or "Perpetual").ToString(CultureInfo.InvariantCulture);
            LicenseExpiringCountText.Text = visibleItems.Count(item => item.LicenseStatusDisplay == "Expiring soon").ToString(CultureInfo.InvariantCulture);
            LicenseExpiredCountText.Text = visibleItems.Count(item => item.LicenseStatusDisplay == "Expired").ToString(CultureInfo.InvariantCulture);
        }

        if (type == "api-credential") UpdateApiEnvironmentButtons();

        if (type == "generic")
        {
            // The columns come from the custom field labels of the visible records.
            var columns = CustomCollectionColumns(visibleItems);
            ConfigureCustomCollectionColumns(columns);
            TypedItemsList.ItemsSource = visibleItems.Select(item => new CustomCollectionRow(item, columns)).ToArray();
            // The count is the number of custom columns plus two, so two distinct labels give "4
            // visible columns". This replaces the count text set in
            // ConfigureTypedCollectionPresentation.
            TypedCollectionHeaderCount.Text = $"{columns.Length + 2} visible columns";
        }
    }

    /// <summary>
    /// Collects up to three distinct custom field labels in the order first seen across the items,
    /// and stops scanning once three are found. Labels are trimmed and blanks skipped. Duplicates
    /// are matched case-sensitively, so "Host" and "host" become separate columns.
    /// </summary>
    private static string[] CustomCollectionColumns(IEnumerable<ItemSummary> visibleItems)
    {
        var columns = new List<string>(3);
        // Do not invent a sample field set for an empty vault. The table header
        // remains visible as the schema affordance; populated records supply
        // the only user-backed columns.
        foreach (var item in visibleItems)
            foreach (var field in item.Preview.CustomFields)
            {
                var label = field.Label.Trim();
                if (label.Length == 0 || columns.Contains(label, StringComparer.Ordinal)) continue;
                columns.Add(label);
                if (columns.Count == 3) return columns.ToArray();
            }
        return columns.ToArray();
    }

    /// <summary>
    /// Sizes the three fixed header columns. Each present column gets an equal star share and its
    /// label, and each unused one collapses to zero width with empty text. Labels beyond the third
    /// would be ignored, but CustomCollectionColumns returns at most three.
    /// </summary>
    private void ConfigureCustomCollectionColumns(string[] columns)
    {
        // Keep the shared header in the same grid when there are fewer than the
        // maximum three dynamic columns, rather than allowing it to slide left.
        var definitions = new[] { CustomHeaderColumn1, CustomHeaderColumn2, CustomHeaderColumn3 };
        var labels = new[] { CustomHeaderColumn1Text, CustomHeaderColumn2Text, CustomHeaderColumn3Text };
        for (var index = 0; index < definitions.Length; index++)
        {
            var present = index < columns.Length;
            definitions[index].Width = present ? new GridLength(1, GridUnitType.Star) : new GridLength(0);
            labels[index].Text = present ? columns[index] : "";
        }
    }
}
