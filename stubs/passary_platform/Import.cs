// Stand-in for passary_platform's import (see Exports.cs): Google Passwords CSV and unencrypted
// Bitwarden JSON are parsed into items and folders; KeePass KDBX is refused.
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using static PassaryPlatform.StoredItems;

namespace PassaryPlatform;

/// <summary>
/// Items and folders as the vault content stores them: an item is the object the bridge sends on
/// item.create plus id, createdAt, updatedAt, lastUsedAt, deletedAt, history and attachments.
/// </summary>
static class StoredItems
{
    public static IEnumerable<JsonObject> Active(VaultSession session) =>
        session.Items.OfType<JsonObject>().Where(item => item["deletedAt"] is null);

    /// <summary>A string property that is present and not empty, else null.</summary>
    public static string? Text(JsonNode? value, string name) =>
        value is JsonObject node && node[name] is JsonValue text && text.TryGetValue<string>(out var result) && result.Length > 0 ? result : null;

    /// <summary>A website address; one without a scheme is taken as https.</summary>
    public static Uri? Url(string? text) =>
        text is not null && Uri.TryCreate(text.Contains("://") ? text : "https://" + text, UriKind.Absolute, out var uri) ? uri : null;

    /// <summary>Adds an item with the fields the engine owns; createdAt and updatedAt are kept when an import had them.</summary>
    public static void Add(VaultSession session, JsonObject item)
    {
        var now = Engine.Now();
        item["id"] = Guid.NewGuid().ToString();
        item["createdAt"] ??= now;
        item["updatedAt"] ??= item["createdAt"]!.GetValue<string>();
        item["lastUsedAt"] = null;
        item["deletedAt"] = null;
        item["history"] = new JsonArray();
        item["attachments"] = new JsonArray();
        session.Items.Add((JsonNode)item);
    }
}

/// <summary>
/// import.apply. A login with the same address and username as one in the vault (or earlier in
/// the file) is a duplicate when the password matches too, and is left out; with another password
/// it is a conflict, imported beside the other. Rows with nothing to import are skipped. Bitwarden
/// folder names with slashes become nested folders, reusing folders that already exist.
/// </summary>
static class Import
{
    [ModuleInitializer]
    internal static void Register()
    {
        Engine.Operations["import.apply"] = payload =>
        {
            var session = Engine.Session(payload);
            var source = Encoding.UTF8.GetString(Convert.FromBase64String(Engine.RequiredString(payload, "sourceBase64")));
            var run = new ImportRun(session);
            switch (Engine.RequiredString(payload, "format"))
            {
                case "google-csv": GoogleCsv(run, source); break;
                case "bitwarden-json": BitwardenJson(run, source); break;
                case "keepass-kdbx": throw new EngineException("The native-core stand-in does not read KeePass KDBX files.");
                case var other: throw new EngineException($"Unknown import format '{other}'.");
            }
            if (run.Imported > 0 || run.AddedFolderIds.Count > 0) session.Touch();
            return new JsonObject
            {
                ["stats"] = new JsonObject
                {
                    ["imported"] = run.Imported,
                    ["skipped"] = run.Skipped,
                    ["duplicates"] = run.Duplicates,
                    ["conflicts"] = run.Conflicts,
                    ["totalRows"] = run.TotalRows
                },
                ["addedFolderIds"] = new JsonArray(run.AddedFolderIds.Select(id => (JsonNode)id).ToArray())
            };
        };
    }

    sealed class ImportRun(VaultSession session)
    {
        public VaultSession Session { get; } = session;
        public int Imported, Skipped, Duplicates, Conflicts, TotalRows;
        public List<string> AddedFolderIds { get; } = [];

        public void Add(JsonObject item)
        {
            if (item["type"]!.GetValue<string>() == "login" && (Text(item, "url") ?? Text(item, "username")) is not null)
            {
                var same = Active(Session).Where(existing => Text(existing, "type") == "login"
                    && string.Equals(Text(existing, "url"), Text(item, "url"), StringComparison.OrdinalIgnoreCase)
                    && Text(existing, "username") == Text(item, "username")).ToArray();
                if (same.Any(existing => Text(existing, "password") == Text(item, "password")))
                {
                    Duplicates++;
                    return;
                }
                if (same.Length > 0) Conflicts++;
            }
            item["tags"] ??= new JsonArray();
            item["favorite"] ??= false;
            item["folderId"] ??= null;
            StoredItems.Add(Session, item);
            Imported++;
        }

