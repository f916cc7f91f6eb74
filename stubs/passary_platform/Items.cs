// Part of the passary_platform stand-in (see Exports.cs): items, trash, history and attachments.
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;

namespace PassaryPlatform;

/// <summary>
/// Items are kept in the vault's "items" array as the item object the bridge sends, plus the
/// fields the engine owns: id, createdAt, updatedAt, lastUsedAt, deletedAt (null while active),
/// history (earlier versions, oldest first), attachments (with their bytes) and passwordHistory.
/// Fields the engine owns are never taken from a request.
/// </summary>
public static partial class Engine
{
    static readonly string[] EngineItemFields =
        ["id", "createdAt", "updatedAt", "lastUsedAt", "deletedAt", "history", "attachments", "passwordHistory"];

    [ModuleInitializer]
    internal static void RegisterItems()
    {
        Operations["item.create"] = CreateItem;
        Operations["item.update"] = UpdateItem;
        Operations["item.list"] = ListItems;
        Operations["item.reveal"] = payload => new JsonObject
        {
            ["item"] = Revealed(ItemById(Session(payload), RequiredString(payload, "itemId")))
        };
        Operations["item.trash"] = payload => EachItem(payload, item => item["deletedAt"] ??= Now());
        Operations["item.restore"] = payload => EachItem(payload, item => item["deletedAt"] = null);
        Operations["item.purge"] = PurgeItems;
        Operations["item.restoreVersion"] = RestoreVersion;
        Operations["item.clearHistory"] = payload => OneItem(payload, item => item["history"] = new JsonArray());
        Operations["item.setFavorite"] = payload =>
            EachItem(payload, item => item["favorite"] = OptionalBool(payload, "favorite"));
        Operations["item.markUsed"] = payload => OneItem(payload, item => item["lastUsedAt"] = Now());
        Operations["attachment.add"] = AddAttachment;
        Operations["attachment.read"] = payload => new JsonObject
        {
            ["bytesBase64"] = AttachmentById(ItemById(Session(payload), RequiredString(payload, "itemId")),
                RequiredString(payload, "attachmentId"))["bytesBase64"]?.DeepClone()
        };
        Operations["attachment.remove"] = payload => OneItem(payload, item =>
        {
            ListIn(item, "attachments").Remove(AttachmentById(item, RequiredString(payload, "attachmentId")));
            item["updatedAt"] = Now();
        });
    }

    /// <summary>The item with this id, active or trashed; an unknown id is refused.</summary>
    public static JsonObject ItemById(VaultSession session, string itemId) =>
        session.Items.OfType<JsonObject>().FirstOrDefault(item => OptionalString(item, "id") == itemId)
            ?? throw new EngineException("The item does not exist.");

    /// <summary>The strings of a request's array field; a missing array is refused.</summary>
    public static string[] StringList(JsonObject payload, string name) =>
        payload[name] is JsonArray values
            ? values.Select(value => value?.GetValue<string>() ?? "").ToArray()
            : throw new EngineException($"'{name}' is required.");

    /// <summary>The array field of an object, added empty when it is missing, for writing.</summary>
    public static JsonArray ListIn(JsonObject owner, string name) =>
        owner[name] as JsonArray ?? (JsonArray)(owner[name] = new JsonArray());

    /// <summary>The objects in an array field, for reading; a missing field or owner has none.</summary>
    public static IEnumerable<JsonObject> ObjectsIn(JsonObject? owner, string name) =>
        (owner?[name] as JsonArray)?.OfType<JsonObject>() ?? [];

    /// <summary>Marks the vault changed and answers with its summary, as every mutation does.</summary>
    public static JsonObject TouchedSummary(VaultSession session)
    {
        session.Touch();
        return new JsonObject { ["summary"] = Summary(session) };
    }

    /// <summary>The items a request names in itemIds; an unknown id is refused before anything changes.</summary>
    static List<JsonObject> ItemsNamed(VaultSession session, JsonObject payload) =>
        StringList(payload, "itemIds").Select(id => ItemById(session, id)).ToList();

    /// <summary>Applies a change to every item named in itemIds; all ids are checked first.</summary>
    static JsonNode EachItem(JsonObject payload, Action<JsonObject> change)
    {
        var session = Session(payload);
        foreach (var item in ItemsNamed(session, payload)) change(item);
        return TouchedSummary(session);
    }

    static JsonNode OneItem(JsonObject payload, Action<JsonObject> change)
    {
        var session = Session(payload);
        change(ItemById(session, RequiredString(payload, "itemId")));
        return TouchedSummary(session);
    }

