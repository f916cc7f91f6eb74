/*
 * Builds the keyboard-shortcut settings list and runs the single shared editor panel that records,
 * validates and saves key combinations. It also routes global key presses to the copy-username and
 * copy-password commands. Each row in the summary gets a button that moves `ShortcutEditor` under
 * that row. A chord is captured either by recording keys or by the manual checkboxes and key
 * combo, and every save is checked by `KeyboardShortcuts.TryAssign` against a copy of
 * `shortcutBindings`. The flags `shortcutRecording`, `shortcutCandidateRejected` and
 * `shortcutWriteInProgress` are shared across the handlers and decide whether keys are captured
 * and whether Apply or another write is allowed.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.System;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage.Pickers;
using WinRT.Interop;
using ZXing;
using ZXing.Common;

namespace WelleZo;

public sealed partial class MainWindow
{
    // The current shortcut list is an auto-layout summary. Entering edit mode
    // moves the editor under the selected command.
    private void RenderShortcutRows()
    {
        // This runs before the rows are cleared because the click handler below adds the shared
        // editor into a row, so it may currently sit inside one of the panels that is about to be
        // discarded.
        DetachShortcutEditor();
        ShortcutSummaryList.Children.Clear();
        var query = ShortcutSearchBox.Text.Trim();
        // A command is kept when the trimmed query is empty or appears, ignoring case, in its
        // name, category or hint. Filter index 1 keeps only bindings that differ from the default,
        // and index 2 keeps only unassigned (null) ones. The indexer requires every command id to
        // be a key in `shortcutBindings`; a missing id throws.
        var commands = KeyboardShortcuts.Commands.Where(command =>
            (query.Length == 0 || $"{command.Name} {command.Category} {ShortcutHint(command.Id)}".Contains(query, StringComparison.OrdinalIgnoreCase)) &&
            (ShortcutFilterCombo.SelectedIndex != 1 || shortcutBindings[command.Id] != command.Default) &&
            (ShortcutFilterCombo.SelectedIndex != 2 || shortcutBindings[command.Id] is null)
        ).ToArray();
        // The counts are taken over all commands, not the filtered ones. For example, a command
        // whose default was cleared to null counts as customized but not as assigned.
        ShortcutStatsText.Text = $"{shortcutBindings.Count(pair => pair.Value is not null)} assigned  ·  {KeyboardShortcuts.Commands.Count(command => shortcutBindings[command.Id] != command.Default)} customized  ·  {KeyboardShortcuts.Commands.Count} actions";
        ShortcutEmptyText.Visibility = commands.Length == 0
            ? Visibility.Visible
            : Visibility.Collapsed;
        // `GroupBy` keeps categories in the order they first appear in `Commands`, and commands in
        // their original order within each group.
        foreach (var group in commands.GroupBy(command => command.Category))
        {
            ShortcutSummaryList.Children.Add(new TextBlock
            {
                Text = group.Key.ToUpperInvariant(),
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                Foreground = (Brush)RootShell.Resources["TextMuted"],
                Margin = new Thickness(0, 24, 0, 10)
            });
            foreach (var command in group)
            {
                // The outer row holds the grid and is also where the editor is added on click, so
                // the editor appears directly beneath this command's summary line.
                var row = new StackPanel { Spacing = 4 };
                var grid = new Grid { ColumnSpacing = 16, Padding = new Thickness(0, 14, 0, 14) };
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                var labels = new StackPanel { Spacing = 4, VerticalAlignment = VerticalAlignment.Center };
                labels.Children.Add(new TextBlock
                {
                    Text = command.Name,
                    FontSize = 15,
                    Foreground = (Brush)RootShell.Resources["TextPrimary"],
                    TextWrapping = TextWrapping.Wrap
                });
                // The label reads "Default" only when the chord equals the default. A cleared
                // shortcut whose default is non-null shows "No shortcut assigned" in the violet
                // customized colour.
                var chord = shortcutBindings[command.Id];
                labels.Children.Add(new TextBlock
                {
                    Text = chord is null ? "No shortcut assigned" : chord == command.Default ? "Default" : "Customized",
                    FontSize = 11,
                    Foreground = (Brush)RootShell.Resources[chord != command.Default ? "VioletChipText" : "TextMuted"]
                });
                grid.Children.Add(labels);
                var edit = new Button
                {
                    Style = (Style)RootShell.Resources["ChromeButton"],
                    Content = ShortcutKeyBadges(chord),
                    Padding = new Thickness(10, 8, 10, 8),
                    VerticalAlignment = VerticalAlignment.Center
                };
                AutomationProperties.SetName(
                    edit,
                    $"Change {command.Name} shortcut, {chord?.Display ?? "unassigned"}");
                ToolTipService.SetToolTip(edit, "Click to change shortcut");
                Grid.SetColumn(edit, 1);
                // Each lambda captures its own `row`, `command` and `edit` from this iteration.
                edit.Click += (_, _) =>
                {
                    // Clicks are ignored while a save is pending, so the editor cannot move to
                    // another command mid-write.
                    if (shortcutWriteInProgress) return;
                    DetachShortcutEditor();
                    // An element can have only one parent in XAML, so the editor is removed from
                    // its home container before it is added to this row.
                    ShortcutEditorHome.Children.Remove(ShortcutEditor);
                    row.Children.Add(ShortcutEditor);
                    shortcutEditorHost = row;
                    selectedShortcutId = command.Id;
                    // This button is remembered so that Cancel can return focus to it.
                    shortcutEditOrigin = edit;
                    RefreshShortcutEditor();
                    ShortcutEditor.Visibility = Visibility.Visible;
                    ShortcutRecordButton.Focus(FocusState.Programmatic); ShortcutEditor.StartBringIntoView(); // jump focus so screen readers announce the editor
                };
                grid.Children.Add(edit);
                row.Children.Add(grid);
                ShortcutSummaryList.Children.Add(new Border
                {
                    Child = row,
                    BorderBrush = (Brush)RootShell.Resources["Border"],
                    BorderThickness = new Thickness(0, 0, 0, 1)
                });
            }
        }
    }
    private FrameworkElement ShortcutKeyBadges(ShortcutChord? chord)
    {
        // Splits the chord's display text on '+' so that each key gets its own badge; for example,
        // a display of "Ctrl+Shift+C" gives three badges. A null chord shows a single "+ Add
        // shortcut" badge.
        var panel = new NaturalWrapPanel
        {
            HorizontalSpacing = 5,
            VerticalSpacing = 5,
            MaxWidth = 240
        };
        foreach (var part in chord?.Display.Split('+') ?? new[] { "+ Add shortcut" })
            panel.Children.Add(new Border
            {
                Background = (Brush)RootShell.Resources["SurfaceHover"],
                BorderBrush = (Brush)RootShell.Resources["BorderStrong"],
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(7, 3, 7, 3),
                Child = new TextBlock
                {
                    Text = part,
                    FontSize = 12,
                    Foreground = (Brush)RootShell.Resources["TextPrimary"]
                }
            });
        return panel;
    }

    private void RecordShortcutButton_Click(object sender, RoutedEventArgs e)
    {
        // Recording starts with the candidate marked rejected, so Apply refuses to save until a
        // valid chord is captured or the manual controls change. Focus stays on the button so its
        // `PreviewKeyDown` receives the keys.
        shortcutRecording = true; shortcutCandidateRejected = true;
        ShortcutRecordButton.Content = "Listening… press your key combination";
        ShortcutEditorStatusText.Visibility = Visibility.Collapsed; ShortcutRecordButton.Focus(FocusState.Programmatic);
    }

    private void ToggleShortcutManualButton_Click(object sender, RoutedEventArgs e)
    {
        ShortcutManualPanel.Visibility = ShortcutManualPanel.Visibility == Visibility.Visible
            ? Visibility.Collapsed
            : Visibility.Visible;
    }

    private void ShortcutManualModifier_Changed(object sender, RoutedEventArgs e) => AcceptManualShortcutCandidate();
    private void ShortcutManualKey_SelectionChanged(object sender, SelectionChangedEventArgs e) => AcceptManualShortcutCandidate();

    /// <summary>
    /// Any change to the manual modifiers or key ends recording and clears the rejection. The
    /// combination itself is validated later, when Apply calls `AssignShortcutAsync`. The
    /// `shortcutUiReady` and selection checks keep changes made while no command is selected from
    /// altering the state.
    /// </summary>
    private void AcceptManualShortcutCandidate()
    {
        if (!shortcutUiReady || SelectedShortcutId is null) return;
        shortcutRecording = false; shortcutCandidateRejected = false;
        ShortcutRecordButton.Content = "Click to record a shortcut";
        ShortcutEditorStatusText.Visibility = Visibility.Collapsed;
    }

    private void ShortcutRecordButton_LostFocus(object sender,
        RoutedEventArgs e)
    {
        // Losing focus stops recording but leaves `shortcutCandidateRejected` unchanged, so a
        // recording abandoned this way still cannot be applied.
        if (!shortcutRecording) return;
        shortcutRecording = false;
        ShortcutRecordButton.Content = "Click to record again";
    }

    private void ShortcutRecordButton_PreviewKeyDown(object sender, KeyRoutedEventArgs e)
    {
        // Tab is not marked handled, so focus can leave the button and recording ends. All other
        // keys are marked handled so they do not reach other handlers. Escape cancels and lets
        // `RefreshShortcutEditor` restore the editor.
        if (!shortcutRecording) return; if (e.Key == VirtualKey.Tab) { shortcutRecording = false; ShortcutRecordButton.Content = "Click to record again"; return; }
        e.Handled = true; if (e.Key == VirtualKey.Escape) { shortcutRecording = false; RefreshShortcutEditor(); return; }
        // WinUI reports held modifiers (Shift, Control, Menu and their left/right
        // variants) as their own key events. Those are expected intermediate
        // activations, not an error: accept when the real key arrives.
        switch (e.Key)
        {
            case VirtualKey.Shift or VirtualKey.Control or VirtualKey.Menu
                or VirtualKey.LeftShift or VirtualKey.RightShift
                or VirtualKey.LeftControl or VirtualKey.RightControl
                or VirtualKey.LeftMenu or VirtualKey.RightMenu:
                return;
        }
        // The chord combines the pressed key with the live modifier states read from the keyboard,
        // not from the event.
        var chord = new ShortcutChord((int)e.Key,
            ShortcutKeyDown(VirtualKey.Control), ShortcutKeyDown(VirtualKey.Menu),
            ShortcutKeyDown(VirtualKey.Shift));
        // The check runs against a copy, so recording never changes the active bindings; it only
        // proposes a candidate for Apply.
        var proposed = new Dictionary<string, ShortcutChord?>(shortcutBindings, StringComparer.Ordinal);
        var reason = "Windows-key combinations are reserved by Windows.";
        // Because `&&` short-circuits, a held Windows key skips `TryAssign` entirely and `reason`
        // keeps the Windows message. Otherwise `TryAssign` supplies its own reason through `out`.
        if (!ShortcutKeyDown(VirtualKey.LeftWindows) &&
            !ShortcutKeyDown(VirtualKey.RightWindows) &&
            KeyboardShortcuts.TryAssign(proposed, selectedShortcutId!, chord, out reason))
        {
            // Setting the checkboxes and combo can raise the manual change handlers, which reset
            // the button text and hide the status. The text, flag and status assignments below
            // come after those updates, so they win.
            shortcutRecording = false; ShortcutControlCheck.IsChecked = chord.Control;
            ShortcutAltCheck.IsChecked = chord.Alt; ShortcutShiftCheck.IsChecked = chord.Shift;
            // `Single` throws if no combo item (or more than one) has a `Tag` equal to this key.
            // The combo must therefore list each key that `TryAssign` can accept.
            ShortcutKeyCombo.SelectedItem = ShortcutKeyCombo.Items.Cast<ComboBoxItem>().Single(item => (int)item.Tag! == chord.Key);
            ShortcutRecordButton.Content = chord.Display;
            shortcutCandidateRejected = false;
            ShortcutEditorStatusText.Text = "Ready to save. This combination is available.";
            ShortcutEditorStatusText.Visibility = Visibility.Visible;
        }
        else
            { shortcutCandidateRejected = true; ShortcutEditorStatusText.Text = reason; ShortcutEditorStatusText.Visibility = Visibility.Visible; }
    }

    private void CancelShortcutEditButton_Click(object sender, RoutedEventArgs e)
    {
        DetachShortcutEditor(); shortcutEditOrigin?.Focus(FocusState.Programmatic);
    }

    private void ShowShortcutResetButton_Click(object sender, RoutedEventArgs e)
    { ShortcutResetConfirmation.Visibility = Visibility.Visible; }
    private void CancelShortcutResetButton_Click(object sender, RoutedEventArgs e)
    { ShortcutResetConfirmation.Visibility = Visibility.Collapsed; }

    private async void ApplyShortcutButton_Click(object sender, RoutedEventArgs e)
    {
        // This blocks saving after a rejected or unfinished recording. The manual values are still
        // revalidated by `AssignShortcutAsync`.
        if (shortcutCandidateRejected)
        {
            ShortcutEditorStatusText.Text =
                "Record an available combination or change the manual keys before saving.";
            ShortcutEditorStatusText.Visibility = Visibility.Visible;
            return;
        }
        // Apply proceeds only when the selected combo item carries a boxed int `Tag`; otherwise it
        // silently does nothing.
        if (ShortcutKeyCombo.SelectedItem is not ComboBoxItem { Tag: int key }) return;
        await AssignShortcutAsync(new ShortcutChord(
            key, ShortcutControlCheck.IsChecked == true, ShortcutAltCheck.IsChecked == true, ShortcutShiftCheck.IsChecked == true));
    }
    /// <summary>
    /// Assigning null disables the command's shortcut, subject to the same `TryAssign` check.
    /// </summary>
    private async void DisableShortcutButton_Click(object sender, RoutedEventArgs e) => await AssignShortcutAsync(null);
    private async void ResetShortcutButton_Click(object sender, RoutedEventArgs e)
    {
        // This restores just the selected command's default, which `TryAssign` may still reject if
        // another command now uses that chord.
        if (SelectedShortcutId is string id)
            await AssignShortcutAsync(KeyboardShortcuts.Commands.Single(command => command.Id == id).Default);
    }
    /// <summary>
    /// Reset-all writes the full default map directly, without any `TryAssign` check.
    /// </summary>
    private async void ResetAllShortcutsButton_Click(object sender, RoutedEventArgs e)
        => await SaveShortcutBindingsAsync(KeyboardShortcuts.Defaults());

    private async Task AssignShortcutAsync(ShortcutChord? chord)
    {
        // The selected id and the in-progress flag are checked before any work, so a second click
        // during a save does nothing.
        var id = SelectedShortcutId; if (id is null || shortcutWriteInProgress) return;
        // `TryAssign` works on a copy, so a rejected assignment leaves the live bindings
        // untouched.
        var proposed = new Dictionary<string, ShortcutChord?>(shortcutBindings, StringComparer.Ordinal);
        if (!KeyboardShortcuts.TryAssign(proposed, id, chord, out var reason))
        { ShortcutEditorStatusText.Text = reason; ShortcutEditorStatusText.Visibility = Visibility.Visible; return; }
        await SaveShortcutBindingsAsync(proposed);
    }

    // Shortcut keys are device-local metadata kept in a small per-user file.
    // The new bindings become active only after the write succeeds.
    private async Task SaveShortcutBindingsAsync(
        Dictionary<string, ShortcutChord?> proposed)
    {
        // Saving is skipped when another write is running or when there is no session. The flag is
        // set before the first await, so a re-entrant call returns early.
        if (shortcutWriteInProgress || sessionId is null) return;
        // Disable the shortcut controls while the local write is pending.
        shortcutWriteInProgress = true;
        ShortcutControls.IsEnabled = false;
        try
        {
            var json = KeyboardShortcuts.Serialize(proposed);
            // `CreateDirectory` does nothing when the folder already exists. The null-forgiving
            // operator assumes the path has a parent directory.
            Directory.CreateDirectory(Path.GetDirectoryName(ShortcutPreferencesPath)!);
            await WriteLocalMetadataAsync(ShortcutPreferencesPath, json);
            // The live map is replaced only after the write completes, and the summary is then
            // refreshed from it.
            shortcutBindings = proposed; ShortcutResetConfirmation.Visibility = Visibility.Collapsed;
            RefreshShortcutSummary();
            ShortcutStatusText.Text = "Shortcuts saved on this device.";
            ShortcutStatusText.Visibility = Visibility.Visible;
        }
        catch (Exception) // setup/I/O details may include user-profile paths
        {
            ShortcutStatusText.Text = "Could not save shortcuts. Your previous shortcuts are still active. Check that your local app data folder is writable, then try again.";
            // The failure text is copied into the editor status as well, so it is visible whether
            // or not the editor is open.
            ShortcutEditorStatusText.Text = ShortcutStatusText.Text;
            ShortcutEditorStatusText.Visibility = Visibility.Visible;
            ShortcutStatusText.Visibility = Visibility.Visible;
        }
        finally { shortcutWriteInProgress = false; ShortcutControls.IsEnabled = true; }
    }

    /// <summary>
    /// This is true while any of the nine overlays is visible. Global shortcuts and copy commands
    /// use it to stay inactive while a modal owns input.
    /// </summary>
    private bool ShortcutModalIsOpen =>
        TotpSetupOverlay.Visibility == Visibility.Visible ||
        ItemTypePickerOverlay.Visibility == Visibility.Visible ||
        TagIconPickerOverlay.Visibility == Visibility.Visible ||
        CryptoWizardOverlay.Visibility == Visibility.Visible ||
        SidebarRenameOverlay.Visibility == Visibility.Visible ||
        CanonicalDialogOverlay.Visibility == Visibility.Visible ||
        DeleteConfirmOverlay.Visibility == Visibility.Visible ||
        BulkMoveOverlay.Visibility == Visibility.Visible ||
        BulkTagOverlay.Visibility == Visibility.Visible;

    // Reads the physical key state for the current thread.
    private static bool ShortcutKeyDown(VirtualKey key) =>
        (Microsoft.UI.Input.InputKeyboardSource
            .GetKeyStateForCurrentThread(key) & Windows.UI.Core.CoreVirtualKeyStates.Down) != 0;

    private void CopyUsernameShortcut_Click(object sender, RoutedEventArgs e)
        => CopySelectedEntryField(password: false);

    private void CopyPasswordShortcut_Click(object sender, RoutedEventArgs e)
        => CopySelectedEntryField(password: true);

    private void RootShell_PreviewKeyDown(object sender, KeyRoutedEventArgs e)
    {
        // Global shortcuts are ignored when the event is already handled, there is no session, the
        // locked view is showing, a modal is open, or the shortcuts page is visible, so keys
        // pressed there are not also run as commands.
        if (e.Handled || sessionId is null || LockedView.Visibility == Visibility.Visible ||
            ShortcutsScroll.Visibility == Visibility.Visible || ShortcutModalIsOpen) return;
        var command = KeyboardShortcuts.Resolve(
            shortcutBindings, (int)e.Key, ShortcutKeyDown(VirtualKey.Control),
            ShortcutKeyDown(VirtualKey.Menu), ShortcutKeyDown(VirtualKey.Shift),
            ShortcutKeyDown(VirtualKey.LeftWindows) || ShortcutKeyDown(VirtualKey.RightWindows));
        // Only the two copy commands are acted on here. Any other resolved id leaves the event
        // unhandled.
        if (command is not ("copy-username" or "copy-password")) return;
        e.Handled = true;
        CopySelectedEntryField(command == "copy-password");
    }

    private void CopySelectedEntryField(bool password)
    {
        // The guards are repeated here because the copy buttons call this method without going
        // through the key handler.
        if (sessionId is not { } id || LockedView.Visibility == Visibility.Visible ||
            ShortcutModalIsOpen) return;
        // Do nothing while the vault is locked or a modal owns input. Trash
        // entries have no username or password command.
        if (EntriesViewPanel.Visibility != Visibility.Visible || activeFilter == "trash")
        {
            StatusText.Text = "Open or select one saved entry to copy its username or password.";
            return;
        }
        // More than one selected entry is refused. Exactly one selected entry copies its saved
        // values from the core rather than any editor text.
        var selected = SelectedVisibleItems();
        if (selected.Length > 1)
        {
            StatusText.Text = "Select just one entry to copy its username or password.";
            return;
        }
        var label = password ? "Password" : "Username";
        if (selected.Length == 1)
        {
            CopySavedEntryField(id, selected[0].Id, password, label);
            return;
        }
        // With the inspector open, copy its current editable text.
        if (InspectorSection.Visibility == Visibility.Visible)
        {
            var value = password ? ItemPasswordBox.Password : UsernameBox.Text;
            if (string.IsNullOrEmpty(value)) { StatusText.Text = $"This entry has no {label.ToLowerInvariant()}."; return; }
            CopyToClipboard(value, label);
            return;
        }
        // An open item editor without an inspector is refused. Otherwise the current editable
        // item, if any, is read from the core.
        if (HasOpenItemEditor) { StatusText.Text = "Open or select one saved entry to copy its username or password."; return; }
        if (CurrentEditableItemId() is not { } itemId) { StatusText.Text = "Open or select an entry first."; return; }
        CopySavedEntryField(id, itemId, password, label);
    }

    private void CopySavedEntryField(ulong id, string itemId, bool password, string label)
    {
        // The entry is fetched fresh, so an entry that was deleted (`DeletedAt` set) or that fails
        // to load is reported rather than copied.
        var envelope = PassaryCoreBridge.ItemDetail(id, itemId);
        if (!envelope.Ok || envelope.Item is not { DeletedAt: null } item)
        { StatusText.Text = "This entry is no longer available to copy."; return; }
        var value = password ? item.Password : item.Username;
        // A null or empty field is reported by name in lowercase, for example "This entry has no
        // password.", instead of copying an empty string.
        if (string.IsNullOrEmpty(value)) { StatusText.Text = $"This entry has no {label.ToLowerInvariant()}."; return; }
        CopyToClipboard(value, label);
    }
}
