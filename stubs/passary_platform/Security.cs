// Stand-in for passary_platform's security centre (see Exports.cs): weak, reused, old and
// compromised passwords over the vault's active items, with the metrics the window shows.
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using static PassaryPlatform.StoredItems;

namespace PassaryPlatform;

/// <summary>
/// security.analyze and security.checkPasswordReuse. Only active items with a password are
/// looked at. A password is weak under 50 bits (its length times the bits of the character
/// classes it uses), reused when another item has the same one, a history reuse when it stands in
/// any item's password history, old (stale) when unchanged for a year, and compromised when the
/// caller's breach counts, keyed by item id, name it. The health score takes off each item's
/// worst finding, weighted, as a share of the items looked at.
/// </summary>
static class Security
{
    static readonly (string Type, double Weight)[] Weights =
        [("compromised-password", 1), ("weak", 0.6), ("reused", 0.6), ("password-history-reuse", 0.4), ("stale", 0.2)];

    [ModuleInitializer]
    internal static void Register()
    {
        Engine.Operations["security.analyze"] = Analyze;
        Engine.Operations["security.checkPasswordReuse"] = payload =>
        {
            var session = Engine.Session(payload);
            var password = Engine.OptionalString(payload, "password");
            var currentItemId = Engine.OptionalString(payload, "currentItemId");
            return new JsonObject
            {
                ["matches"] = new JsonArray(Active(session)
                    .Where(item => !string.IsNullOrEmpty(password) && Text(item, "password") == password && Text(item, "id") != currentItemId)
                    .Select(item => (JsonNode)new JsonObject { ["itemId"] = Text(item, "id"), ["itemName"] = Text(item, "name") })
                    .ToArray())
            };
        };
    }

    static JsonNode Analyze(JsonObject payload)
    {
        var session = Engine.Session(payload);
        var compromised = payload["compromisedPasswords"] as JsonObject ?? [];
        var items = Active(session).Where(item => Text(item, "password") is not null).ToArray();
        var uses = items.GroupBy(item => Text(item, "password")!).ToDictionary(group => group.Key, group => group.Count());
        var earlier = Active(session).SelectMany(item => Engine.ObjectsIn(item, "passwordHistory"))
            .Select(entry => Text(entry, "password")).OfType<string>().ToHashSet();
        var issues = new JsonArray();
        var counts = new Dictionary<string, int>();
        var penalty = 0.0;
        foreach (var item in items)
        {
            var password = Text(item, "password")!;
            var details = new JsonObject();
            var bits = Engine.PasswordBits(password);
            if (bits < 50) details["weak"] = $"About {bits} bits; use a longer or generated password.";
            if (uses[password] > 1) details["reused"] = $"Also used by {uses[password] - 1} other item(s).";
            if (earlier.Contains(password)) details["password-history-reuse"] = "This password was used before.";
            if (LastChanged(item) is { } changed && changed < DateTimeOffset.UtcNow.AddYears(-1))
                details["stale"] = $"Unchanged since {changed:yyyy-MM-dd}.";
            if (compromised[Text(item, "id")!]?.GetValue<int>() is > 0 and var seen)
                details["compromised-password"] = $"Seen {seen} times in known breaches.";
            var types = Weights.Where(weight => details.ContainsKey(weight.Type)).ToArray();
            if (types.Length == 0) continue;
            penalty += types.Max(type => type.Weight);
            foreach (var (type, _) in types) counts[type] = counts.GetValueOrDefault(type) + 1;
            issues.Add((JsonNode)new JsonObject
            {
                ["itemId"] = Text(item, "id"),
                ["itemName"] = Text(item, "name"),
                ["itemType"] = Text(item, "type") ?? "login",
                ["types"] = new JsonArray(types.Select(type => (JsonNode)type.Type).ToArray()),
                ["details"] = details,
                ["actions"] = new JsonArray("change-password"),
                ["url"] = Text(item, "url"),
                ["folder"] = session.Folders.OfType<JsonObject>()
                    .FirstOrDefault(folder => Text(folder, "id") == Text(item, "folderId")) is { } folder ? Text(folder, "name") : null,
                ["tags"] = item["tags"]?.DeepClone() ?? new JsonArray(),
                ["lastUpdated"] = Text(item, "updatedAt")
            });
        }
        var score = items.Length == 0 ? 100 : (int)Math.Round(100 * (1 - penalty / items.Length));
        int Count(params string[] types) => types.Sum(type => counts.GetValueOrDefault(type));
        return new JsonObject
        {
            ["issues"] = issues,
            ["metrics"] = new JsonObject
            {
                ["healthScore"] = score,
                ["status"] = score switch { >= 90 => "excellent", >= 70 => "good", >= 50 => "fair", _ => "poor" },
                ["criticalCount"] = Count("compromised-password"),
                ["warningCount"] = Count("weak", "reused", "password-history-reuse"),
                ["infoCount"] = Count("stale"),
                ["compromisedCount"] = Count("compromised-password"),
                ["hardeningCount"] = 0,
                ["cleanupCount"] = Count("stale"),
                ["weakCount"] = Count("weak"),
                ["reusedCount"] = Count("reused"),
                ["totalIssues"] = counts.Values.Sum(),
                ["issueCounts"] = new JsonObject(counts.Select(count => KeyValuePair.Create(count.Key, (JsonNode?)count.Value)))
            }
        };
    }

    /// <summary>When the password was last set: the newest password-history entry, else the item's creation.</summary>
    static DateTimeOffset? LastChanged(JsonObject item) =>
        Engine.ObjectsIn(item, "passwordHistory").Select(entry => Text(entry, "changedAt"))
            .Append(Text(item, "createdAt"))
            .Select(text => DateTimeOffset.TryParse(text, out var time) ? time : (DateTimeOffset?)null)
            .Max();
}
