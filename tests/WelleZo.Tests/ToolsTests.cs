/*
 * Drives the bridge's tools against fresh vaults, each opened by NewVault with one master
 * password. The helpers build login items positionally, fail with the core's error when an
 * envelope is not Ok, find items by unique name, and export a vault to UTF-8 bytes. UnlockSession
 * takes those bytes, which is how the tests open second and third copies of one vault. The sync
 * tests pair ExportVault with ConfirmPersisted through Persisted, then compare exported documents
 * string for string to show when copies have settled.
 */
using System.Security.Cryptography;
using System.Text;

namespace WelleZo.Tests;

/// <summary>
/// Generator, one-time codes, security centre, import, sync, devices, passkeys and autofill,
/// through the bridge as the window calls it.
/// </summary>
public class ToolsTests
{
    const string Password = "correct horse battery";

    /// <summary>
    /// Returns the session id that every later bridge call takes.
    /// </summary>
    static ulong NewVault()
    {
        var created = PassaryCoreBridge.CreateEmptySession(Password, null);
        Assert.True(created.Ok, created.Error);
        return created.Summary!.SessionId;
    }

    /// <summary>
    /// The username is the name in lower case. url, mode and totpUri are the only other fields the
    /// tests vary, and mode is the URL match rule (exact-host unless given).
    /// </summary>
    static ItemEditInput Login(string name, string password, string url = "", string mode = "exact-host", string totpUri = "") =>
        new(null!, name, "login", name.ToLowerInvariant(), password, url, mode, [], [], [], "", [], null!, false,
            totpUri, [], false, null!, null!, []);

    /// <summary>
    /// The envelope's Error becomes the assertion message, so a refusal shows the core's reason.
    /// </summary>
    static void Ok<T>(CoreEnvelope<T> envelope) => Assert.True(envelope.Ok, envelope.Error);

    /// <summary>
    /// Single throws if no item or more than one has the name, so names must be unique within each
    /// test.
    /// </summary>
    static ItemSummary Find(ulong vault, string name) =>
        PassaryCoreBridge.AllItemSummaries(vault).Items!.Single(item => item.Name == name);

    /// <summary>
    /// UnlockSession and the device unlocks take the saved document as bytes, so the export is
    /// UTF-8 encoded.
    /// </summary>
    static byte[] Saved(ulong vault) => Encoding.UTF8.GetBytes(PassaryCoreBridge.ExportVault(vault).VaultJson!);

    [Fact]
    public void EachGeneratorPresetFollowsItsRule()
    {
        // Each preset must give its fixed length, at least one lowercase, uppercase, digit and
        // non-alphanumeric character, and none of I, l, 1, O or 0.
        foreach (var (preset, length) in new[]
        {
            (GeneratorOptions.StandardStrong(), 16), (GeneratorOptions.HighEntropy(), 32), (GeneratorOptions.Paranoid(), 64)
        })
        {
            var password = PassaryCoreBridge.GeneratePassword(preset).Generator!.Password;
            Assert.Equal(length, password.Length);
            Assert.True(password.Any(char.IsAsciiLetterLower) && password.Any(char.IsAsciiLetterUpper)
                && password.Any(char.IsAsciiDigit) && password.Any(character => !char.IsAsciiLetterOrDigit(character)), password);
            // The predicate is string.Contains on the look-alike set, so a single such character
            // fails the test.
            Assert.DoesNotContain(password, "Il1O0".Contains);
        }
        // The PIN is exactly six digits, and Base64Safe is 24 letters and digits with no other
        // characters.
        Assert.Matches("^[0-9]{6}$", PassaryCoreBridge.GeneratePassword(GeneratorOptions.PinCode()).Generator!.Password);
        Assert.Matches("^[A-Za-z0-9]{24}$", PassaryCoreBridge.GeneratePassword(GeneratorOptions.Base64Safe()).Generator!.Password);
        var phrase = PassaryCoreBridge.GeneratePassword(GeneratorOptions.Diceware()).Generator!;
        // Six lowercase words joined by hyphens.
        Assert.Matches("^[a-z]+(-[a-z]+){5}$", phrase.Password);
        Assert.Equal("Diceware words", phrase.CharsetSummary);
        // With all four character classes switched off the request is refused.
        Assert.False(PassaryCoreBridge.GeneratePassword(GeneratorOptions.StandardStrong() with
        {
            Lowercase = false, Uppercase = false, Numbers = false, Symbols = false
        }).Ok);
    }

