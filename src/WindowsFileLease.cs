using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace WelleZo;

/// <summary>Exclusive cross-process lease for Passary's device-local vault and settings files.</summary>
internal sealed class WindowsFileLease : IAsyncDisposable, IDisposable
{
    // The separate lock file is intentionally left in place so two instances cannot end up holding
    // different locks on the same path after one of them deletes that path mid-acquisition.
    private readonly FileStream _stream;

    private WindowsFileLease(FileStream stream)
    {
        _stream = stream;
    }

    /// <summary>
    /// Retries only while another handle holds the file, polling every 50 ms. After about 3 s it
    /// throws an IOException with the user-facing message. Any other I/O error propagates at once.
    /// </summary>
    public static async Task<WindowsFileLease> AcquireAsync(
        string lockPath,
        CancellationToken cancellationToken = default)
    {
        // Resolved once so every retry opens the same file even if the current directory changes.
        var fullPath = Path.GetFullPath(lockPath);
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                // FileShare.None makes the lease exclusive. The handle stays open for the whole
                // lease, and disposing it releases the lock.
                return new WindowsFileLease(new FileStream(
                    fullPath,
                    FileMode.OpenOrCreate,
                    FileAccess.ReadWrite,
                    FileShare.None));
            }
            catch (IOException exception) when (
                (exception.HResult & 0xFFFF) is 32 or 33)
            {
                // Low word 32 or 33 is a Windows sharing or lock violation, meaning another
                // process holds the file.
                if (stopwatch.Elapsed >= TimeSpan.FromSeconds(3))
                {
                    throw new IOException(
                        "Another Passary window is writing this file. Try saving again after it finishes.",
                        exception);
                }
                // A cancelled token ends the wait here, as well as at the check at the top of each
                // loop.
                await Task.Delay(50, cancellationToken);
            }
        }
    }

    public void Dispose()
    {
        _stream.Dispose();
    }

    public ValueTask DisposeAsync()
    {
        return _stream.DisposeAsync();
    }
}

/// <summary>The vault path on disk no longer contains the revision this window opened or last saved.</summary>
internal sealed class VaultFileChangedException : IOException
{
    public VaultFileChangedException()
        : base("The encrypted vault changed on disk in another window or application. Export an encrypted copy to preserve your edits, then reopen the latest file before saving to the original path.")
    {
    }
}
