/*
 * Declares immutable positional record types that only carry data, compared by value; none has
 * logic of its own.
 */
namespace WelleZo;

/// <summary>
/// OneTimeCode and ValidForSeconds are nullable, so a credential without a one-time code can leave
/// both null.
/// </summary>
internal sealed record NativeRevealedCredential(
    string ItemId,
    string Username,
    string Password,
    string? OneTimeCode,
    int? ValidForSeconds);

internal sealed record VaultInspection(int FileFormatVersion, string VaultId, bool RequiresMigration);

internal sealed record RecoveryPolicy(
    int TrashRetentionDays,
    int AutomaticSnapshotIntervalHours,
    int AutomaticSnapshotRetentionDays,
    int MaxAutomaticSnapshots,
    int RestoreVerificationIntervalDays);

/// <summary>
/// The last seven parameters default to null, so a caller can build this state from the first four
/// values alone.
/// </summary>
internal sealed record WindowsRecoveryState(
    string BackupDirectory,
    string? LastSnapshotAt,
    string? LastVerifiedAt,
    string? LastError,
    string? CredentialRecoveryAt = null,
    string? CredentialRecoveryReason = null,
    string? LastVerifiedSnapshotName = null,
    string? LastInternalSnapshotAt = null,
    string? LastInternalVerifiedAt = null,
    string? LastVerifiedInternalSnapshotName = null,
    string? LastInternalError = null);

internal sealed record RecoveryVerification(string VaultId);