    /// <summary>RFC 6238's SHA-1 secret: its own vector (59 s gives 94287082) anchors the check of the engine's code now.</summary>
    [Fact]
    public void AOneTimeCodeFollowsRfc6238()
    {
        static string Expected(long seconds)
        {
            // The counter is seconds / 30 as eight bytes, reversed from host order; for 59 s it is
            // 1.
            var counter = BitConverter.GetBytes(seconds / 30);
            Array.Reverse(counter);
            var hash = HMACSHA1.HashData("12345678901234567890"u8.ToArray(), counter);
            // Dynamic truncation: the low four bits of the last byte pick a 4-byte window and its
            // top bit is masked off. The value modulo 10^8 gives eight digits, padded with zeros.
            var offset = hash[^1] & 0x0f;
            var value = ((hash[offset] & 0x7f) << 24) | (hash[offset + 1] << 16) | (hash[offset + 2] << 8) | hash[offset + 3];
            return (value % 100_000_000).ToString("D8");
        }
        Assert.Equal("94287082", Expected(59));
        var vault = NewVault();
        Ok(PassaryCoreBridge.AddItem(vault, Login("Bank", "Tr0ub4dor&3-horse-staple",
            totpUri: "otpauth://totp/Bank:alice?secret=GEZDGNBVGY3TQOJQGEZDGNBVGY3TQOJQ&digits=8&period=30")));
        // Reading the clock before and after the call means a step boundary between them still
        // matches one of the two expected codes. The assertion holds only if the item's secret and
        // digits=8 agree with what Expected hashes.
        var before = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var code = PassaryCoreBridge.TotpCode(vault, Find(vault, "Bank").Id).Code;
        Assert.Contains(code, new[] { Expected(before), Expected(DateTimeOffset.UtcNow.ToUnixTimeSeconds()) });
    }

    [Fact]
    public void TheAnalysisFindsWeakReusedAndCompromisedPasswords()
    {
        var vault = NewVault();
        Ok(PassaryCoreBridge.AddItem(vault, Login("Forum", "sunshine")));
        Ok(PassaryCoreBridge.AddItem(vault, Login("Mail", "Tr0ub4dor&3-horse-staple")));
        Ok(PassaryCoreBridge.AddItem(vault, Login("Shop", "Tr0ub4dor&3-horse-staple")));
        Ok(PassaryCoreBridge.AddItem(vault, Login("Bank", "q7#Vm2!xR9@kL4$w")));
        // Compromised counts are keyed by item id. Giving Bank an entry is what makes its
        // otherwise strong password count as compromised.
        var compromised = new Dictionary<string, int> { [Find(vault, "Bank").Id] = 12 };

        // ToDictionary on ItemName assumes at most one issue entry per item.
        var issues = PassaryCoreBridge.SecurityIssues(vault, compromised).Issues!.ToDictionary(issue => issue.ItemName);
        Assert.Equal(["weak"], issues["Forum"].Types);
        Assert.Equal(["reused"], issues["Mail"].Types);
        Assert.Equal(["compromised-password"], issues["Bank"].Types);
        var metrics = PassaryCoreBridge.SecurityMetrics(vault, compromised).Metrics!;
        // Four issues in all: one weak, two reused (Mail and Shop both count), and one
        // compromised. The health score must lie within 1 to 99.
        Assert.Equal((1, 2, 1, 4), (metrics.WeakCount, metrics.ReusedCount, metrics.CompromisedCount, metrics.TotalIssues));
        Assert.InRange(metrics.HealthScore, 1, 99);
        // The item passed as the current one is left out, so asking from Mail names only Shop.
        Assert.Equal(["Shop"], PassaryCoreBridge.PasswordReuseNames(vault, "Tr0ub4dor&3-horse-staple", Find(vault, "Mail").Id).Items);
    }

