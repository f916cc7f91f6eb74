/*
 * Records describing a comparison between a local and a remote vault, its per-record conflicts and
 * a resolution result, keeping timestamps as raw strings that SyncDisplay.Timestamp formats on
 * each read.
 */
using System.Text.Json.Serialization;

namespace WelleZo;

internal sealed record SyncRecordConflict(
    string Id,
    string RecordId,
    string EntityType,
    string EntityId,
    string Label,
    string LocalTimestamp,
    string RemoteTimestamp)
{
    public string LocalTimestampDisplay => SyncDisplay.Timestamp(LocalTimestamp);
    public string RemoteTimestampDisplay => SyncDisplay.Timestamp(RemoteTimestamp);
}

/// <summary>
/// RecordConflicts is an array, so the generated record equality compares it by reference rather
/// than by contents.
/// </summary>
internal sealed record SyncReview(
    string VaultId,
    string Relationship,
    string LocalUpdatedAt,
    string RemoteUpdatedAt,
    SyncRecordConflict[] RecordConflicts,
    bool CredentialWrapConflict,
    bool LocalDeviceRevoked)
{
    public string LocalUpdatedDisplay => SyncDisplay.Timestamp(LocalUpdatedAt);
    public string RemoteUpdatedDisplay => SyncDisplay.Timestamp(RemoteUpdatedAt);
}

internal sealed record SyncResolutionResult(string EncryptedVault, string SaveToken, bool Dirty);
