// Stand-in for passary_platform's encrypted sync merge (see Exports.cs): a remote copy of the
// vault is opened with the session's vault key, compared record by record and merged.
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using static PassaryPlatform.StoredItems;

namespace PassaryPlatform;

/// <summary>
/// sync.review and sync.resolve. The remote file must be the same vault and open with the
/// session's vault key; when its credentials wrap that key differently (a password or keyfile
/// changed on one side), that is a credential conflict. Items and folders are compared by id,
/// ignoring history, updatedAt, lastUsedAt and attachment bytes. A record on one side only was
/// added there; one that differs was changed on the side whose history holds the other side's
/// version, and is a conflict when neither does. The relationship is identical, local-ahead,
/// remote-ahead or diverged.
///
/// Resolving takes each record changed on one side from that side, and each conflict from the
/// side its choice ("local" or "remote", keyed by the conflict id) names; a conflict kept local
/// records the remote version it overrode in its history, so the other side takes it as a
/// descendant. The credentials come from the side credentialWrapChoice names, the remote one
/// when none is named. Device grants are merged by device, the later event (approval or
/// revocation) winning; the rest of the content (settings and the like) stays local. Where the
/// merge keeps the local vault as it is, or takes the remote one unchanged, that document is
/// handed back as it is, so two devices settle on one; otherwise the merged vault is encrypted
/// anew. Either way it is dirty until the save token confirms it.
/// </summary>
public static partial class Engine
{
    sealed record RecordChange(string Kind, string Id, JsonObject? Local, JsonObject? Remote, string Side)
    {
        public string ConflictId => $"{(Kind == "items" ? "item" : "folder")}:{Id}";
    }

    [ModuleInitializer]
    internal static void RegisterSync()
    {
        Operations["sync.review"] = payload =>
        {
            var session = Session(payload);
            var remote = RemoteCopy(session, payload);
            var changes = RecordChanges(session.Content, remote.Content);
            return new JsonObject
            {
                ["vaultId"] = session.VaultId,
                ["relationship"] = changes.Select(change => change.Side).Distinct().ToArray() switch
                {
                    [] => "identical",
                    ["local"] => "local-ahead",
                    ["remote"] => "remote-ahead",
                    _ => "diverged"
                },
                ["localUpdatedAt"] = Text(session.Content, "updatedAt") ?? "",
                ["remoteUpdatedAt"] = Text(remote.Content, "updatedAt") ?? "",
                ["recordConflicts"] = new JsonArray(changes.Where(change => change.Side == "conflict")
                    .Select(change => (JsonNode)new JsonObject
                    {
                        ["id"] = change.ConflictId,
                        ["recordId"] = change.Id,
                        ["entityType"] = change.Kind == "items" ? "item" : "folder",
                        ["entityId"] = change.Id,
                        ["label"] = Text(change.Local, "name") ?? change.Id,
                        ["localTimestamp"] = Text(change.Local, "updatedAt") ?? "",
                        ["remoteTimestamp"] = Text(change.Remote, "updatedAt") ?? ""
                    }).ToArray()),
                ["credentialWrapConflict"] = CredentialsDiffer(session, remote),
                ["localDeviceRevoked"] = GrantStatus(remote.Content) == "revoked" && GrantStatus(session.Content) != "revoked"
            };
        };
        Operations["sync.resolve"] = ResolveSync;
    }

    static VaultSession RemoteCopy(VaultSession session, JsonObject payload)
    {
        var envelope = ParseEnvelope(RequiredString(payload, "encryptedVault"));
        if (VaultIdOf(envelope) != session.VaultId)
            throw new EngineException("The remote vault is another vault.");
        return Decrypt(envelope, session.Key, "The remote vault does not open with this vault's key.");
    }

    static bool CredentialsDiffer(VaultSession session, VaultSession remote) => !JsonNode.DeepEquals(session.KeyWrap, remote.KeyWrap);

    static List<RecordChange> RecordChanges(JsonObject local, JsonObject remote)
    {
        var changes = new List<RecordChange>();
        foreach (var kind in new[] { "items", "folders" })
        {
            var locals = ById(local, kind);
            var remotes = ById(remote, kind);
            foreach (var id in locals.Keys.Concat(remotes.Keys).Distinct())
            {
                var (mine, theirs) = (locals.GetValueOrDefault(id), remotes.GetValueOrDefault(id));
                var side = mine is null ? "remote"
                    : theirs is null ? "local"
                    : JsonNode.DeepEquals(Comparable(mine), Comparable(theirs)) ? null
                    : Descends(mine, theirs) ? "local"
                    : Descends(theirs, mine) ? "remote"
                    : "conflict";
                if (side is not null) changes.Add(new RecordChange(kind, id, mine, theirs, side));
            }
        }
        return changes;
    }

