using System.Text;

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
}
