/*
 * Small helper objects nested in the main window that carry state into callbacks and async steps.
 * The sync run context wraps every transport call and local file read with currency checks and
 * decides whether a written remote can be accepted as is. Other helpers restyle radio-button cards
 * and gate the dialog's primary button, pick the dialog button to focus, tint buttons on hover,
 * filter snapshots for pruning, and run browser-extension bridge requests. The rest merge folders,
 * filter items by folder, and edit a scheduled time in a flyout. Most hold an owner reference and
 * reach the window's controls and methods through it.
 */
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using System.Globalization;
using System.Text.Json.Nodes;
using System.Threading;
using Windows.UI;

namespace WelleZo;

public sealed partial class MainWindow : Window
{
    private sealed partial class SyncRunContext
    {
        /// <summary>
        /// Rereads the vault file, capped at MaximumVaultBytes, and throws if the window now points
        /// at another path, the bytes differ from expectedLocalEncrypted, the session summary is
        /// missing or failed, or the session is dirty.
        /// </summary>
        internal async Task VerifyLocalVaultUnchangedAsync()
        {
            // EnsureRunCurrent() runs before and after every await in this class, so a state change
            // or cancellation during the read is seen before the comparison runs.
            EnsureRunCurrent();
            var localEncrypted = await BoundedFileReader.ReadUtf8Async(syncVaultPath, SelectedFolderSyncTransport.MaximumVaultBytes, cancellationToken);
            EnsureRunCurrent();
            // The session check catches unsaved in-memory edits, which would leave the file bytes
            // identical but still make the sync result stale.
            var session = PassaryCoreBridge.GetSessionSummary(id);
            if (owner.vaultPath != syncVaultPath || localEncrypted != expectedLocalEncrypted || !session.Ok || session.Summary is null || session.Summary.Dirty)
            {
                throw new InvalidOperationException("The local vault changed while sync was running. Save it and retry sync.");
            }
        }

        /// <summary>
        /// Returns the transport's read result unchanged; the surrounding checks only make sure the
        /// run is still current.
        /// </summary>
        internal async Task<SelectedFolderReadResult> ReadRemoteAsync()
        {
            EnsureRunCurrent();
            var remote = await transport.ReadAsync(cancellationToken);
            EnsureRunCurrent();
            return remote;
        }

        /// <summary>
        /// Passes the version through to the transport with the encrypted payload and returns the
        /// written object's descriptor.
        /// </summary>
        internal async Task<SelectedFolderRemoteObject> WriteRemoteAsync(string encrypted, string version)
        {
            EnsureRunCurrent();
            var written = await transport.WriteAsync(encrypted, version, cancellationToken);
            EnsureRunCurrent();
            return written;
        }

        /// <summary>
        /// The accepted sync state is saved before the local file is rechecked. A mismatch here
        /// does not throw: the run still succeeds, but the vault is marked pending and a retry is
        /// scheduled.
        /// </summary>
        internal async Task AcceptWrittenRemoteAsync(SelectedFolderRemoteObject result)
        {
            EnsureRunCurrent();
            await owner.SaveAcceptedSyncStateAsync(syncVaultId, adapter, result);
            EnsureRunCurrent();
            var localEncrypted = await BoundedFileReader.ReadUtf8Async(syncVaultPath, SelectedFolderSyncTransport.MaximumVaultBytes, cancellationToken);
            EnsureRunCurrent();
            // If the local file's hash no longer equals the hash of what was uploaded, the file
            // was edited during the transport.
            if (SelectedFolderSyncTransport.HashContent(localEncrypted) != result.Descriptor.ContentHash)
            {
                await WindowsSyncStore.MarkPendingAsync(syncVaultId, adapter.Id, adapter.Kind, "Local vault changed during transport; encrypted sync queued.", null, null, false);
                EnsureRunCurrent();
                owner.ScheduleAutomaticSyncRetry();
            }
        }

        /// <summary>
        /// Records the uploaded content hash against the session id as proof of an encrypted
        /// backup.
        /// </summary>
        internal async Task RecordBackupProofAsync(SelectedFolderRemoteObject result)
        {
            EnsureRunCurrent();
            await owner.RecordEncryptedSyncBackupProofAsync(id, result.Descriptor.ContentHash);
            EnsureRunCurrent();
        }
    }

