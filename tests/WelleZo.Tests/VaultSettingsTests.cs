/*
 * Exercises credential, settings and lock operations on vault sessions through PassaryCoreBridge.
 * Each test creates an in-memory session, changes it, exports it as UTF-8 JSON bytes and reopens
 * those bytes to check which password and keyfile combinations succeed. Create and Export assert
 * success, so a failing setup reports the bridge's error text. Opens locks any session it manages
 * to open, so the checks leave no sessions behind.
 */
using System.Text;

namespace WelleZo.Tests;

public class VaultSettingsTests
{
    /// <summary>
    /// These are two keyfiles with different content, so the tests can tell the right keyfile from
    /// a wrong one and not just a present keyfile from an absent one.
    /// </summary>
    static readonly byte[] KeyfileA = Encoding.UTF8.GetBytes("keyfile a");
    static readonly byte[] KeyfileB = Encoding.UTF8.GetBytes("keyfile b");

    /// <summary>
    /// Returns the new session's id. If creation fails, the assert message is the bridge's error
    /// string.
    /// </summary>
    static ulong Create(string password, byte[]? keyfile)
    {
        var created = PassaryCoreBridge.CreateEmptySession(password, keyfile);
        Assert.True(created.Ok, created.Error);
        return created.Summary!.SessionId;
    }

    /// <summary>
    /// The returned bytes are the form UnlockSession takes, the same as reading a saved vault file
    /// back.
    /// </summary>
    static byte[] Export(ulong id)
    {
        var exported = PassaryCoreBridge.ExportVault(id);
        Assert.True(exported.Ok, exported.Error);
        return Encoding.UTF8.GetBytes(exported.VaultJson!);
    }

    /// <summary>Whether the saved vault opens with these credentials; an opened session is locked again.</summary>
    static bool Opens(byte[] vault, string password, byte[]? keyfile)
    {
        var unlocked = PassaryCoreBridge.UnlockSession(vault, password, keyfile);
        if (unlocked.Ok) PassaryCoreBridge.LockSession(unlocked.Summary!.SessionId);
        return unlocked.Ok;
    }

    [Fact]
    public void AKeyfileVaultOpensOnlyWithItsKeyfile()
    {
        // Two attempts fail: one with no keyfile and one with a different keyfile. Only the
        // password together with KeyfileA opens the vault.
        var vault = Export(Create("correct horse battery", KeyfileA));
        Assert.False(Opens(vault, "correct horse battery", null));
        Assert.False(Opens(vault, "correct horse battery", KeyfileB));
        Assert.True(Opens(vault, "correct horse battery", KeyfileA));
    }

    [Fact]
    public void ChangedCredentialsAloneOpenTheSavedVault()
    {
        var id = Create("old password", null);
        // A wrong current password is refused before the correct one is accepted. After that, only
        // the new password opens the exported vault.
        Assert.False(PassaryCoreBridge.RekeySession(id, "not the password", "new password", null).Ok);
        Assert.True(PassaryCoreBridge.RekeySession(id, "old password", "new password", null).Ok);
        var vault = Export(id);
        Assert.False(Opens(vault, "old password", null));
        Assert.True(Opens(vault, "new password", null));

        // Adding, rotating and removing the keyfile; the session proves the keyfile it holds.
        Assert.True(PassaryCoreBridge.ReplaceSessionKeyfile(id, "new password", KeyfileA).Ok);
        // The vault is exported again after each change, because each byte snapshot carries the
        // credentials in force when it was taken.
        vault = Export(id);
        Assert.False(Opens(vault, "new password", null));
        Assert.True(Opens(vault, "new password", KeyfileA));
        Assert.True(PassaryCoreBridge.ReplaceSessionKeyfile(id, "new password", KeyfileB).Ok);
        vault = Export(id);
        Assert.False(Opens(vault, "new password", KeyfileA));
        Assert.True(Opens(vault, "new password", KeyfileB));
        // Re-encrypting keeps the session's keyfile: it still proves it.
        Assert.True(PassaryCoreBridge.ReencryptSession(id, "new password").Ok);
        // The session's fingerprint is compared with one computed independently from KeyfileB,
        // showing that re-encrypting kept the rotated keyfile.
        Assert.Equal(PassaryCoreBridge.KeyfileFingerprint(KeyfileB).Fingerprint, PassaryCoreBridge.SessionKeyfileFingerprint(id).Fingerprint);
        Assert.True(PassaryCoreBridge.ReplaceSessionKeyfile(id, "new password", null).Ok);
        // Replacing the keyfile with null removes it, so the password alone opens the vault again.
        Assert.True(Opens(Export(id), "new password", null));
    }

