/*
 * Records hold a vault's chosen local folder, its per-adapter sync state, and the remote object
 * read from that folder. The policy class reads a state's PendingSince and LastError to decide
 * whether sync may run unattended and which action label to show. The exception keeps expected and
 * actual version strings beside its message.
 */
using System.Security.Cryptography;

namespace WelleZo;

internal sealed record WindowsSyncFolderCapability(string VaultId, string AdapterId, string FolderPath, long CreatedAt);

internal sealed record WindowsSyncLocalState(
    string VaultId,
    string AdapterId,
    string Kind,
    string? LastVersion = null,
    string? LastContentHash = null,
    long? LastSyncedAt = null,
    long? PendingSince = null,
    long? LastAttemptAt = null,
    string? LastError = null,
    string? ResolvedRemoteVersion = null,
    string? ResolvedRemoteContentHash = null);

internal static class WindowsSyncAutomationPolicy
{
    private const string ReviewPrefix = "Review required:";

    /// <summary>
    /// True only when LastError starts with the exact, case-sensitive prefix; a null state or null
    /// error gives false.
    /// </summary>
    public static bool RequiresInteractiveReview(WindowsSyncLocalState? state)
        => state?.LastError?.StartsWith(ReviewPrefix, StringComparison.Ordinal) == true;

    /// <summary>
    /// Example: PendingSince set with LastError "Review required: x" gives false; a null
    /// PendingSince gives false whatever the error.
    /// </summary>
    public static bool ShouldAttemptAutomatically(WindowsSyncLocalState? state)
        => state?.PendingSince is not null && !RequiresInteractiveReview(state);

    /// <summary>
    /// Nothing pending gives "Sync now"; pending with review gives "Review &amp; sync"; other
    /// pending states give "Retry now".
    /// </summary>
    public static string ActionLabel(WindowsSyncLocalState? state)
    {
        if (state?.PendingSince is null)
        {
            return "Sync now";
        }

        return RequiresInteractiveReview(state) ? "Review & sync" : "Retry now";
    }
}

internal sealed record SyncVaultDescriptor(string VaultId, string UpdatedAt, int ByteSize, string ContentHash);

internal sealed record SelectedFolderRemoteObject(
    string EncryptedVault,
    string Version,
    SyncVaultDescriptor Descriptor);

/// <summary>
/// The factories keep both fields consistent: Missing pairs false with null, and Found pairs true
/// with the value.
/// </summary>
internal sealed record SelectedFolderReadResult(bool Present, SelectedFolderRemoteObject? Object)
{
    public static SelectedFolderReadResult Missing() => new(false, null);
    public static SelectedFolderReadResult Found(SelectedFolderRemoteObject value) => new(true, value);
}

internal sealed class SyncPreconditionException : InvalidOperationException
{
    public SyncPreconditionException(
        string message,
        string? expectedVersion,
        string? actualVersion) : base(message)
    {
        ExpectedVersion = expectedVersion;
        ActualVersion = actualVersion;
    }

    public string? ExpectedVersion { get; }
    public string? ActualVersion { get; }
}
