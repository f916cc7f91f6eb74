/*
 * Tests drive the core bridge the way the window calls it. Each test opens its own empty session
 * with NewVault and adds items built by Input. It then reads those items back through summaries
 * and details, looking them up by name. The assertions check what the core keeps across edits,
 * deletes and undo: versions, password history, attachments, folders, tags, trash and search.
 */
namespace WelleZo.Tests;

/// <summary>Items, trash, history, attachments, folders and tags, through the bridge as the window calls it.</summary>
public class ItemTests
{
    /// <summary>
    /// Creates an empty session with a fixed passphrase and no second argument, failing the test
    /// with the core's error text if it is refused. The returned session id is the vault handle
    /// every later bridge call takes.
    /// </summary>
    static ulong NewVault()
    {
        var created = PassaryCoreBridge.CreateEmptySession("correct horse battery", null);
        Assert.True(created.Ok, created.Error);
        return created.Summary!.SessionId;
    }

    static ItemEditInput Input(string name, string type = "login", string? password = null,
        string[]? typeLines = null, string[]? tags = null) =>
        new(null!, name, type, name.ToLowerInvariant() + "@example.org", password!,
            "https://" + name.ToLowerInvariant() + ".example.org", "exact-host", [], ["visible | Account = 42"],
            typeLines ?? [], "notes of " + name, tags ?? [], null!, false, "", [], false, null!, null!, []);

    /// <summary>
    /// Passes the core's error text as the assertion message, so a refused call reports why it
    /// failed.
    /// </summary>
    static void Ok<T>(CoreEnvelope<T> envelope) => Assert.True(envelope.Ok, envelope.Error);

    /// <summary>
    /// Single throws unless exactly one summary has the name, so each test keeps item names unique
    /// within its vault.
    /// </summary>
    static ItemSummary Find(ulong vault, string name) =>
        PassaryCoreBridge.AllItemSummaries(vault).Items!.Single(item => item.Name == name);

    static ItemDetail Detail(ulong vault, string name) =>
        PassaryCoreBridge.ItemDetail(vault, Find(vault, name).Id).Item!;

    [Fact]
    public void ALoginAndAPaymentCardAreAddedAndReadBack()
    {
        var vault = NewVault();
        Ok(PassaryCoreBridge.AddItem(vault, Input("Mail", password: "Tr0ub4dor&3-horse-staple")));
        // Card details go in as "Label = value" lines, which the core parses into the card
        // preview.
        var added = PassaryCoreBridge.AddItem(vault, Input("Visa", "payment-card", typeLines:
            ["Cardholder name = A. Person", "Number = 4111 1111 1111 1234", "Expiry year = 2031", "Security code = 123"]));
        Ok(added);
        Assert.Equal(2, added.Summary!.Items);
        // A whitespace-only name is refused.
        Assert.False(PassaryCoreBridge.AddItem(vault, Input("  ")).Ok);

        var mail = Find(vault, "Mail");
        // PasswordLength counts characters: "Tr0ub4dor&3-horse-staple" is 11 + 6 + 7 = 24.
        Assert.Equal(("https://mail.example.org", true, 24), (mail.Url, mail.HasPassword, mail.PasswordLength));
        var card = Find(vault, "Visa");
        Assert.Equal(("1234", "2031", "A. Person"), (card.Preview.CardLastFour, card.Preview.CardExpiryYear, card.Preview.CardholderName));
        var detail = Detail(vault, "Mail");
        Assert.Equal(("Tr0ub4dor&3-horse-staple", "mail@example.org"), (detail.Password, detail.Username));
        Assert.Equal(["visible | Account = 42"], detail.CustomFieldLines);
        // The label comes back with the core's own casing, "Security code" read as "Security
        // Code".
        Assert.Contains("Security Code = 123", Detail(vault, "Visa").TypeFieldLines);

        // A generic item saved again with the lines its details show keeps its own keys.
        Ok(PassaryCoreBridge.AddItem(vault, Input("Token", "generic", typeLines: ["apiToken = t-1"])));
        // The stored key apiToken is shown as "Api Token". Saving those displayed lines again must
        // leave exactly one line with that label, not a second key.
        var token = Detail(vault, "Token");
        Ok(PassaryCoreBridge.UpdateItem(vault, token.Id, Input("Token", "generic", typeLines: token.TypeFieldLines)));
        Assert.Equal(["Api Token = t-1"], Detail(vault, "Token").TypeFieldLines);
    }

