/*
 * Validates stored sync-adapter JSON, keeps the sync controls' enabled and busy state in step with
 * the session, builds the main window, and drives the vault-selection screen (picking, opening
 * recent files, going back, switching between the manager, unlock and create views). The handlers
 * share window-level state: `sessionId`, `syncBusyId`, `vaultPath`, the keyfile buffer and
 * `vaultSessionVersion`. `SelectVaultPath` is the common entry point used by the picker, the
 * recent-vault cards and the constructor. `BackToVaultsButton_Click` undoes what it sets up.
 * Bumping `vaultSessionVersion` there makes any pending file pick discard its result.
 */
using System.Numerics;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Dispatching;
using Microsoft.Win32;
using Windows.ApplicationModel.DataTransfer;
using Windows.Devices.Enumeration;
using Windows.Graphics.Capture;
using Windows.Graphics.DirectX;
using Windows.Storage;
using Windows.Security.Credentials.UI;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using Windows.UI;
using ZXing;
using System.Text.RegularExpressions;


namespace WelleZo;

public sealed partial class MainWindow : Window

{
    /// <summary>
    /// Accepts an adapter only when `protocolVersion` reads as 1, `id` has 1–128 characters,
    /// `displayName` has 1–160, `enabled` is a JSON boolean of either value, and `kind` is one of
    /// five names. The kind must also pass its own field checks. Relay kinds need `namespaceId` of
    /// 22–128 and `capability` of 43–128 characters from letters, digits, `_` and `-`. A missing
    /// value becomes "" and fails the pattern. For example, a 21-character `namespaceId` is
    /// rejected.
    /// </summary>
    static bool IsValidSyncAdapter(JsonObject value)
    {
        // These helpers return null for a missing field or one of the wrong JSON type, so a
        // malformed field fails the checks below instead of throwing.
        var id = NodeString(value, "id");
        var kind = NodeString(value, "kind");
        var display = NodeString(value, "displayName");
        var enabled = NodeBoolean(value, "enabled");
        return NodeInteger(value, "protocolVersion") == 1 && id is { Length: > 0 and <= 128 } &&
            display is { Length: > 0 and <= 160 } && enabled != null &&
            kind is "selected-folder" or "webdav" or "s3" or "tornerio-relay" or "self-hosted-relay" &&
            kind switch
            {
                "selected-folder" => true,
                "webdav" => BoundedRequired(value, "endpoint", 2048) && OptionalBounded(value, "username", 512) &&
                    OptionalBounded(value, "password", 4096) && ((value["username"] == null) == (value["password"] == null)),
                "s3" => BoundedRequired(value, "endpoint", 2048) && BoundedRequired(value, "region", 128) &&
                    BoundedRequired(value, "bucket", 255) && BoundedRequired(value, "objectKey", 1024) &&
                    BoundedRequired(value, "accessKeyId", 256) && BoundedRequired(value, "secretAccessKey", 1024) &&
                    OptionalBounded(value, "sessionToken", 4096),
                "tornerio-relay" or "self-hosted-relay" => BoundedRequired(value, "endpoint", 2048) &&
                    Regex.IsMatch(NodeString(value, "namespaceId") ?? "", "^[A-Za-z0-9_-]{22,128}$") &&
                    Regex.IsMatch(NodeString(value, "capability") ?? "", "^[A-Za-z0-9_-]{43,128}$"),
                _ => false
            };
    }
    /// <summary>
    /// The field must be a non-empty string no longer than `maximum`. With `maximum` 128, an empty
    /// string or 129 characters fails, while exactly 128 passes.
    /// </summary>
    static bool BoundedRequired(JsonObject value, string name, int maximum)
        => NodeString(value, name) is { Length: > 0 } text && text.Length <= maximum;
    /// <summary>
    /// An absent or JSON-null field passes. A present field must read as a string within `maximum`,
    /// and unlike `BoundedRequired` an empty string is allowed. A number here makes `NodeString`
    /// return null and fails the check.
    /// </summary>
    static bool OptionalBounded(JsonObject value, string name, int maximum)
        => value[name] == null || NodeString(value, name) is { } text && text.Length <= maximum;
    static string? NodeString(JsonObject value, string name)
    {
        // `GetValue` throws when the node cannot be read as the requested type. The catch turns
        // that into null, the same result as a missing key.
        try { return value[name]?.GetValue<string>(); } catch { return null; }
    }
    static int? NodeInteger(JsonObject value, string name)
    {
        try { return value[name]?.GetValue<int>(); } catch { return null; }
    }
    static bool? NodeBoolean(JsonObject value, string name)
    {
        try { return value[name]?.GetValue<bool>(); } catch { return null; }
    }
    /// <summary>
    /// Does nothing while `AddSelectedFolderSyncButton` is null. The add buttons need an open
    /// session and no sync operation running. The adapter list only needs no operation running, so
    /// it stays enabled without a session. The busy text appears exactly while `syncBusyId` is set.
    /// </summary>
    private void UpdateSyncBusyState()
    {
        if (AddSelectedFolderSyncButton is null) return;
        var enabled = sessionId != null && syncBusyId == null;
        AddSelectedFolderSyncButton.IsEnabled = enabled; AddWebDavSyncButton.IsEnabled = enabled; AddS3SyncButton.IsEnabled = enabled; AddRelaySyncButton.IsEnabled = enabled;
        SyncAdaptersList.IsEnabled = syncBusyId == null;
        SyncBusyText.Text = syncBusyId == null ? "" : "Authenticating encrypted generations…";
    }
    /// <summary>
    /// Stops automatic sync first, then drops the cancellation source, busy id and pending
    /// conflict. It empties and hides the adapter list and shows the empty-state text. It collapses
    /// the three add forms, restores their button labels and blanks the secret boxes. The final
    /// `UpdateSyncBusyState` call re-enables the add buttons only if `sessionId` is still set.
    /// </summary>
    private void ClearSyncUi()
    {
        PauseAutomaticEncryptedSync();
        activeSyncCancellation = null; syncBusyId = null; pendingSyncConflict = null;
        SyncAdaptersList.ItemsSource = Array.Empty<SyncAdapterViewModel>(); SyncAdaptersList.Visibility = Visibility.Collapsed;
        SyncAdaptersEmptyText.Visibility = Visibility.Visible; SyncAdapterCountText.Text = "Not configured"; SyncBusyText.Text = "";
        WebDavSyncForm.Visibility = Visibility.Collapsed; AddWebDavSyncButton.Content = "Add WebDAV"; WebDavPasswordBox.Password = "";
        S3SyncForm.Visibility = Visibility.Collapsed; AddS3SyncButton.Content = "Add S3-Compatible";
        S3SecretAccessKeyBox.Password = ""; S3SessionTokenBox.Password = "";
        RelaySyncForm.Visibility = Visibility.Collapsed; AddRelaySyncButton.Content = "Add Self-Hosted Relay";
        UpdateSyncBusyState();
    }

