/*
 * Loads a whole file into memory under a byte cap. The cap is checked against the stream's length
 * before any buffer is allocated, then exactly that many bytes are read, and a file that turned
 * out shorter or longer fails. ReadAsync and ReadUtf8 share CheckedLength, and ReadUtf8Async
 * decodes ReadAsync's bytes with empty files allowed.
 */
using System.Text;

namespace WelleZo;

/// <summary>
/// Reads a whole file, but never more than a byte cap: a file past the cap fails before its
/// contents are read, and a file that grows past the cap while it is read fails too.
/// </summary>
internal static class BoundedFileReader
{
    /// <summary>
    /// 96 × 1024 × 1024 = 100,663,296 bytes.
    /// </summary>
    internal const long DefaultMaximumBytes = 96 * 1024 * 1024;

    public static async Task<byte[]> ReadAsync(
        string path,
        long maximumBytes = DefaultMaximumBytes,
        CancellationToken cancellationToken = default,
        bool allowEmpty = true)
    {
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, useAsync: true);
        var length = CheckedLength(stream, maximumBytes, allowEmpty);
        var buffer = new byte[length];
        var read = 0;
        while (read < length)
        {
            var count = await stream.ReadAsync(buffer.AsMemory(read, length - read), cancellationToken);
            // A zero-count read before the buffer is full means the file shrank after its length
            // was taken.
            if (count == 0) throw new IOException("The file changed while it was read.");
            read += count;
        }
        // Any byte past the measured length means the file grew during the read.
        if (stream.ReadByte() != -1) throw new IOException("The file changed while it was read.");
        return buffer;
    }

    public static string ReadUtf8(string path, long maximumBytes = DefaultMaximumBytes)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        var buffer = new byte[CheckedLength(stream, maximumBytes, allowEmpty: true)];
        // ReadExactly throws EndOfStreamException if the file shrank meanwhile.
        stream.ReadExactly(buffer);
        if (stream.ReadByte() != -1) throw new IOException("The file changed while it was read.");
        return Encoding.UTF8.GetString(buffer);
    }

    public static async Task<string> ReadUtf8Async(
        string path,
        long maximumBytes = DefaultMaximumBytes,
        CancellationToken cancellationToken = default) =>
        Encoding.UTF8.GetString(await ReadAsync(path, maximumBytes, cancellationToken));

    static int CheckedLength(FileStream stream, long maximumBytes, bool allowEmpty)
    {
        var length = stream.Length;
        // The Array.MaxLength test keeps the int cast below from overflowing when a caller passes
        // a larger cap.
        if (length > maximumBytes || length > Array.MaxLength)
        {
            // With the default cap the message reads "96 MiB".
            throw new IOException($"The file is larger than {maximumBytes / (1024 * 1024.0):0.#} MiB.");
        }
        if (length == 0 && !allowEmpty) throw new IOException("The file is empty.");
        return (int)length;
    }
}
