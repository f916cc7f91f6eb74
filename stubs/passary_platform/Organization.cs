// Part of the passary_platform stand-in (see Exports.cs): folders and tags.
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;

namespace PassaryPlatform;

/// <summary>
/// Folders are kept in the vault's "folders" array as {id, name, parentId, icon, createdAt,
/// updatedAt}; a null parentId is the root. Tags live on the items (their "tags" array); the
/// vault's "tags" array holds the metadata of tags that have some: {id, name, createdAt, icon,
/// deprecated, aliases}. Each action that changes the tags of items can be undone, newest first,
/// until the session is locked.
/// </summary>
public static partial class Engine
{
    static readonly ConditionalWeakTable<VaultSession, Stack<JsonObject>> TagUndo = new();

    [ModuleInitializer]
    internal static void RegisterOrganization()
    {
        Operations["organization.list"] = ListOrganization;
        Operations["folder.create"] = CreateFolder;
        Operations["folder.update"] = UpdateFolder;
        Operations["folder.delete"] = DeleteFolder;
        Operations["folder.moveItems"] = payload =>
        {
            var folderId = NonEmpty(OptionalString(payload, "folderId"));
            if (folderId is not null) FolderById(Session(payload), folderId);
            return EachItem(payload, item => item["folderId"] = folderId);
        };
        Operations["tag.create"] = payload => ChangeTag(payload, (session, tag) => TagEntry(session, tag));
        Operations["tag.updateMetadata"] = payload => ChangeTag(payload, (session, tag) =>
        {
            var entry = TagEntry(session, tag);
            entry["deprecated"] = OptionalBool(payload, "deprecated");
            entry["icon"] = OptionalString(payload, "icon");
            entry["aliases"] = payload["aliases"]?.DeepClone() ?? new JsonArray();
        });
        Operations["tag.rename"] = payload =>
            MergeTags(Session(payload), [RequiredString(payload, "oldTag")], RequiredString(payload, "newTag"));
        Operations["tag.merge"] = payload =>
            MergeTags(Session(payload), StringList(payload, "sources"), RequiredString(payload, "target"));
        Operations["tag.delete"] = payload => ChangeTag(payload, (session, tag) =>
        {
            Retag(session, session.Items.OfType<JsonObject>(), tags => tags.Where(value => value != tag));
            session.Array("tags").Remove(TagMetadata(session, tag));
        });
        Operations["tag.addToItems"] = payload =>
        {
            var session = Session(payload);
            var tags = StringList(payload, "tags");
            Retag(session, ItemsNamed(session, payload), current => current.Concat(tags));
            return TouchedSummary(session);
        };
        Operations["tag.removeFromItems"] = payload => ChangeTag(payload, (session, tag) =>
            Retag(session, ItemsNamed(session, payload), tags => tags.Where(value => value != tag)));
        Operations["tag.undoLast"] = UndoTagAction;
    }

    static JsonNode ListOrganization(JsonObject payload)
    {
        var session = Session(payload);
        var counts = StoredItems.Active(session).SelectMany(item => ItemTags(item).Distinct()).CountBy(tag => tag).ToDictionary();
        var names = counts.Keys.Concat(session.Array("tags").OfType<JsonObject>().Select(entry => OptionalString(entry, "name") ?? ""))
            .Distinct().Order(StringComparer.OrdinalIgnoreCase);
        return new JsonObject
        {
            ["organization"] = new JsonObject
            {
                ["folders"] = session.Folders.DeepClone(),
                ["tags"] = new JsonArray(names.Select(name => (JsonNode)new JsonObject
                {
                    ["name"] = name,
                    ["itemCount"] = counts.GetValueOrDefault(name),
                    ["metadata"] = TagMetadata(session, name)?.DeepClone()
                }).ToArray())
            }
        };
    }

    static JsonObject FolderById(VaultSession session, string folderId) =>
        session.Folders.OfType<JsonObject>().FirstOrDefault(folder => OptionalString(folder, "id") == folderId)
            ?? throw new EngineException("The folder does not exist.");

    /// <summary>
    /// The parentId of a request: blank is the root, otherwise an existing folder that is neither
    /// the folder itself nor one inside it.
    /// </summary>
    static string? ParentFor(VaultSession session, JsonObject payload, string? folderId)
    {
        var parentId = NonEmpty(OptionalString(payload, "parentId"));
        for (var ancestor = parentId; ancestor is not null; ancestor = OptionalString(FolderById(session, ancestor), "parentId"))
            if (ancestor == folderId) throw new EngineException("A folder cannot be placed inside itself.");
        return parentId;
    }

    static string FolderName(JsonObject payload) =>
        NonEmpty(OptionalString(payload, "name"))?.Trim() ?? throw new EngineException("A folder needs a name.");

    static JsonNode CreateFolder(JsonObject payload)
    {
        var session = Session(payload);
        AddFolder(session, FolderName(payload), ParentFor(session, payload, null), OptionalString(payload, "icon"));
        return TouchedSummary(session);
    }

