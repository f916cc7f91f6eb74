/*
 * Stores per-vault, per-adapter sync metadata as JSON arrays under the local application data
 * folder, and moves encrypted vault envelopes to and from a folder the user picks.
 * WindowsSyncStore forwards every call to one shared WindowsSyncFileStore. That store serializes
 * each mutation through an in-process semaphore and then a lock-file lease, and rewrites a whole
 * file through a temporary file and a move. SelectedFolderSyncTransport keeps each vault as one
 * file named after the SHA-256 digest of its content, so a write acts as a compare-and-swap on
 * that digest: check the expected version, write the new generation, read it back, retire the
 * prior one, then confirm that exactly one remains. SelectedFolderWindowsSyncTransport binds a
 * folder and vault id to that static transport behind IWindowsSyncTransport.
 */
namespace WelleZo;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Groups, as one immutable value, the adapter, the transport location, the encrypted vault
/// expected locally, the remote object read from the folder and the review built for it.
/// </summary>
internal sealed record PendingWindowsSyncConflict(
  SyncAdapterConfig Adapter,
  string TransportLocation,
  string ExpectedLocalEncrypted,
  SelectedFolderRemoteObject Remote,
  SyncReview Review
);

/// <summary>
/// Every caller shares the single Store instance, so its semaphore orders all metadata mutations
/// made through this class within the process.
/// </summary>
internal static class WindowsSyncStore {
  /// <summary>
  /// The base directory holds both JSON metadata files and the lock file used by the lease.
  /// </summary>
  private static readonly WindowsSyncFileStore Store = new(Path.Combine(
    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
    "Passary",
    "sync"
  ));

  public static WindowsSyncFolderCapability? GetFolder(string vaultId, string adapterId) =>
    Store.GetFolder(vaultId, adapterId);

  public static WindowsSyncLocalState? GetState(string vaultId, string adapterId) =>
    Store.GetState(vaultId, adapterId);

  public static Task SaveFolderAsync(string vaultId, string adapterId, string folderPath) =>
    Store.SaveFolderAsync(vaultId, adapterId, folderPath);

  public static Task SaveStateAsync(WindowsSyncLocalState state) =>
    Store.SaveStateAsync(state);

  public static Task MarkPendingAsync(
    string vaultId,
    string adapterId,
    string kind,
    string error,
    string? resolvedRemoteVersion = null,
    string? resolvedRemoteContentHash = null,
    bool preserveInteractiveReview = false
  ) => Store.MarkPendingAsync(
    vaultId,
    adapterId,
    kind,
    error,
    resolvedRemoteVersion,
    resolvedRemoteContentHash,
    preserveInteractiveReview
  );

  public static Task RemoveAsync(string vaultId, string adapterId) =>
    Store.RemoveAsync(vaultId, adapterId);
}

/// <summary>
/// Keeps two files, each an array with at most one entry per (VaultId, AdapterId) pair; every
/// mutation reads the whole array, replaces the pair's entry and writes the whole array back.
/// </summary>
internal sealed class WindowsSyncFileStore {
  /// <summary>
  /// Case-insensitive property matching lets entries load whatever casing their JSON property names
  /// use.
  /// </summary>
  private static readonly JsonSerializerOptions JsonOptions = new() {
    PropertyNameCaseInsensitive = true,
    WriteIndented = true,
  };

  private string baseDirectory;
  /// <summary>
  /// SemaphoreSlim(1,1) is not reentrant, so code that already holds it must call the Core helpers
  /// rather than the public mutators, or it would wait forever.
  /// </summary>
  private readonly SemaphoreSlim mutationGate = new(1, 1);

  public WindowsSyncFileStore(string baseDirectory) {
    this.baseDirectory = baseDirectory;
  }