    /// <summary>
    /// One login with folder, favourite, TOTP, URI and passkey, one card, and one item of type 99.
    /// </summary>
    const string Bitwarden = """
        { "encrypted": false,
          "folders": [ { "id": "f1", "name": "Work/Mail" } ],
          "items": [
            { "type": 1, "name": "Office", "folderId": "f1", "favorite": true,
              "login": { "username": "alice", "password": "s3cret-Pass!", "totp": "JBFHX9CSUMMI2IFV",
                "uris": [ { "uri": "https://office.example.com", "match": null } ],
                "fido2Credentials": [ { "credentialId": "cred-1", "rpId": "office.example.com", "userName": "alice",
                  "userDisplayName": "Alice", "userHandle": "dXNlcg", "keyValue": "key", "counter": "0",
                  "creationDate": "2024-01-02T03:04:05Z" } ] } },
            { "type": 3, "name": "Visa", "card": { "cardholderName": "A. Person", "number": "4111111111111234" } },
            { "type": 99, "name": "Unknown" } ] }
        """;

    [Fact]
    public void AGoogleCsvAndABitwardenJsonAreImportedIntoItemsAndFolders()
    {
        var vault = NewVault();
        // Rows traced: Mail is imported with a quoted password holding a comma and a doubled
        // quote. Mail again repeats its url, username and password, so it counts as a duplicate.
        // The nameless row is imported under its host name, and the all-empty row is skipped,
        // giving 2, 1 and 1 of 4.
        var google = PassaryCoreBridge.ImportGoogleCsv(vault,
            "name,url,username,password,note\n" +
            "Mail,https://mail.example.com,alice,\"pa,ss\"\"1\",first note\n" +
            "Mail again,https://mail.example.com,alice,\"pa,ss\"\"1\",\n" +
            ",https://shop.example.com,bob,hunter22,\n" +
            ",,,,\n").Import!;
        Assert.Equal((2, 1, 1, 4), (google.ImportedItems, google.Duplicates, google.Skipped, google.TotalRows));
        var mail = PassaryCoreBridge.ItemDetail(vault, Find(vault, "Mail").Id).Item!;
        Assert.Equal(("alice", "pa,ss\"1", "first note"), (mail.Username, mail.Password, mail.Notes));
        Assert.Equal("https://shop.example.com", Find(vault, "shop.example.com").Url);

        var bitwarden = PassaryCoreBridge.ImportBitwardenJson(vault, Bitwarden).Import!;
        // Office and Visa are imported and type 99 is skipped. The one folder path Work/Mail
        // yields two folders, and Office lands in the leaf Mail.
        Assert.Equal((2, 2, 1, 3), (bitwarden.ImportedItems, bitwarden.ImportedFolders, bitwarden.Skipped, bitwarden.TotalRows));
        var folders = PassaryCoreBridge.FolderSummaries(vault).Folders!;
        var office = Find(vault, "Office");
        Assert.Equal("Mail", folders.Single(folder => folder.Id == office.FolderId).Name);
        Assert.True(office.Favorite && office.HasTotp);
        Assert.Equal("1234", Find(vault, "Visa").Preview.CardLastFour);
        // Three arbitrary bytes are not a KeePass file, and the error must mention KDBX.
        Assert.Contains("KDBX", PassaryCoreBridge.ImportKeePassKdbx(vault, [1, 2, 3], "pw", null).Error);
    }