    /// <summary>The item a request carries, without the fields the engine owns. A name is required.</summary>
    static JsonObject SentItem(JsonObject payload)
    {
        var item = (payload["item"] as JsonObject)?.DeepClone().AsObject() ?? throw new EngineException("'item' is required.");
        if (string.IsNullOrWhiteSpace(OptionalString(item, "name"))) throw new EngineException("An item needs a name.");
        foreach (var field in EngineItemFields) item.Remove(field);
        return item;
    }

    static JsonNode CreateItem(JsonObject payload)
    {
        var session = Session(payload);
        StoredItems.Add(session, SentItem(payload));
        return TouchedSummary(session);
    }

    static JsonNode UpdateItem(JsonObject payload)
    {
        var session = Session(payload);
        Replace(session, ItemById(session, RequiredString(payload, "itemId")), SentItem(payload), "edited");
        return TouchedSummary(session);
    }

    /// <summary>An earlier version of a record, as its history keeps it.</summary>
    static JsonObject HistoryVersion(JsonObject record, string reason)
    {
        var version = new JsonObject
        {
            ["id"] = Guid.NewGuid().ToString(),
            ["capturedAt"] = Now(),
            ["reason"] = reason,
            ["item"] = Revealed(record)
        };
        version["item"]!.AsObject().Remove("history");
        return version;
    }

    /// <summary>
    /// Puts next in current's place. The engine's fields carry over, current becomes the newest
    /// version in history, and a password that changes goes into passwordHistory.
    /// </summary>
    static void Replace(VaultSession session, JsonObject current, JsonObject next, string reason)
    {
        var version = HistoryVersion(current, reason);
        foreach (var field in EngineItemFields)
            if (current.TryGetPropertyValue(field, out var value)) next[field] = value?.DeepClone();
        next["updatedAt"] = Now();
        ListIn(next, "history").Add((JsonNode)version);
        var oldPassword = OptionalString(current, "password");
        if (!string.IsNullOrEmpty(oldPassword) && oldPassword != OptionalString(next, "password"))
            ListIn(next, "passwordHistory").Add((JsonNode)new JsonObject { ["password"] = oldPassword, ["changedAt"] = Now() });
        session.Items[session.Items.IndexOf(current)] = next;
    }

    static JsonNode RestoreVersion(JsonObject payload)
    {
        var session = Session(payload);
        var current = ItemById(session, RequiredString(payload, "itemId"));
        var versionId = RequiredString(payload, "versionId");
        var version = ObjectsIn(current, "history")
            .FirstOrDefault(entry => OptionalString(entry, "id") == versionId)
            ?? throw new EngineException("The item version does not exist.");
        Replace(session, current, version["item"]!.DeepClone().AsObject(), "before-restore");
        return TouchedSummary(session);
    }

    /// <summary>Only items in the trash can be purged; purging removes them for good.</summary>
    static JsonNode PurgeItems(JsonObject payload)
    {
        var session = Session(payload);
        var items = ItemsNamed(session, payload);
        if (items.Any(item => item["deletedAt"] is null)) throw new EngineException("Only items in the trash can be purged.");
        return Purge(session, items);
    }

    /// <summary>
    /// Removes items for good, and with them all they hold: history, password history, attachments
    /// and passkeys. item.purge and trash retention both purge through here.
    /// </summary>
    static JsonNode Purge(VaultSession session, List<JsonObject> items)
    {
        foreach (var item in items) session.Items.Remove(item);
        return TouchedSummary(session);
    }

    /// <summary>A copy of the item as it is shown: attachments without their bytes.</summary>
    static JsonObject Revealed(JsonObject item)
    {
        var copy = item.DeepClone().AsObject();
        foreach (var attachment in ObjectsIn(copy, "attachments")) attachment.Remove("bytesBase64");
        return copy;
    }

    static JsonNode AddAttachment(JsonObject payload)
    {
        var session = Session(payload);
        var item = ItemById(session, RequiredString(payload, "itemId"));
        var bytesBase64 = OptionalString(payload, "bytesBase64") ?? "";
        ListIn(item, "attachments").Add((JsonNode)new JsonObject
        {
            ["id"] = Guid.NewGuid().ToString(),
            ["name"] = RequiredString(payload, "name"),
            ["mimeType"] = OptionalString(payload, "mimeType"),
            ["size"] = Convert.FromBase64String(bytesBase64).Length,
            ["createdAt"] = Now(),
            ["bytesBase64"] = bytesBase64
        });
        item["updatedAt"] = Now();
        return TouchedSummary(session);
    }