  /// <summary>
  /// Reads take neither the gate nor the lease; a missing file yields null rather than an error.
  /// </summary>
  public WindowsSyncFolderCapability? GetFolder(string vaultId, string adapterId) =>
    Load<WindowsSyncFolderCapability>(FolderCapabilitiesPath()).FirstOrDefault(value =>
      value.VaultId == vaultId && value.AdapterId == adapterId
    );

  public WindowsSyncLocalState? GetState(string vaultId, string adapterId) =>
    Load<WindowsSyncLocalState>(StatesPath()).FirstOrDefault(value =>
      value.VaultId == vaultId && value.AdapterId == adapterId
    );

  public async Task SaveFolderAsync(string vaultId, string adapterId, string folderPath) {
    var normalized = Path.GetFullPath(folderPath);
    if (!Directory.Exists(normalized)) {
      throw new DirectoryNotFoundException("The selected sync folder is unavailable.");
    }
    await mutationGate.WaitAsync();
    try {
      using var _ = await AcquireLeaseAsync();
      // Filters out the pair's old entry and appends the new one, so a re-save moves the entry to
      // the end and never duplicates it; the timestamp is Unix milliseconds.
      var next = Load<WindowsSyncFolderCapability>(FolderCapabilitiesPath())
        .Where(value => value.VaultId != vaultId || value.AdapterId != adapterId)
        .Append(new WindowsSyncFolderCapability(
          vaultId,
          adapterId,
          normalized,
          DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
        ))
        .ToArray();
      await SaveAsync(FolderCapabilitiesPath(), next);
    } finally {
      mutationGate.Release();
    }
  }

  public async Task SaveStateAsync(WindowsSyncLocalState state) {
    await mutationGate.WaitAsync();
    try {
      using var _ = await AcquireLeaseAsync();
      await SaveStateCoreAsync(state);
    } finally {
      mutationGate.Release();
    }
  }

  /// <summary>
  /// Precondition: the caller already holds mutationGate and the lease; this lets MarkPendingAsync
  /// save without re-entering the gate.
  /// </summary>
  private async Task SaveStateCoreAsync(WindowsSyncLocalState state) {
    var next = Load<WindowsSyncLocalState>(StatesPath())
      .Where(value => value.VaultId != state.VaultId || value.AdapterId != state.AdapterId)
      .Append(state)
      .ToArray();
    await SaveAsync(StatesPath(), next);
  }

  public async Task MarkPendingAsync(
    string vaultId,
    string adapterId,
    string kind,
    string error,
    string? resolvedRemoteVersion = null,
    string? resolvedRemoteContentHash = null,
    bool preserveInteractiveReview = false
  ) {
    await mutationGate.WaitAsync();
    try {
      using var _ = await AcquireLeaseAsync();
      // Read inside the lease so the merge below starts from the latest persisted state.
      var existing = GetState(vaultId, adapterId);
      // When the caller asks to preserve an interactive review and the policy says the current
      // state needs one, nothing is written and the existing kind and error stay in place.
      if (
        preserveInteractiveReview
        && WindowsSyncAutomationPolicy.RequiresInteractiveReview(existing)
      ) {
        return;
      }
      // PendingSince keeps the first failure time while the following field takes now; for
      // example, failures at 1000 and 5000 leave PendingSince 1000 and the later field 5000.
      // Errors longer than 240 characters are cut to their first 240, and a null resolved version
      // or hash keeps the previous value, so null never clears them.
      var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
      await SaveStateCoreAsync(new WindowsSyncLocalState(
        vaultId,
        adapterId,
        kind,
        existing?.LastVersion,
        existing?.LastContentHash,
        existing?.LastSyncedAt,
        existing?.PendingSince ?? now,
        now,
        error.Length <= 240 ? error : error[..240],
        resolvedRemoteVersion ?? existing?.ResolvedRemoteVersion,
        resolvedRemoteContentHash ?? existing?.ResolvedRemoteContentHash
      ));
    } finally {
      mutationGate.Release();
    }
  }