    /// <summary>
    /// Normal launches pass `isolatedAcceptance` false, so preferences, recent vaults, the legacy
    /// device-key purge and the extension bridge all run.
    /// </summary>
    public MainWindow(string? initialVaultPath = null) : this(initialVaultPath, false)
    {
    }

    private readonly CancellationTokenSource nativeExtensionBridgeCancellation = new();
    /// <summary>
    /// Keys compare case-insensitively, so paths differing only by letter case share one entry.
    /// </summary>
    private readonly Dictionary<string, LockedChanges> lockedChanges = new(StringComparer.OrdinalIgnoreCase);
    private string settingsCategory = "general";
    private Dictionary<string, ShortcutChord> shortcutBindings = KeyboardShortcuts.Defaults();
    private ItemSummary[] items = Array.Empty<ItemSummary>();
    private ItemSummary[] activeVaultItems = Array.Empty<ItemSummary>();
    private ItemSummary[] trashedItems = Array.Empty<ItemSummary>();
    private ItemSummary[] visibleEntryItems = Array.Empty<ItemSummary>();
    /// <summary>
    /// Each of these semaphores starts and caps at one slot, letting one holder at a time through
    /// its gate.
    /// </summary>
    private readonly SemaphoreSlim vaultRefreshGate = new(1, 1);
    private readonly SemaphoreSlim vaultSaveGate = new(1, 1);
    private readonly SemaphoreSlim localMetadataWriteGate = new(1, 1);
    private bool showEntriesUrlColumn = true;
    private bool showEntriesTagsColumn = true;
    private bool showEntriesSecurityColumn = true;
    private double entriesTableHorizontalPadding = 24;
    private double bulkHeaderHorizontalPadding = 24;
    private bool organizeUsesTwoPanes = true;
    private FolderSummary[] folders = Array.Empty<FolderSummary>();
    private readonly HashSet<string> collapsedSidebarFolderIds = new(StringComparer.Ordinal);
    private TagSummary[] tags = Array.Empty<TagSummary>();
    private RecentVaultEntry[] recentVaults = Array.Empty<RecentVaultEntry>();
    private SecurityIssue[] securityIssues = Array.Empty<SecurityIssue>();
    private RelatedItemOption[] relatedItemEditorOptions = Array.Empty<RelatedItemOption>();
    private string[] hiddenRelatedItemEditorIds = Array.Empty<string>();
    private VaultUrlEditorItem[] urlEditorItems = Array.Empty<VaultUrlEditorItem>();
    private VaultTotpEditorItem[] totpEditorItems = Array.Empty<VaultTotpEditorItem>();
    private VaultCustomFieldEditorItem[] customFieldEditorItems = Array.Empty<VaultCustomFieldEditorItem>();
    private readonly List<string> editorTags = new();
    private readonly List<string> bulkTags = new();
    private string totpSetupMode = "qr";
    private GeneratorOptions generatorOptions = GeneratorOptions.StandardStrong();
    private bool sshPrivateKeyRevealed = true;
    private Windows.Foundation.Point lastPointerPosition = new(10, 10);
    /// <summary>
    /// Ticks every 50 ms once started. The handler is attached in the constructor.
    /// </summary>
    private readonly DispatcherTimer resizeLayoutTimer = new() { Interval = TimeSpan.FromMilliseconds(50) };
    private int autoLockMinutes = 5;
    private string sidebarView = "vault";
    private string activeFilter = "all";
    private string activeApiEnvironment = "All";
    private string[] sidebarTagSuggestions = Array.Empty<string>();
    private int sidebarTagSuggestionIndex = -1;
    private string folderManagementSortMode = "name";
    private string tagManagementSortMode = "name";
    private double sidebarRenamePreferredWidth = ResponsiveWorkspaceLayout.SmallModalMaximumWidth;
    private double canonicalDialogPreferredWidth = ResponsiveWorkspaceLayout.SmallModalMaximumWidth;
    private double deleteConfirmPreferredWidth = ResponsiveWorkspaceLayout.SmallModalMaximumWidth;
    /// <summary>
    /// Starts with all eleven recovery values null.
    /// </summary>
    private WindowsRecoveryState recoveryState = new WindowsRecoveryState(null, null, null, null, null, null, null, null, null, null, null);
    private readonly Dictionary<string, int> compromisedPasswordCounts = new(StringComparer.Ordinal);
    private readonly ClipboardOwnership clipboardOwnership = new();

