namespace WelleZo;

/// <summary>
/// Writes exported files whole: the bytes go to a temporary file beside the destination, are
/// flushed to the device, and only then replace the destination, so a crash never leaves it
/// half written.
/// </summary>
internal static class AtomicFileExport
{
    /// <summary>
    /// The temporary file has a random name opened with CreateNew, so a leftover or concurrent
    /// file is never reused. It is removed whenever a step fails before the move.
    /// </summary>
    public static async Task WriteAsync(string path, byte[] bytes, CancellationToken cancellationToken = default)
    {
        var fullPath = Path.GetFullPath(path);
        var directory = Path.GetDirectoryName(fullPath)
            ?? throw new IOException("The destination has no directory.");
        var temporaryPath = Path.Combine(directory, $".{Path.GetFileName(fullPath)}.{Guid.NewGuid():N}.tmp");
        try
        {
            await using (var stream = new FileStream(
                temporaryPath,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                64 * 1024,
                FileOptions.Asynchronous | FileOptions.WriteThrough))
            {
                await stream.WriteAsync(bytes, cancellationToken);
                stream.Flush(flushToDisk: true);
            }
            File.Move(temporaryPath, fullPath, overwrite: true);
        }
        finally
        {
            if (File.Exists(temporaryPath)) File.Delete(temporaryPath);
        }
    }

    /// <summary>
    /// Throws when the destination is one of the protected paths (the open vault, a pending
    /// restore target, the file being exported). Null paths are skipped; paths are compared in
    /// full form and without regard to case, as Windows resolves them.
    /// </summary>
    public static void RejectProtectedDestination(string destination, params string?[] protectedPaths)
    {
        var target = Path.GetFullPath(destination);
        foreach (var path in protectedPaths)
        {
            if (path is not null && Path.GetFullPath(path).Equals(target, StringComparison.OrdinalIgnoreCase))
            {
                throw new IOException("That file is the open vault, a pending restore target or the export's source. Choose a different destination.");
            }
        }
    }
}
