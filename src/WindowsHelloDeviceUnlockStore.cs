using System.Security.Cryptography;
using System.Text;
using Windows.Foundation;
using Windows.Security.Credentials;
using Windows.Security.Credentials.UI;
using Windows.Security.Cryptography;
using Windows.Security.Cryptography.DataProtection;
using Windows.Storage.Streams;

namespace WelleZo;

/// <summary>
/// Keeps each vault's device-unlock enrollment on this device, protected for the current Windows
/// account, and hands it out only after Windows Hello verifies the user. Removing an enrollment
/// never touches the vault; the master password stays the fallback. Locked-recovery drafts are
/// protected for the same Windows account and bound to their vault id.
/// </summary>
internal static class WindowsHelloDeviceUnlockStore
{
    const string ProtectionDescriptor = "LOCAL=user";

    // Earlier builds enrolled device unlock automatically and kept those identities in the
    // Windows Credential Locker under this resource.
    const string LegacyAutomaticResource = "Passary device unlock";

    // HRESULT_FROM_WIN32(ERROR_NOT_FOUND): the Credential Locker holds nothing for the resource.
    const int CredentialNotFound = unchecked((int)0x80070490);

    public static bool HasEnrollment(string vaultId) => File.Exists(EnrollmentPath(vaultId));

    public static void Save(string vaultId, byte[] enrollment)
    {
        var path = EnrollmentPath(vaultId);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, Wait(Protect(enrollment)));
    }

    /// <summary>Removing an enrollment that does not exist is not an error.</summary>
    public static void Delete(string vaultId) => File.Delete(EnrollmentPath(vaultId));

    /// <summary>True only when Windows Hello verified the user; a cancel or missing device is false.</summary>
    public static async Task<bool> VerifyAsync(IntPtr windowHandle, string message) =>
        await UserConsentVerifierInterop.RequestVerificationForWindowAsync(windowHandle, message)
            == UserConsentVerificationResult.Verified;

    /// <summary>Null when Windows Hello verification was canceled or unavailable.</summary>
    public static async Task<byte[]?> LoadVerifiedAsync(string vaultId, IntPtr windowHandle)
    {
        if (!await VerifyAsync(windowHandle, "Unlock this Passary vault with Windows Hello")) return null;
        var protectedEnrollment = await BoundedFileReader.ReadAsync(EnrollmentPath(vaultId), 64 * 1024, allowEmpty: false);
        return Wait(Unprotect(protectedEnrollment));
    }

    /// <summary>
    /// The SHA-256 of the vault id is prefixed to the draft before protection, so the draft opens
    /// only for the vault it was taken from. The combined plaintext copy is zeroed afterwards.
    /// </summary>
    public static byte[] ProtectLockedRecovery(string vaultId, byte[] draft)
    {
        var bound = new byte[32 + draft.Length];
        try
        {
            VaultBinding(vaultId).CopyTo(bound, 0);
            draft.CopyTo(bound, 32);
            return Wait(Protect(bound));
        }
        finally
        {
            CryptographicOperations.ZeroMemory(bound);
        }
    }

    /// <summary>Throws InvalidDataException when the draft was protected for another vault.</summary>
    public static byte[] UnprotectLockedRecovery(string vaultId, byte[] protectedDraft)
    {
        var bound = Wait(Unprotect(protectedDraft));
        try
        {
            if (bound.Length < 32 || !CryptographicOperations.FixedTimeEquals(bound.AsSpan(0, 32), VaultBinding(vaultId)))
                throw new InvalidDataException("The encrypted draft belongs to another vault.");
            return bound[32..];
        }
        finally
        {
            CryptographicOperations.ZeroMemory(bound);
        }
    }

    /// <summary>Removes every automatic identity earlier builds stored; none stored is not an error.</summary>
    public static void PurgeLegacyAutomaticIdentities()
    {
        var vault = new PasswordVault();
        IReadOnlyList<PasswordCredential> credentials;
        try
        {
            credentials = vault.FindAllByResource(LegacyAutomaticResource);
        }
        catch (Exception error) when (error.HResult == CredentialNotFound)
        {
            return;
        }
        foreach (var credential in credentials) vault.Remove(credential);
    }

    static string EnrollmentPath(string vaultId) => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Passary",
        "device-unlock",
        Convert.ToHexStringLower(VaultBinding(vaultId)) + ".bin");

    static byte[] VaultBinding(string vaultId) => SHA256.HashData(Encoding.UTF8.GetBytes(vaultId));

    static IAsyncOperation<IBuffer> Protect(byte[] plaintext) =>
        new DataProtectionProvider(ProtectionDescriptor).ProtectAsync(CryptographicBuffer.CreateFromByteArray(plaintext));

    static IAsyncOperation<IBuffer> Unprotect(byte[] protectedBytes) =>
        new DataProtectionProvider().UnprotectAsync(CryptographicBuffer.CreateFromByteArray(protectedBytes));

    /// <summary>
    /// Waits without awaiting, so a caller on the UI thread does not post a continuation back to
    /// the thread it is blocking.
    /// </summary>
    static byte[] Wait(IAsyncOperation<IBuffer> operation)
    {
        CryptographicBuffer.CopyToByteArray(operation.AsTask().GetAwaiter().GetResult(), out var bytes);
        return bytes;
    }
}
