/*
 * Handles this window's configured keyboard shortcuts, runs automatic encrypted sync while a vault
 * is unlocked, and adds sync adapters (selected folder, WebDAV, S3-compatible storage, self-hosted
 * relay) to the vault's encrypted settings. Unlock and save start a poll timer and mark enabled
 * adapters pending in WindowsSyncStore; a restartable retry timer then runs the adapters that the
 * policy allows, one at a time. The add handlers load the session's vault settings, append one
 * adapter object, write the settings back and save the vault. All of this shares sessionId,
 * currentVaultId, vaultPath, shutdownPrepared, syncBusyId and automaticSyncRunning, and code
 * rechecks them after each await because the vault can be locked or switched meanwhile.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.ApplicationModel.DataTransfer;
using Windows.Graphics;
using Windows.Storage;
using Windows.Storage.AccessCache;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using Windows.Security.Cryptography;
using Windows.Services.Store;
using Windows.System.UserProfile;
using WinRT.Interop;

namespace WelleZo;

public sealed partial class MainWindow
{
    /// <summary>
    /// Turns a key press plus the current modifier state into an action name through
    /// KeyboardShortcuts.Resolve and shortcutBindings, then calls the same click handler the UI
    /// uses. Nothing happens without a session, while the lock view or the shortcuts list is
    /// showing, while a shortcut modal is open, or when another handler already took the event.
    /// </summary>
    private void DispatchConfiguredShortcut(object sender, KeyRoutedEventArgs e)
    {
        if (sessionId is null || LockedView.Visibility == Visibility.Visible ||
            ShortcutsScroll.Visibility == Visibility.Visible || ShortcutModalIsOpen || e.Handled)
        {
            return;
        }
        // The Windows modifier counts as down if either the left or the right Windows key is
        // pressed.
        var action = KeyboardShortcuts.Resolve(shortcutBindings, (int)e.Key, ShortcutKeyDown(Windows.System.VirtualKey.Control),
            ShortcutKeyDown(Windows.System.VirtualKey.Menu), ShortcutKeyDown(Windows.System.VirtualKey.Shift),
            ShortcutKeyDown(Windows.System.VirtualKey.LeftWindows) || ShortcutKeyDown(Windows.System.VirtualKey.RightWindows));
        // Unbound keys return without setting Handled, so they keep routing to other handlers.
        if (action is null) return;
        // Handled is set for any resolved action, even when the target below is disabled or the
        // name matches no case, so a bound key never falls through.
        e.Handled = true;
        switch (action)
        {
            // Guarded actions check the IsEnabled of the matching button or menu item, so a
            // shortcut cannot do what the UI currently disables.
            case "new-entry": if (NewItemButton.IsEnabled) NewItemButton_Click(sender, e); break;
            case "edit-entry": if (EditCurrentEntryMenuItem.IsEnabled) EditCurrentEntryMenuItem_Click(sender, e); break;
            case "copy-username": CopyUsernameShortcut_Click(sender, e); break;
            case "copy-password": CopyPasswordShortcut_Click(sender, e); break;
            case "search": SearchEntriesMenuItem_Click(sender, e); break;
            case "save": if (SaveVaultMenuItem.IsEnabled) SaveButton_Click(sender, e); break;
            case "lock": if (LockVaultMenuItem.IsEnabled) LockButton_Click(sender, e); break;
            case "all-entries": AllItemsNavButton_Click(sender, e); break;
            case "favorites": FavoritesNavButton_Click(sender, e); break;
            case "recent": RecentNavButton_Click(sender, e); break;
            case "security": SecurityNavButton_Click(sender, e); break;
            case "recovery": RecoveryNavButton_Click(sender, e); break;
            case "settings": SettingsNavButton_Click(sender, e); break;
            case "generator": GeneratorNavButton_Click(sender, e); break;
            case "imports": ImportsNavButton_Click(sender, e); break;
            case "organize": OrganizeNavButton_Click(sender, e); break;
            case "shortcuts": CommandsButton_Click(sender, e); break;
        }
    }

    /// <summary>
    /// Runs once per initialization, guarded by automaticSyncInitialized. Creates both timers but
    /// starts neither; unlock, save and ScheduleAutomaticSyncRetry start them. The retry timer runs
    /// pending adapters, while the poll timer re-marks enabled adapters pending at each interval
    /// and then arms the retry timer.
    /// </summary>
    private void InitializeAutomaticEncryptedSync()
    {
        if (automaticSyncInitialized) return;
        automaticSyncRetryTimer = new DispatcherTimer { Interval = AutomaticSyncDelay };
        automaticSyncRetryTimer.Tick += async (_, _) =>
        {
            // Stopping first makes the retry timer fire once per start; a later
            // ScheduleAutomaticSyncRetry re-arms it.
            automaticSyncRetryTimer.Stop();
            await RunPendingSyncAdaptersAsync();
        };
        automaticSyncPollTimer = new DispatcherTimer { Interval = AutomaticSyncPollInterval };
        automaticSyncPollTimer.Tick += async (_, _) =>
        {
            await QueueEnabledSyncAdaptersAsync("Checking for encrypted changes while this vault is unlocked.");
            ScheduleAutomaticSyncRetry();
        };
        Windows.Networking.Connectivity.NetworkInformation.NetworkStatusChanged += NetworkInformation_NetworkStatusChanged;
        automaticSyncInitialized = true;
    }

    /// <summary>
    /// Undoes InitializeAutomaticEncryptedSync: stops both timers, cancels any running sync,
    /// unsubscribes from network changes and clears the flag so initialization can run again.
    /// </summary>
    private void DisposeAutomaticEncryptedSync()
    {
        if (!automaticSyncInitialized) return;
        PauseAutomaticEncryptedSync();
        Windows.Networking.Connectivity.NetworkInformation.NetworkStatusChanged -= NetworkInformation_NetworkStatusChanged;
        automaticSyncInitialized = false;
    }

    private void PauseAutomaticEncryptedSync()
    {
        automaticSyncRetryTimer?.Stop();
        automaticSyncPollTimer?.Stop();
        // Only requests cancellation of the sync in progress; the token source is not replaced or
        // disposed here.
        activeSyncCancellation?.Cancel();
    }

    /// <summary>
    /// Reacts only when the current connection profile reports full internet access; a missing
    /// profile gives null, which fails the comparison and returns.
    /// </summary>
    private void NetworkInformation_NetworkStatusChanged(object? sender)
    {
        if (shutdownPrepared || Windows.Networking.Connectivity.NetworkInformation.GetInternetConnectionProfile()?
            .GetNetworkConnectivityLevel() != Windows.Networking.Connectivity.NetworkConnectivityLevel.InternetAccess) return;
        // The retry is queued onto the window's dispatcher rather than called directly, because
        // the timer belongs to the UI thread.
        DispatcherQueue.TryEnqueue(ScheduleAutomaticSyncRetry);
    }

    /// <summary>
    /// Requires a session, vault id and path. Starts polling, marks enabled adapters pending, then
    /// arms one delayed run.
    /// </summary>
    private async Task StartAutomaticEncryptedSyncAfterUnlockAsync()
    {
        if (sessionId is null || currentVaultId is null || vaultPath is null || shutdownPrepared) return;
        automaticSyncPollTimer?.Start();
        await QueueEnabledSyncAdaptersAsync("Checking for encrypted changes after unlock.");
        ScheduleAutomaticSyncRetry();
    }

    /// <summary>
    /// Has no guard of its own; QueueEnabledSyncAdaptersAsync and ScheduleAutomaticSyncRetry each
    /// return early when no vault is open.
    /// </summary>
    private async Task QueueAutomaticSyncAfterSaveAsync()
    {
        automaticSyncPollTimer?.Start();
        await QueueEnabledSyncAdaptersAsync("Local vault saved; encrypted sync queued.");
        ScheduleAutomaticSyncRetry();
    }

    /// <summary>
    /// Marks every enabled adapter pending with the given reason, skipping adapters whose stored
    /// state the policy says needs interactive review. The vault id is captured so that a lock or
    /// vault switch during an await ends the loop.
    /// </summary>
    private async Task QueueEnabledSyncAdaptersAsync(string reason)
    {
        if (sessionId is null || currentVaultId is null || shutdownPrepared) return;
        var vaultId = currentVaultId;
        foreach (var adapter in ReadSyncAdaptersFromSession().Where(value => value.Enabled))
        {
            try
            {
                // Returns mid-loop on a lock, vault switch or shutdown, which also skips the
                // refresh at the end.
                if (sessionId is null || currentVaultId != vaultId || shutdownPrepared) return;
                var existing = WindowsSyncStore.GetState(vaultId, adapter.Id);
                if (WindowsSyncAutomationPolicy.RequiresInteractiveReview(existing)) continue;
                await WindowsSyncStore.MarkPendingAsync(vaultId, adapter.Id, adapter.Kind, reason, null, null, true);
            }
            catch (Exception error)
            {
                StatusText.Text = $"The vault was saved, but encrypted sync could not be queued: {error.Message}";
            }
        }
        RefreshSyncAdaptersFromSession();
    }

    /// <summary>
    /// Stop then Start restarts the countdown, so several calls in a row collapse into one run
    /// AutomaticSyncDelay after the last call.
    /// </summary>
    private void ScheduleAutomaticSyncRetry()
    {
        if (sessionId is null || currentVaultId is null || vaultPath is null || shutdownPrepared) return;
        automaticSyncRetryTimer?.Stop();
        automaticSyncRetryTimer?.Start();
    }

    /// <summary>
    /// Runs every enabled adapter that the policy allows, one after another. If a run is already
    /// going or a manual sync operation holds syncBusyId, it re-arms the retry timer instead of
    /// dropping the request.
    /// </summary>
    private async Task RunPendingSyncAdaptersAsync()
    {
        if (sessionId is null || currentVaultId is null || vaultPath is null || shutdownPrepared) return;
        if (automaticSyncRunning || syncBusyId is not null)
        {
            ScheduleAutomaticSyncRetry();
            return;
        }
        automaticSyncRunning = true;
        var vaultId = currentVaultId;
        try
        {
            // ToArray reads each adapter's state once before any adapter runs, so state changes
            // made by the runs below do not alter this pass.
            var adapters = ReadSyncAdaptersFromSession()
                .Where(adapter => adapter.Enabled && WindowsSyncAutomationPolicy.ShouldAttemptAutomatically(WindowsSyncStore.GetState(vaultId, adapter.Id)))
                .ToArray();
            foreach (var adapter in adapters)
            {
                // Stops between adapters if the session ended, another vault opened or shutdown
                // began.
                if (sessionId is null || currentVaultId != vaultId || shutdownPrepared) break;
                await RunSyncAdapterAsync(adapter, false);
            }
        }
        catch (Exception error)
        {
            // The error is shown only if the same vault is still open, so it never lands on
            // another vault's status line.
            if (sessionId is not null && currentVaultId == vaultId)
                StatusText.Text = $"Encrypted sync could not read its local state: {error.Message}";
        }
        finally
        {
            // Always clears the running flag, so later timer ticks can start a new pass even after
            // a failure.
            automaticSyncRunning = false;
            RefreshSyncAdaptersFromSession();
        }
    }

    /// <summary>
    /// Adds a selected-folder adapter. The session and vault ids are captured before the picker,
    /// and every condition is checked again afterwards because the user may lock, switch vaults or
    /// start another operation while it is open.
    /// </summary>
    private async void AddSelectedFolderSyncButton_Click(object sender, RoutedEventArgs e)
    {
        if (sessionId is not { } id || currentVaultId is not { } syncVaultId || syncBusyId is not null) return;
        var folder = await PickFolderAsync();
        if (folder is null || sessionId != id || currentVaultId != syncVaultId || syncBusyId is not null) return;
        // Marks a busy state, which makes other add handlers and automatic runs wait or return.
        syncBusyId = "new-selected-folder";
        UpdateSyncBusyState();
        var adapterId = Guid.NewGuid().ToString();
        try
        {
            var envelope = PassaryCoreBridge.VaultSettings(id);
            if (!envelope.Ok || envelope.Settings is null) throw new InvalidOperationException(envelope.Error ?? "Could not load encrypted vault settings.");
            var settings = envelope.Settings;
            var adapters = ValidSyncAdapterNodes(settings);
            // The limit is checked before anything changes: with MaximumSyncAdapters entries
            // already present, the count equals the limit and the add is refused.
            if (adapters.Count >= MaximumSyncAdapters) throw new InvalidOperationException($"A vault can configure at most {MaximumSyncAdapters} sync adapters.");
            adapters.Add(new JsonObject
            {
                ["protocolVersion"] = 1, ["id"] = adapterId, ["kind"] = "selected-folder",
                ["displayName"] = string.IsNullOrWhiteSpace(folder.Name) ? "Selected folder" : (folder.Name.Length <= 160 ? folder.Name : folder.Name[..160]),
                ["enabled"] = true
            });
            // Replaces the whole sync object, so only protocolVersion and the adapter list (the
            // ValidSyncAdapterNodes result plus the new entry) remain.
            settings["sync"] = new JsonObject { ["protocolVersion"] = 1, ["adapters"] = adapters };
            var update = PassaryCoreBridge.UpdateVaultSettings(id, settings);
            if (!update.Ok) throw new InvalidOperationException(update.Error ?? "Could not add the selected-folder adapter.");
            // The folder path goes to the local WindowsSyncStore under the vault and adapter ids,
            // not into the encrypted JSON, which holds no path.
            await WindowsSyncStore.SaveFolderAsync(syncVaultId, adapterId, folder.Path);
            // If the vault save reports failure, the method returns without showing the ready
            // message.
            if (!await SaveCurrentVaultAsync(id, "Selected-folder sync added and saved inside the encrypted vault.", null, true)) return;
            StatusText.Text = "Selected-folder sync is ready. The first encrypted synchronization is queued automatically.";
        }
        catch (Exception error)
        {
            StatusText.Text = $"Could not add encrypted sync: {error.Message}";
        }
        finally
        {
            // Runs on success, failure and the early return, so the busy marker is always
            // released.
            syncBusyId = null;
            UpdateSyncBusyState();
            RefreshSyncAdaptersFromSession();
        }
    }

    /// <summary>
    /// Toggles the WebDAV form and keeps the button caption matched to its visibility.
    /// </summary>
    private void AddWebDavSyncButton_Click(object sender, RoutedEventArgs e)
    {
        WebDavSyncForm.Visibility = WebDavSyncForm.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
        AddWebDavSyncButton.Content = WebDavSyncForm.Visibility == Visibility.Visible ? "Cancel WebDAV" : "Add WebDAV";
    }

    private void CancelWebDavSyncButton_Click(object sender, RoutedEventArgs e)
    {
        WebDavSyncForm.Visibility = Visibility.Collapsed;
        AddWebDavSyncButton.Content = "Add WebDAV";
    }

    /// <summary>
    /// Bounds: display name up to 160 characters, endpoint 1 to 2,048, username up to 512, password
    /// up to 4,096. Empty username or password become null; for example an empty endpoint or one of
    /// 2,049 characters is rejected before anything is built.
    /// </summary>
    private async void SaveWebDavSyncButton_Click(object sender, RoutedEventArgs e)
    {
        if (sessionId is not { } id || syncBusyId is not null) return;
        var displayName = string.IsNullOrWhiteSpace(WebDavDisplayNameBox.Text) ? "Private WebDAV" : WebDavDisplayNameBox.Text.Trim();
        var endpoint = WebDavEndpointBox.Text.Trim();
        var username = WebDavUsernameBox.Text.Trim();
        var password = WebDavPasswordBox.Password;
        var storedUsername = username.Length == 0 ? null : username;
        var storedPassword = password.Length == 0 ? null : password;
        if (displayName.Length > 160 || endpoint.Length is 0 or > 2_048 || storedUsername?.Length > 512 || storedPassword?.Length > 4_096)
        {
            StatusText.Text = "The WebDAV adapter fields exceed their accepted bounds.";
            return;
        }
        try
        {
            // The transport is built and disposed at once, only so its constructor can reject the
            // input; its exception message is shown as is and nothing is stored.
            using var _ = new WebDavWindowsSyncTransport(currentVaultId ?? string.Empty, endpoint, storedUsername, storedPassword);
        }
        catch (Exception error)
        {
            StatusText.Text = error.Message;
            return;
        }
        syncBusyId = "new-webdav";
        UpdateSyncBusyState();
        try
        {
            var adapter = new JsonObject
            {
                ["protocolVersion"] = 1, ["id"] = Guid.NewGuid().ToString(), ["kind"] = "webdav",
                ["displayName"] = displayName, ["enabled"] = true, ["endpoint"] = endpoint
            };
            // The password is written only alongside a username; if the password box was empty it
            // is stored as a JSON null. A password given without a username is not stored.
            if (storedUsername is not null)
            {
                adapter["username"] = storedUsername;
                adapter["password"] = storedPassword!;
            }
            await AddNetworkSyncAdapterAsync(id, adapter, "WebDAV sync configuration saved inside the encrypted vault.");
            // Fields are cleared and the form closed only after a successful add, so on failure
            // the user keeps the input to correct it.
            WebDavDisplayNameBox.Text = string.Empty;
            WebDavEndpointBox.Text = string.Empty;
            WebDavUsernameBox.Text = string.Empty;
            WebDavPasswordBox.Password = string.Empty;
            WebDavSyncForm.Visibility = Visibility.Collapsed;
            AddWebDavSyncButton.Content = "Add WebDAV";
        }
        catch (Exception error)
        {
            StatusText.Text = $"Could not add WebDAV sync: {error.Message}";
        }
        finally
        {
            syncBusyId = null;
            UpdateSyncBusyState();
            RefreshSyncAdaptersFromSession();
        }
    }

    /// <summary>
    /// Shared by the network adapter handlers: loads settings, enforces the adapter limit, appends
    /// the adapter, replaces the sync object and saves the vault. Every failure throws so the
    /// caller reports it and keeps its form open.
    /// </summary>
    private async Task AddNetworkSyncAdapterAsync(ulong id, JsonObject adapter, string status)
    {
        var envelope = PassaryCoreBridge.VaultSettings(id);
        if (!envelope.Ok || envelope.Settings is null) throw new InvalidOperationException(envelope.Error ?? "Could not load encrypted vault settings.");
        var settings = envelope.Settings;
        var adapters = ValidSyncAdapterNodes(settings);
        if (adapters.Count >= MaximumSyncAdapters) throw new InvalidOperationException($"A vault can configure at most {MaximumSyncAdapters} sync adapters.");
        adapters.Add(adapter);
        settings["sync"] = new JsonObject { ["protocolVersion"] = 1, ["adapters"] = adapters };
        var update = PassaryCoreBridge.UpdateVaultSettings(id, settings);
        if (!update.Ok) throw new InvalidOperationException(update.Error ?? "Could not add the encrypted sync adapter.");
        if (!await SaveCurrentVaultAsync(id, status, null, true))
            throw new IOException("The adapter is pending in the unlocked session because the encrypted vault was not saved.");
    }

    /// <summary>
    /// Toggles the S3 form and keeps the button caption matched to its visibility.
    /// </summary>
    private void AddS3SyncButton_Click(object sender, RoutedEventArgs e)
    {
        S3SyncForm.Visibility = S3SyncForm.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
        AddS3SyncButton.Content = S3SyncForm.Visibility == Visibility.Visible ? "Cancel S3" : "Add S3-Compatible";
    }

    private void CancelS3SyncButton_Click(object sender, RoutedEventArgs e)
    {
        S3SyncForm.Visibility = Visibility.Collapsed;
        AddS3SyncButton.Content = "Add S3-Compatible";
    }

    /// <summary>
    /// Only the display name length is checked here; endpoint, region, bucket, key and credentials
    /// are validated by the transport constructor. An empty session token becomes null and is left
    /// out of the stored adapter.
    /// </summary>
    private async void SaveS3SyncButton_Click(object sender, RoutedEventArgs e)
    {
        if (sessionId is not { } id || syncBusyId is not null) return;
        var displayName = string.IsNullOrWhiteSpace(S3DisplayNameBox.Text) ? "Private object storage" : S3DisplayNameBox.Text.Trim();
        var endpoint = S3EndpointBox.Text.Trim();
        var region = S3RegionBox.Text.Trim();
        var bucket = S3BucketBox.Text.Trim();
        var objectKey = S3ObjectKeyBox.Text.Trim();
        var accessKey = S3AccessKeyIdBox.Text.Trim();
        var secret = S3SecretAccessKeyBox.Password;
        var sessionToken = string.IsNullOrEmpty(S3SessionTokenBox.Password) ? null : S3SessionTokenBox.Password;
        if (displayName.Length > 160) { StatusText.Text = "The S3 display name is too long."; return; }
        try
        {
            using var _ = new S3WindowsSyncTransport(currentVaultId ?? string.Empty, endpoint, region, bucket, objectKey, accessKey, secret, sessionToken);
        }
        catch (Exception error)
        {
            StatusText.Text = error.Message;
            return;
        }
        syncBusyId = "new-s3";
        UpdateSyncBusyState();
        try
        {
            var adapter = new JsonObject
            {
                ["protocolVersion"] = 1, ["id"] = Guid.NewGuid().ToString(), ["kind"] = "s3",
                ["displayName"] = displayName, ["enabled"] = true, ["endpoint"] = endpoint,
                ["region"] = region, ["bucket"] = bucket, ["objectKey"] = objectKey,
                ["accessKeyId"] = accessKey, ["secretAccessKey"] = secret
            };
            if (sessionToken is not null) adapter["sessionToken"] = sessionToken;
            await AddNetworkSyncAdapterAsync(id, adapter, "S3-compatible sync configuration saved inside the encrypted vault.");
            S3DisplayNameBox.Text = string.Empty;
            S3EndpointBox.Text = string.Empty;
            S3RegionBox.Text = string.Empty;
            S3BucketBox.Text = string.Empty;
            // The object key box is reset to its default key, not to empty, so the next adapter
            // starts with it filled in.
            S3ObjectKeyBox.Text = "tornerio-vault.torneriosync";
            S3AccessKeyIdBox.Text = string.Empty;
            S3SecretAccessKeyBox.Password = string.Empty;
            S3SessionTokenBox.Password = string.Empty;
            S3SyncForm.Visibility = Visibility.Collapsed;
            AddS3SyncButton.Content = "Add S3-Compatible";
        }
        catch (Exception error)
        {
            StatusText.Text = $"Could not add S3-compatible sync: {error.Message}";
        }
        finally
        {
            syncBusyId = null;
            UpdateSyncBusyState();
            RefreshSyncAdaptersFromSession();
        }
    }

    private void AddRelaySyncButton_Click(object sender, RoutedEventArgs e)
    {
        RelaySyncForm.Visibility = RelaySyncForm.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
        AddRelaySyncButton.Content = RelaySyncForm.Visibility == Visibility.Visible ? "Cancel Relay" : "Add Self-Hosted Relay";
    }

    private void CancelRelaySyncButton_Click(object sender, RoutedEventArgs e)
    {
        RelaySyncForm.Visibility = Visibility.Collapsed;
        AddRelaySyncButton.Content = "Add Self-Hosted Relay";
    }

    /// <summary>
    /// Adds a self-hosted relay adapter. A fresh namespace id and capability are generated by
    /// CreateGrant on each save and stored inside the encrypted vault with the endpoint.
    /// </summary>
    private async void SaveRelaySyncButton_Click(object sender, RoutedEventArgs e)
    {
        if (sessionId is not { } id || syncBusyId is not null) return;
        var displayName = string.IsNullOrWhiteSpace(RelayDisplayNameBox.Text) ? "My self-hosted relay" : RelayDisplayNameBox.Text.Trim();
        var endpoint = RelayEndpointBox.Text.Trim();
        var grant = RelayWindowsSyncTransport.CreateGrant();
        // The grant is created before this check, so a rejected name simply discards that grant.
        if (displayName.Length > 160) { StatusText.Text = "The relay display name is too long."; return; }
        try
        {
            // The transport is built only so its constructor can validate the endpoint with this
            // grant; it is disposed right away.
            using var _ = new RelayWindowsSyncTransport(currentVaultId ?? string.Empty, "self-hosted-relay", endpoint, grant.NamespaceId, grant.Capability);
        }
        catch (Exception error)
        {
            StatusText.Text = error.Message;
            return;
        }
        syncBusyId = "new-self-hosted-relay";
        UpdateSyncBusyState();
        try
        {
            await AddNetworkSyncAdapterAsync(id, new JsonObject
            {
                ["protocolVersion"] = 1, ["id"] = Guid.NewGuid().ToString(), ["kind"] = "self-hosted-relay",
                ["displayName"] = displayName, ["enabled"] = true, ["endpoint"] = endpoint,
                ["namespaceId"] = grant.NamespaceId, ["capability"] = grant.Capability
            }, "Self-hosted relay configuration and random capability saved inside the encrypted vault.");
            RelayDisplayNameBox.Text = string.Empty;
            RelayEndpointBox.Text = string.Empty;
            RelaySyncForm.Visibility = Visibility.Collapsed;
            AddRelaySyncButton.Content = "Add Self-Hosted Relay";
        }
        catch (Exception error)
        {
            StatusText.Text = $"Could not add relay sync: {error.Message}";
        }
        finally
        {
            syncBusyId = null;
            UpdateSyncBusyState();
            RefreshSyncAdaptersFromSession();
        }
    }

    /// <summary>
    /// Relinks the local folder of an existing adapter, whose id comes from the clicked element's
    /// string Tag. Unlike the add handlers it does not set syncBusyId, but it still refuses to
    /// start while another operation holds it.
    /// </summary>
    private async void ChooseSyncFolderButton_Click(object sender, RoutedEventArgs e)
    {
        if (sessionId is not { } id || currentVaultId is not { } syncVaultId ||
            sender is not FrameworkElement { Tag: string adapterId } || syncBusyId is not null) return;
        var folder = await PickFolderAsync();
        if (folder is null || sessionId != id || currentVaultId != syncVaultId || syncBusyId is not null) return;
        try
        {
            await WindowsSyncStore.SaveFolderAsync(syncVaultId, adapterId, folder.Path);
            // Saving the folder is awaited, so the session and vault are checked again before
            // touching adapters or status.
            if (sessionId != id || currentVaultId != syncVaultId) return;
            var adapter = ReadSyncAdaptersFromSession().FirstOrDefault(value => value.Id == adapterId);
            // If the adapter is no longer in the session's settings, the folder stays saved but
            // nothing is queued; the status below is still shown.
            if (adapter is not null)
            {
                await WindowsSyncStore.MarkPendingAsync(syncVaultId, adapter.Id, adapter.Kind,
                    "Selected folder linked; encrypted sync queued.", null, null, false);
                ScheduleAutomaticSyncRetry();
            }
            RefreshSyncAdaptersFromSession();
            StatusText.Text = "The local folder capability was linked and encrypted sync is queued.";
        }
        catch (Exception error)
        {
            StatusText.Text = $"Could not link the selected sync folder: {error.Message}";
        }
    }
}