  /// <summary>
  /// The folder file is written before the state file, so a failure in the second write leaves the
  /// state entry without its folder entry.
  /// </summary>
  public async Task RemoveAsync(string vaultId, string adapterId) {
    await mutationGate.WaitAsync();
    try {
      using var _ = await AcquireLeaseAsync();
      var folders = Load<WindowsSyncFolderCapability>(FolderCapabilitiesPath())
        .Where(value => value.VaultId != vaultId || value.AdapterId != adapterId)
        .ToArray();
      var states = Load<WindowsSyncLocalState>(StatesPath())
        .Where(value => value.VaultId != vaultId || value.AdapterId != adapterId)
        .ToArray();
      await SaveAsync(FolderCapabilitiesPath(), folders);
      await SaveAsync(StatesPath(), states);
    } finally {
      mutationGate.Release();
    }
  }

  /// <summary>
  /// The directory must exist before the lock file inside it can be created; the lease cannot be
  /// cancelled.
  /// </summary>
  private Task<WindowsFileLease> AcquireLeaseAsync() {
    Directory.CreateDirectory(baseDirectory);
    return WindowsFileLease.AcquireAsync(
      Path.Combine(baseDirectory, ".write.lock"),
      CancellationToken.None
    );
  }

  /// <summary>
  /// A missing file or directory counts as an empty list, a JSON literal null throws, and malformed
  /// JSON propagates. FileShare.Delete lets a concurrent SaveAsync replace the file while it is
  /// open.
  /// </summary>
  private static T[] Load<T>(string path) {
    try {
      using var stream = new FileStream(
        path,
        FileMode.Open,
        FileAccess.Read,
        FileShare.Read | FileShare.Delete
      );
      return JsonSerializer.Deserialize<T[]>(stream, JsonOptions)
        ?? throw new JsonException("The local sync metadata must contain an array.");
    } catch (Exception error) when (error is FileNotFoundException or DirectoryNotFoundException) {
      return [];
    }
  }

  /// <summary>
  /// Writes to a hidden, randomly named temporary file in the same directory and then moves it over
  /// the target, so readers see either the old or the new complete array. The finally block removes
  /// the temporary file when the write or move failed.
  /// </summary>
  private static async Task SaveAsync<T>(string path, T[] values) {
    var directory = Path.GetDirectoryName(path)
      ?? throw new IOException("The local sync-state path has no directory.");
    Directory.CreateDirectory(directory);
    var temporaryPath = Path.Combine(
      directory,
      $".{Path.GetFileName(path)}.{Guid.NewGuid():N}.tmp"
    );
    try {
      var contents = JsonSerializer.Serialize(values, JsonOptions);
      await File.WriteAllTextAsync(
        temporaryPath,
        contents,
        new UTF8Encoding(false)
      );
      File.Move(temporaryPath, path, overwrite: true);
    } finally {
      if (File.Exists(temporaryPath)) {
        File.Delete(temporaryPath);
      }
    }
  }

  private string FolderCapabilitiesPath() => Path.Combine(baseDirectory, "folder-capabilities.json");

  private string StatesPath() => Path.Combine(baseDirectory, "adapter-state.json");
}

/// <summary>
/// The version of a stored object is its content hash in the form "sha256:" plus 64 lowercase hex
/// digits, and the file name embeds that digest, so the name alone identifies the content.
/// </summary>
internal static class SelectedFolderSyncTransport {
  /// <summary>
  /// 50 MiB is 52,428,800 bytes, counted as UTF-8 bytes of the envelope and used as the file read
  /// cap.
  /// </summary>
  public const int MaximumVaultBytes = 50 * 1024 * 1024;
  /// <summary>
  /// Enumeration stops with an error as soon as a 65th matching file is seen.
  /// </summary>
  private const int MaximumGenerations = 64;