    /// <summary>
    /// `InitializeComponent` must run first, because every later step touches named XAML elements.
    /// `generatorUiReady` is set before the preset calls that follow it. The window is put in the
    /// locked shell state before any vault is selected. The initial vault path is handled last,
    /// after the shell, preferences and recent list are in place.
    /// </summary>
    internal MainWindow(string? initialVaultPath, bool isolatedAcceptance)
    {
        this.isolatedAcceptance = isolatedAcceptance;
        InitializeComponent();
        settingsPanel = SettingsScroll;
        deviceUnlock = new DeviceUnlockService(this);
        ApplyItemTypePickerParity();
        InitializeTypedEditorOptions();
        ConfigureWindowChrome();
        RootShell.Loaded += RootShell_Loaded;
        LockedView.Loaded += LockedView_Loaded;
        LockedView.SizeChanged += LockedView_SizeChanged;
        WorkspaceView.Loaded += WorkspaceView_Loaded;
        WorkspaceView.SizeChanged += WorkspaceView_SizeChanged;
        resizeLayoutTimer.Tick += ResizeLayoutTimer_Tick;
        // Every later change to `StatusText.Text`, including the ones made in this constructor,
        // raises a status toast.
        StatusText.RegisterPropertyChangedCallback(TextBlock.TextProperty, (_, _) => ShowStatusToast());
        generatorUiReady = true;
        UpdateGeneratorPresetButtons();
        ApplyGeneratorPreset(GeneratorOptions.StandardStrong(), false);
        if (!isolatedAcceptance) LoadLocalPreferences();
        InitializeKeyboardShortcuts();
        InitializeAutomaticEncryptedSync();
        AppWindow.Closing += AppWindow_Closing;
        Closed += (_, _) => PrepareForShutdown();
        if (!isolatedAcceptance) LoadRecentVaults();
        SetShellLocked(true);
        try
        {
            // A failed purge does not stop startup. Its message goes to the status line, which in
            // turn shows a toast.
            if (!isolatedAcceptance) WindowsHelloDeviceUnlockStore.PurgeLegacyAutomaticIdentities();
        }
        catch (Exception ex)
        {
            StatusText.Text = "Old automatic device keys could not be removed: " + ex.Message + ". Device unlock now requires explicit Windows Hello enrollment.";
        }
        if (!isolatedAcceptance) StartNativeExtensionBridge();
        if (!string.IsNullOrWhiteSpace(initialVaultPath))
            SelectVaultPath(initialVaultPath, "Vault selected from Windows. Enter password to unlock.");
    }

