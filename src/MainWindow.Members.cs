using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Storage;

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
    private bool stackEditorSmRows;
    private bool settingsStackListRows;
    private bool entriesTableLayoutApplied;
    private double minimumWindowScale;
    private double? pendingLockedWidth;
    private Windows.Foundation.Size? pendingWorkspaceSize;
    private XamlRoot? windowXamlRoot;
    /// <summary>The settings panel is built lazily; until then its controls are left alone.</summary>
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
}
