using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Storage;
using Windows.System;
using WinRT.Interop;

namespace WelleZo;

/// <summary>
/// The window state the other pieces share: filters, editor and workspace state, timers, busy
/// flags and the pending keyfiles of the credential flows.
/// </summary>
public sealed partial class MainWindow
{
    private readonly bool isolatedAcceptance;
    private string? activeFolderId;
    private string? activeItemType;
    private string? activeTag;
    private ItemDetail? selectedItem;
    private ItemDetail? detailsItem;
    private ItemSummary? openEntryRowItem;
    private HashSet<string>? searchMatchItemIds;
    private long entrySearchVersion;
    private long vaultRefreshVersion;
    private long recentActivityRevision;
    private bool recentActivityNeedsRefresh;
    private DateTimeOffset? lastSavedAt;
    private string? editorBaselineHash;
    private bool showDetailsPassword;
    private bool compactRowDensity;
    private bool compactTypedCollectionRows;
    private bool organizeCompactShowDetail;
    private bool stackEditorRichFieldPairs;
    private bool settingsStackListRows;
    private bool entriesTableLayoutApplied;
    private double minimumWindowScale;
    private double? pendingLockedWidth;
    private Windows.Foundation.Size? pendingWorkspaceSize;
    private XamlRoot? windowXamlRoot;
    /// <summary>The settings view of MainWindow.xaml, set once the window's elements exist.</summary>
    private FrameworkElement? settingsPanel;

    private bool updatingSelectionUi;
    private bool updatingCollectionUi;
    private bool updatingSidebarFolderUi;
    private bool updatingSidebarTagUi;
    private bool updatingTagManagementUi;
    private bool updatingEditorTags;
    private bool updatingBulkTags;
    private bool updatingItemPasswordReveal;
    private bool updatingPreferencesUi;
    private bool preferencesUiReady;

    private string? sidebarInputMode;
    private string? sidebarCreateFolderParentId;
    private FolderSummary? sidebarRenameFolder;
    private TagSummary? sidebarRenameTag;

    private ItemDetail? noteWorkspaceItem;
    private string? noteWorkspaceSelectedId;
    private bool noteWorkspaceDirty;
    private bool updatingNoteWorkspace;
    private bool noteWorkspaceSelectionChanging;

    private GeneratedPassword? generatedPassword;
    private bool showGeneratedPassword;
    private bool generatorOpenedForEditor;
    private bool generatorUiReady;
    private int generatorPresetIndex;
    private MasterPasswordAssessment? masterPasswordAssessment;

    private string? selectedShortcutId;
    private Panel? shortcutEditorHost;
    private Control? shortcutEditOrigin;
    private bool shortcutUiReady;
    private bool shortcutRecording;
    private bool shortcutCandidateRejected;
    private bool shortcutWriteInProgress;

    private TaskCompletionSource<ContentDialogResult>? canonicalDialogCompletion;
    private Action? canonicalDialogSecondaryAction;
    private bool closeApproved;
    private bool closeDialogActive;

    private DispatcherTimer? autoLockTimer;
    private DispatcherTimer? clipboardTimer;
    private DispatcherTimer? copyToastTimer;
    private DispatcherTimer? statusToastTimer;
    private DispatcherTimer? saveStateTimer;
    private DispatcherTimer? detailsTotpTimer;
    private DispatcherTimer? passwordAnalysisTimer;
    private DispatcherTimer? tagUndoTimer;
    private int tagUndoSecondsRemaining;

    private string? importMode;
    private long importVersion;
    private bool importInProgress;
    private StorageFile? pendingImportFile;
    private byte[]? pendingKeePassKeyfileBytes;