    /// <summary>
    /// Ignored while a session is open or an unlock is running. The version is read before the
    /// picker awaits. If the user goes back to the vault list, or a session opens while the picker
    /// is shown, the chosen file is dropped. Picked files open in credential-import mode.
    /// </summary>
    private async void OpenVaultButton_Click(object sender, RoutedEventArgs e)
    {
        if (sessionId != null || unlockInProgress) return;
        var version = vaultSessionVersion;
        var file = await PickFileAsync(new[] { ".passaryvault", ".passarykit" });
        if (file is null || version != vaultSessionVersion || sessionId != null || unlockInProgress) return;
        SelectVaultPath(file.Path, "Vault selected: " + file.Name, credentialImportMode: true);
    }

    /// <summary>
    /// Accepts either extension in any letter case, for example `Vault.PASSARYVAULT`. When a
    /// session is open, switching is refused during credential recovery, a sync operation, an
    /// unsaved item draft or a dirty note. The core session is then locked without saving. The
    /// caller's keyfile buffer is owned from here on, so it is zeroed on each refusal after the
    /// extension check.
    /// </summary>
    private void SelectVaultPath(string path, string status, string? restoreTargetPath = null, string? expectedRestoreVaultId = null,
        byte[]? restoreKeyfileBytes = null, string? restoreKeyfileName = null, string? restoreKeyfileFingerprint = null,
        string? restorePassword = null, bool credentialImportMode = false, string? expectedRestoreDiskFingerprint = null)
    {
        var extension = Path.GetExtension(path);
        if (!extension.Equals(".passaryvault", StringComparison.OrdinalIgnoreCase) && !extension.Equals(".passarykit", StringComparison.OrdinalIgnoreCase))
        {
            StatusText.Text = "Choose a .passaryvault or .passarykit file.";
            return;
        }
        var sessionAlreadyLocked = false;
        if (sessionId is { } currentSession)
        {
            if (credentialRecoveryInProgress || syncBusyId != null || HasItemDraft || noteWorkspaceDirty)
            {
                if (restoreKeyfileBytes != null) CryptographicOperations.ZeroMemory(restoreKeyfileBytes);
                StatusText.Text = "Finish the current operation and save your edits before switching vaults or restoring a snapshot.";
                return;
            }
            var lockResult = PassaryCoreBridge.TryLockSession(currentSession, false);
            if (!lockResult.Ok)
            {
                if (restoreKeyfileBytes != null) CryptographicOperations.ZeroMemory(restoreKeyfileBytes);
                StatusText.Text = lockResult.Error ?? "Save the current vault before switching vaults or restoring a snapshot.";
                return;
            }
            sessionAlreadyLocked = true;
        }
        // The third argument tells `LockCurrentSession` whether the core session was already
        // locked above.
        LockCurrentSession(false, true, sessionAlreadyLocked);
        pendingRestoreTargetVaultPath = restoreTargetPath;
        pendingRestoreExpectedVaultId = expectedRestoreVaultId;
        pendingRestoreExpectedDiskFingerprint = expectedRestoreDiskFingerprint;
        // The restore keyfile buffer is kept as the live keyfile. `BackToVaultsButton_Click`
        // zeroes it when leaving this vault.
        keyfileBytes = restoreKeyfileBytes;
        keyfileName = restoreKeyfileName;
        keyfileFingerprint = restoreKeyfileFingerprint;
        generatedKeyfileNeedsBackup = false;
        vaultPath = path;
        this.credentialImportMode = credentialImportMode;
        newVaultSuggestedName = null;
        SetCreateVaultMode(false);
        SelectedVaultText.Text = Path.GetFileName(path);
        ShowVaultCredentialPanel();
        // A restore password prefills the box. Otherwise the box is cleared so no earlier password
        // carries over.
        PasswordBox.Password = restorePassword ?? "";
        UpdateKeyfileButtons();
        StatusText.Text = status;
    }