    static Dictionary<string, JsonObject> ById(JsonObject content, string kind) =>
        ObjectsIn(content, kind).Where(record => Text(record, "id") is not null)
            .ToDictionary(record => Text(record, "id")!);

    static JsonObject Comparable(JsonObject record)
    {
        var copy = Revealed(record);
        foreach (var name in new[] { "history", "updatedAt", "lastUsedAt" }) copy.Remove(name);
        return copy;
    }

    /// <summary>Whether newer's history holds older as one of its earlier versions.</summary>
    static bool Descends(JsonObject newer, JsonObject older) =>
        ObjectsIn(newer, "history")
            .Any(version => version["item"] is JsonObject snapshot && JsonNode.DeepEquals(Comparable(snapshot), Comparable(older)));

    static JsonNode ResolveSync(JsonObject payload)
    {
        var session = Session(payload);
        var remote = RemoteCopy(session, payload);
        var resolution = payload["resolution"] as JsonObject;
        var choices = resolution?["recordChoices"] as JsonObject ?? [];
        var credentialsDiffer = CredentialsDiffer(session, remote);
        // The window gives no choice only on a fast-forward, where the local side is the one last synced.
        var remoteCredentials = credentialsDiffer && Text(resolution, "credentialWrapChoice") != "local";
        var merged = (JsonObject)session.Content.DeepClone();
        var changed = remoteCredentials;
        foreach (var change in RecordChanges(session.Content, remote.Content))
        {
            var choice = change.Side != "conflict" ? change.Side
                : Text(choices, change.ConflictId) is "local" or "remote" ? Text(choices, change.ConflictId)
                : throw new EngineException($"Choose the local or the remote version of '{Text(change.Local, "name") ?? change.Id}'.");
            var records = ListIn(merged, change.Kind);
            var index = records.OfType<JsonObject>().ToList().FindIndex(record => Text(record, "id") == change.Id);
            // A kept conflict descends from the remote version it overrode, as an edit records its previous one.
            if (choice == "local" && change.Side == "conflict")
                ListIn((JsonObject)records[index]!, "history").Add((JsonNode)HistoryVersion(change.Remote!, "sync-conflict"));
            else if (choice == "local") continue;
            else if (index >= 0) records[index] = change.Remote!.DeepClone();
            else records.Add(change.Remote!.DeepClone());
            changed = true;
        }
        var grants = ListIn(merged, "deviceGrants");
        foreach (var theirs in ObjectsIn(remote.Content, "deviceGrants"))
        {
            var mine = grants.OfType<JsonObject>().FirstOrDefault(grant => Text(grant, "deviceId") == Text(theirs, "deviceId"));
            if (mine is not null && string.CompareOrdinal(LastEvent(theirs), LastEvent(mine)) <= 0) continue;
            if (mine is not null) grants.Remove(mine);
            grants.Add(theirs.DeepClone());
            changed = true;
        }
        if ((remoteCredentials || !credentialsDiffer)
            && RecordChanges(merged, remote.Content).Count == 0 && JsonNode.DeepEquals(Rest(merged), Rest(remote.Content)))
        {
            // Nothing of the local side is kept: the remote document, unchanged.
            (session.Content, session.Salt, session.KeyWrap, session.HasKeyfile) = (remote.Content, remote.Salt, remote.KeyWrap, remote.HasKeyfile);
            session.Revision = Math.Max(session.Revision, remote.Revision) + 1;
            return Prepared(session, RequiredString(payload, "encryptedVault"));
        }
        // Nothing of the remote side is taken: the vault as it is.
        if (!changed) return Prepared(session);
        if (remoteCredentials) (session.Salt, session.KeyWrap, session.HasKeyfile) = (remote.Salt, remote.KeyWrap, remote.HasKeyfile);
        session.Content = merged;
        session.Revision = Math.Max(session.Revision, remote.Revision);
        session.Touch();
        return Prepared(session);
    }

    /// <summary>The content but its records, revision and updatedAt, with the device grants in device order.</summary>
    static JsonObject Rest(JsonObject content)
    {
        var rest = (JsonObject)content.DeepClone();
        foreach (var name in new[] { "items", "folders", "revision", "updatedAt" }) rest.Remove(name);
        rest["deviceGrants"] = new JsonArray(ObjectsIn(content, "deviceGrants")
            .OrderBy(grant => Text(grant, "deviceId"), StringComparer.Ordinal).Select(grant => grant.DeepClone()).ToArray());
        return rest;
    }

    static string LastEvent(JsonObject grant) => Text(grant, "revokedAt") ?? Text(grant, "createdAt") ?? "";
}