    [Fact]
    public void EditorRowsKeepTheirMatchModesFieldTypesAndTypedAdvancedPatterns()
    {
        var vault = NewVault();
        // Builds one editor row with its position, URL and match mode.
        VaultUrlEditorItem Rule(int position, string url, string mode) => new(position: position) { Url = url, MatchMode = mode };
        var advanced = Rule(1, "https://mail.example.org/account/", "advanced");
        advanced.AdvancedMatchType = "url-prefix";
        // The with expression replaces only the Urls and CustomFields of the record that Input
        // builds.
        Ok(PassaryCoreBridge.AddItem(vault, Input("Mail") with
        {
            Urls = [Rule(0, "https://mail.example.org", "base-domain"), advanced],
            CustomFields = [new(label: "PIN", value: "1234", type: "concealed"), new(label: "Email", value: "me@example.org", type: "autofill", autofillName: "email")]
        }));

        var detail = Detail(vault, "Mail");
        Assert.Equal([("base-domain", "https://mail.example.org"), ("advanced", "https://mail.example.org/account/")],
            detail.Urls.Select(url => (url.MatchMode, url.MatchPatternDisplay)));
        // A field given no autofill name reads back with an empty string rather than null.
        Assert.Equal([("concealed", "1234", ""), ("autofill", "me@example.org", "email")],
            detail.CustomFields.Select(field => (field.Type, field.Value, field.AutofillName)));
        // The URL typed on, key by key: the prefix saved for it stays as it is.
        foreach (var character in "login") detail.Urls[1].Url += character;
        Ok(PassaryCoreBridge.UpdateItem(vault, detail.Id, Input("Mail") with { Urls = detail.Urls, CustomFields = detail.CustomFields }));
        var rule = Detail(vault, "Mail").Urls[1];
        Assert.Equal(("url-prefix", "https://mail.example.org/account/", "https://mail.example.org/account/login"),
            (rule.AdvancedMatchType, rule.AdvancedPattern, rule.Url));
    }

    [Fact]
    public void AnEditKeepsThePreviousVersionWhichCanBeRestored()
    {
        var vault = NewVault();
        Ok(PassaryCoreBridge.AddItem(vault, Input("Mail", password: "first-password-1")));
        Ok(PassaryCoreBridge.UpdateItem(vault, Find(vault, "Mail").Id, Input("Mail", password: "first-password-1") with { Notes = "changed" }));
        // Saving with only the notes changed records one version whose ChangedFields lists just
        // "notes".
        Assert.Equal(["notes"], Assert.Single(Detail(vault, "Mail").Versions).ChangedFields);
        Ok(PassaryCoreBridge.UpdateItem(vault, Find(vault, "Mail").Id, Input("Mail", password: "second-password-2")));

        var detail = Detail(vault, "Mail");
        Assert.Equal("second-password-2", detail.Password);
        Assert.Equal("first-password-1", Assert.Single(detail.PasswordHistory).Password);
        // After two edits there are two versions, and the first one only lists "notes". So
        // Versions[0] containing "password" shows that the newest version comes first.
        var version = detail.Versions[0];
        Assert.Contains("password", version.ChangedFields);

        Ok(PassaryCoreBridge.RestoreItemVersion(vault, detail.Id, version.Id));
        detail = Detail(vault, "Mail");
        // Restoring records a version of its own, so two versions become three.
        Assert.Equal(("first-password-1", 3), (detail.Password, detail.Versions.Length));
        Ok(PassaryCoreBridge.ClearItemHistory(vault, detail.Id));
        Assert.Empty(Detail(vault, "Mail").Versions);
        // Clearing history empties Versions and also resets the summary's HistoryCount.
        Assert.Equal(0, Find(vault, "Mail").HistoryCount);
    }