        /// <summary>The folder at a slash-separated path, created level by level where missing.</summary>
        public string Folder(string path)
        {
            string? parentId = null;
            foreach (var name in path.Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                var folder = Session.Folders.OfType<JsonObject>().FirstOrDefault(value =>
                    Text(value, "name") == name && Text(value, "parentId") == parentId);
                if (folder is null)
                {
                    folder = Engine.AddFolder(Session, name, parentId, null);
                    AddedFolderIds.Add(folder["id"]!.GetValue<string>());
                }
                parentId = folder["id"]!.GetValue<string>();
            }
            return parentId ?? throw new EngineException("A folder name is empty.");
        }
    }

    /// <summary>A header row naming the columns (name, url, username, password, note), then one login per row.</summary>
    static void GoogleCsv(ImportRun run, string source)
    {
        var rows = CsvRows(source);
        var header = rows.FirstOrDefault()?.Select(column => column.Trim().ToLowerInvariant()).ToList() ?? [];
        if (!header.Contains("url") || !header.Contains("password"))
            throw new EngineException("The file is not a Google Passwords CSV export.");
        string? Column(List<string> row, string name) =>
            header.IndexOf(name) is var index && index >= 0 && index < row.Count && row[index].Length > 0 ? row[index] : null;
        foreach (var row in rows.Skip(1))
        {
            run.TotalRows++;
            var url = Column(row, "url");
            var username = Column(row, "username");
            var password = Column(row, "password");
            if (row.Count != header.Count || (url is null && username is null && password is null))
            {
                run.Skipped++;
                continue;
            }
            run.Add(Login(Column(row, "name") ?? Url(url)?.Host ?? "Imported login", username, password,
                Column(row, "note") ?? Column(row, "notes"), url is null ? [] : [(url, "exact-host")]));
        }
    }

    static List<List<string>> CsvRows(string source)
    {
        var rows = new List<List<string>>();
        var row = new List<string>();
        var field = new StringBuilder();
        var quoted = false;
        for (var index = 0; index < source.Length; index++)
        {
            var character = source[index];
            if (quoted)
            {
                if (character != '"') field.Append(character);
                else if (index + 1 < source.Length && source[index + 1] == '"') field.Append(source[++index]);
                else quoted = false;
            }
            else if (character == '"') quoted = true;
            else if (character == ',') { row.Add(field.ToString()); field.Clear(); }
            else if (character is '\r' or '\n')
            {
                if (character == '\r' && index + 1 < source.Length && source[index + 1] == '\n') index++;
                row.Add(field.ToString());
                field.Clear();
                if (row.Count > 1 || row[0].Length > 0) rows.Add(row);
                row = [];
            }
            else if (character != '\uFEFF' || index > 0) field.Append(character);
        }
        row.Add(field.ToString());
        if (row.Count > 1 || row[0].Length > 0) rows.Add(row);
        return rows;
    }

    static JsonObject Login(string name, string? username, string? password, string? notes, (string Url, string Mode)[] urls)
    {
        var item = new JsonObject { ["name"] = name, ["type"] = "login" };
        SetText(item, "username", username);
        SetText(item, "password", password);
        SetText(item, "notes", notes);
        item["url"] = urls.Length == 0 ? "" : urls[0].Url;
        item["urls"] = new JsonArray(urls.Select(url => (JsonNode)UrlObject(url.Url, url.Mode)).ToArray());
        if (urls.Length == 0) item.Remove("urls");
        return item;
    }

    static JsonObject UrlObject(string url, string mode)
    {
        var value = new JsonObject { ["id"] = Guid.NewGuid().ToString(), ["url"] = url };
        if (mode is "exact-url" or "url-prefix")
        {
            value["matchMode"] = "advanced";
            value["advancedMatchType"] = mode;
            value["advancedPattern"] = url;
        }
        else value["matchMode"] = mode;
        return value;
    }

    static void SetText(JsonObject item, string name, string? value)
    {
        if (!string.IsNullOrEmpty(value)) item[name] = value;
    }