    [Fact]
    public void TwoCopiesEditedApartAreReviewedAndMergedByTheChosenSide()
    {
        var local = NewVault();
        foreach (var name in new[] { "Alpha", "Beta", "Gamma" }) Ok(PassaryCoreBridge.AddItem(local, Login(name, "original-1")));
        // Both copies start from one saved state. Alpha then changes only locally, Beta only
        // remotely and Gamma on both sides, while Delta is added remotely.
        var remote = PassaryCoreBridge.UnlockSession(Saved(local), Password, null).Summary!.SessionId;
        Ok(PassaryCoreBridge.UpdateItem(local, Find(local, "Alpha").Id, Login("Alpha", "local-2")));
        Ok(PassaryCoreBridge.UpdateItem(local, Find(local, "Gamma").Id, Login("Gamma", "local-2")));
        Ok(PassaryCoreBridge.UpdateItem(remote, Find(remote, "Beta").Id, Login("Beta", "remote-2")));
        Ok(PassaryCoreBridge.UpdateItem(remote, Find(remote, "Gamma").Id, Login("Gamma", "remote-2")));
        Ok(PassaryCoreBridge.AddItem(remote, Login("Delta", "remote-1")));
        var encryptedRemote = PassaryCoreBridge.ExportVault(remote).VaultJson!;

        var review = PassaryCoreBridge.ReviewSync(local, encryptedRemote).Review!;
        Assert.Equal("diverged", review.Relationship);
        // Only Gamma, changed on both sides, is a conflict; one-sided changes merge without a
        // choice.
        var conflict = Assert.Single(review.RecordConflicts);
        Assert.Equal("Gamma", conflict.Label);
        // An empty choice map leaves Gamma unanswered, so resolving is refused.
        Assert.False(PassaryCoreBridge.ResolveSync(local, encryptedRemote, new Dictionary<string, string>(), null).Ok);
        var resolved = PassaryCoreBridge.ResolveSync(local, encryptedRemote,
            new Dictionary<string, string> { [conflict.Id] = "remote" }, null);
        Ok(resolved);
        Assert.True(resolved.Resolution!.Dirty);

        string PasswordOf(string name) => PassaryCoreBridge.ItemDetail(local, Find(local, name).Id).Item!.Password;
        Assert.Equal(("local-2", "remote-2", "remote-2", "remote-1"),
            (PasswordOf("Alpha"), PasswordOf("Beta"), PasswordOf("Gamma"), PasswordOf("Delta")));
        // Reviewing the resolution's own encrypted output shows the local session now matches it.
        Assert.Equal("identical", PassaryCoreBridge.ReviewSync(local, resolved.Resolution.EncryptedVault).Review!.Relationship);
    }

    /// <summary>The vault saved: its encrypted document, confirmed as persisted.</summary>
    static string Persisted(ulong vault)
    {
        var export = PassaryCoreBridge.ExportVault(vault);
        Ok(PassaryCoreBridge.ConfirmPersisted(vault, export.SaveToken));
        return export.VaultJson!;
    }

    [Fact]
    public void TwoDevicesSettleOnOneDocumentAndAConflictAnsweredOnOneIsNotAskedOnTheOther()
    {
        var a = NewVault();
        Ok(PassaryCoreBridge.AddItem(a, Login("Shared", "original")));
        // B is opened from A's confirmed document, so both copies share that base.
        var b = PassaryCoreBridge.UnlockSession(Encoding.UTF8.GetBytes(Persisted(a)), Password, null).Summary!.SessionId;
        Ok(PassaryCoreBridge.UpdateItem(a, Find(a, "Shared").Id, Login("Shared", "a-2")));
        Ok(PassaryCoreBridge.AddItem(a, Login("Only A", "a-1")));
        Ok(PassaryCoreBridge.UpdateItem(b, Find(b, "Shared").Id, Login("Shared", "b-2")));
        Ok(PassaryCoreBridge.AddItem(b, Login("Only B", "b-1")));
        // B's save is confirmed too, so its base moves; the returned document is not needed.
        Persisted(b);
        var remote = Persisted(a);

        // B takes A's upload, keeping its own version of the conflict, and uploads the merge.
        var conflict = Assert.Single(PassaryCoreBridge.ReviewSync(b, remote).Review!.RecordConflicts);
        // Choosing local keeps b-2 for Shared. The merge's save token is confirmed before its
        // document becomes the remote.
        var merged = PassaryCoreBridge.ResolveSync(b, remote, new Dictionary<string, string> { [conflict.Id] = "local" }, null).Resolution!;
        Ok(PassaryCoreBridge.ConfirmPersisted(b, merged.SaveToken));
        remote = merged.EncryptedVault;

        // A is asked nothing and takes B's upload as it is; then neither has anything new to upload.
        var review = PassaryCoreBridge.ReviewSync(a, remote).Review!;
        // A's changes are already in B's merge, so A sees remote-ahead with no conflicts, and
        // accepting returns B's document unchanged.
        Assert.Equal(("remote-ahead", 0), (review.Relationship, review.RecordConflicts.Length));
        var accepted = PassaryCoreBridge.ResolveSync(a, remote, new Dictionary<string, string>(), null).Resolution!;
        Assert.Equal(remote, accepted.EncryptedVault);
        Ok(PassaryCoreBridge.ConfirmPersisted(a, accepted.SaveToken));
        Assert.Equal(remote, PassaryCoreBridge.ExportVault(a).VaultJson);
        Assert.Equal(remote, PassaryCoreBridge.ExportVault(b).VaultJson);
        Assert.Equal(("b-2", "a-1", "b-1"), (PassaryCoreBridge.ItemDetail(a, Find(a, "Shared").Id).Item!.Password,
            PassaryCoreBridge.ItemDetail(a, Find(a, "Only A").Id).Item!.Password, PassaryCoreBridge.ItemDetail(a, Find(a, "Only B").Id).Item!.Password));
    }

