using System.Text;
using System.Text.Json.Nodes;

namespace WelleZo.Tests;

public class VaultTests
{
    [Fact]
    public void ACreatedVaultIsSavedAndUnlockedWithItsPasswordOnly()
    {
        var created = PassaryCoreBridge.CreateEmptySession("correct horse battery", null);
        Assert.True(created.Ok, created.Error);
        var exported = PassaryCoreBridge.ExportVault(created.Summary!.SessionId);
        Assert.True(exported.Ok, exported.Error);
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".passary");
        File.WriteAllText(path, exported.VaultJson);
        var bytes = File.ReadAllBytes(path);
        File.Delete(path);

        Assert.False(PassaryCoreBridge.UnlockSession(bytes, "wrong password", null).Ok);
        var unlocked = PassaryCoreBridge.UnlockSession(bytes, "correct horse battery", null);
        Assert.True(unlocked.Ok, unlocked.Error);
        Assert.Equal(created.Summary.VaultId, unlocked.Summary!.VaultId);
        Assert.Equal(3, PassaryCoreBridge.InspectVault(bytes).Inspection!.FileFormatVersion);
    }

    [Fact]
    public void ADamagedVaultFileIsRefusedWithAMessage()
    {
        var id = PassaryCoreBridge.CreateEmptySession("correct horse battery", null).Summary!.SessionId;
        var saved = JsonNode.Parse(PassaryCoreBridge.ExportVault(id).VaultJson!)!;
        foreach (var damage in new Action<JsonObject>[]
        {
            record => record["ciphertext"] = "AAAA",
            record => record.Remove("nonce")
        })
        {
            var damaged = saved.DeepClone();
            damage(damaged["records"]![0]!.AsObject());
            var unlocked = PassaryCoreBridge.UnlockSession(Encoding.UTF8.GetBytes(damaged.ToJsonString()), "correct horse battery", null);
            Assert.False(unlocked.Ok);
            Assert.False(string.IsNullOrEmpty(unlocked.Error));
        }
    }

    [Fact]
    public void OnlyTheNewestPreparedSaveIsConfirmedAndAnEditAfterItKeepsTheVaultDirty()
    {
        var id = PassaryCoreBridge.CreateEmptySession("correct horse battery", null).Summary!.SessionId;
        var first = PassaryCoreBridge.ExportVault(id);
        Assert.True(PassaryCoreBridge.IsPreparedSaveCurrent(id, first.SaveToken!));
        Assert.True(PassaryCoreBridge.UpdateVaultSettings(id, new() { ["theme"] = "dark" }).Ok);
        Assert.False(PassaryCoreBridge.IsPreparedSaveCurrent(id, first.SaveToken!));
        var second = PassaryCoreBridge.ExportVault(id);
        Assert.False(PassaryCoreBridge.ConfirmPersisted(id, first.SaveToken).Ok);
        Assert.False(PassaryCoreBridge.ConfirmPersisted(id, second.SaveToken).Summary!.Dirty);
    }

    [Fact]
    public void ASnapshotIsVerifiedAgainstItsVaultAndAGeneratedKeyfile()
    {
        var keyfile = Convert.FromBase64String(PassaryCoreBridge.GenerateKeyfile().Keyfile!.BytesBase64);
        var created = PassaryCoreBridge.CreateEmptySession("correct horse battery", keyfile).Summary!;
        Assert.Equal(PassaryCoreBridge.ValidateKeyfile(keyfile).Fingerprint, PassaryCoreBridge.SessionKeyfileFingerprint(created.SessionId).Fingerprint);
        var snapshot = Encoding.UTF8.GetBytes(PassaryCoreBridge.ExportVault(created.SessionId).VaultJson!);

        Assert.True(PassaryCoreBridge.VerifyEncryptedVault(snapshot, "correct horse battery", keyfile, created.VaultId).Ok);
        Assert.False(PassaryCoreBridge.VerifyEncryptedVault(snapshot, "correct horse battery", null, created.VaultId).Ok);
        Assert.Contains("different vault", PassaryCoreBridge.VerifyEncryptedVault(snapshot, "correct horse battery", keyfile, "another-vault").Error);
    }
}