    /// <summary>Adds a folder to the vault's folders and returns it.</summary>
    public static JsonObject AddFolder(VaultSession session, string name, string? parentId, string? icon)
    {
        var now = Now();
        var folder = new JsonObject
        {
            ["id"] = Guid.NewGuid().ToString(),
            ["name"] = name,
            ["parentId"] = parentId,
            ["icon"] = icon,
            ["createdAt"] = now,
            ["updatedAt"] = now
        };
        session.Folders.Add((JsonNode)folder);
        return folder;
    }

    static JsonNode UpdateFolder(JsonObject payload)
    {
        var session = Session(payload);
        var folderId = RequiredString(payload, "folderId");
        var folder = FolderById(session, folderId);
        folder["name"] = FolderName(payload);
        folder["parentId"] = ParentFor(session, payload, folderId);
        folder["icon"] = OptionalString(payload, "icon");
        folder["updatedAt"] = Now();
        return TouchedSummary(session);
    }

    /// <summary>
    /// Deletes one folder: the folders inside it move up to its parent and its items, trashed ones
    /// too, move to the root.
    /// </summary>
    static JsonNode DeleteFolder(JsonObject payload)
    {
        var session = Session(payload);
        var folderId = RequiredString(payload, "folderId");
        var folder = FolderById(session, folderId);
        foreach (var child in session.Folders.OfType<JsonObject>().Where(value => OptionalString(value, "parentId") == folderId))
            child["parentId"] = folder["parentId"]?.DeepClone();
        foreach (var item in session.Items.OfType<JsonObject>().Where(value => OptionalString(value, "folderId") == folderId))
            item["folderId"] = null;
        session.Folders.Remove(folder);
        return TouchedSummary(session);
    }

    /// <summary>Runs a change on the tag a request names, trimmed, and answers with the summary.</summary>
    static JsonNode ChangeTag(JsonObject payload, Action<VaultSession, string> change)
    {
        var session = Session(payload);
        change(session, RequiredString(payload, "tag").Trim());
        return TouchedSummary(session);
    }

    static JsonObject? TagMetadata(VaultSession session, string name) =>
        session.Array("tags").OfType<JsonObject>().FirstOrDefault(entry => OptionalString(entry, "name") == name);

    /// <summary>The metadata of a tag, added with no icon, aliases or deprecation when it has none.</summary>
    static JsonObject TagEntry(VaultSession session, string name)
    {
        if (TagMetadata(session, name) is { } entry) return entry;
        entry = new JsonObject
        {
            ["id"] = Guid.NewGuid().ToString(),
            ["name"] = name,
            ["createdAt"] = Now(),
            ["icon"] = null,
            ["deprecated"] = false,
            ["aliases"] = new JsonArray()
        };
        session.Array("tags").Add((JsonNode)entry);
        return entry;
    }

    /// <summary>
    /// Remembers every item's tags and the tag metadata for undo, then rewrites the tags of the
    /// given items, dropping blank and repeated names.
    /// </summary>
    static void Retag(VaultSession session, IEnumerable<JsonObject> items, Func<IEnumerable<string>, IEnumerable<string>> change)
    {
        var saved = new JsonObject();
        foreach (var item in session.Items.OfType<JsonObject>())
            saved[OptionalString(item, "id") ?? ""] = item["tags"]?.DeepClone();
        TagUndo.GetOrCreateValue(session).Push(new JsonObject { ["items"] = saved, ["tags"] = session.Array("tags").DeepClone() });
        foreach (var item in items)
        {
            var before = ItemTags(item);
            var after = change(before).Where(tag => !string.IsNullOrWhiteSpace(tag)).Distinct().ToArray();
            if (after.SequenceEqual(before)) continue;
            item["tags"] = new JsonArray(after.Select(tag => (JsonNode)tag).ToArray());
            item["updatedAt"] = Now();
        }
    }

    /// <summary>
    /// Every source tag becomes the target on all items (a rename is a merge of one), the names
    /// trimmed. The target keeps its own metadata, or takes the first source's when it has none;
    /// the rest is dropped.
    /// </summary>
    static JsonNode MergeTags(VaultSession session, string[] sources, string target)
    {
        sources = [.. sources.Select(source => source.Trim())];
        target = target.Trim();
        Retag(session, session.Items.OfType<JsonObject>(), tags => tags.Select(tag => sources.Contains(tag) ? target : tag));
        foreach (var source in sources.Where(source => source != target))
        {
            if (TagMetadata(session, source) is not { } entry) continue;
            if (TagMetadata(session, target) is null) entry["name"] = target;
            else session.Array("tags").Remove(entry);
        }
        return TouchedSummary(session);
    }

    /// <summary>Puts back the item tags and tag metadata from before the newest tag action.</summary>
    static JsonNode UndoTagAction(JsonObject payload)
    {
        var session = Session(payload);
        if (!TagUndo.TryGetValue(session, out var undo) || !undo.TryPop(out var saved))
            throw new EngineException("There is no tag action to undo.");
        var items = (JsonObject)saved["items"]!;
        foreach (var item in session.Items.OfType<JsonObject>())
            if (items.TryGetPropertyValue(OptionalString(item, "id") ?? "", out var tags))
                item["tags"] = tags?.DeepClone();
        session.Content["tags"] = saved["tags"]!.DeepClone();
        return TouchedSummary(session);
    }
}
