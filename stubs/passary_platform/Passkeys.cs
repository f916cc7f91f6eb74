// Stand-in for passary_platform's passkey lifecycle (see Exports.cs): the passkeys stored in
// items' "passkeys" arrays are listed, hidden or restored, deleted, and marked backed up.
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using static PassaryPlatform.StoredItems;

namespace PassaryPlatform;

/// <summary>
/// passkey.lifecycleList, lifecycleSetState, lifecycleDelete and confirmBackup. A passkey's state
/// is "active" or "hidden". A confirmed backup marks every passkey of the active items that is
/// backup eligible and not yet backed up, recording the backed-up generation's SHA-256; the vault
/// is touched only when that changed something.
/// </summary>
static class Passkeys
{
    [ModuleInitializer]
    internal static void Register()
    {
        Engine.Operations["passkey.lifecycleList"] = payload => new JsonObject
        {
            ["passkeys"] = new JsonArray(Active(Engine.Session(payload))
                .SelectMany(item => Of(item).Select(passkey => (JsonNode)new JsonObject
                {
                    ["itemId"] = Text(item, "id"),
                    ["itemName"] = Text(item, "name"),
                    ["passkeyId"] = Text(passkey, "id"),
                    ["credentialId"] = Text(passkey, "credentialId"),
                    ["rpId"] = Text(passkey, "rpId"),
                    ["username"] = Text(passkey, "username"),
                    ["userDisplayName"] = Text(passkey, "userDisplayName"),
                    ["userHandle"] = Text(passkey, "userHandle"),
                    ["createdAt"] = Text(passkey, "createdAt"),
                    ["updatedAt"] = Text(passkey, "updatedAt"),
                    ["state"] = Text(passkey, "state") ?? "active",
                    ["backupEligible"] = passkey["backupEligible"]?.GetValue<bool>() == true,
                    ["backupState"] = passkey["backupState"]?.GetValue<bool>() == true
                }))
                .ToArray())
        };
        Engine.Operations["passkey.lifecycleSetState"] = payload => Change(payload, (item, passkey) =>
        {
            var state = Engine.RequiredString(payload, "state");
            passkey["state"] = state is "active" or "hidden" ? state : throw new EngineException("A passkey state is 'active' or 'hidden'.");
            passkey["updatedAt"] = Engine.Now();
        });
        Engine.Operations["passkey.lifecycleDelete"] = payload =>
            Change(payload, (item, passkey) => ((JsonArray)item["passkeys"]!).Remove(passkey));
        Engine.Operations["passkey.confirmBackup"] = ConfirmBackup;
    }

    static IEnumerable<JsonObject> Of(JsonObject item) => Engine.ObjectsIn(item, "passkeys");

    static JsonNode Change(JsonObject payload, Action<JsonObject, JsonObject> change)
    {
        var session = Engine.Session(payload);
        var item = Engine.ItemById(session, Engine.RequiredString(payload, "itemId"));
        var passkeyId = Engine.RequiredString(payload, "passkeyId");
        change(item, Of(item).FirstOrDefault(passkey => Text(passkey, "id") == passkeyId)
            ?? throw new EngineException("The passkey does not exist."));
        item["updatedAt"] = Engine.Now();
        return Engine.TouchedSummary(session);
    }

    static JsonNode ConfirmBackup(JsonObject payload)
    {
        var session = Engine.Session(payload);
        var generation = Engine.RequiredString(payload, "backedUpGenerationSha256");
        // The window names a generation as "sha256:" and the hex digest of its encrypted bytes.
        if (!generation.StartsWith("sha256:", StringComparison.Ordinal) || generation.Length != 71 || !generation[7..].All(Uri.IsHexDigit))
            throw new EngineException("The backed-up generation is not a SHA-256 digest.");
        var pending = Active(session).SelectMany(Of)
            .Where(passkey => passkey["backupEligible"]?.GetValue<bool>() == true && passkey["backupState"]?.GetValue<bool>() != true)
            .ToArray();
        foreach (var passkey in pending)
        {
            passkey["backupState"] = true;
            passkey["backup"] = new JsonObject
            {
                ["destinationId"] = Engine.OptionalString(payload, "destinationId"),
                ["generationSha256"] = generation.ToLowerInvariant(),
                ["confirmedAt"] = Engine.Now()
            };
        }
        if (pending.Length > 0) session.Touch();
        return new JsonObject { ["summary"] = Engine.Summary(session) };
    }
}
