// Part of the passary_platform stand-in (see Exports.cs): credential rewrap, lock all, vault
// settings, the recovery policy and trash retention.
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace PassaryPlatform;

/// <summary>
/// Credentials, locking every session, vault settings and the recovery policy. Settings are the
/// vault's own settings object, replaced whole by an update; the recovery policy is kept in the
/// vault content as "recoveryPolicy" and reads as the defaults until one is stored.
/// </summary>
public static partial class Engine
{
    static readonly string[] PolicyFields =
    [
        "trashRetentionDays", "automaticSnapshotIntervalHours", "automaticSnapshotRetentionDays",
        "maxAutomaticSnapshots", "restoreVerificationIntervalDays"
    ];

    [ModuleInitializer]
    internal static void RegisterSettings()
    {
        Operations["vault.rewrapCredentials"] = RewrapCredentials;
        Operations["system.lockAll"] = LockAll;
        Operations["settings.get"] = payload => new JsonObject { ["settings"] = Session(payload).Settings.DeepClone() };
        Operations["settings.update"] = UpdateSettings;
        Operations["recovery.getPolicy"] = payload => new JsonObject { ["policy"] = Policy(Session(payload)) };
        Operations["recovery.updatePolicy"] = UpdatePolicy;
        Operations["recovery.applyTrashRetention"] = ApplyTrashRetention;
    }

    /// <summary>Applies a change to the session, touches it and answers with its summary.</summary>
    static JsonNode Changed(VaultSession session, Action change)
    {
        change();
        return TouchedSummary(session);
    }

    /// <summary>
    /// Changes the master password and the keyfile together: the current password and keyfile must
    /// unwrap the session's vault key, then the vault key is wrapped anew under a fresh salt by the
    /// new password and keyfile (none removes the keyfile). The vault key itself stays, so device
    /// enrollments and grants keep opening the vault. The file keeps the old credentials until it
    /// is saved.
    /// </summary>
    static JsonNode RewrapCredentials(JsonObject payload)
    {
        var session = Session(payload);
        CryptographicOperations.ZeroMemory(UnwrapCredentials(session.VaultId, session.Salt, session.KeyWrap,
            RequiredString(payload, "currentPassword"), Keyfile(payload, "currentKeyfileBase64"),
            "The current master password or keyfile is incorrect."));
        return Changed(session, () => WrapCredentials(session, RequiredString(payload, "newPassword"), Keyfile(payload, "newKeyfileBase64")));
    }

    static JsonNode LockAll(JsonObject payload)
    {
        foreach (var session in Sessions.Values) CryptographicOperations.ZeroMemory(session.Key);
        Sessions.Clear();
        return new JsonObject { ["locked"] = true };
    }

    static JsonNode UpdateSettings(JsonObject payload)
    {
        var session = Session(payload);
        var settings = payload["settings"] as JsonObject ?? throw new EngineException("'settings' is required.");
        return Changed(session, () => session.Content["settings"] = settings.DeepClone());
    }

    /// <summary>The stored policy, or the defaults for a vault that has none.</summary>
    static JsonObject Policy(VaultSession session) =>
        session.Content["recoveryPolicy"]?.DeepClone() as JsonObject ?? new JsonObject
        {
            ["trashRetentionDays"] = 30,
            ["automaticSnapshotIntervalHours"] = 24,
            ["automaticSnapshotRetentionDays"] = 30,
            ["maxAutomaticSnapshots"] = 20,
            ["restoreVerificationIntervalDays"] = 30
        };

    static JsonNode UpdatePolicy(JsonObject payload)
    {
        var session = Session(payload);
        var given = payload["policy"] as JsonObject ?? throw new EngineException("'policy' is required.");
        var policy = new JsonObject();
        foreach (var field in PolicyFields)
            policy[field] = given[field] is JsonValue value && value.TryGetValue<int>(out var number)
                ? number
                : throw new EngineException($"'{field}' must be a whole number.");
        return Changed(session, () => session.Content["recoveryPolicy"] = policy);
    }

    /// <summary>
    /// Purges the items that have been in the trash longer than the policy's retention days. A
    /// retention of 0 keeps the trash until it is purged by hand; with nothing expired the vault
    /// is left as it is, not marked changed.
    /// </summary>
    static JsonNode ApplyTrashRetention(JsonObject payload)
    {
        var session = Session(payload);
        var days = TrashRetentionDays(session);
        var now = DateTimeOffset.UtcNow;
        var expired = session.Items.OfType<JsonObject>().Where(item => PurgeAfter(item, days) < now).ToList();
        return expired.Count == 0 ? new JsonObject { ["summary"] = Summary(session) } : Purge(session, expired);
    }

    static int TrashRetentionDays(VaultSession session) => Policy(session)["trashRetentionDays"]!.GetValue<int>();

    /// <summary>When retention purges a trashed item: its deletedAt plus the retention days; never for an active item or a retention of 0.</summary>
    static DateTimeOffset? PurgeAfter(JsonObject item, int retentionDays) =>
        retentionDays > 0 && item["deletedAt"] is JsonValue deletedAt
            ? DateTimeOffset.Parse(deletedAt.GetValue<string>(), null, System.Globalization.DateTimeStyles.RoundtripKind).AddDays(retentionDays)
            : null;
}