    [Fact]
    public void TrashKeepsItemsUntilTheyArePurged()
    {
        var vault = NewVault();
        Ok(PassaryCoreBridge.AddItem(vault, Input("Mail")));
        Ok(PassaryCoreBridge.AddItem(vault, Input("Bank")));
        var mail = Find(vault, "Mail").Id;
        var bank = Find(vault, "Bank").Id;

        // A deleted item moves to the trash and is no longer counted in the summary, so 2 items
        // become 1.
        Assert.Equal(1, PassaryCoreBridge.DeleteItem(vault, mail).Summary!.Items);
        Assert.Equal("Bank", Assert.Single(PassaryCoreBridge.ItemSummaries(vault).Items!).Name);
        var trashed = Assert.Single(PassaryCoreBridge.TrashItemSummaries(vault).Items!);
        // The purge date is exactly 30 days after the deletion time.
        Assert.Equal(DateTimeOffset.Parse(trashed.DeletedAt!).AddDays(30), DateTimeOffset.Parse(trashed.PurgeAfter!));
        // Purging is refused for an item that is not in the trash.
        Assert.False(PassaryCoreBridge.PurgeItems(vault, [bank]).Ok);

        Ok(PassaryCoreBridge.RestoreItems(vault, [mail]));
        Assert.Equal(2, PassaryCoreBridge.ItemSummaries(vault).Items!.Length);
        Ok(PassaryCoreBridge.BulkDeleteItems(vault, [mail, bank]));
        // Both items must be trashed first; after the purge they are gone from all summaries and
        // their detail can no longer be read.
        Ok(PassaryCoreBridge.PurgeItems(vault, [mail, bank]));
        Assert.Empty(PassaryCoreBridge.AllItemSummaries(vault).Items!);
        Assert.False(PassaryCoreBridge.ItemDetail(vault, mail).Ok);
    }

    [Fact]
    public void AnAttachmentIsReadBackUntilRemovedAndSurvivesAnEdit()
    {
        var vault = NewVault();
        Ok(PassaryCoreBridge.AddItem(vault, Input("Server")));
        var server = Find(vault, "Server").Id;
        // The bytes include 0, 255 and 128, so the round trip must keep raw bytes unchanged.
        byte[] bytes = [0, 1, 2, 255, 128];
        Ok(PassaryCoreBridge.AddAttachment(vault, server, "key.bin", "application/octet-stream", bytes));
        // The update rebuilds the item from a fresh input, yet the attachment must still be there
        // afterwards.
        Ok(PassaryCoreBridge.UpdateItem(vault, server, Input("Server", password: "changed")));

        var attachment = Assert.Single(Detail(vault, "Server").Attachments);
        Assert.Equal(("key.bin", 5L), (attachment.Name, attachment.Size));
        Assert.Equal(bytes, PassaryCoreBridge.ReadAttachment(vault, server, attachment.Id).Attachment);
        Ok(PassaryCoreBridge.RemoveAttachment(vault, server, attachment.Id));
        Assert.Empty(Detail(vault, "Server").Attachments);
        Assert.False(PassaryCoreBridge.ReadAttachment(vault, server, attachment.Id).Ok);
    }

    [Fact]
    public void FoldersNestTakeItemsAndADeletedFolderHandsItsContentsOn()
    {
        var vault = NewVault();
        // Folders are looked up by name on every call, so ids and parents are always read fresh
        // after each change.
        FolderSummary Folder(string name) => PassaryCoreBridge.FolderSummaries(vault).Folders!.Single(folder => folder.Name == name);
        Ok(PassaryCoreBridge.AddFolder(vault, new FolderEditInput(null!, "Work", null!)));
        Ok(PassaryCoreBridge.AddFolder(vault, new FolderEditInput(null!, "Clients", Folder("Work").Id)));
        Assert.Equal(Folder("Work").Id, Folder("Clients").ParentId);
        // Putting Work under its own child Clients would make a cycle, and the core refuses it.
        Assert.False(PassaryCoreBridge.UpdateFolder(vault, Folder("Work").Id, new FolderEditInput(null!, "Work", Folder("Clients").Id)).Ok);

        Ok(PassaryCoreBridge.AddItem(vault, Input("Portal")));
        Ok(PassaryCoreBridge.BulkMoveItems(vault, [Find(vault, "Portal").Id], Folder("Clients").Id));
        Assert.Equal(Folder("Clients").Id, Find(vault, "Portal").FolderId);
        Ok(PassaryCoreBridge.AddFolder(vault, new FolderEditInput(null!, "Archive", null!)));
        // Merging moves Portal from Clients into Archive. Both folders still exist afterwards,
        // since the next lines merge back into Clients and then delete Archive.
        Ok(PassaryCoreBridge.MergeFolders(vault, Folder("Clients").Id, Folder("Archive").Id));
        Assert.Equal(Folder("Archive").Id, Find(vault, "Portal").FolderId);
        Ok(PassaryCoreBridge.MergeFolders(vault, Folder("Archive").Id, Folder("Clients").Id));
        Ok(PassaryCoreBridge.DeleteFolder(vault, Folder("Archive").Id));

        Ok(PassaryCoreBridge.DeleteFolder(vault, Folder("Work").Id));
        // Deleting a parent lifts its child folder to the top level instead of removing it.
        Assert.Null(Folder("Clients").ParentId);
        Ok(PassaryCoreBridge.DeleteFolder(vault, Folder("Clients").Id));
        Assert.Empty(PassaryCoreBridge.FolderSummaries(vault).Folders!);
        // Deleting the last folder leaves Portal without a folder rather than deleting it.
        Assert.Null(Find(vault, "Portal").FolderId);
    }