  /// <summary>
  /// Zero matching generations give Missing, more than one throws a precondition error with no
  /// versions, and exactly one is read and checked against its own name.
  /// </summary>
  public static async Task<SelectedFolderReadResult> ReadAsync(
    string folderPath,
    string vaultId,
    CancellationToken cancellationToken = default
  ) {
    cancellationToken.ThrowIfCancellationRequested();
    var directory = RequireDirectory(folderPath);
    var paths = GenerationPaths(directory, vaultId);
    if (paths.Length == 0) {
      return SelectedFolderReadResult.Missing();
    }
    if (paths.Length > 1) {
      throw new SyncPreconditionException(
        "The selected sync folder contains divergent encrypted generations.",
        null,
        null
      );
    }
    return SelectedFolderReadResult.Found(
      await ReadGenerationAsync(paths[0], vaultId, cancellationToken)
    );
  }

  public static async Task<SelectedFolderRemoteObject> WriteAsync(
    string folderPath,
    string vaultId,
    string encryptedVault,
    string expectedVersion,
    CancellationToken cancellationToken = default
  ) {
    cancellationToken.ThrowIfCancellationRequested();
    var directory = RequireDirectory(folderPath);
    var descriptor = InspectEncryptedVault(encryptedVault, vaultId);
    // With no generation present the current version is null, so only a null expected version
    // matches; any other mismatch throws with both versions attached.
    var current = await ReadAsync(directory, vaultId, cancellationToken);
    if (!string.Equals(current.Object?.Version, expectedVersion, StringComparison.Ordinal)) {
      throw new SyncPreconditionException(
        "The selected sync folder changed before this write.",
        expectedVersion,
        current.Object?.Version
      );
    }
    // Identical content hashes to the current version, so nothing is written and the existing
    // object is returned.
    if (string.Equals(current.Object?.Version, descriptor.ContentHash, StringComparison.Ordinal)) {
      return current.Object;
    }

    var nextPath = Path.Combine(
      directory,
      GenerationFileName(vaultId, descriptor.ContentHash)
    );
    await WriteExactAtomicallyAsync(nextPath, encryptedVault, cancellationToken);
    // The re-read repeats envelope validation and the name check, and the comparison below
    // confirms that the bytes on disk hash to the intended digest.
    var written = await ReadGenerationAsync(nextPath, vaultId);
    if (
      !string.Equals(written.Version, descriptor.ContentHash, StringComparison.Ordinal)
      || !string.Equals(
        HashContent(written.EncryptedVault),
        descriptor.ContentHash,
        StringComparison.Ordinal
      )
    ) {
      throw new IOException("The selected sync folder did not persist the encrypted bytes exactly.");
    }

    // The prior generation is deleted only after the new one is confirmed. If deletion fails, two
    // generations remain, and the next ReadAsync reports them as divergent.
    if (
      current.Object is not null
      && !string.Equals(
        current.Object.Version,
        written.Version,
        StringComparison.Ordinal
      )
    ) {
      var priorPath = Path.Combine(
        directory,
        GenerationFileName(vaultId, current.Object.Version)
      );
      try {
        File.Delete(priorPath);
      } catch (Exception error) when (error is IOException or UnauthorizedAccessException) {
        throw new SyncPreconditionException(
          "The new encrypted generation is safe, but the prior generation could not be retired.",
          expectedVersion,
          null
        );
      }
    }

    // The final listing must show exactly this file; the path comparison ignores case. Any extra
    // file means another writer added a generation in the meantime.
    var paths = GenerationPaths(directory, vaultId);
    if (
      paths.Length != 1
      || !string.Equals(paths[0], nextPath, StringComparison.OrdinalIgnoreCase)
    ) {
      throw new SyncPreconditionException(
        "A concurrent selected-folder write created divergent encrypted generations.",
        expectedVersion,
        null
      );
    }
    return written;
  }

