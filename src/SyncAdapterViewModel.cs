/*
 * Turns one sync adapter's configuration and its local sync state into the text, visibility and
 * sync flag shown in a settings list row. Every display property is recomputed from the record's
 * values on each read. A selected-folder adapter can't sync until a folder path exists on this
 * device, and review and action labels come from WindowsSyncAutomationPolicy.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Windows.Storage;
using Windows.Storage.AccessCache;

namespace WelleZo;

internal sealed record SyncAdapterViewModel(
    string Id,
    string DisplayName,
    string Kind,
    bool Enabled,
    string FolderPath,
    string Endpoint,
    WindowsSyncLocalState LocalState,
    ResponsiveSettingsListRowLayout Layout)
{
    /// <summary>
    /// Unknown kinds fall back to the raw kind string, so a new adapter kind still renders.
    /// </summary>
    public string KindDisplay => Kind switch {
        "selected-folder" => "Selected folder - immutable encrypted generations",
        "webdav" => "WebDAV - strong ETag conditional writes",
        "s3" => "S3-compatible - signed conditional writes",
        "tornerio-relay" => "Passary relay - opaque capability protocol",
        "self-hosted-relay" => "Self-hosted relay - opaque capability protocol",
        _ => $"{Kind} - encrypted V3 only",
    };

    public string EnabledDisplay => Enabled ? "Enabled" : "Disabled";
    /// <summary>
    /// Not part of the positional constructor, so it stays null unless set in an initializer; it is
    /// only shown for self-hosted relays.
    /// </summary>
    public string NamespaceId { get; init; }
    public string LocationDisplay => Kind == "selected-folder"
        ? (string.IsNullOrWhiteSpace(FolderPath)
            ? "Choose this folder again on this Windows device."
            : FolderPath)
        : Kind == "self-hosted-relay"
            ? $"{Endpoint} · Operator namespace: {NamespaceId}"
        : Endpoint ?? "Configured inside this encrypted vault.";

    /// <summary>
    /// Checks run in order: disabled, missing folder permission, pending work, then last sync time;
    /// a pending state needing interactive review shows LastError alone.
    /// </summary>
    public string StatusDisplay => !Enabled ? "This adapter is disabled." :
        Kind == "selected-folder" && string.IsNullOrWhiteSpace(FolderPath)
            ? "Local folder permission is missing on this device."
            : LocalState?.PendingSince is not null
                ? WindowsSyncAutomationPolicy.RequiresInteractiveReview(LocalState)
                    ? LocalState.LastError!
                : string.IsNullOrWhiteSpace(LocalState.LastError)
                    ? "Pending encrypted synchronization."
                    : $"Pending sync · {LocalState.LastError}"
                : LocalState?.LastSyncedAt is { } syncedAt
                    ? $"Last synchronized {SyncDisplay.UnixMilliseconds(syncedAt)}"
                    : "Ready for the first encrypted synchronization.";

    public bool CanSync => Enabled && (Kind != "selected-folder" || !string.IsNullOrWhiteSpace(FolderPath));
    public string SyncActionDisplay => WindowsSyncAutomationPolicy.ActionLabel(LocalState);
    /// <summary>
    /// Visible whenever a selected-folder adapter lacks a path, even if the adapter is disabled.
    /// </summary>
    public Microsoft.UI.Xaml.Visibility FolderActionVisibility =>
        Kind == "selected-folder" && string.IsNullOrWhiteSpace(FolderPath)
            ? Microsoft.UI.Xaml.Visibility.Visible
            : Microsoft.UI.Xaml.Visibility.Collapsed;
}