    /// <summary>
    /// An unencrypted Bitwarden export: folders, then items of type 1 (login), 2 (secure note),
    /// 3 (card), 4 (identity) and 5 (SSH key) with their custom fields, password history, one-time
    /// code and passkeys. Other types are skipped.
    /// </summary>
    static void BitwardenJson(ImportRun run, string source)
    {
        JsonObject document;
        try { document = JsonNode.Parse(source) as JsonObject ?? throw new EngineException("The file is not a Bitwarden JSON export."); }
        catch (JsonException) { throw new EngineException("The file is not a Bitwarden JSON export."); }
        if (document["encrypted"]?.GetValue<bool>() == true)
            throw new EngineException("Encrypted Bitwarden exports cannot be imported; export unencrypted JSON.");
        if (document["items"] is not JsonArray items) throw new EngineException("The file is not a Bitwarden JSON export.");
        var folders = Engine.ObjectsIn(document, "folders")
            .Where(folder => Text(folder, "id") is not null && Text(folder, "name") is not null)
            .ToDictionary(folder => Text(folder, "id")!, folder => Text(folder, "name")!);
        foreach (var entry in items.OfType<JsonObject>())
        {
            run.TotalRows++;
            var item = BitwardenItem(entry);
            if (item is null)
            {
                run.Skipped++;
                continue;
            }
            if (Text(entry, "folderId") is { } folderId && folders.TryGetValue(folderId, out var path))
                item["folderId"] = run.Folder(path);
            run.Add(item);
        }
    }

    static JsonObject? BitwardenItem(JsonObject source)
    {
        var name = Text(source, "name") ?? "Imported item";
        var login = source["login"] as JsonObject;
        var item = source["type"]?.GetValue<int>() switch
        {
            1 => Login(name, Text(login, "username"), Text(login, "password"), null,
                Engine.ObjectsIn(login, "uris").Where(uri => Text(uri, "uri") is not null)
                    .Select(uri => (Text(uri, "uri")!, UrlMode(uri["match"]))).ToArray()),
            2 => new JsonObject { ["name"] = name, ["type"] = "secure-note" },
            3 => Typed(name, "payment-card", "paymentCard", source["card"], new()
            {
                ["cardholderName"] = "cardholderName", ["brand"] = "brand", ["number"] = "number",
                ["expiryMonth"] = "expMonth", ["expiryYear"] = "expYear", ["securityCode"] = "code"
            }),
            4 => Typed(name, "identity", "identity", source["identity"], new()
            {
                ["title"] = "title", ["firstName"] = "firstName", ["middleName"] = "middleName", ["lastName"] = "lastName",
                ["company"] = "company", ["email"] = "email", ["phone"] = "phone", ["address1"] = "address1",
                ["address2"] = "address2", ["address3"] = "address3", ["city"] = "city", ["state"] = "state",
                ["postalCode"] = "postalCode", ["country"] = "country", ["socialSecurityNumber"] = "ssn",
                ["passportNumber"] = "passportNumber", ["licenseNumber"] = "licenseNumber"
            }),
            5 => Typed(name, "ssh-key", "sshKey", source["sshKey"], new()
            {
                ["privateKey"] = "privateKey", ["publicKey"] = "publicKey", ["fingerprint"] = "keyFingerprint"
            }),
            _ => null
        };
        if (item is null) return null;
        SetText(item, "notes", Text(source, "notes"));
        item["favorite"] = source["favorite"]?.GetValue<bool>() == true;
        item["createdAt"] = Timestamp(Text(source, "creationDate"));
        item["updatedAt"] = Timestamp(Text(source, "revisionDate"));
        var fields = Engine.ObjectsIn(source, "fields").Where(field => Text(field, "name") is not null)
            .Select(field => (JsonNode)new JsonObject
            {
                ["id"] = Guid.NewGuid().ToString(), ["label"] = Text(field, "name"), ["value"] = Text(field, "value") ?? "",
                ["type"] = field["type"]?.GetValue<int>() == 1 ? "concealed" : "visible"
            }).ToArray();
        if (fields.Length > 0) item["customFields"] = new JsonArray(fields);
        var history = Engine.ObjectsIn(source, "passwordHistory").Where(entry => Text(entry, "password") is not null)
            .Select(entry => (JsonNode)new JsonObject
            {
                ["password"] = Text(entry, "password"), ["changedAt"] = Timestamp(Text(entry, "lastUsedDate")) ?? Engine.Now()
            }).ToArray();
        if (history.Length > 0) item["passwordHistory"] = new JsonArray(history);
        if (Text(login, "totp") is { } totp)
        {
            item["totp"] = Totp(totp);
            item["totps"] = new JsonArray(item["totp"]!.DeepClone());
        }
        var passkeys = Engine.ObjectsIn(login, "fido2Credentials").Select(Passkey).ToArray();
        if (passkeys.Length > 0) item["passkeys"] = new JsonArray(passkeys);
        return item;
    }