    [Fact]
    public void CopiesWhoseCredentialsDifferKeepTheChosenOnesAndAnUnchangedCopyTakesTheRemoteOnes()
    {
        var b = NewVault();
        var saved = Encoding.UTF8.GetBytes(Persisted(b));
        var a = PassaryCoreBridge.UnlockSession(saved, Password, null).Summary!.SessionId;
        var c = PassaryCoreBridge.UnlockSession(saved, Password, null).Summary!.SessionId;
        // Only B is rekeyed, so A and C still hold the original master password.
        Ok(PassaryCoreBridge.RekeySession(b, Password, "changed on b", null));
        Ok(PassaryCoreBridge.AddItem(b, Login("Added on B", "b-1")));
        var remote = Persisted(b);

        // A, unchanged since it last synced, fast-forwards with no choices: B's password and item.
        var review = PassaryCoreBridge.ReviewSync(a, remote).Review!;
        // A credential wrap conflict is still reported for remote-ahead. With a null choice, A
        // takes the remote wrap, so the new password opens the accepted vault.
        Assert.Equal(("remote-ahead", true), (review.Relationship, review.CredentialWrapConflict));
        var accepted = PassaryCoreBridge.ResolveSync(a, remote, new Dictionary<string, string>(), null).Resolution!;
        Ok(PassaryCoreBridge.ConfirmPersisted(a, accepted.SaveToken));
        Assert.Equal((remote, remote, remote),
            (accepted.EncryptedVault, PassaryCoreBridge.ExportVault(a).VaultJson, PassaryCoreBridge.ExportVault(b).VaultJson));
        Assert.Equal("b-1", PassaryCoreBridge.ItemDetail(a, Find(a, "Added on B").Id).Item!.Password);
        Assert.True(PassaryCoreBridge.UnlockSession(Encoding.UTF8.GetBytes(accepted.EncryptedVault), "changed on b", null).Ok);

        // C, asked, keeps its own password and still takes the item.
        var kept = PassaryCoreBridge.ResolveSync(c, remote, new Dictionary<string, string>(), "local").Resolution!;
        Assert.True(PassaryCoreBridge.UnlockSession(Encoding.UTF8.GetBytes(kept.EncryptedVault), Password, null).Ok);
        Assert.Equal("b-1", PassaryCoreBridge.ItemDetail(c, Find(c, "Added on B").Id).Item!.Password);
    }

    [Fact]
    public void ADeviceEnrolledForDeviceUnlockOpensTheSavedVault()
    {
        var vault = NewVault();
        var saved = Saved(vault);
        // The enrollment bytes open this vault's saved document, and the last assertion shows they
        // fail on another vault's.
        var enrollment = PassaryCoreBridge.EnrollDeviceUnlock(vault).Enrollment!;
        var unlocked = PassaryCoreBridge.UnlockSessionWithDevice(saved, enrollment.Bytes);
        Ok(unlocked);
        Assert.Equal(enrollment.VaultId, unlocked.Summary!.VaultId);
        Assert.False(PassaryCoreBridge.UnlockSessionWithDevice(Saved(NewVault()), enrollment.Bytes).Ok);
    }

