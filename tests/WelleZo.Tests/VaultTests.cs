/*
 * Tests vault files end to end through PassaryCoreBridge. The tests cover a disk round trip and
 * unlock, refusal of damaged JSON, save-token confirmation, snapshot verification against a vault
 * id and keyfile, and a login draft that survives a JSON round trip before it is added as an item.
 * Each test makes its own session and works on exported JSON rather than shared state. The last
 * test serializes with a type-info modifier so the draft can be written where no Brush can exist.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization.Metadata;
using Microsoft.UI.Xaml.Media;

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
        // A random temp file name avoids clashes. The file is deleted before any assertion runs,
        // so a failure leaves nothing behind.
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".passary");
        File.WriteAllText(path, exported.VaultJson);
        var bytes = File.ReadAllBytes(path);
        File.Delete(path);

        Assert.False(PassaryCoreBridge.UnlockSession(bytes, "wrong password", null).Ok);
        var unlocked = PassaryCoreBridge.UnlockSession(bytes, "correct horse battery", null);
        Assert.True(unlocked.Ok, unlocked.Error);
        // The reopened session must report the creating session's VaultId, and InspectVault must
        // read format version 3 from the same bytes.
        Assert.Equal(created.Summary.VaultId, unlocked.Summary!.VaultId);
        Assert.Equal(3, PassaryCoreBridge.InspectVault(bytes).Inspection!.FileFormatVersion);
    }

    [Fact]
    public void ADamagedVaultFileIsRefusedWithAMessage()
    {
        var id = PassaryCoreBridge.CreateEmptySession("correct horse battery", null).Summary!.SessionId;
        var saved = JsonNode.Parse(PassaryCoreBridge.ExportVault(id).VaultJson!)!;
        // Each kind of damage is applied to a fresh deep clone, so one change never carries into
        // the next case. Every damaged copy must fail to unlock with a non-empty error message.
        foreach (var damage in new Action<JsonNode>[]
        {
            vault => vault["records"]![0]!["ciphertext"] = "AAAA",
            vault => vault["records"]![0]!.AsObject().Remove("nonce"),
            vault => vault["manifest"]!["keyWrap"]!["wrappedKey"] = "AAAA"
        })
        {
            var damaged = saved.DeepClone();
            damage(damaged);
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
        // A token is current only until the next edit. After the settings change, the first token
        // is stale.
        Assert.True(PassaryCoreBridge.IsPreparedSaveCurrent(id, first.SaveToken!));
        Assert.True(PassaryCoreBridge.UpdateVaultSettings(id, new() { ["theme"] = "dark" }).Ok);
        Assert.False(PassaryCoreBridge.IsPreparedSaveCurrent(id, first.SaveToken!));
        var second = PassaryCoreBridge.ExportVault(id);
        // Once a newer export exists, confirming the older token fails. Confirming the newest
        // token clears Dirty.
        Assert.False(PassaryCoreBridge.ConfirmPersisted(id, first.SaveToken).Ok);
        Assert.False(PassaryCoreBridge.ConfirmPersisted(id, second.SaveToken).Summary!.Dirty);
    }

    [Fact]
    public void ASnapshotIsVerifiedAgainstItsVaultAndAGeneratedKeyfile()
    {
        // The keyfile arrives as base64. ValidateKeyfile and the session must agree on its
        // fingerprint.
        var keyfile = Convert.FromBase64String(PassaryCoreBridge.GenerateKeyfile().Keyfile!.BytesBase64);
        var created = PassaryCoreBridge.CreateEmptySession("correct horse battery", keyfile).Summary!;
        Assert.Equal(PassaryCoreBridge.ValidateKeyfile(keyfile).Fingerprint, PassaryCoreBridge.SessionKeyfileFingerprint(created.SessionId).Fingerprint);
        var snapshot = Encoding.UTF8.GetBytes(PassaryCoreBridge.ExportVault(created.SessionId).VaultJson!);

        // Verification succeeds only with both credentials and the matching vault id. A wrong id
        // fails with an error containing "different vault".
        Assert.True(PassaryCoreBridge.VerifyEncryptedVault(snapshot, "correct horse battery", keyfile, created.VaultId).Ok);
        Assert.False(PassaryCoreBridge.VerifyEncryptedVault(snapshot, "correct horse battery", null, created.VaultId).Ok);
        Assert.Contains("different vault", PassaryCoreBridge.VerifyEncryptedVault(snapshot, "correct horse battery", keyfile, "another-vault").Error);
    }

    [Fact]
    public void AnAutoLockedLoginDraftWithUrlCodeAndFieldRowsComesBackAndSaves()
    {
        // The window writes and reads its locked draft with System.Text.Json's default options.
        // Off Windows no brush can be made, so this writer skips the custom field's preview brush,
        // a get-only display property the reader never reads back.
        var writer = new JsonSerializerOptions { TypeInfoResolver = new DefaultJsonTypeInfoResolver { Modifiers =
            { info => { foreach (var property in info.Properties.Where(p => p.PropertyType == typeof(Brush)).ToList()) info.Properties.Remove(property); } } } };
        // This row uses advanced matching. Its Id is asserted after saving, so the round trip must
        // keep the editor item's Id.
        var url = new VaultUrlEditorItem(url: "https://mail.example.org") { MatchMode = "advanced", AdvancedMatchType = "url-prefix", AdvancedPattern = "https://mail.example.org/inbox" };
        // The Label, algorithm, digit count and period given here are each checked after saving.
        var totp = new VaultTotpEditorItem("", "JBSWY3DPEHPK3PXP", "Example", "alice", null, "SHA256", 8, 60) { Label = "Work code" };
        var field = new VaultCustomFieldEditorItem(label: "PIN", value: "1234") { Type = "concealed" };
        // Only the last three collections carry rows: URLs, TOTP configs and custom fields. The
        // other arguments are empty or null.
        var draft = new ItemEditInput(null!, "Mail", "login", "alice", "s3cret-Password!", null!, "exact-host", [], [], [], null!, [], null!,
            false, null!, [], false, null!, null!, [], [url], [totp], [field]);
        // The draft is written with the Brush-skipping options and read with default options, as
        // the window reads its locked draft.
        var restored = JsonSerializer.Deserialize<ItemEditInput>(JsonSerializer.SerializeToUtf8Bytes(draft, writer))!;

        var id = PassaryCoreBridge.CreateEmptySession("correct horse battery", null).Summary!.SessionId;
        Assert.True(PassaryCoreBridge.AddItem(id, restored).Ok);
        // Single() requires that exactly one item exists in the new session.
        var saved = PassaryCoreBridge.ItemDetail(id, PassaryCoreBridge.AllItemSummaries(id).Items!.Single().Id).Item!;
        Assert.Equal((url.Id, "advanced", "url-prefix", "https://mail.example.org/inbox"),
            (saved.Urls[0].Id, saved.Urls[0].MatchMode, saved.Urls[0].AdvancedMatchType, saved.Urls[0].AdvancedPattern));
        Assert.Equal(("JBSWY3DPEHPK3PXP", "Work code", "SHA256", 8, 60),
            (saved.TotpConfigs[0].Secret, saved.TotpConfigs[0].Label, saved.TotpConfigs[0].Algorithm, saved.TotpConfigs[0].Digits, saved.TotpConfigs[0].Period));
        // The custom field must keep its Id, label, value and concealed type through the draft
        // round trip and AddItem.
        Assert.Equal((field.Id, "PIN", "1234", "concealed"), (saved.CustomFields[0].Id, saved.CustomFields[0].Label, saved.CustomFields[0].Value, saved.CustomFields[0].Type));
    }
}