  /// <summary>
  /// Checks structure and identity only, without decrypting: fileFormatVersion and schemaVersion
  /// must both be 3, records and attachments must be arrays, and manifest must be an object.
  /// </summary>
  public static SyncVaultDescriptor InspectEncryptedVault(
    string encryptedVault,
    string? expectedVaultId = null
  ) {
    if (string.IsNullOrEmpty(encryptedVault)) {
      throw new InvalidOperationException("The encrypted sync object is empty.");
    }
    // The size limit applies to UTF-8 bytes, not characters, and the same bytes are hashed below.
    var bytes = Encoding.UTF8.GetBytes(encryptedVault);
    if (bytes.Length > MaximumVaultBytes) {
      throw new InvalidOperationException("The encrypted sync object exceeds the 50 MiB limit.");
    }

    // Invalid JSON throws JsonException from Parse before any field checks run.
    using var document = JsonDocument.Parse(bytes);
    var root = document.RootElement;
    if (
      !root.TryGetProperty("header", out var header)
      || !header.TryGetProperty("fileFormatVersion", out var fileFormat)
      || fileFormat.ValueKind != JsonValueKind.Number
      || fileFormat.GetInt32() != 3
      || !header.TryGetProperty("schemaVersion", out var schemaVersion)
      || schemaVersion.ValueKind != JsonValueKind.Number
      || schemaVersion.GetInt32() != 3
      || !header.TryGetProperty("vaultId", out var vaultIdElement)
      || vaultIdElement.ValueKind != JsonValueKind.String
      || !header.TryGetProperty("updatedAt", out var updatedAtElement)
      || updatedAtElement.ValueKind != JsonValueKind.String
      || !root.TryGetProperty("records", out var records)
      || records.ValueKind != JsonValueKind.Array
      || !root.TryGetProperty("attachments", out var attachments)
      || attachments.ValueKind != JsonValueKind.Array
      || !root.TryGetProperty("manifest", out var manifest)
      || manifest.ValueKind != JsonValueKind.Object
    ) {
      throw new InvalidOperationException(
        "Sync accepts only complete canonical V3 vault envelopes."
      );
    }

    var vaultId = vaultIdElement.GetString() ?? "";
    var updatedAt = updatedAtElement.GetString() ?? "";
    // Sixteen bytes encode as 22 unpadded base64url characters; DecodeBase64Url returns an empty
    // array for bad input, which fails this check too.
    if (DecodeBase64Url(vaultId).Length != 16) {
      throw new InvalidOperationException("The sync vault identifier is invalid.");
    }
    if (updatedAt.Length > 128 || updatedAt.Length == 0) {
      throw new InvalidOperationException("The sync vault timestamp is invalid.");
    }
    if (
      expectedVaultId is not null
      && !string.Equals(vaultId, expectedVaultId, StringComparison.Ordinal)
    ) {
      throw new InvalidOperationException("The encrypted sync object belongs to a different vault.");
    }
    // The content hash becomes the descriptor's ContentHash, the remote version and the digest in
    // the generation file name.
    return new SyncVaultDescriptor(
      vaultId,
      updatedAt,
      bytes.Length,
      "sha256:" + Convert.ToHexStringLower(SHA256.HashData(bytes))
    );
  }

