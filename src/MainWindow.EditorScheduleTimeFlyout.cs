/*
 * Builds the item editor's schedule-time flyout from code and handles several other editor and
 * list controls. The flyout holds its hour and minute in local variables that the steppers and
 * preset buttons change. It writes them to the TimePicker only when "Use this time" is clicked.
 * Small static and instance helpers give the flyout its heading, frame, buttons and steppers. The
 * remaining handlers copy preset button tags into fields and restyle the Wi-Fi security buttons.
 * Others refresh the preview, enable saving, run bulk restore or purge, keep the select-all boxes
 * in step, and load or clear the secure-note workspace.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.IO.Pipes;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using Encoding = System.Text.Encoding;
using AppNotificationManager = Microsoft.Windows.AppNotifications.AppNotificationManager;
using AppNotificationBuilder = Microsoft.Windows.AppNotifications.Builder.AppNotificationBuilder;
// Disambiguate Microsoft.UI.* from Microsoft.Windows.SDK.NET / Windows.* projections.
using Grid = Microsoft.UI.Xaml.Controls.Grid;
using RowDefinition = Microsoft.UI.Xaml.Controls.RowDefinition;
using ColumnDefinition = Microsoft.UI.Xaml.Controls.ColumnDefinition;
using StackPanel = Microsoft.UI.Xaml.Controls.StackPanel;
using Microsoft.UI.Xaml;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Composition;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Input;
using TextBox = Microsoft.UI.Xaml.Controls.TextBox;
using TextBlock = Microsoft.UI.Xaml.Controls.TextBlock;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Controls;
using InputScopeNameValue = Microsoft.UI.Xaml.Input.InputScopeNameValue;
using Microsoft.UI.Xaml.Shapes;
using Path = Microsoft.UI.Xaml.Shapes.Path;
using Windows.Foundation;
using Windows.ApplicationModel.DataTransfer;
using Windows.Graphics;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using WinRT.Interop;
using ZXing;
using ZXing.Common;

namespace WelleZo;

public sealed partial class MainWindow : Window
{
    // Schedule time flyout: digital time readout, hour/minute steppers and preset
    // times. Date and Time remain the two fields submitted by the editor.
    private void ShowEditorScheduleTimeFlyout(Button target, CalendarDatePicker datePicker,
        TimePicker timePicker)
    {
        // hour and minute are working copies shared by the local functions below; dismissing the
        // flyout without clicking apply leaves timePicker unchanged.
        var hour = timePicker.Time.Hours;
        var minute = timePicker.Time.Minutes;
        var flyout = new Flyout {
            FlyoutPresenterStyle = (Style)RootShell.Resources["EditorScheduleFlyoutPresenterStyle"]
        };

        var digitalReadout = new TextBlock {
            FontFamily = new FontFamily("Cascadia Mono"), FontSize = 34,
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 255, 255, 255)),
            CharacterSpacing = 80, HorizontalAlignment = HorizontalAlignment.Center
        };
        // These two TextBlocks are handed to the steppers and also written by UpdateReadout, so
        // the values shown inside the steppers follow every change.
        var hourText = EditorScheduleStepperValue();
        var minuteText = EditorScheduleStepperValue();
        var adjustGrid = new Grid { ColumnSpacing = 10 };
        adjustGrid.ColumnDefinitions.Add(new ColumnDefinition());
        adjustGrid.ColumnDefinitions.Add(new ColumnDefinition());
        // The lambdas refer to local functions declared further down, which C# allows; each
        // stepper calls them with -1 or +1.
        var hourStepper = EditorScheduleStepper("HOUR", hourText, steps => AdjustHour(steps));
        var minuteStepper = EditorScheduleStepper("MINUTE", minuteText, steps => AdjustMinute(steps));
        // Only the minute stepper needs a column; the hour stepper stays in the default column 0.
        Grid.SetColumn(minuteStepper, 1);
        adjustGrid.Children.Add(hourStepper);
        adjustGrid.Children.Add(minuteStepper);

        void AdjustHour(int steps)
        {
            // Adding 24 before the modulo keeps the result non-negative: from hour 0 a step of -1
            // gives (0 - 1 + 24) % 24 = 23, and from 23 a step of +1 gives 0. This holds for steps
            // down to -24; the shown callers pass only -1 or +1.
            hour = (hour + steps + 24) % 24;
            UpdateReadout();
        }
        void AdjustMinute(int steps)
        {
            // Minutes wrap on their own without carrying into the hour: 0 with -1 gives 59, and 59
            // with +1 gives 0 while the hour stays the same.
            minute = (minute + steps + 60) % 60;
            UpdateReadout();
        }
        void UpdateReadout()
        {
            // The "00" format pads to two digits, so 7 is shown as "07" in the stepper and the
            // readout.
            hourText.Text = hour.ToString("00");
            minuteText.Text = minute.ToString("00");
            digitalReadout.Text = $"{hour:00}:{minute:00}";
        }
        // Fills all three texts once before the flyout is shown; until then they are empty.
        UpdateReadout();

        var quickActions = new StackPanel {
            Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal,
            Spacing = 6
        };
        // Each preset button captures its own hour and minute and overwrites the shared working
        // values, without touching the picker.
        void AddPresetAction(string label, int presetHour, int presetMinute)
        {
            // A NaN width makes EditorScheduleFlyoutButton leave Width unset, so the button sizes
            // to its label.
            var presetButton = EditorScheduleFlyoutButton(label, double.NaN);
            presetButton.Click += (_, _) =>
            {
                hour = presetHour;
                minute = presetMinute;
                UpdateReadout();
            };
            quickActions.Children.Add(presetButton);
        }
        // The clock is read once, when the flyout is built. The "Now" preset gives the opening
        // time, not the click time, and drops the seconds.
        var now = DateTimeOffset.Now;
        AddPresetAction("Now", now.Hour, now.Minute);
        AddPresetAction("09:00", 9, 0);
        AddPresetAction("12:00", 12, 0);
        AddPresetAction("18:00", 18, 0);
        var applyButton = EditorScheduleFlyoutButton("Use this time", double.NaN);
        applyButton.HorizontalAlignment = HorizontalAlignment.Stretch;
        applyButton.HorizontalContentAlignment = HorizontalAlignment.Center;
        applyButton.Background = new LinearGradientBrush {
            StartPoint = new Windows.Foundation.Point(0, 0), EndPoint = new Windows.Foundation.Point(1, 1),
            GradientStops = {
                new GradientStop { Color = Windows.UI.Color.FromArgb(255, 109, 40, 217), Offset = 0 },
                new GradientStop { Color = Windows.UI.Color.FromArgb(255, 79, 70, 229), Offset = 1 }
            }
        };
        applyButton.BorderBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 139, 92, 246));
        applyButton.Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 255, 255, 255));
        applyButton.FontWeight = FontWeights.SemiBold;
        // Writes the working values back with seconds set to 0, refreshes the schedule display and
        // then closes the flyout.
        applyButton.Click += (_, _) => {
            timePicker.Time = new TimeSpan(hour, minute, 0);
            UpdateEditorScheduleDisplay();
            flyout.Hide();
        };

        // The order of these children sets the layout from top to bottom: heading, readout,
        // steppers, presets, apply button.
        var content = new StackPanel { Spacing = 14 };
        content.Children.Add(EditorScheduleFlyoutHeading("SCHEDULE / TIME", "Set the exact moment"));
        content.Children.Add(new Border {
            Background = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 8, 14, 25)),
            BorderBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 28, 42, 61)),
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(13),
            Padding = new Thickness(14, 12, 14, 12),
            Child = digitalReadout
        });
        content.Children.Add(adjustGrid);
        content.Children.Add(quickActions);
        content.Children.Add(applyButton);
        flyout.Content = EditorScheduleFlyoutFrame(content, width: 300);
        flyout.ShowAt(target);
    }

    /// <summary>
    /// Eyebrow and title are joined by a newline in one TextBlock, so both lines share the same
    /// font, colour and line height.
    /// </summary>
    private static TextBlock EditorScheduleFlyoutHeading(string eyebrow, string title) => new() {
        Text = $"{eyebrow}\n{title}", Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 196, 181, 253)),
        FontSize = 11, FontWeight = FontWeights.SemiBold, CharacterSpacing = 60, LineHeight = 20
    };

    /// <summary>
    /// Wraps flyout content in a fixed-width border with a three-stop diagonal gradient.
    /// </summary>
    private static Border EditorScheduleFlyoutFrame(UIElement content, double width) => new() {
        Width = width,
        Background = new LinearGradientBrush {
            StartPoint = new Windows.Foundation.Point(0, 0), EndPoint = new Windows.Foundation.Point(1, 1),
            GradientStops = {
                new GradientStop { Color = Windows.UI.Color.FromArgb(255, 13, 19, 33), Offset = 0 },
                new GradientStop { Color = Windows.UI.Color.FromArgb(255, 8, 13, 22), Offset = .58 },
                new GradientStop { Color = Windows.UI.Color.FromArgb(255, 7, 20, 30), Offset = 1 }
            }
        },
        BorderBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 38, 50, 72)),
        BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(16), Padding = new Thickness(16),
        Child = content
    };

    /// <summary>
    /// The style is looked up by key in RootShell's resources each time a button is made; a width
    /// of NaN means "no explicit width".
    /// </summary>
    private Button EditorScheduleFlyoutButton(string content, double width)
    {
        var button = new Button {
            Content = content,
            Style = (Style)RootShell.Resources["EditorScheduleFlyoutButtonStyle"]
        };
        if (!double.IsNaN(width)) button.Width = width;
        return button;
    }

    /// <summary>
    /// Starts from a text button with empty content and replaces the content with an icon. The
    /// automation name and tooltip get the same text, so the icon-only button still has a readable
    /// label.
    /// </summary>
    private Button EditorScheduleFlyoutIconButton(string glyph, string automationName, double width)
    {
        var button = EditorScheduleFlyoutButton(string.Empty, width);
        button.Content = new FontIcon { Glyph = glyph, FontFamily = new FontFamily("Segoe Fluent Icons"), FontSize = 12 };
        AutomationProperties.SetName(button, automationName);
        ToolTipService.SetToolTip(button, automationName);
        return button;
    }

    private static TextBlock EditorScheduleStepperValue() => new() {
        Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 255, 255, 255)),
        FontFamily = new FontFamily("Cascadia Mono"), FontSize = 19, FontWeight = FontWeights.SemiBold,
        HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
    };

    /// <summary>
    /// The controls grid has Auto columns for the two 34-wide buttons and a star column for the
    /// value. The value therefore takes whatever width the stepper has left.
    /// </summary>
    private Border EditorScheduleStepper(string label, TextBlock value, Action<int> adjust)
    {
        var box = new StackPanel { Spacing = 7 };
        box.Children.Add(new TextBlock {
            Text = label, Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 86, 103, 127)),
            FontSize = 8, FontWeight = FontWeights.Bold, CharacterSpacing = 110,
            HorizontalAlignment = HorizontalAlignment.Center
        });
        var controls = new Grid { ColumnSpacing = 5 };
        controls.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        controls.ColumnDefinitions.Add(new ColumnDefinition());
        controls.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // The label is lowercased for the accessible names, so "HOUR" yields "Decrease hour" and
        // "Increase hour".
        var stepperLabel = label.ToLowerInvariant();
        var decrease = EditorScheduleFlyoutIconButton("\uE738", $"Decrease {stepperLabel}", 34);
        var increase = EditorScheduleFlyoutIconButton("\uE710", $"Increase {stepperLabel}", 34);
        decrease.Click += (_, _) => adjust(-1);
        increase.Click += (_, _) => adjust(1);
        controls.Children.Add(decrease);
        // value is the caller's TextBlock, placed here in the middle column; since an element can
        // have only one parent, each value block goes to exactly one stepper.
        Grid.SetColumn(value, 1);
        Grid.SetColumn(increase, 2);
        controls.Children.Add(value);
        controls.Children.Add(increase);
        box.Children.Add(controls);
        return new Border {
            Background = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 9, 15, 26)),
            BorderBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 28, 42, 61)),
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(12),
            Padding = new Thickness(9),
            Child = box
        };
    }

    /// <summary>
    /// Adds a date preset button to the given panel; clicking it sets the date and closes the
    /// flyout it belongs to.
    /// </summary>
    private void AddEditorScheduleDateAction(Microsoft.UI.Xaml.Controls.Panel panel, string label, DateTime date,
        CalendarDatePicker datePicker, TimePicker timePicker, Flyout flyout)
    {
        var button = EditorScheduleFlyoutButton(label, double.NaN);
        button.Click += (_, _) => {
            SetEditorScheduleDate(datePicker, timePicker, date);
            flyout.Hide();
        };
        panel.Children.Add(button);
    }

    private void SetEditorScheduleDate(CalendarDatePicker datePicker, TimePicker timePicker, DateTime date)
    {
        // When no date was chosen yet, the time is first set to the current hour and minute, so a
        // newly scheduled date starts at now. An existing date keeps its time.
        if (!datePicker.Date.HasValue) {
            var now = DateTimeOffset.Now;
            timePicker.Time = new TimeSpan(now.Hour, now.Minute, 0);
        }
        datePicker.Date = EditorScheduleDateOffset(date);
        UpdateEditorScheduleDisplay();
    }

    /// <summary>
    /// Drops the time part and marks the kind Unspecified, so the DateTimeOffset constructor
    /// accepts any offset. The offset is the local one for that calendar date, so a date across a
    /// daylight-saving change gets that date's offset rather than today's.
    /// </summary>
    private static DateTimeOffset EditorScheduleDateOffset(DateTime value)
    {
        var dateOnly = DateTime.SpecifyKind(value.Date, DateTimeKind.Unspecified);
        return new DateTimeOffset(dateOnly, TimeZoneInfo.Local.GetUtcOffset(dateOnly));
    }

    private void EditorEnvironmentPresetButton_Click(object sender, RoutedEventArgs e)
    {
        // Only a Button whose Tag is a string is handled; the tag text is copied into the
        // environment box as-is.
        if (sender is Microsoft.UI.Xaml.Controls.Button { Tag: string value }) ApiEnvironmentBox.Text = value;
    }

    private void EditorSshPortPresetButton_Click(object sender, RoutedEventArgs e)
    {
        // Same pattern as the environment presets: the button's string Tag becomes the SSH port
        // text.
        if (sender is Microsoft.UI.Xaml.Controls.Button { Tag: string value }) SshPortBox.Text = value;
    }

    private void EditorWifiSecurityButton_Click(object sender, RoutedEventArgs e)
    {
        // The security button's string Tag is the value selected in the combo box. The buttons are
        // then restyled and the preview rebuilt to match.
        if (sender is not Microsoft.UI.Xaml.Controls.Button { Tag: string value }) return;
        WifiSecurityCombo.SelectedValue = value;
        UpdateWifiSecurityButtons();
        UpdateEditorPreview();
    }

    private void UpdateWifiSecurityButtons()
    {
        // Returns while the combo or the first security button is still null, so calls made before
        // those controls exist do nothing.
        if (WifiSecurityCombo is null || WifiOpenSecurityButton is null) return;
        // A non-string or missing selection is treated as "WPA2" for highlighting.
        var selected = WifiSecurityCombo.SelectedValue as string ?? "WPA2";
        // The selected brush is a translucent tint (alpha 51 of 255); the clear brush is fully
        // transparent.
        var selectedBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(51, 99, 102, 241));
        var clearBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(0, 0, 0, 0));
        foreach (var button in new[] { WifiOpenSecurityButton, WifiWepSecurityButton, WifiWpaSecurityButton,
            WifiWpa2SecurityButton, WifiWpa3SecurityButton, WifiEnterpriseSecurityButton })
        {
            // Ordinal comparison means a button's Tag must match the selected value exactly,
            // including case.
            var active = string.Equals(button.Tag as string, selected, StringComparison.Ordinal);
            button.Background = active ? selectedBrush : clearBrush;
            button.Foreground = active
                ? new SolidColorBrush(Windows.UI.Color.FromArgb(255, 224, 231, 255))
                : (Microsoft.UI.Xaml.Media.Brush)RootShell.Resources["TextMuted"];
        }
        // Only the exact value "open" gets the optional-password hint; every other selection shows
        // the encrypted-storage hint.
        if (WifiPasswordHintText is not null)
            WifiPasswordHintText.Text = selected == "open" ? "Optional for open networks" : "Stored encrypted";
    }

    private void EditorPreviewToggleSource_Changed(object sender, RoutedEventArgs e) => UpdateEditorPreview();

    private void EditorPreviewModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Changes to the two layout visibility properties are ignored; any other model property
        // change rebuilds the preview.
        if (e.PropertyName is "CompactEditorLayoutVisibility" or "WideEditorLayoutVisibility") return;
        UpdateEditorPreview();
    }

    private void NotesBox_TextChanged(object sender, TextChangedEventArgs e) => UpdateEditorPreview();

    private void UpdateEditorSaveButton()
    {
        // Saving needs an open session and a name that is not blank. It also needs either no
        // selected item or one that is not marked deleted.
        if (SaveItemButton is not null) SaveItemButton.IsEnabled = sessionId is not null && selectedItem?.DeletedAt is null && !string.IsNullOrWhiteSpace(NameBox.Text);
    }

    private async void BulkRestoreButton_Click(object sender, RoutedEventArgs e)
    {
        // Each item id passed in is restored under the current session; the editor is reset to the
        // login type afterwards.
        await RunBulkMutationAsync(ids => PassaryCoreBridge.RestoreItems(sessionId!.Value, ids), "Selected items restored.");
        ClearEditor("login");
    }

    private void BulkPurgeButton_Click(object sender, RoutedEventArgs e)
    {
        // Does nothing without a session or with no selected visible items.
        var count = SelectedVisibleItems().Length;
        if (sessionId is null || count == 0) return;
        // Picks the singular or plural ending: 1 gives "entry", 3 gives "entries".
        DeleteConfirmTitleText.Text = $"Permanently delete {count} entr{(count == 1 ? "y" : "ies")}?";
        DeleteConfirmActionButton.Content = "Delete Permanently";
        DeleteConfirmMessageText.Text = "This removes the selected encrypted trash records and cannot be undone.";
        // The purge is stored in pendingDeleteAction rather than run here; this handler only fills
        // in and shows the confirmation overlay.
        pendingDeleteAction = async () =>
        {
            await RunBulkMutationAsync(ids => PassaryCoreBridge.PurgeItems(sessionId!.Value, ids), "Selected trash items permanently deleted.");
            ClearEditor("login");
        };
        DeleteConfirmOverlay.Visibility = Visibility.Visible;
    }

    private void UpdateSelectionSummary()
    {
        // Returns until the list and both select-all boxes exist.
        if (ItemsList is null || SelectAllItemsBox is null || TypedSelectAllItemsBox is null) return;
        var count = SelectedVisibleItems().Length;
        // With no visible items this is false, so an empty list never shows as all selected.
        var allVisibleSelected = visibleEntryItems.Length > 0 && count == visibleEntryItems.Length;
        // The flag is raised while the boxes are written and then put back to its earlier value
        // rather than cleared, so a call made while it was already raised leaves it raised.
        var wasUpdating = updatingSelectionUi;
        updatingSelectionUi = true;
        SelectAllItemsBox.IsChecked = allVisibleSelected;
        TypedSelectAllItemsBox.IsChecked = allVisibleSelected;
        TypedSelectionCountText.Text = count > 0 ? $"{count} selected" : "Select visible";
        updatingSelectionUi = wasUpdating;
    }

    private async void TypedCollectionItem_Tapped(object sender, TappedRoutedEventArgs e)
    {
        // Only elements whose Tag is a string item id open details.
        if (sender is not FrameworkElement { Tag: string id }) return;
        // Taps on items inside the note workspace list are ignored here, found by walking up the
        // visual tree from the tapped element.
        for (DependencyObject? ancestor = sender as DependencyObject; ancestor is not null; ancestor = VisualTreeHelper.GetParent(ancestor))
        {
            if (ReferenceEquals(ancestor, NoteWorkspaceItemsList)) return;
        }
        if (e.OriginalSource is DependencyObject source)
        {
            // Walks up from the element actually hit to the tapped item. A Button or CheckBox on
            // that path keeps its own click, and the details are not opened.
            for (DependencyObject? node = source; node is not null; node = VisualTreeHelper.GetParent(node))
            {
                if (ReferenceEquals(node, sender)) break;
                if (node is Button or CheckBox) return;
            }
        }
        await OpenItemDetailsAsync(id);
    }

    private async void NoteWorkspaceItemsList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Selection changes made by code (updatingNoteWorkspace) or during an ongoing change in
        // this handler return at once, which stops the handler from re-entering itself.
        if (updatingNoteWorkspace || noteWorkspaceSelectionChanging || NoteWorkspaceItemsList.SelectedItem is not ItemSummary item) return;
        noteWorkspaceSelectionChanging = true;
        try
        {
            // With unsaved edits, the list is first put back on the open note before asking, so
            // declining the prompt leaves both the selection and the editor unchanged.
            if (noteWorkspaceDirty && item.Id != noteWorkspaceSelectedId)
            {
                updatingNoteWorkspace = true;
                NoteWorkspaceItemsList.SelectedItem = visibleEntryItems.FirstOrDefault(candidate => candidate.Id == noteWorkspaceSelectedId);
                updatingNoteWorkspace = false;
                if (!await ConfirmLeaveItemEditorAsync()) return;
            }
            if (sessionId is null) return;
            // The clicked item is selected again because the block above may have reverted it. The
            // flag keeps this programmatic change from re-entering the handler.
            updatingNoteWorkspace = true;
            NoteWorkspaceItemsList.SelectedItem = item;
            updatingNoteWorkspace = false;
            LoadWorkspaceNote(item.Id);
        }
        finally
        {
            // Both flags are reset in finally, so an early return or an exception cannot leave the
            // handler blocked.
            noteWorkspaceSelectionChanging = false;
            updatingNoteWorkspace = false;
        }
    }

    private void LoadWorkspaceNote(string itemId)
    {
        if (sessionId is not { } id) return;
        // Loads the item synchronously; on failure the bridge's error, or a fallback message, goes
        // to the status text and the workspace keeps its current note.
        var result = PassaryCoreBridge.ItemDetail(id, itemId);
        if (!result.Ok || result.Item is not { } item)
        {
            StatusText.Text = result.Error ?? "Could not open the secure note.";
            return;
        }
        // Title and body are written while updatingNoteWorkspace is raised. The dirty flag is
        // cleared only afterwards, so the freshly loaded text counts as unmodified.
        updatingNoteWorkspace = true;
        noteWorkspaceItem = item;
        noteWorkspaceSelectedId = item.Id;
        NoteWorkspaceTitleBox.Text = item.Name;
        NoteWorkspaceBodyBox.Text = item.Notes ?? "";
        NoteReadTitleText.Text = item.Name;
        // The read view shows a placeholder for a blank note; the edit box gets an empty string
        // when Notes is null.
        NoteReadBodyText.Text = string.IsNullOrWhiteSpace(item.Notes) ? "This note is empty." : item.Notes;
        updatingNoteWorkspace = false;
        noteWorkspaceDirty = false;
        UpdateNoteWorkspaceState();
        ShowNoteWorkspaceMode(true);
        UpdateEditCurrentEntryMenuState();
    }

    private void ClearNoteWorkspace()
    {
        // Resets the note, its id and the dirty flag with updatingNoteWorkspace raised, so
        // clearing the selection and the boxes is treated as a programmatic change.
        updatingNoteWorkspace = true;
        noteWorkspaceItem = null;
        noteWorkspaceSelectedId = null;
        noteWorkspaceDirty = false;
        if (NoteWorkspaceItemsList is not null) NoteWorkspaceItemsList.SelectedItem = null;
        // This one null check is used for all four text elements; the workspace state is refreshed
        // only when the save button exists.
        if (NoteWorkspaceTitleBox is not null)
        {
            NoteWorkspaceTitleBox.Text = "";
            NoteWorkspaceBodyBox.Text = "";
            NoteReadTitleText.Text = "";
            NoteReadBodyText.Text = "";
        }
        updatingNoteWorkspace = false;
        if (SaveWorkspaceNoteButton is not null) UpdateNoteWorkspaceState();
        UpdateEditCurrentEntryMenuState();
    }
}
