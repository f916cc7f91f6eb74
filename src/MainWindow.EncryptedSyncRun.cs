/*
 * Removes a sync adapter from the vault's encrypted settings and runs one encrypted sync of the
 * local vault against an adapter's transport. A sync click looks up the adapter by the button's
 * Tag and passes it to RunSyncAdapterAsync, and CreateSyncTransport turns an adapter's Kind into a
 * transport. SyncAdapterAsync saves and reads the local vault, reads the remote copy, and picks
 * one outcome: already equal, create or restore a missing remote, push, fast-forward from the
 * remote, or merge (with conflict review when needed) and write back. The session and vault ids
 * are captured at the start and checked against the open window after awaits, and syncBusyId keeps
 * the two button handlers from starting while another operation holds it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Text;
using Microsoft.UI.Input;
using Windows.UI.Core;

namespace WelleZo;

public sealed partial class MainWindow
{
    /// <summary>
    /// Adapter id of the operation in progress. While it is non-null, both button handlers below
    /// return at once; the removal handler sets it and clears it in its finally block.
    /// </summary>
    private string? syncBusyId;
    /// <summary>
    /// Set just before the interactive conflict dialog opens. It holds the adapter, its endpoint or
    /// display name, the local encrypted text, the remote object and the review.
    /// </summary>
    private PendingWindowsSyncConflict? pendingSyncConflict;

    private async void RemoveSyncAdapterButton_Click(object sender, RoutedEventArgs e)
    {
        // The checks run twice because the confirmation dialog awaits. Before the dialog they
        // decide whether to ask at all. After it, the session, vault and busy flag are compared
        // again with the captured id and syncVaultId, so a vault switched or a sync started while
        // the dialog was open cancels the removal.
        if (sender is not FrameworkElement { Tag: string adapterId } || sessionId is not { } id || currentVaultId is not { } syncVaultId ||
            syncBusyId is not null || await ShowCanonicalDialogAsync("Remove this sync adapter?", "The adapter configuration and this device's local folder permission will be removed. Remote encrypted generations remain untouched.", "Remove adapter", "Cancel") != ContentDialogResult.Primary ||
            sessionId != id || currentVaultId != syncVaultId || syncBusyId is not null)
        {
            return;
        }
        // Marking busy before any work makes further sync or remove clicks return early until the
        // finally block clears it.
        syncBusyId = adapterId;
        UpdateSyncBusyState();
        try
        {
            var current = PassaryCoreBridge.VaultSettings(id);
            if (!current.Ok || current.Settings is not { } settings)
            {
                throw new InvalidOperationException(current.Error ?? "Could not load encrypted vault settings.");
            }
            var existing = ValidSyncAdapterNodes(settings);
            // Deep clones of every adapter node whose "id" differs from adapterId under ordinal
            // comparison. Cloning is needed because a JsonNode can belong to only one parent, so
            // reusing nodes that still sit in the settings would throw when they are added to the
            // new array.
            var remaining = new JsonArray(existing.Where(value => !string.Equals(NodeString(value.AsObject(), "id"), adapterId, StringComparison.Ordinal))
                .Select(value => value.DeepClone()).ToArray());
            // Equal counts mean no node matched. For example, three adapters with none matching
            // leave three, so the removal stops here. Duplicate ids would all be dropped together.
            if (remaining.Count == existing.Count)
            {
                throw new InvalidOperationException("The sync adapter was not found.");
            }
            // Replaces the whole "sync" object, so only protocolVersion 1 and the remaining
            // adapters are kept under it.
            settings["sync"] = new JsonObject
            {
                ["protocolVersion"] = 1,
                ["adapters"] = remaining
            };
            var updated = PassaryCoreBridge.UpdateVaultSettings(id, settings);
            if (!updated.Ok)
            {
                throw new InvalidOperationException(updated.Error ?? "Could not remove the encrypted sync adapter.");
            }
            // The device-local folder record is removed only after the encrypted settings update
            // has succeeded.
            await WindowsSyncStore.RemoveAsync(syncVaultId, adapterId);
            // The throw makes a failed save reach the catch below. Otherwise the status would
            // claim a removal that was never persisted.
            if (!await SaveCurrentVaultAsync(id, "Sync adapter removed locally. Remote encrypted generations were not deleted.")) throw new IOException("The vault could not be saved.");
        }
        catch (Exception error)
        {
            StatusText.Text = "Could not remove encrypted sync: " + error.Message;
        }
        finally
        {
            syncBusyId = null;
            UpdateSyncBusyState();
            // Runs after both success and failure, so the adapter list matches the session
            // whatever happened.
            RefreshSyncAdaptersFromSession();
        }
    }

    private async void SyncEncryptedVaultButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: string adapterId } || syncBusyId is not null)
        {
            return;
        }
        // Read fresh from the session rather than from the UI, so an adapter removed after the
        // list was drawn is reported instead of synced.
        var adapter = ReadSyncAdaptersFromSession().FirstOrDefault(value => value.Id == adapterId);
        if (adapter is null)
        {
            StatusText.Text = "The encrypted sync adapter is no longer available.";
            return;
        }
        await RunSyncAdapterAsync(adapter, true);
    }

    /// <summary>
    /// Maps Kind by exact, case-sensitive string match; any other kind throws. Missing endpoint,
    /// region, bucket, key and capability values become empty strings, while Username, Password and
    /// SessionToken are passed as they are, null included.
    /// </summary>
    private IWindowsSyncTransport CreateSyncTransport(SyncAdapterConfig adapter)
    {
        var vaultId = currentVaultId ?? throw new InvalidOperationException("Unlock a canonical V3 vault before syncing.");
        if (adapter.Kind == "selected-folder")
        {
            var folder = WindowsSyncStore.GetFolder(vaultId, adapter.Id);
            // A selected folder is stored per device, so a vault opened on another machine, or a
            // deleted folder, needs the folder chosen again.
            if (folder is null || !Directory.Exists(folder.FolderPath))
            {
                throw new DirectoryNotFoundException("Choose this sync folder again on this Windows device.");
            }
            return new SelectedFolderWindowsSyncTransport(folder.FolderPath, vaultId);
        }
        if (adapter.Kind == "webdav")
        {
            return new WebDavWindowsSyncTransport(
                vaultId,
                adapter.Endpoint ?? "",
                adapter.Username,
                adapter.Password);
        }
        if (adapter.Kind == "s3")
        {
            return new S3WindowsSyncTransport(
                vaultId,
                adapter.Endpoint ?? "",
                adapter.Region ?? "",
                adapter.Bucket ?? "",
                adapter.ObjectKey ?? "",
                adapter.AccessKeyId ?? "",
                adapter.SecretAccessKey ?? "",
                adapter.SessionToken);
        }
        if (adapter.Kind is "tornerio-relay" or "self-hosted-relay")
        {
            return new RelayWindowsSyncTransport(
                vaultId,
                adapter.Kind,
                adapter.Endpoint ?? "",
                adapter.NamespaceId ?? "",
                adapter.Capability ?? "");
        }
        throw new InvalidOperationException("This Windows transport is not connected yet.");
    }

    /// <summary>
    /// Checks run from cheapest to most involved: equal hashes, a missing remote, a reviewed
    /// generation waiting to be pushed, then authentication through ReviewSync, fast-forward, push
    /// of local edits, and finally a merge. Each branch that ends in a remote write records
    /// acceptance and proof in that order.
    /// </summary>
    private async Task SyncAdapterAsync(SyncAdapterConfig adapter, IWindowsSyncTransport transport, bool allowInteractiveReview, CancellationToken cancellationToken)
    {
        if (sessionId is not { } id || currentVaultId is not { } syncVaultId)
        {
            throw new InvalidOperationException("Unlock a canonical V3 vault before syncing.");
        }
        if (!adapter.Enabled)
        {
            throw new InvalidOperationException("The sync adapter is disabled.");
        }
        // Saving first makes the file read below match the current session; if the save fails,
        // sync stops before anything remote is touched.
        if (!await SaveCurrentVaultAsync(id, "Vault saved before encrypted sync.", queueEncryptedSync: false))
        {
            throw new InvalidOperationException("The local encrypted vault must be saved before sync can continue.");
        }
        // Repeated after every await in this method. It checks that the captured id and
        // syncVaultId still match the open session before any further state is written.
        EnsureCurrentSyncContext(id, syncVaultId);
        var syncVaultPath = vaultPath ?? throw new InvalidOperationException("The accepted local encrypted vault is unavailable.");
        // These exact bytes, at most MaximumVaultBytes, give the local content hash and are the
        // payload for create, restore and direct pushes.
        var expectedLocalEncrypted = await BoundedFileReader.ReadUtf8Async(syncVaultPath, SelectedFolderSyncTransport.MaximumVaultBytes, cancellationToken);
        EnsureCurrentSyncContext(id, syncVaultId);
        var local = SelectedFolderSyncTransport.InspectEncryptedVault(expectedLocalEncrypted, syncVaultId);
        // The transport steps of this run; each checks before and after its await that the run is
        // still current.
        var run = new SyncRunContext { owner = this, id = id, syncVaultId = syncVaultId, syncVaultPath = syncVaultPath, expectedLocalEncrypted = expectedLocalEncrypted, transport = transport, adapter = adapter, cancellationToken = cancellationToken };
        Task<SelectedFolderReadResult> ReadCurrentRemoteAsync() => run.ReadRemoteAsync();
        Task EnsureCurrentTransportAsync() => run.VerifyLocalVaultUnchangedAsync();
        // Create and restore pass null and rely on the null-forgiving operator. Every other write
        // passes the remote version read earlier as its expected version.
        Task<SelectedFolderRemoteObject> WriteResolvedSyncArtifactAsync(string encrypted, string? version) => run.WriteRemoteAsync(encrypted, version!);
        Task StoreAcceptedRemoteAsync(SelectedFolderRemoteObject accepted) => run.AcceptWrittenRemoteAsync(accepted);
        Task CommitResolvedSyncMaterialAsync(SelectedFolderRemoteObject written) => run.RecordBackupProofAsync(written);

        var remote = await ReadCurrentRemoteAsync();
        await EnsureCurrentTransportAsync();
        var previous = WindowsSyncStore.GetState(syncVaultId, adapter.Id);
        // Equal content hashes mean nothing needs writing. Only the acceptance and proof records
        // are refreshed.
        if (remote.Object is { } sameRemote && string.Equals(sameRemote.Descriptor.ContentHash, local.ContentHash, StringComparison.Ordinal))
        {
            await StoreAcceptedRemoteAsync(sameRemote);
            await CommitResolvedSyncMaterialAsync(sameRemote);
            StatusText.Text = "The encrypted vault is already synchronized.";
            return;
        }
        if (!remote.Present)
        {
            // A previously synchronized adapter is not proof that intentional
            // remote deletion, provider cleanup, or rollback is safe to recover.
            // Keep the local work untouched and require an explicit restoration
            // decision before recreating the remote object.
            if (previous?.LastContentHash is not null)
            {
                // Without interactive review, such as a queued run, the missing remote is only
                // recorded as pending and the local vault is left alone.
                if (!allowInteractiveReview)
                {
                    await WindowsSyncStore.MarkPendingAsync(syncVaultId, adapter.Id, adapter.Kind, "Review required: the previously synchronized destination is missing.");
                    EnsureCurrentSyncContext(id, syncVaultId);
                    StatusText.Text = "Encrypted sync needs review because the previously synchronized destination is missing.";
                    return;
                }
                var restoreConfirmation = new StackPanel { Spacing = 20 };
                restoreConfirmation.Children.Add(new Border
                {
                    Background = new SolidColorBrush(Windows.UI.Color.FromArgb(0x1A, 0xF5, 0x9E, 0x0B)),
                    BorderBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(0x4C, 0xF5, 0x9E, 0x0B)),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(8),
                    Padding = new Thickness(16),
                    Child = new TextBlock
                    {
                        Text = "Tornerio previously synchronized this adapter, but the accepted remote generation is now absent. This can be deletion, rollback, or storage cleanup, so it will not be recreated silently.",
                        TextWrapping = TextWrapping.Wrap,
                        Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(0xFF, 0xFE, 0xF3, 0xC7)),
                        FontSize = 14,
                        LineHeight = 21
                    }
                });
                restoreConfirmation.Children.Add(new TextBlock
                {
                    Text = "Restoring recreates the remote object from the complete encrypted vault saved on this device. It does not expose plaintext and does not change the local vault.",
                    TextWrapping = TextWrapping.Wrap,
                    Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(0xFF, 0xCB, 0xD5, 0xE1)),
                    FontSize = 14,
                    LineHeight = 21
                });
                // The Close button, "Keep Local Only for Now", is the default button, so
                // dismissing the dialog never restores.
                var restoreResult = await ShowCanonicalDialogAsync(
                    "Remote encrypted vault is missing",
                    restoreConfirmation,
                    "Restore Remote from This Device",
                    "Keep Local Only for Now",
                    null,
                    ContentDialogButton.Close,
                    false,
                    ResponsiveWorkspaceLayout.MediumModalMaximumWidth);
                EnsureCurrentSyncContext(id, syncVaultId);
                if (restoreResult != ContentDialogResult.Primary)
                {
                    await WindowsSyncStore.MarkPendingAsync(syncVaultId, adapter.Id, adapter.Kind, "Review required: the previously synchronized destination is missing.");
                    EnsureCurrentSyncContext(id, syncVaultId);
                    StatusText.Text = "Remote restoration canceled. The complete encrypted local vault is unchanged.";
                    return;
                }
                // Read again after the dialog, because the remote may have reappeared while the
                // user decided. In that case restoring would overwrite it, so the run fails with
                // no expected version and the newly observed one.
                var currentRemote = await ReadCurrentRemoteAsync();
                await EnsureCurrentTransportAsync();
                if (currentRemote.Present)
                {
                    throw new SyncPreconditionException(
                        "The remote backend changed during restoration review.",
                        null,
                        currentRemote.Object?.Version);
                }
                var restored = await WriteResolvedSyncArtifactAsync(expectedLocalEncrypted, null);
                await StoreAcceptedRemoteAsync(restored);
                await CommitResolvedSyncMaterialAsync(restored);
                StatusText.Text = "The missing remote encrypted generation was restored after explicit confirmation.";
                return;
            }
            // No LastContentHash means this adapter has never synchronized, so an absent remote is
            // simply created from the local vault.
            var created = await WriteResolvedSyncArtifactAsync(expectedLocalEncrypted, null);
            await StoreAcceptedRemoteAsync(created);
            await CommitResolvedSyncMaterialAsync(created);
            StatusText.Text = "Encrypted V3 vault created remotely with exact readback.";
            return;
        }
        // A present remote is assumed to carry its Object here.
        var remoteObject = remote.Object!;
        // Matches the version and hash recorded by MarkPendingAsync after a local merge. For
        // example, if a merge against remote version v7 was saved but the write failed, the next
        // run still finds v7 unchanged and pushes the merged local vault directly, without merging
        // again.
        if (previous?.ResolvedRemoteVersion == remoteObject.Version &&
            previous.ResolvedRemoteContentHash == remoteObject.Descriptor.ContentHash)
        {
            var reconciled = await WriteResolvedSyncArtifactAsync(
                expectedLocalEncrypted,
                remoteObject.Version);
            await StoreAcceptedRemoteAsync(reconciled);
            await CommitResolvedSyncMaterialAsync(reconciled);
            StatusText.Text = "The previously reviewed encrypted generation was synchronized.";
            return;
        }
        // Until this call the remote text is only compared by hash; from here on, branches depend
        // on the core's authenticated review of its content.
        var review = PassaryCoreBridge.ReviewSync(id, remoteObject.EncryptedVault);
        if (!review.Ok || review.Review is null)
        {
            throw new InvalidOperationException(review.Error ?? "The encrypted remote generation could not be authenticated.");
        }
        if (review.Review.LocalDeviceRevoked)
        {
            throw new InvalidOperationException("An authenticated remote generation revoked this device. Tornerio kept the local vault unchanged and will not publish from it.");
        }
        // The local hash still equals the last synchronized one and the core reports remote-ahead,
        // so local has no edits. For example, last H1, local H1, remote H2: H2 is merged in with
        // no choices, and nothing is written back remotely.
        if (previous?.LastContentHash == local.ContentHash &&
            review.Review.Relationship == "remote-ahead")
        {
            var merge = PassaryCoreBridge.ResolveSync(id, remoteObject.EncryptedVault, new Dictionary<string, string>(), null);
            if (!merge.Ok || merge.Resolution is null)
            {
                throw new InvalidOperationException(merge.Error ?? "Authenticated remote changes could not be accepted.");
            }
            if (!await PersistResolvedSyncVaultAsync(
                id,
                syncVaultPath,
                merge.Resolution,
                "Authenticated remote changes accepted locally."))
            {
                throw new IOException("The authenticated remote merge could not be saved locally.");
            }
            await StoreAcceptedRemoteAsync(remoteObject);
            StatusText.Text = "Authenticated remote changes were accepted locally. Local use remains independent.";
            return;
        }
        // The remote still equals the last synchronized hash, so only the local vault changed, and
        // it is pushed with the remote version as the expected one.
        if (previous?.LastContentHash == remoteObject.Descriptor.ContentHash)
        {
            var reconciled = await WriteResolvedSyncArtifactAsync(
                expectedLocalEncrypted,
                remoteObject.Version);
            await StoreAcceptedRemoteAsync(reconciled);
            await CommitResolvedSyncMaterialAsync(reconciled);
            StatusText.Text = "Local offline edits were synchronized with conflict protection.";
            return;
        }

        // Empty choices and a null credential choice are the inputs for a merge with no conflicts.
        IReadOnlyDictionary<string, string> choices = new Dictionary<string, string>();
        string? credentialChoice = null;
        if (review.Review.RecordConflicts.Length > 0 || review.Review.CredentialWrapConflict)
        {
            if (!allowInteractiveReview)
            {
                await WindowsSyncStore.MarkPendingAsync(
                    syncVaultId,
                    adapter.Id,
                    adapter.Kind,
                    "Review required: local and remote encrypted changes conflict.");
                EnsureCurrentSyncContext(id, syncVaultId);
                StatusText.Text = "Encrypted sync found conflicting changes. Open Settings and choose Review & sync.";
                return;
            }
            // Stored before any await so the conflicting generations are kept while the dialog is
            // open.
            pendingSyncConflict = new PendingWindowsSyncConflict(
                adapter,
                adapter.Endpoint ?? adapter.DisplayName,
                expectedLocalEncrypted,
                remoteObject,
                review.Review);
            // Marked pending before the dialog, so closing the review or a failure during it
            // leaves the adapter flagged for review.
            await WindowsSyncStore.MarkPendingAsync(
                syncVaultId,
                adapter.Id,
                adapter.Kind,
                "Review required: authenticated local and remote changes conflict.");
            EnsureCurrentSyncContext(id, syncVaultId);
            var selected = await ShowSyncConflictReviewAsync(review.Review);
            EnsureCurrentSyncContext(id, syncVaultId);
            if (!selected.Confirmed)
            {
                StatusText.Text = "Conflict review closed. Both encrypted generations remain unchanged.";
                return;
            }
            choices = selected.Selections;
            credentialChoice = selected.CredentialSelection;
            // The selections apply to one specific remote generation. If the version or hash
            // differs after the review, or the remote is gone, the run fails rather than merging
            // choices into different content.
            var currentRemote = await ReadCurrentRemoteAsync();
            await EnsureCurrentTransportAsync();
            if (currentRemote.Object is not { } currentObject ||
                currentObject.Version != remoteObject.Version ||
                currentObject.Descriptor.ContentHash != remoteObject.Descriptor.ContentHash)
            {
                throw new SyncPreconditionException(
                    "The local or remote encrypted vault changed during review. Run sync again.",
                    remoteObject.Version,
                    currentRemote.Object?.Version);
            }
        }
        // Runs for both the disjoint case and the reviewed case; only the choices differ.
        var resolution = PassaryCoreBridge.ResolveSync(
            id,
            remoteObject.EncryptedVault,
            choices,
            credentialChoice);
        if (!resolution.Ok || resolution.Resolution is null)
        {
            throw new InvalidOperationException(resolution.Error ?? "The authenticated encrypted generations could not be merged.");
        }
        if (!await PersistResolvedSyncVaultAsync(
            id,
            syncVaultPath,
            resolution.Resolution,
            review.Review.RecordConflicts.Length > 0 || review.Review.CredentialWrapConflict
                ? "Reviewed encrypted merge saved locally before remote transport."
                : "Disjoint authenticated offline edits merged locally."))
        {
            throw new IOException("The authenticated merge could not be saved locally.");
        }
        EnsureCurrentSyncContext(id, syncVaultId);
        // Records the remote version and hash the merge was based on. The check at the start of
        // the reconciliation branches matches on these when this write fails and sync runs again.
        await WindowsSyncStore.MarkPendingAsync(
            syncVaultId,
            adapter.Id,
            adapter.Kind,
            "A resolved encrypted generation is waiting for transport.",
            remoteObject.Version,
            remoteObject.Descriptor.ContentHash);
        EnsureCurrentSyncContext(id, syncVaultId);
        // The merged vault now differs from expectedLocalEncrypted, so the saved file is read
        // again to get the payload.
        var merged = await BoundedFileReader.ReadUtf8Async(syncVaultPath, SelectedFolderSyncTransport.MaximumVaultBytes, cancellationToken);
        EnsureCurrentSyncContext(id, syncVaultId);
        try
        {
            var written = await WriteResolvedSyncArtifactAsync(merged, remoteObject.Version);
            await StoreAcceptedRemoteAsync(written);
            await CommitResolvedSyncMaterialAsync(written);
            StatusText.Text = review.Review.RecordConflicts.Length > 0 || review.Review.CredentialWrapConflict
                ? "The reviewed encrypted conflict was resolved and synchronized."
                : "Disjoint authenticated offline edits were merged and synchronized.";
        }
        catch
        {
            // The status is changed only if the same session and vault are still open; the error
            // is rethrown either way, and the local merge and its pending mark stay in place.
            if (sessionId == id && currentVaultId == syncVaultId)
            {
                StatusText.Text = "The reviewed merge is saved locally and queued. Remote transport did not accept it yet.";
            }
            throw;
        }
    }
}