  /// <summary>
  /// Produces the same value as InspectEncryptedVault for the same string, which lets WriteAsync
  /// compare the read-back content directly.
  /// </summary>
  public static string HashContent(string encryptedVault) =>
    "sha256:" + Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(encryptedVault)));

  /// <summary>
  /// Rejects links and sizes of zero or above the cap before reading. It then requires the file
  /// name to equal the name derived from the content's digest, so an edited or renamed generation
  /// fails.
  /// </summary>
  private static async Task<SelectedFolderRemoteObject> ReadGenerationAsync(
    string path,
    string vaultId,
    CancellationToken cancellationToken = default
  ) {
    var entry = new FileInfo(path);
    if ((entry.Attributes & FileAttributes.ReparsePoint) != 0) {
      throw new IOException("Selected-folder generations cannot be filesystem links.");
    }
    if (entry.Length is <= 0 or > MaximumVaultBytes) {
      throw new IOException("A selected-folder sync generation is empty or exceeds 50 MiB.");
    }
    var contents = await BoundedFileReader.ReadUtf8Async(
      path,
      MaximumVaultBytes,
      cancellationToken
    );
    var descriptor = InspectEncryptedVault(contents, vaultId);
    var expectedName = GenerationFileName(vaultId, descriptor.ContentHash);
    if (!string.Equals(Path.GetFileName(path), expectedName, StringComparison.Ordinal)) {
      throw new IOException("A selected-folder sync generation does not match its content digest.");
    }
    return new SelectedFolderRemoteObject(
      contents,
      descriptor.ContentHash,
      descriptor
    );
  }

  /// <summary>
  /// The vault id is regex-escaped and the digest must be 64 lowercase hex characters; the listing
  /// is not recursive, and ordinal sorting gives a stable order.
  /// </summary>
  private static string[] GenerationPaths(string directory, string vaultId) {
    var expression = new Regex(
      $"^passary-{Regex.Escape(vaultId)}-([a-f0-9]{{64}})\\.passarysync$",
      RegexOptions.CultureInvariant
    );
    var paths = new List<string>();
    foreach (var path in Directory.EnumerateFiles(directory, "*.passarysync")) {
      if (!expression.IsMatch(Path.GetFileName(path))) {
        continue;
      }
      paths.Add(Path.GetFullPath(path));
      if (paths.Count > MaximumGenerations) {
        throw new IOException("The selected sync folder contains too many Passary generations.");
      }
    }
    return paths.OrderBy(static path => path, StringComparer.Ordinal).ToArray();
  }

  /// <summary>
  /// Accepts a digest with or without the "sha256:" prefix; an uppercase or short digest throws.
  /// </summary>
  private static string GenerationFileName(string vaultId, string contentHash) {
    var digest = contentHash.StartsWith("sha256:", StringComparison.Ordinal)
      ? contentHash[7..]
      : contentHash;
    if (!Regex.IsMatch(digest, "^[a-f0-9]{64}$", RegexOptions.CultureInvariant)) {
      throw new InvalidOperationException("The selected-folder object digest is invalid.");
    }
    return $"passary-{vaultId}-{digest}.passarysync";
  }

  /// <summary>
  /// Returns the absolute path and rejects a missing folder or one that is a reparse point.
  /// </summary>
  private static string RequireDirectory(string path) {
    var normalized = Path.GetFullPath(path);
    if (!Directory.Exists(normalized)) {
      throw new DirectoryNotFoundException(
        "The selected sync folder is unavailable on this device."
      );
    }
    if ((File.GetAttributes(normalized) & FileAttributes.ReparsePoint) != 0) {
      throw new IOException("The selected sync folder cannot be a filesystem link.");
    }
    return normalized;
  }

  /// <summary>
  /// CreateNew makes a temporary-name collision throw instead of overwriting. WriteThrough plus
  /// Flush(true) push the data to disk before the move, and cancellation is checked only before the
  /// move, so a cancelled call leaves the target untouched. The target is then read back and
  /// compared exactly.
  /// </summary>
  private static async Task WriteExactAtomicallyAsync(
    string path,
    string contents,
    CancellationToken cancellationToken
  ) {
    var directory = Path.GetDirectoryName(path)
      ?? throw new IOException("The selected sync path has no directory.");
    var temporaryPath = Path.Combine(
      directory,
      $".{Path.GetFileName(path)}.{Guid.NewGuid():N}.tmp"
    );
    try {
      await using (var stream = new FileStream(
        temporaryPath,
        FileMode.CreateNew,
        FileAccess.Write,
        FileShare.None,
        65536,
        FileOptions.Asynchronous | FileOptions.WriteThrough
      )) {
        // The writer leaves the stream open and is flushed explicitly, so buffered characters
        // reach the stream before the disk flush below.
        await using var writer = new StreamWriter(
          stream,
          new UTF8Encoding(false),
          65536,
          leaveOpen: true
        );
        await writer.WriteAsync(contents.AsMemory(), cancellationToken);
        await writer.FlushAsync(cancellationToken);
        stream.Flush(flushToDisk: true);
      }
      cancellationToken.ThrowIfCancellationRequested();
      File.Move(temporaryPath, path, overwrite: true);
      if (!string.Equals(
        await BoundedFileReader.ReadUtf8Async(path, MaximumVaultBytes),
        contents,
        StringComparison.Ordinal
      )) {
        throw new IOException(
          "The selected sync folder did not persist the exact encrypted vault."
        );
      }
    } finally {
      if (File.Exists(temporaryPath)) {
        File.Delete(temporaryPath);
      }
    }
  }

  /// <summary>
  /// Converts base64url to standard base64 and pads by length mod 4: 22 characters (mod 2) gain
  /// "==". A length of mod 1 can never be valid, so "!" forces a FormatException and an empty
  /// result.
  /// </summary>
  private static byte[] DecodeBase64Url(string value) {
    if (
      string.IsNullOrWhiteSpace(value)
      || !Regex.IsMatch(value, "^[A-Za-z0-9_-]+$", RegexOptions.CultureInvariant)
    ) {
      return [];
    }
    var normalized = value.Replace('-', '+').Replace('_', '/');
    normalized += (normalized.Length % 4) switch {
      0 => "",
      2 => "==",
      3 => "=",
      _ => "!",
    };
    try {
      return Convert.FromBase64String(normalized);
    } catch (FormatException) {
      return [];
    }
  }
}