    /// <summary>A typed block, fields renamed from the export's names; empty values are left out.</summary>
    static JsonObject Typed(string name, string type, string block, JsonNode? source, Dictionary<string, string> fields)
    {
        var values = new JsonObject();
        foreach (var (field, sourceName) in fields) SetText(values, field, Text(source, sourceName));
        return new JsonObject { ["name"] = name, ["type"] = type, [block] = values };
    }

    /// <summary>Bitwarden's URI match numbers: 0 base domain (also when unset), 1 host, 2 starts with, 3 exact.</summary>
    static string UrlMode(JsonNode? match) => match?.GetValue<int>() switch
    {
        1 => "exact-host",
        2 => "url-prefix",
        3 => "exact-url",
        _ => "base-domain"
    };

    static string? Timestamp(string? value) =>
        DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var parsed)
            ? parsed.ToUniversalTime().ToString("O") : null;

    /// <summary>An otpauth://totp URI or a bare Base32 secret, in the bridge's TOTP shape.</summary>
    static JsonObject Totp(string value)
    {
        var totp = new JsonObject { ["id"] = Guid.NewGuid().ToString(), ["algorithm"] = "SHA1", ["digits"] = 6, ["period"] = 30 };
        if (!value.StartsWith("otpauth://totp/", StringComparison.OrdinalIgnoreCase) || !Uri.TryCreate(value, UriKind.Absolute, out var uri))
        {
            totp["secret"] = value.Replace(" ", "").Replace("-", "").ToUpperInvariant();
            totp["label"] = "One-time password";
            return totp;
        }
        foreach (var part in uri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries).Select(part => part.Split('=', 2)))
        {
            var text = Uri.UnescapeDataString(part.Length > 1 ? part[1] : "");
            switch (part[0].ToLowerInvariant())
            {
                case "secret": totp["secret"] = text.ToUpperInvariant(); break;
                case "algorithm": totp["algorithm"] = text.ToUpperInvariant(); break;
                case "digits" when int.TryParse(text, out var digits): totp["digits"] = digits; break;
                case "period" when int.TryParse(text, out var period): totp["period"] = period; break;
                case "issuer": totp["issuer"] = text; break;
            }
        }
        var label = Uri.UnescapeDataString(uri.AbsolutePath.TrimStart('/'));
        totp["label"] = label;
        if (label.Split(':', 2) is [_, var account] && account.Length > 0) totp["accountName"] = account;
        return totp;
    }

    /// <summary>A passkey of the export in the vault's shape: active, backup eligible, not yet backed up.</summary>
    static JsonNode Passkey(JsonObject source)
    {
        var createdAt = Timestamp(Text(source, "creationDate")) ?? Engine.Now();
        return new JsonObject
        {
            ["id"] = Guid.NewGuid().ToString(),
            ["credentialId"] = Text(source, "credentialId"),
            ["rpId"] = Text(source, "rpId"),
            ["rpName"] = Text(source, "rpName"),
            ["username"] = Text(source, "userName"),
            ["userDisplayName"] = Text(source, "userDisplayName"),
            ["userHandle"] = Text(source, "userHandle"),
            ["keyAlgorithm"] = Text(source, "keyAlgorithm"),
            ["keyCurve"] = Text(source, "keyCurve"),
            ["privateKey"] = Text(source, "keyValue"),
            ["counter"] = int.TryParse(Text(source, "counter"), out var counter) ? counter : 0,
            ["createdAt"] = createdAt,
            ["updatedAt"] = createdAt,
            ["state"] = "active",
            ["backupEligible"] = true,
            ["backupState"] = false
        };
    }
}