    private bool credentialRecoveryInProgress;
    private byte[]? changePasswordKeyfileBytes;
    private string? changePasswordKeyfileName;
    private byte[]? recoveryCredentialKeyfileBytes;
    private string? recoveryCredentialKeyfileName;
    private string? recoveryCredentialKeyfileFingerprint;
    private string? cryptoWizardMode;
    private byte[]? cryptoWizardKeyfileBytes;
    private string? cryptoWizardKeyfileName;
    private string? cryptoWizardKeyfileFingerprint;
    private bool cryptoWizardKeyfileBackupSaved;
    private DeviceEnrollmentReview? pendingDeviceEnrollmentReview;
    private CancellationTokenSource? breachCheckCancellation;
    private long? compromisedPasswordRevision;

    private CancellationTokenSource? activeSyncCancellation;
    private DispatcherTimer? automaticSyncRetryTimer;
    private DispatcherTimer? automaticSyncPollTimer;
    private bool automaticSyncInitialized;
    private bool automaticSyncRunning;

    private NativeExtensionBridgeProtocol? nativeExtensionBridgeProtocol;
    private Task? nativeExtensionBridgeTask;
    private LockScreenTransitionState lockScreenTransitionState;
    /// <summary>The device's Windows Hello unlock service, created with the window.</summary>
    private readonly IDeviceUnlockService? deviceUnlock;

    private interface IDeviceUnlockService
    {
        bool IsEnrolled();
        bool GetRequireWindowsHelloAfterInactivity();
        bool GetRequireWindowsHelloForClipboard();
        bool GetRequireWindowsHelloForSensitiveReveal();
        bool GetRequireWindowsHelloForRecoveryOperations();
        DeviceUnlockAvailability GetAvailability();
        Task<LockDisplayImage?> ResolveLockDisplayImageAsync();
    }

    private sealed record LockDisplayImage(ImageSource Bitmap, string? DisplayName);

    /// <summary>The outcome of the conflict review: the side kept for each record and for the credentials.</summary>
    private sealed record SyncConflictSelection(bool Confirmed, IReadOnlyDictionary<string, string> Selections, string? CredentialSelection);

    /// <summary>
    /// The captured state of one sync run. EnsureRunCurrent stops the run once it is cancelled or
    /// the session or vault it started in is gone.
    /// </summary>
    private sealed partial class SyncRunContext
    {
        internal MainWindow owner = null!;
        internal ulong id;
        internal string syncVaultId = "";
        internal string syncVaultPath = "";
        internal string expectedLocalEncrypted = "";
        internal IWindowsSyncTransport transport = null!;
        internal SyncAdapterConfig adapter = null!;
        internal CancellationToken cancellationToken;

        internal void EnsureRunCurrent()
        {
            cancellationToken.ThrowIfCancellationRequested();
            owner.EnsureCurrentSyncContext(id, syncVaultId);
        }
    }

    private nint HWND => WindowNative.GetWindowHandle(this);

    private ElementTheme ActualTheme => RootShell.ActualTheme;

    private static T NonNull<T>(T? value, string message) where T : class =>
        value ?? throw new InvalidOperationException(message);

    private Style GetStyle(string key) => (Style)RootShell.Resources[key];

    private async Task ShowDialogAsync(ContentDialog dialog) => await dialog.ShowAsync();

    private void InitializePickerWindow(object picker) => InitializeWithWindow.Initialize(picker, HWND);

    /// <summary>The card expiry combos offer the months 01-12 and this year and the next 15.</summary>
    private void InitializeTypedEditorOptions()
    {
        CardExpiryMonthCombo.ItemsSource = Enumerable.Range(1, 12).Select(month => month.ToString("00", CultureInfo.InvariantCulture)).ToArray();
        CardExpiryYearCombo.ItemsSource = Enumerable.Range(DateTime.Today.Year, 16).Select(year => year.ToString(CultureInfo.InvariantCulture)).ToArray();
    }

    /// <summary>Type-specific details as "Label = Value" lines; empty values are left out.</summary>
    private static string[] FieldLines(params (string Label, string? Value)[] fields) =>
        fields.Where(field => !string.IsNullOrWhiteSpace(field.Value)).Select(field => $"{field.Label} = {field.Value}").ToArray();