    [Fact]
    public void CredentialChangesKeepTheVaultKeySoEnrolledDevicesStillOpenTheVault()
    {
        var id = Create("old password", null);
        // Two device paths are set up. One is a direct enrollment whose bytes are kept. The other
        // is a request made from an exported vault and approved in the session by its code.
        var enrollment = PassaryCoreBridge.EnrollDeviceUnlock(id).Enrollment!;
        Assert.True(PassaryCoreBridge.ApproveDeviceEnrollment(id, PassaryCoreBridge.RequestDeviceEnrollment(Export(id)).EnrollmentRequest!.Code).Ok);
        Assert.True(PassaryCoreBridge.RekeySession(id, "old password", "new password", null).Ok);
        Assert.True(PassaryCoreBridge.ReplaceSessionKeyfile(id, "new password", KeyfileA).Ok);
        Assert.True(PassaryCoreBridge.ReencryptSession(id, "new password").Ok);

        var vault = Export(id);
        Assert.False(Opens(vault, "old password", null));
        Assert.False(Opens(vault, "new password", null));
        Assert.True(Opens(vault, "new password", KeyfileA));
        // After the rekey, the keyfile change and the re-encryption, both device unlocks still
        // succeed, while password-only attempts fail.
        Assert.True(PassaryCoreBridge.UnlockSessionWithDevice(vault, enrollment.Bytes).Ok);
        Assert.True(PassaryCoreBridge.UnlockSessionWithEnrolledDevice(vault).Ok);
    }

    [Fact]
    public void SettingsAndRecoveryPolicyAreSavedInTheVault()
    {
        var id = Create("correct horse battery", null);
        // The settings object is read, one key is changed, and the whole object is written back.
        var settings = PassaryCoreBridge.VaultSettings(id).Settings!;
        settings["autoLockMinutes"] = 5;
        Assert.True(PassaryCoreBridge.UpdateVaultSettings(id, settings).Ok);
        var policy = new RecoveryPolicy(7, 12, 14, 10, 60);
        Assert.True(PassaryCoreBridge.UpdateRecoveryPolicy(id, policy).Ok);

        // The session is reopened from exported bytes, so the values checked come from the saved
        // vault and not from the session's memory.
        var unlocked = PassaryCoreBridge.UnlockSession(Export(id), "correct horse battery", null);
        Assert.True(unlocked.Ok, unlocked.Error);
        var reopened = unlocked.Summary!.SessionId;
        Assert.Equal(5, PassaryCoreBridge.VaultSettings(reopened).Settings!["autoLockMinutes"]!.GetValue<int>());
        Assert.Equal(policy, PassaryCoreBridge.GetRecoveryPolicy(reopened).Item);
    }

    [Fact]
    public void ALockThatKeepsChangesIsRefusedUntilTheyAreSavedAndALockedSessionIsGone()
    {
        var id = Create("correct horse battery", null);
        // A freshly created session counts as unsaved, so a lock that keeps changes is refused and
        // the session stays usable.
        Assert.False(PassaryCoreBridge.TryLockSession(id, discardChanges: false).Ok);
        Assert.True(PassaryCoreBridge.VaultSettings(id).Ok);

        // The SaveToken from an export, once confirmed, marks the session clean. Only then does
        // the lock succeed.
        Assert.True(PassaryCoreBridge.ConfirmPersisted(id, PassaryCoreBridge.ExportVault(id).SaveToken).Ok);
        var locked = PassaryCoreBridge.TryLockSession(id, discardChanges: false);
        Assert.True(locked.Ok, locked.Error);
        Assert.False(locked.Summary!.Dirty);
        // Once locked, the id no longer resolves to a session, so reading settings fails.
        Assert.False(PassaryCoreBridge.VaultSettings(id).Ok);
    }
}