    [Fact]
    public void AnApprovedDeviceRequestUnlocksTheVaultUntilItsGrantIsRevoked()
    {
        var vault = NewVault();
        // No grant has been approved yet, so unlocking with the enrolled device fails.
        Assert.False(PassaryCoreBridge.UnlockSessionWithEnrolledDevice(Saved(vault)).Ok);
        // The request is made from the saved document; the open session looks it up by code and
        // must see the same fingerprint before approving.
        var request = PassaryCoreBridge.RequestDeviceEnrollment(Saved(vault)).EnrollmentRequest!;
        Assert.Equal(request.Fingerprint, PassaryCoreBridge.ReviewDeviceEnrollment(vault, request.Code).EnrollmentReview!.Fingerprint);
        Ok(PassaryCoreBridge.ApproveDeviceEnrollment(vault, request.Code));
        Ok(PassaryCoreBridge.UnlockSessionWithEnrolledDevice(Saved(vault)));

        var grant = Assert.Single(PassaryCoreBridge.DeviceGrants(vault).Devices!);
        Assert.Equal((request.DeviceId, "active", true), (grant.DeviceId, grant.Status, grant.IsCurrent));
        // After revocation, unlocking from a newly saved document fails.
        Ok(PassaryCoreBridge.RevokeDeviceGrant(vault, grant.DeviceId));
        Assert.False(PassaryCoreBridge.UnlockSessionWithEnrolledDevice(Saved(vault)).Ok);
    }

    [Fact]
    public void APasskeyIsHiddenBackedUpAndDeleted()
    {
        var vault = NewVault();
        Ok(PassaryCoreBridge.ImportBitwardenJson(vault, Bitwarden));
        var passkey = Assert.Single(PassaryCoreBridge.LifecyclePasskeys(vault).Passkeys!);
        // An imported passkey starts active and not backed up.
        Assert.Equal(("office.example.com", "alice", "active", false), (passkey.RpId, passkey.Username, passkey.State, passkey.BackupState));

        Ok(PassaryCoreBridge.SetPasskeyState(vault, passkey.ItemId, passkey.PasskeyId, "hidden"));
        // The backup is confirmed by the content hash of the current export, and it changes
        // BackupState apart from the hidden State.
        Ok(PassaryCoreBridge.ConfirmPasskeyBackup(vault, SelectedFolderSyncTransport.HashContent(PassaryCoreBridge.ExportVault(vault).VaultJson!)));
        var changed = PassaryCoreBridge.LifecyclePasskeys(vault).Passkeys!.Single();
        Assert.Equal(("hidden", true), (changed.State, changed.BackupState));
        Ok(PassaryCoreBridge.DeletePasskey(vault, passkey.ItemId, passkey.PasskeyId));
        Assert.Empty(PassaryCoreBridge.LifecyclePasskeys(vault).Passkeys!);
    }

    [Fact]
    public void AutofillOffersTheLoginsOfThePageOriginAndRevealsOnlyThose()
    {
        var vault = NewVault();
        Ok(PassaryCoreBridge.AddItem(vault, Login("Mail", "mail-secret", "https://mail.example.org")));
        Ok(PassaryCoreBridge.AddItem(vault, Login("Example", "example-secret", "https://example.org", "subdomains")));
        Ok(PassaryCoreBridge.AddItem(vault, Login("Other", "other-secret", "https://other.org")));
        // The page is identified by its URL and given to both AutofillCandidates and
        // RevealAutofillCredential.
        AutofillServiceIdentifier[] page = [new("url", "https://mail.example.org/login")];

        var candidates = PassaryCoreBridge.AutofillCandidates(vault, page).Items!.ToDictionary(candidate => candidate.Name);
        // Mail matches exactly and Example, set to subdomains, matches as parent domain; Other is
        // not offered.
        Assert.Equal(["Example", "Mail"], candidates.Keys.Order());
        Assert.Equal(("exact", "parent-domain", true), (candidates["Mail"].MatchType, candidates["Example"].MatchType, candidates["Mail"].CanFill));
        // The same host over http is still offered, but CanFill is false.
        Assert.False(PassaryCoreBridge.AutofillCandidates(vault, [new("url", "http://mail.example.org/")]).Items!.Single(c => c.Name == "Mail").CanFill);
        Assert.Equal("mail-secret", PassaryCoreBridge.RevealAutofillCredential(vault, candidates["Mail"].ItemId, page, "any").Item!.Password);
        // An item that does not match the page is refused even when asked for by id.
        Assert.False(PassaryCoreBridge.RevealAutofillCredential(vault, Find(vault, "Other").Id, page, "any").Ok);
    }
}