/// <summary>
/// Timestamp shows an unparsable value unchanged; both methods format in local time with the
/// current culture's month names.
/// </summary>
internal static class SyncDisplay {
  public static string Timestamp(string value) =>
    DateTimeOffset.TryParse(value, out var parsed)
      ? parsed.LocalDateTime.ToString("MMM d, yyyy HH:mm")
      : value;

  public static string UnixMilliseconds(long value) =>
    DateTimeOffset.FromUnixTimeMilliseconds(value)
      .LocalDateTime
      .ToString("MMM d, yyyy HH:mm");
}

/// <summary>
/// One place the encrypted vault syncs to. A read returns the remote object and its version; a
/// write succeeds only while the remote still has the expected version.
/// </summary>
internal interface IWindowsSyncTransport : IDisposable {
  Task<SelectedFolderReadResult> ReadAsync(CancellationToken cancellationToken = default);

  Task<SelectedFolderRemoteObject> WriteAsync(
    string encryptedVault,
    string expectedVersion,
    CancellationToken cancellationToken = default
  );
}

/// <summary>
/// Carries the folder path and vault id into each static transport call; Dispose has nothing to
/// release.
/// </summary>
internal sealed class SelectedFolderWindowsSyncTransport : IWindowsSyncTransport {
  private readonly string folderPath;
  private readonly string vaultId;

  public SelectedFolderWindowsSyncTransport(string folderPath, string vaultId) {
    this.folderPath = folderPath;
    this.vaultId = vaultId;
  }

  public Task<SelectedFolderReadResult> ReadAsync(
    CancellationToken cancellationToken = default
  ) {
    cancellationToken.ThrowIfCancellationRequested();
    return SelectedFolderSyncTransport.ReadAsync(folderPath, vaultId, cancellationToken);
  }

  public Task<SelectedFolderRemoteObject> WriteAsync(
    string encryptedVault,
    string expectedVersion,
    CancellationToken cancellationToken = default
  ) {
    cancellationToken.ThrowIfCancellationRequested();
    return SelectedFolderSyncTransport.WriteAsync(
      folderPath,
      vaultId,
      encryptedVault,
      expectedVersion,
      cancellationToken
    );
  }

  public void Dispose() {
  }
}
