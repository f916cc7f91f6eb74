/*
 * Runs the locked-screen vault flow and several window-level behaviors of the main window. Moving
 * between the vault manager list and the credential panel relies on the shared createVaultMode,
 * credentialImportMode and vaultPath fields, which decide which heading and icons appear. Recent
 * vaults and local preferences are read from size-bounded JSON files under local app data and
 * written back through one shared gate that serializes every metadata write. Read failures fall
 * back to defaults, and preference write failures are reported in the status text. Each sidebar
 * filter handler first asks to leave the item editor, then clears the folder, tag and type filters
 * before switching view.
 */
using Windows.Graphics;
using System.Globalization;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using Windows.ApplicationModel.DataTransfer;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.UI;
using Windows.Storage;
using Windows.Storage.Pickers;
using WinRT.Interop;
using ZXing;
using ZXing.Common;
using ZXing.QrCode;

namespace WelleZo;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Clears credentialImportMode so a later unlock heading cannot keep showing import text. The
    /// recent list is redrawn from memory, not reloaded from disk.
    /// </summary>
    private void ShowVaultManagerPanel()
    {
        ApplyLockedCardSurface(managerMode: true);
        VaultManagerPanel.Visibility = Visibility.Visible;
        VaultCredentialPanel.Visibility = Visibility.Collapsed;
        VaultManagerHeaderPanel.Visibility = Visibility.Visible;
        VaultManagerHeaderDivider.Visibility = Visibility.Visible;
        VaultManagerTitleText.Text = "Vault Manager";
        VaultManagerSubtitleText.Text = "Select a vault to unlock or create a new one";
        credentialImportMode = false;
        RefreshRecentVaultsUi();
        UpdateVaultFlowSwitcher();
    }

    /// <summary>
    /// The heading is updated before focus is requested, and the device access options are
    /// collapsed every time this panel is shown.
    /// </summary>
    private void ShowVaultCredentialPanel()
    {
        ApplyLockedCardSurface(managerMode: false);
        VaultManagerPanel.Visibility = Visibility.Collapsed;
        VaultCredentialPanel.Visibility = Visibility.Visible;
        VaultManagerHeaderPanel.Visibility = Visibility.Collapsed;
        VaultManagerHeaderDivider.Visibility = Visibility.Collapsed;
        UpdateVaultCredentialHeading();
        SetDeviceAccessOptionsExpanded(false);
        UpdateVaultFlowSwitcher();
        FocusUnlockPasswordField();
    }

    /// <summary>
    /// Focus is only wanted when unlocking an existing vault, so create mode and a missing path
    /// return at once.
    /// </summary>
    private void FocusUnlockPasswordField()
    {
        if (createVaultMode || vaultPath is null)
        {
            return;
        }

        // Focus is queued rather than set directly. The same conditions are checked again inside
        // because the mode, the path, the panel's visibility or the password box state may change
        // before the queued work runs.
        _ = DispatcherQueue.TryEnqueue(() =>
        {
            if (!createVaultMode &&
                vaultPath is not null &&
                VaultCredentialPanel.Visibility == Visibility.Visible &&
                PasswordBox.IsEnabled)
            {
                _ = PasswordBox.Focus(FocusState.Programmatic);
            }
        });
    }

    private void ApplyLockedCardSurface(bool managerMode)
    {
        // Both brushes have alpha 0, so the card draws no visible fill or border whatever their
        // RGB values. In practice only the padding differs between modes: 16 for the manager and
        // 20 for credentials.
        LockedCard.Background = new SolidColorBrush(Color.FromArgb(0, 11, 17, 32));
        LockedCard.BorderBrush = new SolidColorBrush(Color.FromArgb(0, 255, 255, 255));
        LockedCard.BorderThickness = new Thickness(0);
        LockedCard.CornerRadius = new CornerRadius(0);
        LockedCard.Padding = managerMode ? new Thickness(16) : new Thickness(20);
    }

    private void UpdateVaultCredentialHeading()
    {
        // Import applies only outside create mode and only with a chosen path. Create mode
        // therefore wins: with createVaultMode and credentialImportMode both true, the create
        // heading is shown.
        var importing = !createVaultMode && credentialImportMode && vaultPath is not null;
        VaultCredentialUnlockIcon.Visibility = !createVaultMode && !importing
            ? Visibility.Visible
            : Visibility.Collapsed;
        VaultCredentialCreateIcon.Visibility = createVaultMode
            ? Visibility.Visible
            : Visibility.Collapsed;
        VaultCredentialImportIcon.Visibility = importing
            ? Visibility.Visible
            : Visibility.Collapsed;
        VaultUnlockTitleText.Visibility = createVaultMode || importing
            ? Visibility.Collapsed
            : Visibility.Visible;
        VaultCredentialTitleText.Visibility = createVaultMode || importing
            ? Visibility.Visible
            : Visibility.Collapsed;
        // The create and import branches return early, so only the unlock path at the end sets the
        // vault name run.
        if (createVaultMode)
        {
            CredentialHeaderEyebrowText.Text = "NEW PRIVATE SPACE";
            CredentialHeaderEyebrowText.Foreground =
                new SolidColorBrush(Color.FromArgb(255, 196, 181, 253));
            CredentialHeaderStatusText.Text = "Encrypted before it is saved";
            VaultCredentialTitleText.Text = "Create New Vault";
            VaultCredentialSubtitleText.Text = "Choose a strong master password";
            return;
        }

        if (importing)
        {
            CredentialHeaderEyebrowText.Text = "ENCRYPTED IMPORT";
            CredentialHeaderEyebrowText.Foreground =
                new SolidColorBrush(Color.FromArgb(255, 103, 232, 249));
            CredentialHeaderStatusText.Text = "Open without uploading";
            VaultCredentialTitleText.Text = "Import Vault";
            VaultCredentialSubtitleText.Text = "Open an existing .passaryvault file";
            return;
        }

        CredentialHeaderEyebrowText.Text = "SECURE ACCESS";
        CredentialHeaderEyebrowText.Foreground =
            new SolidColorBrush(Color.FromArgb(255, 125, 211, 252));
        CredentialHeaderStatusText.Text = "Credentials stay on this device";
        // The name is the file name without its extension. For example,
        // C:\Vaults\Home.passaryvault is shown as “Home”.
        var vaultName = vaultPath is null
            ? "selected vault"
            : Path.GetFileNameWithoutExtension(vaultPath);
        VaultUnlockNameRun.Text = $"“{vaultName}”";
        VaultCredentialSubtitleText.Text = "Enter your master password to access your data";
    }

    private void LoadRecentVaults()
    {
        try
        {
            // A missing file is treated as an empty history, and the UI is refreshed before
            // returning.
            var path = RecentVaultsPath();
            if (!File.Exists(path))
            {
                recentVaults = [];
                RefreshRecentVaultsUi();
                return;
            }

            // A JSON null result is replaced with an empty array. Any read or parse exception
            // falls to the catch and leaves the list empty.
            var loaded =
                JsonSerializer.Deserialize<RecentVaultEntry[]>(BoundedFileReader.ReadUtf8(path, 1048576)) ??
                [];
            // Drops null entries and entries with a blank path or name. Entries whose paths differ
            // only in case are merged, keeping the one with the latest LastOpenedAt. The result is
            // sorted newest first and capped at 12. Example: C:\A.passaryvault at 10:00 and
            // c:\a.passaryvault at 11:00 become a single entry, the 11:00 one.
            recentVaults =
                loaded
                    .Where(entry => entry is not null &&
                        !string.IsNullOrWhiteSpace(entry.Path) &&
                        !string.IsNullOrWhiteSpace(entry.Name))
                    .GroupBy(entry => entry.Path, StringComparer.OrdinalIgnoreCase)
                    .Select(group => group.OrderByDescending(entry => entry.LastOpenedAt).First())
                    .OrderByDescending(entry => entry.LastOpenedAt)
                    .Take(12)
                    .ToArray();
        }
        catch
        {
            // A corrupt or unreadable file behaves like having no recent vaults instead of
            // stopping startup.
            recentVaults = [];
        }

        RefreshRecentVaultsUi();
    }

    private void RefreshRecentVaultsUi()
    {
        // Returns when either control reference is null, so calls made before those elements exist
        // do nothing.
        if (RecentVaultsGrid is null || NoRecentVaultsPanel is null)
        {
            return;
        }
        // Tile width is recalculated only after LockedView has a measured width. Before layout the
        // width is 0, and the previous tile width is kept.
        if (LockedView.ActualWidth > 0)
        {
            var lockedPlan = ResponsiveWorkspaceLayout.CalculateLocked(LockedView.ActualWidth);
            ApplyRecentVaultCardWidth(lockedPlan.RecentVaultTileWidth);
        }

        // The label is singular only for exactly one vault. For example, 3 entries give "3
        // VAULTS".
        WelleZo.Text = recentVaults.Length switch
        {
            0 => "0 VAULTS",
            1 => "1 VAULT",
            _ => $"{recentVaults.Length} VAULTS"
        };
        // recentVaults is always replaced with a new array rather than changed in place.
        // Reassigning ItemsSource is therefore what brings the grid up to date.
        RecentVaultsGrid.ItemsSource = recentVaults;
        RecentVaultsGrid.Visibility = recentVaults.Length == 0
            ? Visibility.Collapsed
            : Visibility.Visible;
        NoRecentVaultsPanel.Visibility = recentVaults.Length == 0
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    private async Task RememberRecentVaultAsync(string path)
    {
        // In isolatedAcceptance mode no vault is remembered or written to disk.
        if (isolatedAcceptance)
        {
            return;
        }
        // Only .passaryvault files, with the extension in any case, are recorded. Other paths
        // leave the list untouched.
        if (!Path.GetExtension(path).Equals(".passaryvault", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // Uses the full path so that relative and absolute forms of the same file compare equal in
        // the case-insensitive match below.
        var fullPath = Path.GetFullPath(path);
        var rememberedVault = new RecentVaultEntry(
            fullPath,
            Path.GetFileNameWithoutExtension(fullPath),
            DateTimeOffset.UtcNow);
        // Puts the new entry first, removes any older entry for the same path ignoring case, and
        // keeps at most 12. Reopening a listed vault moves it to the front with a fresh timestamp.
        // With 12 entries and a new path, the last (oldest) one is dropped.
        recentVaults =
            new[] { rememberedVault }
                .Concat(recentVaults.Where(entry =>
                    !entry.Path.Equals(fullPath, StringComparison.OrdinalIgnoreCase)))
                .Take(12)
                .ToArray();
        // Persisting happens before the refresh, and its failures are swallowed, so the grid still
        // updates when the write fails.
        await PersistRecentVaultsAsync();
        RefreshRecentVaultsUi();
    }

    private async Task PersistRecentVaultsAsync()
    {
        try
        {
            var path = RecentVaultsPath();
            // Creates the Passary folder on the first write. The path always has a parent
            // directory, so the null-forgiving operator holds.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Routed through the shared gate so this write cannot overlap a preferences write.
            await WriteLocalMetadataAsync(
                path,
                JsonSerializer.Serialize(recentVaults));
        }
        catch
        {
            // A readable vault is more important than remembering recent paths.
        }
    }

    private static string RecentVaultsPath()
    {
        // Recent paths are local presentation metadata, not part of the
        // encrypted vault file.
        var root = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        return Path.Combine(root, "Passary", "recent-vaults.json");
    }

    // ------------------------------------------------------------------
    // Local app preferences (auto-lock minutes, row density)
    //
    // These are device-local UI settings, not vault data.
    // ------------------------------------------------------------------
    private void LoadLocalPreferences()
    {
        // These defaults stay in place when the file is missing or unreadable, or when it holds
        // values outside the accepted sets.
        var loadedAutoLockMinutes = 5;
        var loadedRowDensity = "comfortable";
        try
        {
            var path = PreferencesPath();
            if (File.Exists(path))
            {
                var prefs = JsonSerializer.Deserialize<WindowsPreferences>(
                    BoundedFileReader.ReadUtf8(path, 65536));
                // Each field is validated on its own, so a bad value in one field does not discard
                // the other. For example, AutoLockMinutes 15 with RowDensity "dense" loads 15
                // minutes with comfortable rows.
                if (prefs.AutoLockMinutes is 0 or 1 or 5 or 15 or 60)
                {
                    loadedAutoLockMinutes = prefs.AutoLockMinutes;
                }

                if (prefs.RowDensity is "comfortable" or "compact")
                {
                    loadedRowDensity = prefs.RowDensity;
                }
            }
        }
        catch
        {
            // Defaults are safe — never block startup or unlock on an
            // unreadable preferences file.
        }

        // Suppress change-persistence while we set the combo's initial
        // selection and row density, so the loaded values are not
        // re-saved on every launch.
        updatingPreferencesUi = true;
        // The combo item is matched by its Tag string in invariant culture. If no Tag matches,
        // SelectedItem becomes null.
        autoLockMinutes = loadedAutoLockMinutes;
        AutoLockCombo.SelectedItem = AutoLockCombo.Items
            .OfType<ComboBoxItem>()
            .FirstOrDefault(option => option.Tag?.ToString() ==
                loadedAutoLockMinutes.ToString(CultureInfo.InvariantCulture));
        // persist is false so loading the stored density does not write it straight back.
        ApplyRowDensity(loadedRowDensity == "compact", persist: false);
        updatingPreferencesUi = false;
        // preferencesUiReady is set only once the initial selection and density are in place and
        // the suppression flag is cleared.
        preferencesUiReady = true;
        SecurityAutoLockText.Text = AutoLockSummary();
    }

    private async Task PersistLocalPreferencesAsync()
    {
        try
        {
            var path = PreferencesPath();
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Saves the current in-memory values. The density string is derived from
            // compactRowDensity.
            var prefs = new WindowsPreferences(
                autoLockMinutes,
                compactRowDensity ? "compact" : "comfortable");
            await WriteLocalMetadataAsync(path, JsonSerializer.Serialize(prefs));
        }
        catch (Exception ex)
        {
            // Preferences are non-critical — say so and keep the in-memory
            // settings rather than failing the action that changed them.
            StatusText.Text =
                $"Settings apply for this session but could not be saved: {ex.Message}";
        }
    }

    private async Task WriteLocalMetadataAsync(string path, string contents)
    {
        // One gate covers both the recent-vault and preferences files, so metadata writes run one
        // at a time. It is released in finally even when the write throws.
        await localMetadataWriteGate.WaitAsync();
        try
        {
            await WriteTextFileAtomicallyAsync(path, contents);
        }
        finally
        {
            localMetadataWriteGate.Release();
        }
    }

    private static string PreferencesPath()
    {
        var root = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        return Path.Combine(root, "Passary", "preferences.json");
    }

    private async void DashboardNavButton_Click(object sender, RoutedEventArgs e)
    {
        // Navigation stops here when leaving the item editor is not confirmed.
        if (!await ConfirmLeaveItemEditorAsync())
        {
            return;
        }

        ShowEntriesView();
    }

    private void ConfigureWindowChrome()
    {
        // Keep the Passary command strip frameless, but preserve the
        // normal minimize/maximize/close command group.
        ExtendsContentIntoTitleBar = true;
        // Once content extends into the title bar, TitleBarDragRegion becomes the area that drags
        // the window.
        SetTitleBar(TitleBarDragRegion);

        var titleBar = AppWindow.TitleBar;
        // Caption buttons stay transparent at rest and get opaque backgrounds only on hover and
        // press.
        titleBar.ButtonBackgroundColor = Color.FromArgb(0, 0, 0, 0);
        titleBar.ButtonInactiveBackgroundColor = Color.FromArgb(0, 0, 0, 0);
        titleBar.ButtonHoverBackgroundColor = Color.FromArgb(255, 30, 41, 59);
        titleBar.ButtonPressedBackgroundColor = Color.FromArgb(255, 51, 65, 85);
        titleBar.ButtonForegroundColor = Color.FromArgb(255, 203, 213, 225);
        titleBar.ButtonInactiveForegroundColor = Color.FromArgb(255, 100, 116, 139);
    }

    private void ShowStatusToast()
    {
        // With no status text there is nothing to show, so the toast stays hidden.
        if (StatusToast is null || string.IsNullOrWhiteSpace(StatusText.Text))
        {
            return;
        }

        StatusToast.Visibility = Visibility.Visible;
        // The timer is created once and reused. Stopping it first restarts the full 3-second
        // countdown for every new message. Removing and re-adding the handler keeps exactly one
        // subscription.
        statusToastTimer?.Stop();
        statusToastTimer ??= new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        statusToastTimer.Tick -= StatusToastTimer_Tick;
        statusToastTimer.Tick += StatusToastTimer_Tick;
        statusToastTimer.Start();
    }

    private void StatusToastTimer_Tick(object? sender, object e)
    {
        statusToastTimer?.Stop();
        StatusToast.Visibility = Visibility.Collapsed;
    }

    private void ShowCopyToast(string message)
    {
        CopyToastText.Text = message;
        CopyToast.Visibility = Visibility.Visible;

        // Places the toast 20 to the right of and 10 above the pointer. It flips to the other side
        // when an assumed 160 by 40 box would cross the right or bottom edge of RootShell.
        // Example: with the pointer at X=900 in a 1000-wide shell, 920+160 exceeds 1000, so left
        // becomes 900-170=730.
        var left = lastPointerPosition.X + 20;
        var top = lastPointerPosition.Y - 10;

        if (left + 160 > RootShell.ActualWidth)
        {
            left = lastPointerPosition.X - 160 - 10;
        }
        if (top + 40 > RootShell.ActualHeight)
        {
            top = lastPointerPosition.Y - 40 - 10;
        }

        // Clamping keeps the toast at least 10 from the left and top edges after any flip.
        Canvas.SetLeft(CopyToast, Math.Max(10, left));
        Canvas.SetTop(CopyToast, Math.Max(10, top));

        copyToastTimer?.Stop();
        // Same restart pattern as the status toast, but with a 1-second lifetime.
        copyToastTimer ??= new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        copyToastTimer.Tick -= CopyToastTimer_Tick;
        copyToastTimer.Tick += CopyToastTimer_Tick;
        copyToastTimer.Start();
    }

    private void CopyToastTimer_Tick(object? sender, object e)
    {
        copyToastTimer?.Stop();
        CopyToast.Visibility = Visibility.Collapsed;
    }

    private async void AllItemsNavButton_Click(object sender, RoutedEventArgs e)
    {
        if (!await ConfirmLeaveItemEditorAsync())
        {
            return;
        }

        // Clearing the folder, tag and type filters and the three list selections leaves only the
        // chosen filter in effect. The favorites, recent and trash handlers do the same.
        activeFilter = "all";
        activeFolderId = null;
        activeTag = null;
        activeItemType = null;
        SidebarFolderList.SelectedItem = null;
        SidebarTagList.SelectedItem = null;
        SidebarCollectionList.SelectedItem = null;

        ShowEntriesView();
        UpdateSidebarSelection("vault");
        ApplyEntryFilter();
        StatusText.Text = "All entries.";
    }

    private void FolderTreeToggleButton_Click(object sender, RoutedEventArgs e)
    {
        // Toggles on the current visibility of the list. The chevron turns 90 degrees about its
        // center when the list is open.
        var expand = SidebarFolderList.Visibility != Visibility.Visible;
        SidebarFolderList.Visibility = expand ? Visibility.Visible : Visibility.Collapsed;
        FolderTreeChevronPath.RenderTransformOrigin = new Windows.Foundation.Point(0.5, 0.5);
        FolderTreeChevronPath.RenderTransform = new RotateTransform
        {
            Angle = expand ? 90 : 0
        };
    }

    private async void FavoritesNavButton_Click(object sender, RoutedEventArgs e)
    {
        if (!await ConfirmLeaveItemEditorAsync())
        {
            return;
        }

        activeFilter = "favorites";
        activeFolderId = null;
        activeTag = null;
        activeItemType = null;
        SidebarFolderList.SelectedItem = null;
        SidebarTagList.SelectedItem = null;
        SidebarCollectionList.SelectedItem = null;

        ShowEntriesView();
        UpdateSidebarSelection("favorites");
        ApplyEntryFilter();
        StatusText.Text = "Favorite entries.";
    }

    private async void RecentNavButton_Click(object sender, RoutedEventArgs e)
    {
        if (!await ConfirmLeaveItemEditorAsync())
        {
            return;
        }

        activeFilter = "recent";
        activeFolderId = null;
        activeTag = null;
        activeItemType = null;
        SidebarFolderList.SelectedItem = null;
        SidebarTagList.SelectedItem = null;
        SidebarCollectionList.SelectedItem = null;

        ShowEntriesView();
        UpdateSidebarSelection("recent");
        // The vault is reloaded only when recentActivityNeedsRefresh is set. Otherwise the already
        // loaded entries are simply filtered again.
        if (recentActivityNeedsRefresh)
        {
            await RefreshVaultAsync("Recently used entries.");
        }
        else
        {
            ApplyEntryFilter();
            StatusText.Text = "Recently used entries.";
        }
    }

    private async void TrashNavButton_Click(object sender, RoutedEventArgs e)
    {
        if (!await ConfirmLeaveItemEditorAsync())
        {
            return;
        }

        activeFilter = "trash";
        activeFolderId = null;
        activeTag = null;
        activeItemType = null;
        SidebarFolderList.SelectedItem = null;
        SidebarTagList.SelectedItem = null;
        SidebarCollectionList.SelectedItem = null;

        ShowEntriesView();
        UpdateSidebarSelection("trash");
        // Trash always triggers a full vault refresh rather than a local refilter.
        await RefreshVaultAsync("Encrypted trash.");
    }

    private async void SecurityNavButton_Click(object sender, RoutedEventArgs e)
    {
        if (!await ConfirmLeaveItemEditorAsync())
        {
            return;
        }

        ShowMainView(MainContentScroll, SecuritySection);
        UpdateSidebarSelection("security");
        // The metrics refresh is not awaited, so the view and status text update immediately.
        RefreshMetricsAsync();
        StatusText.Text = "Security Center.";
    }

    private void BreachCheckConsentBox_Changed(object sender, RoutedEventArgs e)
    {
        // Running a breach check needs both an open session and explicit consent. IsChecked is
        // nullable, so the == true comparison treats the indeterminate state as unchecked.
        RunBreachCheckButton.IsEnabled = sessionId.HasValue &&
            BreachCheckConsentBox.IsChecked == true;
    }
}
