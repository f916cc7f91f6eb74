using System.Security.Cryptography;
using System.Text;

namespace WelleZo;

/// <summary>
/// Saves the encrypted vault file and tells whether it changed on disk. A fingerprint is the
/// lowercase hex SHA-256 of the file's bytes; a missing file has no fingerprint (null).
/// </summary>
internal static class VaultFilePersistence
{
    public static string Fingerprint(byte[] bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes));

    /// <summary>Returns null when no file exists at the path yet.</summary>
    public static async Task<string?> ReadFingerprintAsync(string path, CancellationToken cancellationToken = default)
    {
        try
        {
            return Fingerprint(await BoundedFileReader.ReadAsync(path, cancellationToken: cancellationToken));
        }
        catch (FileNotFoundException)
        {
            return null;
        }
    }

    /// <summary>
    /// Writes the contents as UTF-8 without a byte order mark, only if the file still has the
    /// expected fingerprint (null: the file must not exist yet). Otherwise it throws
    /// VaultFileChangedException and leaves the file alone. A lease on a lock file beside the
    /// vault keeps another Passary window from writing between the check and the replace.
    /// Returns the fingerprint of the written file.
    /// </summary>
    public static async Task<string> WriteAsync(
        string path,
        string contents,
        string? expectedFingerprint,
        CancellationToken cancellationToken = default)
    {
        await using var lease = await WindowsFileLease.AcquireAsync(path + ".lock", cancellationToken);
        if (await ReadFingerprintAsync(path, cancellationToken) != expectedFingerprint)
        {
            throw new VaultFileChangedException();
        }
        var bytes = Encoding.UTF8.GetBytes(contents);
        await AtomicFileExport.WriteAsync(path, bytes, cancellationToken);
        return Fingerprint(bytes);
    }
}