    private void OpenRecentVaultButton_Click(object sender, RoutedEventArgs e)
    {
        // The path comes from the card button's `Tag`. A missing file leaves the entry in the list
        // for the user to remove.
        if (sender is not Button { Tag: string path }) return;
        if (!File.Exists(path))
        {
            StatusText.Text = "That recent vault file is no longer available. Remove it or choose the file again.";
            return;
        }
        SelectVaultPath(path, "Vault selected: " + Path.GetFileName(path));
    }

    private async void RemoveRecentVaultButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string path }) return;
        // Removes every entry whose path matches ignoring case. The list is saved before the UI is
        // rebuilt, and the vault file on disk is untouched.
        recentVaults = recentVaults.Where(entry => !entry.Path.Equals(path, StringComparison.OrdinalIgnoreCase)).ToArray();
        await PersistRecentVaultsAsync();
        RefreshRecentVaultsUi();
        StatusText.Text = "Vault removed from the recent list. The encrypted file was not deleted.";
    }

    private void RecentVaultCard_PointerEntered(object sender, PointerRoutedEventArgs e)
    {
        // The remove button stays in the layout and is only faded. Hovering shows it at opacity 1,
        // and leaving sets it back to 0.
        SetNamedDescendantOpacity(sender, "RecentVaultRemoveButton", 1);
        SetRecentVaultIconHover(sender, true);
        SetRecentVaultTextHover(sender, true);
    }

    private void RecentVaultCard_PointerExited(object sender, PointerRoutedEventArgs e)
    {
        SetNamedDescendantOpacity(sender, "RecentVaultRemoveButton", 0);
        SetRecentVaultIconHover(sender, false);
        SetRecentVaultTextHover(sender, false);
    }

    private static void SetRecentVaultIconHover(object sender, bool hovered)
    {
        if (sender is not FrameworkElement element) return;
        // Only a descendant that is a `Border` is styled. Hovering brightens its border and scales
        // it to 1.05, and leaving restores scale `Vector3.One`.
        if (FindNamedDescendant(element, "RecentVaultIconFrame") is Border frame)
        {
            frame.BorderBrush = new SolidColorBrush(hovered ? Color.FromArgb(102, 91, 168, 255) : Color.FromArgb(51, 79, 140, 247));
            frame.Scale = hovered ? new Vector3(1.05f, 1.05f, 1f) : Vector3.One;
        }
    }

    private static void SetRecentVaultTextHover(object sender, bool hovered)
    {
        // Each of the three text blocks is recoloured only if it is found as a `TextBlock`. A
        // missing one is skipped.
        if (sender is not FrameworkElement element) return;
        if (FindNamedDescendant(element, "RecentVaultNameText") is TextBlock nameText)
            nameText.Foreground = new SolidColorBrush(hovered ? Color.FromArgb(255, 255, 255, 255) : Color.FromArgb(255, 241, 245, 249));
        if (FindNamedDescendant(element, "RecentVaultLocalText") is TextBlock localText)
            localText.Foreground = new SolidColorBrush(hovered ? Color.FromArgb(255, 167, 243, 208) : Color.FromArgb(255, 110, 231, 183));
        if (FindNamedDescendant(element, "RecentVaultDateText") is TextBlock dateText)
            dateText.Foreground = new SolidColorBrush(hovered ? Color.FromArgb(255, 191, 219, 254) : Color.FromArgb(255, 113, 128, 150));
    }

    private void NoRecentVaultsPanel_PointerEntered(object sender, PointerRoutedEventArgs e) => SetNoRecentVaultsHover(true);

    private void NoRecentVaultsPanel_PointerExited(object sender, PointerRoutedEventArgs e) => SetNoRecentVaultsHover(false);

    private void SetNoRecentVaultsHover(bool hovered)
    {
        // The border stroke is fully transparent in both states. Hover adds a faint panel tint, a
        // tinted icon circle scaled to 1.1, and a lighter icon stroke.
        NoRecentVaultsBorder.Stroke = new SolidColorBrush(Color.FromArgb(0, 0, 0, 0));
        NoRecentVaultsPanel.Background = new SolidColorBrush(hovered ? Color.FromArgb(10, 59, 130, 246) : Color.FromArgb(0, 0, 0, 0));
        NoRecentVaultsIconCircle.Background = new SolidColorBrush(hovered ? Color.FromArgb(31, 37, 99, 235) : Color.FromArgb(0, 0, 0, 0));
        NoRecentVaultsIconCircle.Scale = hovered ? new Vector3(1.1f, 1.1f, 1f) : Vector3.One;
        NoRecentVaultsIcon.Stroke = new SolidColorBrush(hovered ? Color.FromArgb(255, 148, 163, 184) : Color.FromArgb(255, 100, 116, 139));
    }

    private void RecentVaultRemoveButton_GotFocus(object sender, RoutedEventArgs e)
    {
        // Keyboard focus reveals the remove button the same way pointer hover does, and losing
        // focus hides it again.
        if (sender is UIElement element) element.Opacity = 1;
    }

    private void RecentVaultRemoveButton_LostFocus(object sender, RoutedEventArgs e)
    {
        if (sender is UIElement element) element.Opacity = 0;
    }

    /// <summary>
    /// Incrementing `vaultSessionVersion` makes a file picker still open in `OpenVaultButton_Click`
    /// discard its result. All pending restore expectations and the selected path are cleared. The
    /// disk fingerprint is cleared too. The keyfile bytes are zeroed before the reference is
    /// dropped.
    /// </summary>
    private void BackToVaultsButton_Click(object sender, RoutedEventArgs e)
    {
        vaultSessionVersion++;
        pendingRestoreTargetVaultPath = null;
        pendingRestoreExpectedVaultId = null;
        pendingRestoreExpectedDiskFingerprint = null;
        vaultPath = null;
        vaultDiskFingerprint = null;
        credentialImportMode = false;
        if (keyfileBytes != null) CryptographicOperations.ZeroMemory(keyfileBytes);
        keyfileBytes = null;
        keyfileName = null;
        keyfileFingerprint = null;
        generatedKeyfileNeedsBackup = false;
        SetCreateVaultMode(false);
        ShowVaultManagerPanel();
        UpdateKeyfileButtons();
        StatusText.Text = "Vault Manager.";
    }

    private void VaultFlowVaultsButton_Click(object sender, RoutedEventArgs e) => BackToVaultsButton_Click(sender, e);

    private void VaultFlowUnlockButton_Click(object sender, RoutedEventArgs e)
    {
        // With no vault chosen, this falls through to the file picker, including its busy and
        // session checks.
        if (vaultPath == null)
        {
            OpenVaultButton_Click(sender, e);
            return;
        }
        SetCreateVaultMode(false);
        ShowVaultCredentialPanel();
    }

    private void VaultFlowCreateButton_Click(object sender, RoutedEventArgs e) => SetCreateVaultMode(true);

    private void UpdateVaultFlowSwitcher()
    {
        // Exactly one button is highlighted. If the manager panel is visible, the Vaults button is
        // highlighted. Otherwise `createVaultMode` picks Create or Unlock. For example, with the
        // manager hidden and `createVaultMode` true, only Create is active.
        var managerActive = VaultManagerPanel.Visibility == Visibility.Visible;
        var createActive = !managerActive && createVaultMode;
        var unlockActive = !managerActive && !createVaultMode;
        SetVaultFlowButtonState(VaultFlowVaultsButton, managerActive, Color.FromArgb(255, 56, 189, 248));
        SetVaultFlowButtonState(VaultFlowUnlockButton, unlockActive, Color.FromArgb(255, 96, 165, 250));
        SetVaultFlowButtonState(VaultFlowCreateButton, createActive, Color.FromArgb(255, 167, 139, 250));
    }

    private static void SetVaultFlowButtonState(Button button, bool active, Color accent)
    {
        // Active buttons use the accent's RGB with a faint background alpha of 12 and a strong
        // border alpha of 210. Inactive buttons get transparent background and border and a dimmer
        // text colour.
        button.Foreground = new SolidColorBrush(active ? Color.FromArgb(255, 226, 232, 240) : Color.FromArgb(255, 100, 116, 139));
        button.Background = new SolidColorBrush(active ? Color.FromArgb(12, accent.R, accent.G, accent.B) : Color.FromArgb(0, 0, 0, 0));
        button.BorderBrush = new SolidColorBrush(active ? Color.FromArgb(210, accent.R, accent.G, accent.B) : Color.FromArgb(0, 0, 0, 0));
    }

    private void DeviceAccessDisclosureButton_Click(object sender, RoutedEventArgs e)
        => SetDeviceAccessOptionsExpanded(DeviceAccessOptionsPanel.Visibility != Visibility.Visible);

    private void SetDeviceAccessOptionsExpanded(bool expanded)
    {
        // The panel visibility, chevron glyph and accessible name change together, so screen
        // readers announce the action the next click will take.
        DeviceAccessOptionsPanel.Visibility = expanded ? Visibility.Visible : Visibility.Collapsed;
        DeviceAccessDisclosureChevron.Glyph = expanded ? "\uE70E" : "\uE70D";
        AutomationProperties.SetName(DeviceAccessDisclosureButton, expanded ? "Hide other ways to unlock" : "Show other ways to unlock");
    }
}