    [Fact]
    public void TagsAreRenamedMergedDeletedAndTheLastActionUndone()
    {
        var vault = NewVault();
        Ok(PassaryCoreBridge.AddItem(vault, Input("Mail", tags: ["home", "web"])));
        Ok(PassaryCoreBridge.AddItem(vault, Input("Desk", tags: ["work"])));
        // Helpers re-read tags and tag summaries after each action; Tag returns null once a tag no
        // longer exists.
        string[] Tags(string name) => Find(vault, name).Tags;
        TagSummary? Tag(string name) => PassaryCoreBridge.TagSummaries(vault).Tags!.SingleOrDefault(tag => tag.Name == name);

        // Trailing spaces in tag names are trimmed, so "web " is renamed to "internet".
        Ok(PassaryCoreBridge.RenameTag(vault, "web ", "internet "));
        Ok(PassaryCoreBridge.UpdateTagMetadata(vault, "internet", new TagMetadataInput(false, "globe", ["www"])));
        Assert.Equal(["home", "internet"], Tags("Mail"));
        Assert.Equal("globe", Tag("internet")!.Icon);
        Assert.Equal(["www"], Tag("internet")!.Aliases);

        // Merging home and work into personal gives it both items, Mail and Desk, so its count is
        // 2.
        Ok(PassaryCoreBridge.MergeTags(vault, ["home", "work "], "personal "));
        Assert.Equal(2, Tag("personal")!.ItemCount);
        // On Mail, personal takes the position home had, ahead of internet.
        Assert.Equal(["personal", "internet"], Tags("Mail"));
        // A single undo reverses the whole merge on both items.
        Ok(PassaryCoreBridge.UndoTagAction(vault));
        Assert.Equal(["home", "internet"], Tags("Mail"));
        Assert.Equal(["work"], Tags("Desk"));

        Ok(PassaryCoreBridge.DeleteTag(vault, "internet "));
        Assert.Null(Tag("internet"));
        Ok(PassaryCoreBridge.UndoTagAction(vault));
        // Undoing a delete brings back the tag's icon and its one item.
        Assert.Equal(("globe", 1), (Tag("internet")!.Icon, Tag("internet")!.ItemCount));

        Ok(PassaryCoreBridge.BulkAddTags(vault, [Find(vault, "Desk").Id], ["office"]));
        Ok(PassaryCoreBridge.BulkRemoveTag(vault, [Find(vault, "Desk").Id], "work "));
        // Adding office and removing "work " (trimmed to work) leaves Desk with only office.
        Assert.Equal(["office"], Tags("Desk"));
    }

    [Fact]
    public void SearchCoversTheTrashAndFavouritesAndUseAreMarked()
    {
        var vault = NewVault();
        Ok(PassaryCoreBridge.AddItem(vault, Input("Mail", tags: ["inbox"])));
        Ok(PassaryCoreBridge.AddItem(vault, Input("Bank")));
        var mail = Find(vault, "Mail").Id;
        var bank = Find(vault, "Bank").Id;
        Ok(PassaryCoreBridge.DeleteItem(vault, bank));

        // Search ignores case and requires every term to match. "INBOX" matches Mail only through
        // its tag, and "mail@example" matches its username.
        Assert.Equal([mail], PassaryCoreBridge.SearchItemIds(vault, "INBOX mail@example").Items);
        // Trashed items are searched too: Bank is found by its URL while it sits in the trash.
        Assert.Equal([bank], PassaryCoreBridge.SearchItemIds(vault, "bank.example.org").Items);
        // Each item matches only one of the two terms, so nothing is returned.
        Assert.Empty(PassaryCoreBridge.SearchItemIds(vault, "mail bank").Items!);

        Ok(PassaryCoreBridge.BulkMarkFavorite(vault, [mail], true));
        Ok(PassaryCoreBridge.MarkItemUsed(vault, mail));
        var summary = Find(vault, "Mail");
        Assert.True(summary.Favorite);
        // Marking an item used sets its last-used time on the summary.
        Assert.NotNull(summary.LastUsedAt);
    }
}