    /// <summary>
    /// Each selectors entry pairs two radio buttons with their borders, Item1 with Item3 and Item2
    /// with Item4. The optional credentialSelector uses the same layout but is drawn in amber.
    /// </summary>
    private sealed class SyncOptionCards
    {
        public MainWindow owner = null!;
        public Dictionary<string, (RadioButton, RadioButton, Border, Border)> selectors = new();
        public (RadioButton, RadioButton, Border, Border)? credentialSelector;

        /// <summary>
        /// The radio becomes the border's child, so callers place the returned border, not the
        /// radio. A blank or whitespace timestamp adds no second line.
        /// </summary>
        internal Border CreateCard(RadioButton radio, string label, string timestamp, string groupName)
        {
            radio.GroupName = groupName;
            radio.HorizontalAlignment = HorizontalAlignment.Stretch;
            radio.HorizontalContentAlignment = HorizontalAlignment.Stretch;
            var content = new StackPanel { Spacing = 4 };
            content.Children.Add(new TextBlock
            {
                Text = label,
                Foreground = new SolidColorBrush(Color.FromArgb(255, 226, 232, 240)),
                FontSize = 14,
                FontWeight = FontWeights.Medium
            });
            if (!string.IsNullOrWhiteSpace(timestamp))
            {
                content.Children.Add(new TextBlock
                {
                    Text = timestamp,
                    Foreground = new SolidColorBrush(Color.FromArgb(255, 100, 116, 139)),
                    FontSize = 12
                });
            }
            radio.Content = content;
            return new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(255, 2, 6, 23)),
                BorderBrush = (Brush)owner.RootShell.Resources["BorderStrong"],
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(12),
                Child = radio
            };
        }

        /// <summary>
        /// Selected cards get a solid accent border and a translucent tint (alpha 25), amber for
        /// credential cards and blue otherwise. Unselected cards go back to the BorderStrong
        /// resource and the opaque dark fill that CreateCard uses.
        /// </summary>
        internal void UpdateCard(RadioButton radio, Border card, bool credential = false)
        {
            var selected = radio.IsChecked == true;
            card.BorderBrush = selected
                ? new SolidColorBrush(credential ? Color.FromArgb(255, 251, 191, 36) : Color.FromArgb(255, 59, 130, 246))
                : (Brush)owner.RootShell.Resources["BorderStrong"];
            card.Background = selected
                ? new SolidColorBrush(credential ? Color.FromArgb(25, 245, 158, 11) : Color.FromArgb(25, 59, 130, 246))
                : new SolidColorBrush(Color.FromArgb(255, 2, 6, 23));
        }

        /// <summary>
        /// Restyles every card, then enables the primary button only when each pair and the
        /// credential pair, if present, has one option checked. With no selectors and no credential
        /// pair, All is true and the button is enabled.
        /// </summary>
        internal void RefreshSelection(object sender, RoutedEventArgs e)
        {
            foreach (var selector in selectors.Values)
            {
                UpdateCard(selector.Item1, selector.Item3);
                UpdateCard(selector.Item2, selector.Item4);
            }
            if (credentialSelector is { } credential)
            {
                UpdateCard(credential.Item1, credential.Item3, true);
                UpdateCard(credential.Item2, credential.Item4, true);
            }
            owner.CanonicalDialogPrimaryButton.IsEnabled =
                selectors.Values.All(value => value.Item1.IsChecked == true || value.Item2.IsChecked == true) &&
                (credentialSelector is not { } chosen || chosen.Item1.IsChecked == true || chosen.Item2.IsChecked == true);
        }
    }

    /// <summary>
    /// Focuses the requested primary or secondary button only while it is visible. Any other
    /// request, or a hidden button, falls back to the close button.
    /// </summary>
    private sealed class DialogDefaultFocus
    {
        public ContentDialogButton defaultButton;
        public MainWindow owner = null!;

        internal void FocusDefaultButton()
        {
            var button = defaultButton switch
            {
                ContentDialogButton.Primary when owner.CanonicalDialogPrimaryButton.Visibility == Visibility.Visible => owner.CanonicalDialogPrimaryButton,
                ContentDialogButton.Secondary when owner.CanonicalDialogSecondaryButton.Visibility == Visibility.Visible => owner.CanonicalDialogSecondaryButton,
                _ => owner.CanonicalDialogCloseButton
            };
            button.Focus(FocusState.Programmatic);
        }
    }

    /// <summary>
    /// Keeps the accent's RGB and varies only alpha: hover uses 20 for background and 89 for
    /// border, and leaving uses 12 and 38.
    /// </summary>
    private sealed class AccentButtonHover
    {
        public Button button = null!;
        public Color accent;

        internal void ApplyAccent(byte backgroundAlpha, byte borderAlpha)
        {
            button.Background = new SolidColorBrush(Color.FromArgb(backgroundAlpha, accent.R, accent.G, accent.B));
            button.BorderBrush = new SolidColorBrush(Color.FromArgb(borderAlpha, accent.R, accent.G, accent.B));
        }

        internal void Highlight(object sender, PointerRoutedEventArgs e) => ApplyAccent(20, 89);

        internal void Unhighlight(object sender, PointerRoutedEventArgs e) => ApplyAccent(12, 38);
    }

    private sealed class SnapshotPruneFilter
    {
        public RecoveryPolicy policy = null!;
        public DateTime cutoff;

        /// <summary>
        /// Index 0 is never pruned. Other entries go once their index reaches MaxAutomaticSnapshots
        /// or they were written before cutoff; with a maximum of 5, index 5 is pruned whatever its
        /// age, while index 2 is pruned only if older than cutoff.
        /// </summary>
        internal bool IsPrunable(FileInfo file, int index)
        {
            return index > 0 && (index >= policy.MaxAutomaticSnapshots || file.LastWriteTimeUtc < cutoff);
        }
    }

    private sealed class NativeExtensionBridgeRequest
    {
        public TaskCompletionSource<NativeExtensionBridgeResult> completion = null!;
        public CancellationToken cancellationToken;
        public MainWindow owner = null!;
        public JsonNode request = null!;

        /// <summary>
        /// TrySetCanceled does nothing if Run already set a result.
        /// </summary>
        internal void Cancel()
        {
            completion.TrySetCanceled(cancellationToken);
        }

        /// <summary>
        /// Being async void, this must not let exceptions escape, so every failure, including an
        /// already-requested cancellation, becomes a request-failed result. If Cancel completed the
        /// task first, that TrySetResult is a no-op.
        /// </summary>
        internal async void Run()
        {
            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                // With no protocol handler the request gets an unavailable error and is reported
                // as not mutating.
                var result = owner.nativeExtensionBridgeProtocol?.Handle(request, null)
                    ?? new NativeExtensionBridgeResult(BridgeError("unavailable"), false, null);
                // The vault is refreshed only when the handler changed it and a session is open;
                // the handler's status text is shown if it gave one.
                if (result.Mutated && owner.sessionId is not null)
                {
                    await owner.RefreshVaultAsync(result.Status ?? "Vault updated by the paired browser extension.");
                }
                completion.TrySetResult(result);
            }
            catch
            {
                completion.TrySetResult(new NativeExtensionBridgeResult(BridgeError("request-failed"), false, null));
            }
        }

        /// <summary>
        /// Builds the error envelope the bridge returns, with the error code as the only varying
        /// field.
        /// </summary>
        private static JsonObject BridgeError(string error) => new()
        {
            ["source"] = "passary-extension-bridge",
            ["protocolVersion"] = 1,
            ["type"] = "PASSARY_NATIVE_HOST_ERROR",
            ["error"] = error
        };
    }

    /// <summary>
    /// Merges the selected folders into target: first their items are moved, then every selected
    /// folder except the target is deleted. The first failure writes its message to the status text
    /// and stops, leaving earlier moves and deletions in place.
    /// </summary>
    private sealed class FolderMergeOperation
    {
        public string targetName = "";
        public FolderSummary[] selected = Array.Empty<FolderSummary>();
        public MainWindow owner = null!;
        public ulong id;
        public FolderSummary? target;

        /// <summary>
        /// Compares names ordinally and ignoring case.
        /// </summary>
        internal bool MatchesTargetName(FolderSummary folder)
        {
            return folder.Name.Equals(targetName, StringComparison.OrdinalIgnoreCase);
        }

        internal async Task MergeAsync()
        {
            var selectedIds = selected.Select(folder => folder.Id).ToHashSet(StringComparer.Ordinal);
            // Items with no folder are skipped; the others are kept when their folder is one of
            // the selected ids.
            var itemIds = owner.activeVaultItems
                .Where(item => item.FolderId is { } folderId && selectedIds.Contains(folderId))
                .Select(item => item.Id)
                .ToArray();
            // With no items to move, the bulk move is skipped and only deletion runs.
            if (itemIds.Length != 0)
            {
                // Passes the target's id, or null when there is no target.
                var moved = PassaryCoreBridge.BulkMoveItems(id, itemIds, target?.Id);
                if (!moved.Ok)
                {
                    owner.StatusText.Text = moved.Error ?? "Could not move the selected folder items.";
                    return;
                }
            }
            // The target folder may be among the selected ones, so it is excluded here to keep it.
            foreach (var folder in selected.Where(IsNotTarget))
            {
                var deleted = PassaryCoreBridge.DeleteFolder(id, folder.Id);
                if (!deleted.Ok)
                {
                    owner.StatusText.Text = deleted.Error ?? $"Could not delete {folder.Name}.";
                    return;
                }
            }
            // The input and selection are cleared only after every step succeeded.
            owner.FolderMergeTargetBox.Text = "";
            owner.ManageFolderList.SelectedItems.Clear();
            await owner.RefreshVaultAsync("Folders merged.");
            owner.RefreshFolderManagementView();
        }

        internal bool IsNotTarget(FolderSummary folder)
        {
            return folder.Id != target?.Id;
        }
    }

    private sealed class FolderItemFilter
    {
        public HashSet<string> selectedIds = new();

        /// <summary>
        /// Items with a null folder id never match.
        /// </summary>
        internal bool IsInSelectedFolder(ItemSummary item)
        {
            var folderId = item.FolderId;
            return folderId != null && selectedIds.Contains(folderId);
        }
    }

    /// <summary>
    /// Holds a draft hour and minute for the flyout. The time picker changes only when Apply runs,
    /// so closing the flyout another way discards the draft.
    /// </summary>
    private sealed class EditorScheduleTimeSelection
    {
        public TextBlock digitalReadout = null!;
        public int hour;
        public int minute;
        public TextBlock hourText = null!;
        public TextBlock minuteText = null!;
        public MainWindow owner = null!;
        public StackPanel quickActions = null!;
        public CalendarDatePicker datePicker = null!;
        public TimePicker timePicker = null!;
        public Flyout flyout = null!;

        internal void UpdateReadout()
        {
            digitalReadout.Text = $"{hour:00}:{minute:00}";
            hourText.Text = hour.ToString("00", CultureInfo.InvariantCulture);
            minuteText.Text = minute.ToString("00", CultureInfo.InvariantCulture);
        }

        internal void AdjustHour(int delta)
        {
            // Adding 24 keeps the operand non-negative for deltas down to -24, since % in C# keeps
            // the sign: hour 0 with delta -1 gives 23 % 24 = 23.
            hour = (hour + delta + 24) % 24;
            UpdateReadout();
        }

        internal void AdjustMinute(int delta)
        {
            // Wraps the same way: minute 59 with delta +1 gives 60 % 60 = 0.
            minute = (minute + delta + 60) % 60;
            UpdateReadout();
        }

        /// <summary>
        /// Each quick action overwrites both fields and refreshes the readout, but applies nothing
        /// until Apply.
        /// </summary>
        internal void AddQuickAction(string label, int targetHour, int targetMinute)
        {
            var button = owner.EditorScheduleFlyoutButton(label, double.NaN);
            button.Click += (_, _) =>
            {
                hour = targetHour;
                minute = targetMinute;
                UpdateReadout();
            };
            quickActions.Children.Add(button);
        }

        internal void Apply(object sender, RoutedEventArgs e)
        {
            if (!datePicker.Date.HasValue)
            {
                // A schedule needs a date, so today is filled in when none was picked.
                datePicker.Date = EditorScheduleDateOffset(DateTime.Today);
            }
            timePicker.Time = new TimeSpan(hour, minute, 0);
            owner.UpdateEditorScheduleDisplay();
            flyout.Hide();
        }
    }

    private sealed partial class FolderFlattenState
    {
        /// <summary>
        /// Shared state for flattening the folder list: the input folders, a string set of entries
        /// already visited, and the list that collects the output.
        /// </summary>
        public FolderSummary[] source = Array.Empty<FolderSummary>();
        public HashSet<string> visited = new();
        public List<FolderSummary> result = new();
    }
}