    /// <summary>
    /// Reads "Label = Value" lines keyed by the label's letters and digits in lower case, so the
    /// engine's "Address1" finds "Address 1". One space after "=" is dropped; the first line wins.
    /// </summary>
    private static Dictionary<string, string> ParseTypeFields(IEnumerable<string> lines)
    {
        var fields = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var line in lines)
        {
            var separator = line.IndexOf('=');
            if (separator <= 0) continue;
            var value = line[(separator + 1)..];
            fields.TryAdd(FieldKey(line[..separator]), value.StartsWith(' ') ? value[1..] : value);
        }
        return fields;
    }

    private static string FieldValue(Dictionary<string, string> fields, string label) => fields.GetValueOrDefault(FieldKey(label), "");

    private static string FieldKey(string label) => new string(label.Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();

    /// <summary>Labels of the type fields the editor keeps in password boxes; details conceal them.</summary>
    private static readonly HashSet<string> ConcealedTypeFields = new(
        ["number", "securitycode", "pin", "socialsecuritynumber", "passportnumber", "licensenumber", "licensekey", "apikey", "secret", "privatekey", "passphrase", "password"],
        StringComparer.Ordinal);

    private static VaultCustomFieldEditorItem[] BuildTypedDetailFields(ItemDetail item)
    {
        var result = new List<VaultCustomFieldEditorItem>();
        foreach (var line in item.TypeFieldLines)
        {
            var separator = line.IndexOf('=');
            if (separator <= 0) continue;
            var label = line[..separator].Trim();
            AddCustomField(result, label, line[(separator + 1)..].Trim(), ConcealedTypeFields.Contains(FieldKey(label)));
        }
        return result.ToArray();
    }

    /// <summary>Opens the entry's website, as the link button does, and marks the entry used.</summary>
    private async Task OpenItemUrlAsync(ItemSummary item)
    {
        var url = item.Url ?? "";
        if (sessionId is not { } id
            || !Uri.TryCreate(url.Contains("://", StringComparison.Ordinal) ? url : $"https://{url}", UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            StatusText.Text = "This entry does not contain a valid HTTP or HTTPS URL.";
            return;
        }
        await Launcher.LaunchUriAsync(uri);
        await MarkItemUsedAsync(id, item.Id);
    }

    /// <summary>
    /// Keyfile actions follow the selected keyfile: download, clear and apply need one, and
    /// removing needs an open vault that uses a keyfile.
    /// </summary>
    private void UpdateKeyfileButtons()
    {
        var hasKeyfile = keyfileBytes is not null;
        DownloadKeyfileButton.IsEnabled = ClearKeyfileButton.IsEnabled = hasKeyfile;
        ApplyKeyfileButton.IsEnabled = sessionId is not null && hasKeyfile;
        RemoveKeyfileButton.IsEnabled = sessionId is { } id && PassaryCoreBridge.SessionKeyfileFingerprint(id).Ok;
    }

    /// <summary>
    /// Refreshed on every editor change: the footer of an existing entry tells whether it now
    /// differs from what was opened.
    /// </summary>
    private void UpdateEditorPreview()
    {
        if (selectedItem is not null && editorBaselineHash is not null)
            EditorFooterStatusText.Text = HasItemDraft ? "Unsaved changes" : "No changes yet";
    }

    /// <summary>
    /// Shows the backup folder, the health of its snapshots, the private snapshots, the kept
    /// credential envelope and a retained locked draft. The snapshot actions need an open vault
    /// with a backup folder.
    /// </summary>
    private void UpdateRecoveryUi()
    {
        var open = sessionId is not null && currentVaultId is not null;
        var folder = recoveryState.BackupDirectory;
        var configured = open && !string.IsNullOrWhiteSpace(folder);
        ChooseBackupFolderButton.IsEnabled = CreateRecoveryKitButton.IsEnabled = open;
        CreateRecoverySnapshotButton.IsEnabled = VerifyRecoverySnapshotButton.IsEnabled = ForgetBackupFolderButton.IsEnabled = configured;
        BackupDestinationText.Text = configured ? folder : "No user-selected folder is configured.";
        var health = !configured ? "unconfigured"
            : recoveryState.LastError is not null ? "error"
            : recoveryState.LastVerifiedAt is not null ? "healthy" : "attention";
        BackupHealthText.Text = health switch { "healthy" => "Verified", "error" => "Failing", "attention" => "Unverified", _ => "Unconfigured" };
        RecoveryHealthMessageText.Text = health switch
        {
            "healthy" => $"Snapshot {recoveryState.LastVerifiedSnapshotName} was verified {SyncDisplay.Timestamp(recoveryState.LastVerifiedAt!)}.",
            "error" => "The last encrypted backup failed: " + recoveryState.LastError,
            "attention" => recoveryState.LastSnapshotAt is { } last
                ? $"The snapshot written {SyncDisplay.Timestamp(last)} has not been verified yet."
                : "No encrypted recovery snapshot has been written to the folder yet.",
            _ => "No encrypted recovery snapshot is available yet."
        };
        SetRecoveryHealthAppearance(health);
        RefreshRecoverySnapshotsUi();
        CredentialRecoveryText.Text = open && recoveryState.CredentialRecoveryAt is { } keptAt
            ? $"The previous credential envelope was kept {SyncDisplay.Timestamp(keptAt)} ({recoveryState.CredentialRecoveryReason})."
            : "No previous credential envelope is available.";
        ExportPendingLockedRecoveryButton.IsEnabled = HasPendingLockedRecovery;
        ExportPendingLockedRecoveryButton.Visibility = HasPendingLockedRecovery ? Visibility.Visible : Visibility.Collapsed;
        UpdateRecoveryCredentialUi();
    }

    /// <summary>
    /// Reloads the security issues, with the counts of the last breach check while the vault is
    /// still at the revision it checked, and lists them all.
    /// </summary>
    private async Task RefreshMetricsAsync()
    {
        if (sessionId is not { } id) return;
        var compromised = compromisedPasswordRevision is { } revision && PassaryCoreBridge.SessionRevision(id) == revision
            ? new Dictionary<string, int>(compromisedPasswordCounts, StringComparer.Ordinal) : null;
        var (issues, metrics) = await Task.Run(() =>
            (PassaryCoreBridge.SecurityIssues(id, compromised), PassaryCoreBridge.SecurityMetrics(id, compromised)));
        if (sessionId != id) return;
        if (!issues.Ok || !metrics.Ok)
        {
            StatusText.Text = issues.Error ?? metrics.Error ?? "Could not analyse the vault's security.";
            return;
        }
        ShowSecurityScore(metrics.Metrics);
        securityIssues = issues.Issues ?? [];
        SecurityIssueFiltersPanel.ItemsSource = securityIssues.SelectMany(issue => issue.Types).Distinct(StringComparer.Ordinal)
            .Select(type => new SecurityFilterOption(type, SecurityIssue.Label(type)))
            .Prepend(new SecurityFilterOption("all", "All issues", true)).ToArray();
        ShowSecurityIssues(securityIssues);
    }

    private void ResetSecurityCenterUi()
    {
        SecurityIssueFiltersPanel.ItemsSource = Array.Empty<SecurityFilterOption>();
        ShowSecurityIssues([]);
        ShowSecurityScore(null);
    }

    /// <summary>The health score out of 100 and its status in the score frame; none collapses it.</summary>
    private void ShowSecurityScore(SecurityMetrics? metrics)
    {
        SecurityScoreLine.Children.Clear();
        if (metrics is not null) SecurityScoreLine.Children.Add(new TextBlock { Text = $"{metrics.HealthScore}/100" });
        SecurityHealthStatusText.Text = metrics is null ? "" : CultureInfo.InvariantCulture.TextInfo.ToTitleCase(metrics.Status);
        SecurityScoreFrame.Visibility = metrics is null ? Visibility.Collapsed : Visibility.Visible;
        // The security layout spaces the overview by the frame's visibility.
        ApplyResponsiveSecurityLayout(WorkspaceView.ActualWidth);
    }

    private void ShowSecurityIssues(SecurityIssue[] issues)
    {
        SecurityIssuesList.ItemsSource = issues;
        SecurityIssuesList.Visibility = issues.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        SecurityIssuesEmptyText.Visibility = issues.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        SecurityIssuesFilterButton.Content = "All issues";
    }

    private string AutoLockSummary() => autoLockMinutes <= 0
        ? "Auto-lock is off"
        : $"Locks after {autoLockMinutes} minute{(autoLockMinutes == 1 ? "" : "s")} of inactivity";

    /// <summary>
    /// Kept for the session after unlock or create: the guidance the master password misses, by
    /// the rules of the strength meter.
    /// </summary>
    private void AssessMasterPassword(string password)
    {
        string?[] guidance =
        [
            password.Length < 12 ? "Use at least 12 characters." : null,
            password.Any(char.IsLower) && password.Any(char.IsUpper) ? null : "Mix upper- and lowercase letters.",
            password.Any(char.IsDigit) ? null : "Add a digit.",
            password.Any(character => !char.IsLetterOrDigit(character)) ? null : "Add a symbol."
        ];
        var missing = guidance.OfType<string>().ToArray();
        masterPasswordAssessment = new(missing.Length == 0, missing);
    }

    /// <summary>While a save runs the save command is off, so a shortcut cannot start a second one.</summary>
    private void SetShellSaving(bool saving) => SaveVaultMenuItem.IsEnabled = !saving && sessionId is not null;

    /// <summary>The device-unlock greeting and avatar of the lock screen.</summary>
    private void SetLockScreenGreetingVisibility(bool visible) =>
        LockScreenGreetingText.Visibility = LockScreenAvatarImage.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;

    private void SetLockScreenTransitionState(LockScreenTransitionState state) => lockScreenTransitionState = state;

    /// <summary>
    /// Lists the flattened folders without the children of collapsed ones and keeps the active
    /// folder selected.
    /// </summary>
    private void RefreshSidebarFolderList()
    {
        var visible = new List<FolderSummary>();
        var collapsedDepth = int.MaxValue;
        foreach (var folder in folders)
        {
            if (folder.Depth > collapsedDepth) continue;
            var expanded = !collapsedSidebarFolderIds.Contains(folder.Id);
            collapsedDepth = expanded ? int.MaxValue : folder.Depth;
            visible.Add(folder with { IsExpanded = expanded });
        }
        updatingSidebarFolderUi = true;
        SidebarFolderList.ItemsSource = visible;
        SidebarFolderList.SelectedItem = visible.FirstOrDefault(folder => folder.Id == activeFolderId);
        updatingSidebarFolderUi = false;
    }

    /// <summary>
    /// Merging, and its preview, need two or more selected tags and a target name, and no open
    /// confirmation.
    /// </summary>
    private void UpdateTagMergeState()
    {
        var ready = sessionId is not null && ManageTagList.SelectedItems.Count > 1 && !string.IsNullOrWhiteSpace(MergeTargetBox.Text)
            && TagMergeConfirmPanel.Visibility != Visibility.Visible;
        MergeTagsButton.IsEnabled = ready;
        TagMergePreviewCard.Visibility = ready ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>Merging needs two or more selected folders and a target name.</summary>
    private void UpdateFolderMergeState() =>
        MergeSelectedFoldersButton.IsEnabled = sessionId is not null && ManageFolderList.SelectedItems.Count > 1 && !string.IsNullOrWhiteSpace(FolderMergeTargetBox.Text);

    /// <summary>Answers one extension request on the UI thread.</summary>
    private Task<NativeExtensionBridgeResult> HandleNativeExtensionRequestOnUiThreadAsync(JsonNode request)
    {
        var pending = new NativeExtensionBridgeRequest { owner = this, request = request, completion = new(TaskCreationOptions.RunContinuationsAsynchronously) };
        pending.Run();
        return pending.completion.Task;
    }

    /// <summary>Throws once the session or vault a sync run started in is no longer the open one.</summary>
    private void EnsureCurrentSyncContext(ulong id, string vaultId)
    {
        if (sessionId != id || currentVaultId != vaultId || shutdownPrepared)
            throw new OperationCanceledException("The vault was locked or switched during encrypted sync.");
    }

    /// <summary>
    /// The adapter records of the "sync" settings that pass IsValidSyncAdapter, as detached copies
    /// the caller can put into a new settings node.
    /// </summary>
    private static JsonArray ValidSyncAdapterNodes(JsonObject settings) => new(
        ((settings["sync"] as JsonObject)?["adapters"] as JsonArray ?? []).OfType<JsonObject>()
            .Where(IsValidSyncAdapter).Select(value => value.DeepClone()).ToArray());

    private static SyncAdapterConfig[] SyncAdapterConfigs(JsonObject? settings) => settings is null ? [] :
        ValidSyncAdapterNodes(settings).Select(node => node.Deserialize<SyncAdapterConfig>(JsonSerializerOptions.Web)!).ToArray();

    private JsonObject? SessionSettings() =>
        sessionId is { } id && PassaryCoreBridge.VaultSettings(id) is { Ok: true } envelope ? envelope.Settings : null;

    private SyncAdapterConfig[] ReadSyncAdaptersFromSession() => SyncAdapterConfigs(SessionSettings());

    private void RefreshSyncAdaptersFromSession() => RefreshSyncAdapters(SessionSettings());

    /// <summary>Lists the configured adapters with this device's folder and sync state for each.</summary>
    private void RefreshSyncAdapters(JsonObject? settings)
    {
        var layout = new ResponsiveSettingsListRowLayout(settingsStackListRows);
        var adapters = currentVaultId is not { } vaultId ? [] : SyncAdapterConfigs(settings).Select(adapter => new SyncAdapterViewModel(
            adapter.Id, adapter.DisplayName, adapter.Kind, adapter.Enabled,
            WindowsSyncStore.GetFolder(vaultId, adapter.Id)?.FolderPath ?? "", adapter.Endpoint!,
            WindowsSyncStore.GetState(vaultId, adapter.Id)!, layout) { NamespaceId = adapter.NamespaceId ?? "" }).ToArray();
        SyncAdaptersList.ItemsSource = adapters;
        SyncAdaptersList.Visibility = adapters.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        SyncAdaptersEmptyText.Visibility = adapters.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        SyncAdapterCountText.Text = adapters.Length switch { 0 => "Not configured", 1 => "1 adapter", var count => $"{count} adapters" };
        UpdateSyncBusyState();
    }

    /// <summary>
    /// One sync run at a time: the adapter is marked busy, a failure stays queued with its reason
    /// for the automatic retry, and the list is refreshed afterwards.
    /// </summary>
    private async Task RunSyncAdapterAsync(SyncAdapterConfig adapter, bool allowInteractiveReview)
    {
        if (syncBusyId is not null || currentVaultId is not { } vaultId) return;
        syncBusyId = adapter.Id;
        UpdateSyncBusyState();
        using var cancellation = new CancellationTokenSource();
        activeSyncCancellation = cancellation;
        try
        {
            using var transport = CreateSyncTransport(adapter);
            await SyncAdapterAsync(adapter, transport, allowInteractiveReview, cancellation.Token);
        }
        catch (Exception error)
        {
            // A run stopped by a lock or a vault switch leaves the other vault's status alone.
            if (currentVaultId != vaultId) return;
            StatusText.Text = "Encrypted sync did not complete: " + error.Message;
            await WindowsSyncStore.MarkPendingAsync(vaultId, adapter.Id, adapter.Kind, error.Message, null, null, true);
        }
        finally
        {
            if (ReferenceEquals(activeSyncCancellation, cancellation)) activeSyncCancellation = null;
            syncBusyId = null;
            UpdateSyncBusyState();
            RefreshSyncAdaptersFromSession();
        }
    }

    /// <summary>The accepted remote generation becomes the adapter's synced state; nothing stays pending.</summary>
    private Task SaveAcceptedSyncStateAsync(string vaultId, SyncAdapterConfig adapter, SelectedFolderRemoteObject accepted) =>
        WindowsSyncStore.SaveStateAsync(new WindowsSyncLocalState(vaultId, adapter.Id, adapter.Kind,
            accepted.Version, accepted.Descriptor.ContentHash, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()));

    /// <summary>
    /// A written remote generation is an encrypted backup, so it is recorded as passkey backup
    /// evidence; the next save persists that.
    /// </summary>
    private Task RecordEncryptedSyncBackupProofAsync(ulong id, string contentHash)
    {
        var backup = PassaryCoreBridge.ConfirmPasskeyBackup(id, contentHash);
        return backup.Ok ? Task.CompletedTask
            : Task.FromException(new InvalidOperationException(backup.Error ?? "Passkey backup evidence was not recorded."));
    }

    /// <summary>
    /// The merged vault is written to the vault file and confirmed under the save gate, without
    /// queuing another sync.
    /// </summary>
    private Task<bool> PersistResolvedSyncVaultAsync(ulong id, string path, SyncResolutionResult resolution, string status) =>
        WriteVaultAsync(path, resolution.EncryptedVault, status, id, resolution.SaveToken, queueEncryptedSync: false);

    /// <summary>
    /// Each conflicting record, and the credentials when both sides changed them, get a card for
    /// this device's version and one for the remote version; Resolve stays off until each has one.
    /// </summary>
    private async Task<SyncConflictSelection> ShowSyncConflictReviewAsync(SyncReview review)
    {
        var cards = new SyncOptionCards { owner = this };
        var panel = new StackPanel { Spacing = 12 };
        (RadioButton, RadioButton, Border, Border) AddSelector(string label, string localTime, string remoteTime, string group)
        {
            var (local, remote) = (new RadioButton(), new RadioButton());
            local.Checked += cards.RefreshSelection;
            remote.Checked += cards.RefreshSelection;
            var selector = (local, remote, cards.CreateCard(local, "Keep this device's version", localTime, group),
                cards.CreateCard(remote, "Keep the remote version", remoteTime, group));
            panel.Children.Add(new TextBlock { Text = label, TextWrapping = TextWrapping.Wrap, Foreground = (Brush)RootShell.Resources["TextPrimary"] });
            panel.Children.Add(selector.Item3);
            panel.Children.Add(selector.Item4);
            return selector;
        }
        foreach (var conflict in review.RecordConflicts)
            cards.selectors[conflict.Id] = AddSelector(conflict.Label, conflict.LocalTimestampDisplay, conflict.RemoteTimestampDisplay, "sync-" + conflict.Id);
        if (review.CredentialWrapConflict)
            cards.credentialSelector = AddSelector("Vault credentials", review.LocalUpdatedDisplay, review.RemoteUpdatedDisplay, "sync-credentials");
        var result = await ShowCanonicalDialogAsync("Review encrypted sync conflicts", new ScrollViewer { Content = panel, MaxHeight = 480 },
            "Resolve and sync", "Cancel", null, ContentDialogButton.Close, false, ResponsiveWorkspaceLayout.MediumModalMaximumWidth, primaryEnabled: false);
        static string Side((RadioButton, RadioButton, Border, Border) selector) => selector.Item1.IsChecked == true ? "local" : "remote";
        return new(result == ContentDialogResult.Primary,
            cards.selectors.ToDictionary(pair => pair.Key, pair => Side(pair.Value), StringComparer.Ordinal),
            cards.credentialSelector is { } credential ? Side(credential) : null);
    }
}