    static JsonObject AttachmentById(JsonObject item, string attachmentId) =>
        ObjectsIn(item, "attachments").FirstOrDefault(value => OptionalString(value, "id") == attachmentId)
            ?? throw new EngineException("The attachment does not exist.");

    /// <summary>
    /// Summaries of the items in scope (active, trash or all), in stored order. A query keeps the
    /// items where every word of it appears in the name, username, URLs, notes, tags or visible
    /// custom fields, ignoring case. A trashed item's purgeAfter is when trash retention purges it.
    /// </summary>
    static JsonNode ListItems(JsonObject payload)
    {
        var session = Session(payload);
        var scope = OptionalString(payload, "scope") ?? "active";
        Func<JsonObject, bool> inScope = scope switch
        {
            "active" => item => item["deletedAt"] is null,
            "trash" => item => item["deletedAt"] is not null,
            "all" => _ => true,
            _ => throw new EngineException($"Unknown item scope '{scope}'.")
        };
        var words = (OptionalString(payload, "query") ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var retentionDays = TrashRetentionDays(session);
        return new JsonObject
        {
            ["items"] = new JsonArray(session.Items.OfType<JsonObject>().Where(inScope)
                .Where(item => words.Length == 0 || Matches(item, words))
                .Select(item => (JsonNode)ItemListEntry(item, retentionDays)).ToArray())
        };
    }

    static bool Matches(JsonObject item, string[] words)
    {
        var fields = new[] { "name", "username", "url", "notes" }.Select(field => OptionalString(item, field))
            .Concat(ObjectsIn(item, "urls").Select(url => OptionalString(url, "url")))
            .Concat(ItemTags(item))
            .Concat(VisibleCustomFields(item).SelectMany(field => new[] { OptionalString(field, "label"), OptionalString(field, "value") }));
        var text = string.Join("\n", fields.Where(value => value is not null));
        return words.All(word => text.Contains(word, StringComparison.OrdinalIgnoreCase));
    }

    public static string[] ItemTags(JsonObject item) =>
        (item["tags"] as JsonArray)?.Select(tag => tag?.GetValue<string>() ?? "").ToArray() ?? [];

    /// <summary>Whether the item has a one-time code: a primary totp or any in totps.</summary>
    public static bool HasTotp(JsonObject item) => item["totp"] is JsonObject || item["totps"] is JsonArray { Count: > 0 };

    static IEnumerable<JsonObject> VisibleCustomFields(JsonObject item) =>
        ObjectsIn(item, "customFields").Where(field => OptionalString(field, "type") != "concealed");

    static JsonObject ItemListEntry(JsonObject item, int retentionDays)
    {
        var password = OptionalString(item, "password") ?? "";
        return new JsonObject
        {
            ["id"] = OptionalString(item, "id"),
            ["name"] = OptionalString(item, "name"),
            ["type"] = OptionalString(item, "type"),
            ["username"] = OptionalString(item, "username"),
            ["primaryUrl"] = NonEmpty(OptionalString(item, "url"))
                ?? ObjectsIn(item, "urls").Select(url => OptionalString(url, "url")).FirstOrDefault(),
            ["tags"] = item["tags"]?.DeepClone(),
            ["folderId"] = item["folderId"]?.DeepClone(),
            ["favorite"] = OptionalBool(item, "favorite"),
            ["hasPassword"] = password.Length > 0,
            ["passwordLength"] = password.Length,
            ["passwordStrengthLabel"] = password.Length > 0 ? StrengthLabel(password) : null,
            ["hasTotp"] = HasTotp(item),
            ["createdAt"] = OptionalString(item, "createdAt"),
            ["updatedAt"] = OptionalString(item, "updatedAt"),
            ["lastUsedAt"] = OptionalString(item, "lastUsedAt"),
            ["expiresAt"] = OptionalString(item, "expiresAt"),
            ["deletedAt"] = OptionalString(item, "deletedAt"),
            ["purgeAfter"] = PurgeAfter(item, retentionDays)?.ToString("O"),
            ["historyCount"] = ObjectsIn(item, "history").Count(),
            ["collectionPreview"] = CollectionPreview(item)
        };
    }

    static string? NonEmpty(string? value) => string.IsNullOrWhiteSpace(value) ? null : value;

    /// <summary>
    /// The password's length times log2 of its character pool, in whole bits: 26 for ASCII
    /// lowercase, 26 for uppercase, 10 for digits and 33 for any other character it uses.
    /// </summary>
    public static int PasswordBits(string password)
    {
        var pool = (password.Any(char.IsAsciiLetterLower) ? 26 : 0) + (password.Any(char.IsAsciiLetterUpper) ? 26 : 0)
            + (password.Any(char.IsAsciiDigit) ? 10 : 0) + (password.Any(character => !char.IsAsciiLetterOrDigit(character)) ? 33 : 0);
        return (int)(password.Length * Math.Log2(pool));
    }

    /// <summary>
    /// The password's bits on the generator's scale: 100 bits and more is Very strong, then Strong
    /// from 70, Good from 50, Fair from 36, else Weak.
    /// </summary>
    static string StrengthLabel(string password) => PasswordBits(password) switch
    {
        >= 100 => "Very strong",
        >= 70 => "Strong",
        >= 50 => "Good",
        >= 36 => "Fair",
        _ => "Weak"
    };

    /// <summary>
    /// What a collection row shows of an item's type block, notes and custom fields. Card numbers
    /// and keys show their last four characters only; concealed custom fields show no value.
    /// </summary>
    static JsonObject CollectionPreview(JsonObject item)
    {
        string? Field(string block, string name) => NonEmpty((item[block] as JsonObject)?[name] is JsonValue value
            && value.TryGetValue<string>(out var text) ? text : null);
        string? LastFour(string block, string name) =>
            Field(block, name) is { } text && new string(text.Where(char.IsLetterOrDigit).ToArray()) is { Length: > 0 } compact
                ? compact[Math.Max(0, compact.Length - 4)..] : null;
        string? Joined(string separator, string block, params string[] names) =>
            NonEmpty(string.Join(separator, names.Select(name => Field(block, name)).Where(value => value is not null)));
        var notes = NonEmpty(OptionalString(item, "notes"))?.Trim();
        var customFields = ObjectsIn(item, "customFields").ToList();
        return new JsonObject
        {
            ["noteExcerpt"] = notes is null ? null : notes.Length <= 160 ? notes : notes[..157] + "...",
            ["cardholderName"] = Field("paymentCard", "cardholderName"),
            ["cardBrand"] = Field("paymentCard", "brand"),
            ["cardLastFour"] = LastFour("paymentCard", "number"),
            ["cardExpiryMonth"] = Field("paymentCard", "expiryMonth"),
            ["cardExpiryYear"] = Field("paymentCard", "expiryYear"),
            ["identityName"] = Joined(" ", "identity", "firstName", "middleName", "lastName"),
            ["identityCompany"] = Field("identity", "company"),
            ["identityContact"] = Field("identity", "email") ?? Field("identity", "phone"),
            ["identityLocation"] = Joined(", ", "identity", "city", "state", "country"),
            ["licenseProduct"] = Field("softwareLicense", "product"),
            ["licenseVersion"] = Field("softwareLicense", "version"),
            ["licenseLicensedTo"] = Field("softwareLicense", "licensedTo"),
            ["licenseLastFour"] = LastFour("softwareLicense", "licenseKey"),
            ["apiService"] = Field("apiCredential", "service"),
            ["apiEnvironment"] = Field("apiCredential", "environment"),
            ["apiEndpoint"] = Field("apiCredential", "endpoint"),
            ["apiKeyLastFour"] = LastFour("apiCredential", "apiKey"),
            ["sshUsername"] = Field("sshKey", "username"),
            ["sshHostname"] = Field("sshKey", "hostname"),
            ["sshPort"] = (item["sshKey"] as JsonObject)?["port"]?.DeepClone(),
            ["sshFingerprint"] = Field("sshKey", "fingerprint"),
            ["sshHasPrivateKey"] = Field("sshKey", "privateKey") is not null,
            ["wifiSsid"] = Field("wifi", "ssid"),
            ["wifiSecurity"] = Field("wifi", "security"),
            ["wifiHidden"] = item["wifi"] is JsonObject wifi && OptionalBool(wifi, "hidden"),
            ["customFields"] = new JsonArray(customFields.Select(field => (JsonNode)new JsonObject
            {
                ["label"] = OptionalString(field, "label"),
                ["displayValue"] = OptionalString(field, "type") == "concealed" ? "" : OptionalString(field, "value"),
                ["concealed"] = OptionalString(field, "type") == "concealed"
            }).ToArray()),
            ["customFieldCount"] = customFields.Count
        };
    }
}
