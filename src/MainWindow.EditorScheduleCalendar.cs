/*
 * Part of the main window that prepares confirmed destructive actions and drives the item editor's
 * schedule fields. The bulk item delete, folder delete and folder merge handlers each set the
 * confirmation overlay's text, put their deferred work in pendingDeleteAction and then show
 * DeleteConfirmOverlay, so nothing changes until that action is invoked. The editor's change
 * handlers refresh the save button and the preview. The expiry and reminder fields each pair a
 * date picker with a time picker. Presets, clear buttons and a calendar flyout built in code write
 * to those pickers, and UpdateEditorScheduleDisplay copies their values into the visible date and
 * time text.
 */
using System.Text.Json;
using Windows.Storage;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Storage.Pickers;
using Windows.Security.Cryptography;
using WinRT.Interop;

namespace WelleZo;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// When true, NameBox_TextChanged returns at once, so setting the name from code does not
    /// refresh the save button or the preview.
    /// </summary>
    private bool updatingEditorFields;
    /// <summary>
    /// Each of the three delete or merge handlers overwrites this field, so only the most recently
    /// prepared action is kept.
    /// </summary>
    private Func<Task>? pendingDeleteAction;

    private async void BulkDeleteButton_Click(object sender, RoutedEventArgs e)
    {
        // If the user declines to leave the item editor, the bulk delete stops here and no
        // confirmation is shown.
        if (!await ConfirmLeaveItemEditorAsync())
        {
            return;
        }

        var selected = SelectedVisibleItems();
        var count = selected.Length;
        // With no session or an empty selection the handler returns without a message and leaves
        // the overlay hidden.
        if (sessionId is null || count == 0)
        {
            return;
        }

        // The confirmation names the item only when exactly one is selected; for example, three
        // selected items give (null, 3).
        ConfigureMoveToTrashConfirmation(count == 1 ? selected[0].Name : null, count);
        pendingDeleteAction = async () =>
        {
            await RunBulkMutationAsync(
                ids => PassaryCoreBridge.BulkDeleteItems(sessionId!.Value, ids),
                "Selected items moved to trash.");
            // The editor is reset with "login" only after the bulk mutation has been awaited.
            ClearEditor("login");
        };
        DeleteConfirmOverlay.Visibility = Visibility.Visible;
    }

    private void DeleteSelectedFoldersButton_Click(object sender, RoutedEventArgs e)
    {
        var selected = ManageFolderList.SelectedItems.OfType<FolderSummary>().ToArray();
        // The pattern both checks for a session and copies its value into id, which the deferred
        // lambda captures, so the action uses the session that was present at click time.
        if (sessionId is not ulong id || selected.Length < 2)
        {
            StatusText.Text = "Select at least two folders.";
            return;
        }

        DeleteConfirmTitleText.Text = $"Delete {selected.Length} folders?";
        DeleteConfirmActionButton.Content = "Delete Folders";
        DeleteConfirmMessageText.Text = "Items will be moved to the root folder.";
        pendingDeleteAction = async () =>
        {
            // Folders are deleted one at a time. The first failure shows its error and stops, and
            // folders already deleted stay deleted, with no refresh and the selection kept.
            foreach (var folder in selected)
            {
                var envelope = PassaryCoreBridge.DeleteFolder(id, folder.Id);
                if (!envelope.Ok)
                {
                    StatusText.Text = envelope.Error ?? $"Could not delete {folder.Name}.";
                    return;
                }
            }
            // The selection is cleared before the refresh so that stale FolderSummary objects are
            // not left selected in the rebuilt list.
            ManageFolderList.SelectedItems.Clear();
            await RefreshVaultAsync("Selected folders deleted.");
            RefreshFolderManagementView();
        };
        DeleteConfirmOverlay.Visibility = Visibility.Visible;
    }

    private void MergeSelectedFoldersButton_Click(object sender, RoutedEventArgs e)
    {
        var selected = ManageFolderList.SelectedItems.OfType<FolderSummary>().ToArray();
        if (sessionId is not ulong id || selected.Length < 2)
        {
            StatusText.Text = "Select at least two folders to merge.";
            return;
        }

        var targetName = FolderMergeTargetBox.Text.Trim();
        // "All Entries" or "Root" in any letter case means the root. The root has no folder
        // object, so target stays null and null is passed as the merge target id.
        var targetsRoot = targetName.Equals("All Entries", StringComparison.OrdinalIgnoreCase)
            || targetName.Equals("Root", StringComparison.OrdinalIgnoreCase);
        // Otherwise the first folder whose name matches regardless of case is used; for example,
        // "work" matches a folder named "Work".
        var target = targetsRoot ? null : folders.FirstOrDefault(folder => folder.Name.Equals(targetName, StringComparison.OrdinalIgnoreCase));
        if (!targetsRoot && target is null)
        {
            StatusText.Text = "Choose an existing target folder or enter All Entries.";
            return;
        }

        DeleteConfirmTitleText.Text = $"Merge into {(targetsRoot ? "All Entries" : $"“{target!.Name}”")}?";
        DeleteConfirmActionButton.Content = "Merge & Delete";
        DeleteConfirmMessageText.Text = $"Move items from {selected.Length} selected folders, then delete the emptied source folders.";
        pendingDeleteAction = async () =>
        {
            // Each source folder is merged and then deleted; the target is kept even if it was
            // among the selected ones. If either step fails, processing stops there, and folders
            // already handled stay merged and deleted without a refresh.
            foreach (var folder in selected.Where(folder => folder.Id != target?.Id))
            {
                // target?.Id is null when the target is the root, which is how MergeFolders is
                // asked to move items to the root.
                var merge = PassaryCoreBridge.MergeFolders(id, folder.Id, target?.Id);
                if (!merge.Ok)
                {
                    StatusText.Text = merge.Error ?? $"Could not merge {folder.Name}.";
                    return;
                }
                var delete = PassaryCoreBridge.DeleteFolder(id, folder.Id);
                if (!delete.Ok)
                {
                    StatusText.Text = delete.Error ?? $"Merged {folder.Name}, but could not delete it.";
                    return;
                }
            }
            ManageFolderList.SelectedItems.Clear();
            // The success message names the target with the same root or folder-name choice that
            // the confirmation title used.
            await RefreshVaultAsync($"Merged items into {(targetsRoot ? "All Entries" : target!.Name)} and deleted selected folders.");
            RefreshFolderManagementView();
        };
        DeleteConfirmOverlay.Visibility = Visibility.Visible;
    }

    private void NameBox_TextChanged(object sender, Microsoft.UI.Xaml.Controls.TextChangedEventArgs e)
    {
        if (updatingEditorFields) return;
        UpdateEditorSaveButton();
        UpdateEditorPreview();
    }

    private void EditorPreviewSource_TextChanged(object sender, Microsoft.UI.Xaml.Controls.TextChangedEventArgs e)
    {
        UpdateEditorPreview();
    }

    private void EditorPreviewPasswordSource_PasswordChanged(object sender, RoutedEventArgs e)
    {
        UpdateEditorPreview();
    }

    private void EditorPreviewSelectionSource_SelectionChanged(object sender, Microsoft.UI.Xaml.Controls.SelectionChangedEventArgs e)
    {
        // Wi-Fi security buttons are updated before the preview when the security combo box raised
        // the event, so the preview reads the updated state.
        if (sender == WifiSecurityCombo) UpdateWifiSecurityButtons();
        UpdateEditorPreview();
    }

    private void EditorDatePresetButton_Click(object sender, RoutedEventArgs e)
    {
        // Preset buttons carry a Tag of the form "kind:days". For example, "expires:30" splits
        // into "expires" and "30", which gives a date 30 days from now.
        if (sender is not Button { Tag: string tag }) return;
        var parts = tag.Split(':', 2, StringSplitOptions.TrimEntries);
        // A tag without a colon, or with a day count that is not a whole number, is ignored.
        // TrimEntries allows a tag such as "expires: 30", and negative offsets are accepted.
        if (parts.Length != 2 || !int.TryParse(parts[1], out var offsetDays)) return;
        var target = DateTimeOffset.Now.AddDays(offsetDays);
        // The time keeps the current hour and minute and drops the seconds.
        var time = new TimeSpan(target.Hour, target.Minute, 0);
        switch (parts[0])
        {
            case "purchase":
                // The purchase preset sets only the date; it has no time picker and does not
                // change the schedule display.
                SoftwarePurchaseDatePicker.Date = target;
                break;
            case "expires":
                ExpiresPicker.Date = target;
                ExpiresTimePicker.Time = time;
                UpdateEditorScheduleDisplay();
                break;
            case "reminder":
                ReminderPicker.Date = target;
                ReminderTimePicker.Time = time;
                UpdateEditorScheduleDisplay();
                break;
        }
    }

    private void EditorScheduleDateButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string scheduleKind }) return;
        // The Tag names the schedule kind. EditorScheduleControls treats any value other than
        // "reminder" as expiry.
        var (datePicker, timePicker, _, _, _, _) = EditorScheduleControls(scheduleKind);
        ShowEditorScheduleDateFlyout((Button)sender, datePicker, timePicker);
    }

    private void EditorScheduleTimeButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string scheduleKind }) return;
        var (datePicker, timePicker, _, _, _, _) = EditorScheduleControls(scheduleKind);
        ShowEditorScheduleTimeFlyout((Button)sender, datePicker, timePicker);
    }

    private void EditorScheduleClearButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string scheduleKind }) return;
        var (datePicker, timePicker, _, _, _, _) = EditorScheduleControls(scheduleKind);
        datePicker.Date = null;
        var now = DateTimeOffset.Now;
        // The time is reset to the current hour and minute, so the next date that is picked starts
        // from the present time.
        timePicker.Time = new TimeSpan(now.Hour, now.Minute, 0);
        UpdateEditorScheduleDisplay();
    }

    /// <summary>
    /// Any kind other than "reminder", including a misspelled one, resolves to the expiry controls.
    /// </summary>
    private (CalendarDatePicker DatePicker, TimePicker TimePicker, TextBlock DateText, TextBlock TimeText, Button ClearButton, string EmptyText) EditorScheduleControls(string scheduleKind)
    {
        if (scheduleKind == "reminder")
        {
            return (ReminderPicker, ReminderTimePicker, ReminderDateText, ReminderTimeText, ReminderScheduleClearButton, "No reminder");
        }

        return (ExpiresPicker, ExpiresTimePicker, ExpiresDateText, ExpiresTimeText, ExpiresScheduleClearButton, "No expiry");
    }

    private void UpdateEditorScheduleDisplay()
    {
        // Both schedules are refreshed on every call, whichever one changed.
        UpdateEditorScheduleDisplay(EditorScheduleControls("expires"));
        UpdateEditorScheduleDisplay(EditorScheduleControls("reminder"));
    }

    /// <summary>
    /// Without a date the date line shows the empty text, the time line is blank and the clear
    /// button is hidden.
    /// </summary>
    private static void UpdateEditorScheduleDisplay((CalendarDatePicker DatePicker, TimePicker TimePicker, TextBlock DateText, TextBlock TimeText, Button ClearButton, string EmptyText) controls)
    {
        var date = controls.DatePicker.Date;
        controls.DateText.Text = date?.ToString("d MMM yyyy", System.Globalization.CultureInfo.CurrentCulture) ?? controls.EmptyText;
        // The TimeSpan is added to today's date so that it can be formatted as a time of day; for
        // example, 9:05 shows as "09:05".
        controls.TimeText.Text = date is null ? "" : DateTime.Today.Add(controls.TimePicker.Time).ToString("HH:mm", System.Globalization.CultureInfo.CurrentCulture);
        controls.ClearButton.Visibility = date is null ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// A new calendar flyout is built on each open. Every call adds fresh controls and handlers,
    /// and nothing is reused between opens.
    /// </summary>
    private void ShowEditorScheduleDateFlyout(
        Button target,
        CalendarDatePicker datePicker,
        TimePicker timePicker)
    {
        // The flyout opens on the month of the selected date, or on the current month when no date
        // is set. For example, a date of 17 March gives a visible month of 1 March.
        var selectedDate = datePicker.Date?.Date;
        var visibleMonth = (selectedDate ?? DateTimeOffset.Now.Date);
        visibleMonth = new DateTime(visibleMonth.Year, visibleMonth.Month, 1);

        var flyout = new Flyout
        {
            FlyoutPresenterStyle = (Style)RootShell.Resources["EditorScheduleFlyoutPresenterStyle"],
        };

        var monthTitle = new TextBlock
        {
            Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(255, 231, 235, 243)),
            FontSize = 16,
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
        };
        var previousButton = EditorScheduleFlyoutIconButton("\uE76B", "Previous month", 36);
        var nextButton = EditorScheduleFlyoutIconButton("\uE76C", "Next month", 36);
        // The title takes the remaining width, and the two arrow buttons keep their natural size
        // on the right.
        var monthHeader = new Grid { ColumnSpacing = 7 };
        monthHeader.ColumnDefinitions.Add(new ColumnDefinition());
        monthHeader.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        monthHeader.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        monthHeader.Children.Add(monthTitle);
        Grid.SetColumn(previousButton, 1);
        Grid.SetColumn(nextButton, 2);
        monthHeader.Children.Add(previousButton);
        monthHeader.Children.Add(nextButton);

        var weekdayHeaderGrid = new Grid { ColumnSpacing = 2 };
        var dayGrid = new Grid { ColumnSpacing = 2, RowSpacing = 2 };
        for (var column = 0; column < 7; column++)
        {
            weekdayHeaderGrid.ColumnDefinitions.Add(new ColumnDefinition());
            dayGrid.ColumnDefinitions.Add(new ColumnDefinition());
        }
        // Six rows are enough for any month: at most 6 leading blanks plus 31 days fill 37 of the
        // 42 cells.
        for (var row = 0; row < 6; row++)
        {
            dayGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        }

        var firstDayOfWeek = System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.FirstDayOfWeek;
        for (var offset = 0; offset < 7; offset++)
        {
            // The weekdays are rotated to start at the culture's first day. With Monday (1) first,
            // offset 6 gives (1+6)%7 = 0, which is Sunday.
            var day = (DayOfWeek)(((int)firstDayOfWeek + offset) % 7);
            var header = new TextBlock
            {
                Text = System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.AbbreviatedDayNames[(int)day].TrimEnd('.').ToUpperInvariant(),
                Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(255, 80, 96, 119)),
                FontSize = 9,
                FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Margin = new Thickness(0, 0, 0, 3),
                TextAlignment = TextAlignment.Center,
            };
            Grid.SetColumn(header, offset);
            weekdayHeaderGrid.Children.Add(header);
        }

        // The local function reads the captured visibleMonth, so the arrow handlers only change
        // that value and render again. The old day buttons are cleared first.
        void RenderMonth()
        {
            monthTitle.Text = visibleMonth.ToString("MMMM yyyy", System.Globalization.CultureInfo.CurrentCulture);
            dayGrid.Children.Clear();
            var days = DateTime.DaysInMonth(visibleMonth.Year, visibleMonth.Month);
            // The offset is the number of blank cells before day 1. If the month starts on
            // Wednesday (3) and weeks start on Monday (1), (3-1+7)%7 = 2, so day 1 sits in column
            // 2.
            var offset = ((int)visibleMonth.DayOfWeek - (int)firstDayOfWeek + 7) % 7;
            for (var day = 1; day <= days; day++)
            {
                var date = new DateTime(visibleMonth.Year, visibleMonth.Month, day);
                var button = new Button
                {
                    Content = day.ToString(System.Globalization.CultureInfo.CurrentCulture),
                    Style = (Style)RootShell.Resources["EditorCalendarDayButtonStyle"],
                };

                // Selected-day styling takes precedence, so the highlight for today shows only
                // when today is not the selected date.
                if (selectedDate == date)
                {
                    button.Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(255, 124, 58, 237));
                    button.BorderBrush = new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(255, 167, 139, 250));
                    button.Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(255, 255, 255, 255));
                    button.FontWeight = Microsoft.UI.Text.FontWeights.SemiBold;
                }
                else if (DateTime.Today == date)
                {
                    button.BorderBrush = new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(118, 139, 92, 246));
                    button.Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(255, 196, 181, 253));
                }

                // Because date is declared inside the loop, each button's handler captures its own
                // day.
                button.Click += (_, _) =>
                {
                    SetEditorScheduleDate(datePicker, timePicker, date);
                    flyout.Hide();
                };
                // For example, with an offset of 2, day 10 goes to cell 11, which is column 4 in
                // row 1.
                var cell = offset + day - 1;
                Grid.SetColumn(button, cell % 7);
                Grid.SetRow(button, cell / 7);
                dayGrid.Children.Add(button);
            }
        }

        previousButton.Click += (_, _) =>
        {
            // Moving between months changes only the visible month, not selectedDate, and
            // AddMonths on the first of a month keeps day 1.
            visibleMonth = visibleMonth.AddMonths(-1);
            RenderMonth();
        };
        nextButton.Click += (_, _) =>
        {
            visibleMonth = visibleMonth.AddMonths(1);
            RenderMonth();
        };
        RenderMonth();

        var shortcutPanel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        // The shortcut dates are computed when the flyout opens, not when a shortcut is clicked.
        AddEditorScheduleDateAction(shortcutPanel, "Today", DateTime.Today, datePicker, timePicker, flyout);
        AddEditorScheduleDateAction(shortcutPanel, "Tomorrow", DateTime.Today.AddDays(1), datePicker, timePicker, flyout);
        AddEditorScheduleDateAction(shortcutPanel, "+7 days", DateTime.Today.AddDays(7), datePicker, timePicker, flyout);
        var clearButton = EditorScheduleFlyoutButton("Clear", double.NaN);
        clearButton.Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(255, 248, 113, 113));
        // This Clear removes only the date and leaves the time picker unchanged, unlike
        // EditorScheduleClearButton_Click, which also resets the time to now.
        clearButton.Click += (_, _) =>
        {
            datePicker.Date = null;
            UpdateEditorScheduleDisplay();
            flyout.Hide();
        };
        shortcutPanel.Children.Add(clearButton);

        var panel = new StackPanel { Spacing = 12 };
        panel.Children.Add(EditorScheduleFlyoutHeading("SCHEDULE / DATE", "Pick a day"));
        panel.Children.Add(monthHeader);
        panel.Children.Add(weekdayHeaderGrid);
        panel.Children.Add(dayGrid);
        panel.Children.Add(new Border
        {
            BorderBrush = new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(255, 28, 42, 61)),
            BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(0, 12, 0, 0),
            Child = shortcutPanel,
        });
        flyout.Content = EditorScheduleFlyoutFrame(panel, 320);
        // The assembled panel is wrapped by EditorScheduleFlyoutFrame and shown anchored to the
        // button that was clicked.
        flyout.ShowAt(target);
    }
}
